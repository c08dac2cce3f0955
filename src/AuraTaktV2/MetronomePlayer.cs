/*
 * Builds two 100 ms mono sine tones in memory when constructed, then plays one per beat through a
 * single shared output device. The constructor writes the samples and wraps each buffer in a raw
 * wave stream whose format matches them. PlayMetronomeSound stops any click still sounding,
 * rewinds the chosen stream and restarts output with it.
 */
using System;
using System.IO;
using NAudio.Wave;

namespace AuraTaktV2
{
    public class MetronomePlayer
    {
        private readonly WaveOutEvent _waveOut = new();
        private readonly MemoryStream _highBeatStream;
        private readonly MemoryStream _lowBeatStream;
        private readonly RawSourceWaveStream _highBeatWave;
        private readonly RawSourceWaveStream _lowBeatWave;

        /// <summary>
        /// Erzeugt zwei Sinus-Töne als PCM-Daten:
        /// 1000 Hz für den Hauptschlag (erster Beat), 800 Hz für die übrigen Schlagzeiten.
        /// </summary>
        public MetronomePlayer()
        {
            _highBeatStream = GenerateSineWave(1000, 0.1); // 1kHz, 100ms
            _lowBeatStream = GenerateSineWave(800, 0.1);   // 0.8kHz, 100ms

            // WaveFormat(44100, 1) means 16-bit mono, which matches the shorts written by
            // GenerateSineWave.
            _highBeatWave = new RawSourceWaveStream(_highBeatStream, new WaveFormat(44100, 1));
            _lowBeatWave = new RawSourceWaveStream(_lowBeatStream, new WaveFormat(44100, 1));
        }

        /// <summary>
        /// Generiert einen Sinus-Ton als rohen 16-Bit-PCM-Stream mit 44,1 kHz Samplerate.
        /// </summary>
        private MemoryStream GenerateSineWave(double frequency, double duration)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            int sampleRate = 44100;
            // Stays just under short.MaxValue (32767), so the cast of each sample never wraps.
            int amplitude = 32760;

            // At 44100 Hz and 0.1 s this gives 4410 samples, or 8820 bytes.
            for (int i = 0; i < (int)(sampleRate * duration); i++)
            {
                var sample = amplitude * Math.Sin(2 * Math.PI * frequency * i / sampleRate);
                writer.Write((short)sample);
            }

            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Spielt einen Metronom-Schlag (hoch oder niedrig).
        /// </summary>
        public void PlayMetronomeSound(bool isMainBeat)
        {
            // Stopping first cuts off a click that is still playing, so the device can be
            // initialised again with the next stream.
            _waveOut.Stop();

            if (isMainBeat)
            {
                _highBeatWave.Position = 0;
                _waveOut.Init(_highBeatWave);
            }
            else
            {
                _lowBeatWave.Position = 0;
                _waveOut.Init(_lowBeatWave);
            }

            _waveOut.Play();
        }
    }
}
