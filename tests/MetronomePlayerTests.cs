using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using AuraTaktV2;
using NAudio.Wave;
using Xunit;

namespace AuraTakt.Tests
{
    public class MetronomePlayerTests
    {
        // The stand-in winmm reads its output folder with the native getenv, which does not see
        // Environment.SetEnvironmentVariable on Linux.
        [DllImport("libc.so.6")]
        private static extern int setenv(string name, string value, int overwrite);

        [Fact]
        public void EachClickSendsItsToneFromTheStart()
        {
            var folder = Directory.CreateTempSubdirectory("winmm").FullName;
            setenv("WINMM_STUB_OUT", folder, 1);
            var player = new MetronomePlayer();
            // As at a steady tempo, each click starts after the previous one has finished. The
            // stand-in never signals NAudio's buffer event, so that end comes only when NAudio's
            // wait for the event times out.
            var finished = new AutoResetEvent(false);
            var waveOut = (WaveOutEvent)typeof(MetronomePlayer).GetField("_waveOut", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(player)!;
            waveOut.PlaybackStopped += (_, _) => finished.Set();

            player.PlayMetronomeSound(true);
            Assert.Equal(1000, FrequencySent(folder, 1));
            Assert.True(finished.WaitOne(TimeSpan.FromSeconds(5)));
            player.PlayMetronomeSound(false);
            Assert.Equal(800, FrequencySent(folder, 2));
            Assert.True(finished.WaitOne(TimeSpan.FromSeconds(5)));
            player.PlayMetronomeSound(true);
            Assert.Equal(1000, FrequencySent(folder, 3));
        }

        /// <summary>
        /// Waits for the given opening of the device to receive 100 ms of 16-bit mono at 44.1 kHz
        /// and counts the tone's cycles by the samples that rise above zero.
        /// </summary>
        private static int FrequencySent(string folder, int opening)
        {
            var file = Path.Combine(folder, $"{opening}.raw");
            const int toneEnd = 16 + 4410 * 2;
            SpinWait.SpinUntil(() => File.Exists(file) && new FileInfo(file).Length >= toneEnd, TimeSpan.FromSeconds(5));
            var bytes = File.ReadAllBytes(file);
            Assert.True(bytes.Length >= toneEnd, $"the device got {bytes.Length} bytes");
            Assert.Equal((1, 44100, 16), (BitConverter.ToInt16(bytes, 2), BitConverter.ToInt32(bytes, 4), BitConverter.ToInt16(bytes, 14)));

            int cycles = 0;
            for (int i = 18; i < toneEnd; i += 2)
            {
                if (BitConverter.ToInt16(bytes, i - 2) <= 0 && BitConverter.ToInt16(bytes, i) > 0)
                {
                    cycles++;
                }
            }
            return cycles * 10;
        }
    }
}
