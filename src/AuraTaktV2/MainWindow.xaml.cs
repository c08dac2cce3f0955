/*
 * Runs a metronome and a simple recorder from one window. Combo box and tempo control changes land
 * in fields, and UpdateSettingsFromUI turns them into a step count and a row of dots per measure.
 * While running, a per-frame rendering callback compares a stopwatch with the next due time, asks
 * MetronomePlayer for a click and moves the red highlight. Recording streams input buffers into
 * one fixed temporary WAV file, which playback reads back with a timer-driven position slider and
 * which saving copies elsewhere. Guard flags such as _isInitialized, _isRecording and
 * _isPlaybackActive keep event handlers from acting before the deferred setup and from triggering
 * each other.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Navigation;
using NAudio.Wave;

namespace AuraTaktV2
{
    public partial class MainWindow : Window
    {
        // Metronome settings
        private int _beatsPerMeasure = 4;
        private int _numberOfMeasures = 1;
        private int _beatTempo = 120;
        private int _beatSubdivision = 1;
        private bool _isPlaying = false;
        /// <summary>
        /// Stopwatch time in milliseconds at which the next step is due; 0 on start makes the first
        /// step fire on the first rendered frame.
        /// </summary>
        private double _nextBeatTime = 0;

        // Initialize the MetronomePlayer
        private readonly MetronomePlayer _metronomePlayer = new MetronomePlayer();

        // Stopwatch for beat timing
        private Stopwatch _stopwatch = new Stopwatch();

        // Beat tracking
        private int _currentBeat = 0;
        /// <summary>
        /// Position within the current beat, cycling from 0 to _beatSubdivision - 1, where 0 marks
        /// the accented first step; _currentBeat above counts steps across all measures and indexes
        /// _beatDots.
        /// </summary>
        private int _currentSubdivision = 0;
        /// <summary>
        /// Steps in one full cycle and also the number of dots. It is set only by
        /// UpdateSettingsFromUI, and the wrap-around in the rendering handler divides by it.
        /// </summary>
        private int _totalBeats;
        
        // Visualization
        private List<Ellipse> _beatDots = new List<Ellipse>();
        
        // Flag to prevent event recursion
        private bool _updatingFromSlider = false;
        /// <summary>
        /// Each flag is set around a programmatic write so that the tempo slider and text box
        /// handlers do not keep echoing the same value back to each other.
        /// </summary>
        private bool _updatingFromTextBox = false;
        
        // Flag to track initialization state
        private bool _isInitialized = false;
        
        // Recording & Audio Processing
        private WaveInEvent _waveIn;
        /// <summary>
        /// Exists only between starting and stopping a recording; OnDataAvailable writes into it
        /// only while it is not null.
        /// </summary>
        private WaveFileWriter _waveFileWriter;
        /// <summary>
        /// Held while a captured buffer is written and while StopRecording releases the writer,
        /// because the capture thread can still deliver a buffer after recording was stopped.
        /// </summary>
        private readonly object _waveFileWriterLock = new object();
        /// <summary>
        /// The output device and the reader exist only while _isPlaybackActive is true; the reader
        /// is both the audio source and the source of the position shown on the slider.
        /// </summary>
        private WaveOutEvent _playbackDevice;
        private AudioFileReader _audioFileReader;
        private DispatcherTimer _playbackTimer;
        private DispatcherTimer _recordingTimer;
        /// <summary>
        /// Fixed name in the user's temp folder, so every new recording replaces the previous take;
        /// play and save both read this path.
        /// </summary>
        private readonly string _tempAudioFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "AuraTakt_Recording.wav");
        private bool _isRecording = false;
        private bool _isPlaybackActive = false;
        /// <summary>
        /// Wall-clock start used only for the elapsed-time display.
        /// </summary>
        private DateTime _recordingStartTime;
        /// <summary>
        /// Prevents a second save from starting while one is still in progress.
        /// </summary>
        private bool _isSaving = false;
        /// <summary>
        /// Set while the playback timer moves the position slider, so that move is not taken as a
        /// seek.
        /// </summary>
        private bool _updatingPlaybackSlider = false;

        // Language management
        private string _currentLanguage = "De"; // Standard: Deutsch
        /// <summary>
        /// The outer keys must equal the captions of the language buttons, because that caption is
        /// used as the key. Each inner dictionary needs every key, since GetTranslation indexes
        /// directly.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _translations = new Dictionary<string, Dictionary<string, string>>
        {
            {
                "De", new Dictionary<string, string>
                {
                    { "Title", "AuraTakt" },
                    { "Subtitle", "Audio-Visuelles Metronom" },
                    { "TempoLabel", "Tempo:" },
                    { "TimeSignatureLabel", "Taktart:" },
                    { "MeasuresLabel", "Taktanzahl:" },
                    { "SubdivisionLabel", "Unterteilung:" },
                    { "SoundCheckbox", "Sound aktiv" },
                    { "StartButton", "START" },
                    { "StopButton", "STOP" },
                    { "Viertel", "Viertel" },
                    { "Achtel", "Achtel" },
                    { "Triolen", "Triolen" },
                    { "4erGroup", "4er-Gruppe" },
                    { "RecordingSection", "Aufnahme" },
                    { "RecordingDevice", "Aufnahmegerät:" },
                    { "RecordingVolume", "Aufnahme-Lautstärke:" },
                    { "PlaybackVolume", "Wiedergabe-Lautstärke:" },
                    { "RecordStartButton", "Start" },
                    { "RecordStopButton", "Stop" },
                    { "PlayRecordingButton", "Abspielen" },
                    { "SaveRecordingButton", "Speichern" },
                    { "ReadyToRecord", "Bereit zur Aufnahme" },
                    { "RecordingStatus", "Aufnahme läuft" },
                    { "RecordingStopped", "Aufnahme gestoppt" },
                    { "Playing", "Wiedergabe" },
                    { "SaveSuccess", "Aufnahme erfolgreich gespeichert" },
                    { "SaveError", "Fehler beim Speichern" }
                }
            },
            {
                "Eng", new Dictionary<string, string>
                {
                    { "Title", "AuraTakt" },
                    { "Subtitle", "Audio-Visual Metronome" },
                    { "TempoLabel", "Tempo:" },
                    { "TimeSignatureLabel", "Time Signature:" },
                    { "MeasuresLabel", "Measures:" },
                    { "SubdivisionLabel", "Subdivision:" },
                    { "SoundCheckbox", "Sound enabled" },
                    { "StartButton", "START" },
                    { "StopButton", "STOP" },
                    { "Viertel", "Quarter" },
                    { "Achtel", "Eighth" },
                    { "Triolen", "Triplets" },
                    { "4erGroup", "4-Group" },
                    { "RecordingSection", "Recording" },
                    { "RecordingDevice", "Recording Device:" },
                    { "RecordingVolume", "Recording Volume:" },
                    { "PlaybackVolume", "Playback Volume:" },
                    { "RecordStartButton", "Start" },
                    { "RecordStopButton", "Stop" },
                    { "PlayRecordingButton", "Play" },
                    { "SaveRecordingButton", "Save" },
                    { "ReadyToRecord", "Ready to record" },
                    { "RecordingStatus", "Recording" },
                    { "RecordingStopped", "Recording stopped" },
                    { "Playing", "Playing" },
                    { "SaveSuccess", "Recording saved successfully" },
                    { "SaveError", "Error saving recording" }
                }
            },
            {
                "Ru", new Dictionary<string, string>
                {
                    { "Title", "AuraTakt" },
                    { "Subtitle", "Аудио-Визуальный Метроном" },
                    { "TempoLabel", "Темп:" },
                    { "TimeSignatureLabel", "Размер:" },
                    { "MeasuresLabel", "Такты:" },
                    { "SubdivisionLabel", "Дробление:" },
                    { "SoundCheckbox", "Звук включен" },
                    { "StartButton", "СТАРТ" },
                    { "StopButton", "СТОП" },
                    { "Viertel", "Четверти" },
                    { "Achtel", "Восьмые" },
                    { "Triolen", "Триоли" },
                    { "4erGroup", "4-группа" },
                    { "RecordingSection", "Запись" },
                    { "RecordingDevice", "Устройство записи:" },
                    { "RecordingVolume", "Громкость записи:" },
                    { "PlaybackVolume", "Громкость воспроизведения:" },
                    { "RecordStartButton", "Старт" },
                    { "RecordStopButton", "Стоп" },
                    { "PlayRecordingButton", "Воспроизвести" },
                    { "SaveRecordingButton", "Сохранить" },
                    { "ReadyToRecord", "Готов к записи" },
                    { "RecordingStatus", "Идет запись" },
                    { "RecordingStopped", "Запись остановлена" },
                    { "Playing", "Воспроизведение" },
                    { "SaveSuccess", "Запись успешно сохранена" },
                    { "SaveError", "Ошибка при сохранении записи" }
                }
            },
            {
                "Esp", new Dictionary<string, string>
                {
                    { "Title", "AuraTakt" },
                    { "Subtitle", "Metrónomo Audio-Visual" },
                    { "TempoLabel", "Tempo:" },
                    { "TimeSignatureLabel", "Compás:" },
                    { "MeasuresLabel", "Compases:" },
                    { "SubdivisionLabel", "Subdivisión:" },
                    { "SoundCheckbox", "Sonido activado" },
                    { "StartButton", "INICIAR" },
                    { "StopButton", "PARAR" },
                    { "Viertel", "Cuartos" },
                    { "Achtel", "Octavos" },
                    { "Triolen", "Tresillos" },
                    { "4erGroup", "Grupo de 4" },
                    { "RecordingSection", "Grabación" },
                    { "RecordingDevice", "Dispositivo de grabación:" },
                    { "RecordingVolume", "Volumen de grabación:" },
                    { "PlaybackVolume", "Volumen de reproducción:" },
                    { "RecordStartButton", "Iniciar" },
                    { "RecordStopButton", "Detener" },
                    { "PlayRecordingButton", "Reproducir" },
                    { "SaveRecordingButton", "Guardar" },
                    { "ReadyToRecord", "Listo para grabar" },
                    { "RecordingStatus", "Grabando" },
                    { "RecordingStopped", "Grabación detenida" },
                    { "Playing", "Reproduciendo" },
                    { "SaveSuccess", "Grabación guardada exitosamente" },
                    { "SaveError", "Error al guardar la grabación" }
                }
            }
        };
        private float _recordingVolume = 1.0f;
        /// <summary>
        /// Output volume from 0 to 1; the default 0.8 matches the playback slider's starting value
        /// of 80.
        /// </summary>
        private float _playbackVolume = 0.8f;

        /// <summary>
        /// Only the window-level events are attached here; control events and device setup wait for
        /// Loaded, when the named controls are ready.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            
            // Connect event handlers programmatically
            this.Loaded += MainWindow_Loaded;
            this.Closing += MainWindow_Closing;
        }
        
        /// <summary>
        /// Hooks up control events, lists the input devices and creates two 100 ms timers. It then
        /// queues InitializeUI at Loaded priority instead of calling it directly.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Slider events
            if (TempoSlider != null)
            {
                TempoSlider.ValueChanged += TempoSlider_ValueChanged;
            }
            
            // TextBox events
            if (TempoTextBox != null)
            {
                TempoTextBox.TextChanged += TempoTextBox_TextChanged;
                TempoTextBox.PreviewTextInput += TempoTextBox_PreviewTextInput;
            }
            
            // ComboBox events
            if (BeatsPerMeasureComboBox != null)
            {
                BeatsPerMeasureComboBox.SelectionChanged += BeatsPerMeasureComboBox_SelectionChanged;
            }
            
            if (MeasuresComboBox != null)
            {
                MeasuresComboBox.SelectionChanged += MeasuresComboBox_SelectionChanged;
            }
            
            if (SubdivisionComboBox != null)
            {
                SubdivisionComboBox.SelectionChanged += SubdivisionComboBox_SelectionChanged;
            }
            
            // Canvas events
            if (VisualizationCanvas != null)
            {
                VisualizationCanvas.SizeChanged += VisualizationCanvas_SizeChanged;
            }
            
            // Button events
            if (StartButton != null)
            {
                StartButton.Click += StartButton_Click;
            }
            
            if (StopButton != null)
            {
                StopButton.Click += StopButton_Click;
            }
            
            // Language buttons
            if (DeButton != null)
            {
                DeButton.Click += LanguageButton_Click;
            }
            
            if (EngButton != null)
            {
                EngButton.Click += LanguageButton_Click;
            }
            
            if (RuButton != null)
            {
                RuButton.Click += LanguageButton_Click;
            }
            
            if (EspButton != null)
            {
                EspButton.Click += LanguageButton_Click;
            }
            
            // Recording and playback
            if (RecordingVolumeSlider != null)
            {
                RecordingVolumeSlider.ValueChanged += RecordingVolumeSlider_ValueChanged;
            }
            
            if (PlaybackVolumeSlider != null)
            {
                PlaybackVolumeSlider.ValueChanged += PlaybackVolumeSlider_ValueChanged;
            }
            
            if (PlaybackPositionSlider != null)
            {
                PlaybackPositionSlider.ValueChanged += PlaybackPositionSlider_ValueChanged;
            }
            
            if (StopPlaybackButton != null)
            {
                StopPlaybackButton.Click += StopPlaybackButton_Click;
            }
            
            // Initialize recording devices
            InitializeRecordingDevices();
            
            // Timers
            _playbackTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            // The playback timer refreshes the position slider and the time text ten times per
            // second, only between starting and stopping playback.
            _playbackTimer.Tick += PlaybackTimer_Tick;
            
            _recordingTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            // The recording timer updates the elapsed-time text at the same rate while a take is
            // running.
            _recordingTimer.Tick += RecordingTimer_Tick;
            
            // Delayed initialization to ensure UI is properly loaded
            Dispatcher.BeginInvoke(new Action(() =>
            {
                InitializeUI();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Pushes the field defaults into the controls and then sets _isInitialized. Until that
        /// flag is set, the tempo, combo box and volume handlers return early, so events raised
        /// while the window loads change nothing.
        /// </summary>
        private void InitializeUI()
        {
            _updatingFromSlider = true;
            if (TempoSlider != null)
            {
                TempoSlider.Value = _beatTempo;
            }
            _updatingFromSlider = false;
            
            _updatingFromTextBox = true;
            if (TempoTextBox != null)
            {
                TempoTextBox.Text = _beatTempo.ToString();
                TempoTextBox.SelectionStart = TempoTextBox.Text.Length; // Set cursor to end of text
            }
            _updatingFromTextBox = false;
            
            // Initialize volume sliders
            if (RecordingVolumeSlider != null)
            {
                // The volume handlers ignore changes before initialization, so the percentage
                // texts are written out explicitly below.
                RecordingVolumeSlider.Value = 100; // 100%
            }
            
            if (PlaybackVolumeSlider != null)
            {
                PlaybackVolumeSlider.Value = 80; // 80%
            }
            
            // Update volume text
            if (RecordingVolumeText != null)
            {
                RecordingVolumeText.Text = "100%";
            }
            
            if (PlaybackVolumeText != null)
            {
                PlaybackVolumeText.Text = "80%";
            }
            
            // Disable stop playback button
            if (StopPlaybackButton != null)
            {
                StopPlaybackButton.IsEnabled = false;
            }
            
            // Mark as initialized
            _isInitialized = true;
            
            // Update metronome settings from UI (after initialization)
            UpdateSettingsFromUI();
            
            // Do not apply translations automatically - wait for user language selection
        }
        
        /// <summary>
        /// Fills the list in WaveIn device order, so a combo box index is also the device number
        /// that RecordStartButton_Click hands to WaveInEvent.
        /// </summary>
        private void InitializeRecordingDevices()
        {
            if (RecordingDeviceComboBox == null) return;
            
            RecordingDeviceComboBox.Items.Clear();
            
            try
            {
                // NAudio Input Devices enumerieren
                int deviceCount = WaveIn.DeviceCount;
                
                for (int i = 0; i < deviceCount; i++)
                {
                    var deviceInfo = WaveIn.GetCapabilities(i);
                    RecordingDeviceComboBox.Items.Add(deviceInfo.ProductName);
                }
                
                // Default: Erstes Gerät auswählen
                if (RecordingDeviceComboBox.Items.Count > 0)
                {
                    RecordingDeviceComboBox.SelectedIndex = 0;
                }
                else
                {
                    // The placeholder stays German in every language. Recording is disabled, so
                    // its index 0 is never used as a device number.
                    RecordingDeviceComboBox.Items.Add("Keine Aufnahmegeräte gefunden");
                    RecordingDeviceComboBox.SelectedIndex = 0;
                    
                    if (RecordStartButton != null)
                    {
                        RecordStartButton.IsEnabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // If listing the devices fails, the entries added so far stay, but recording is
                // switched off.
                MessageBox.Show($"Fehler beim Initialisieren der Aufnahmegeräte: {ex.Message}");
                
                if (RecordStartButton != null)
                {
                    RecordStartButton.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Re-reads all three combo boxes, derives the step count and rebuilds the dots. A value
        /// that fails to parse leaves the previous field value in place.
        /// </summary>
        private void UpdateSettingsFromUI()
        {
            // Get values from UI controls
            if (BeatsPerMeasureComboBox?.SelectedItem is ComboBoxItem beatsEntry &&
                beatsEntry.Content?.ToString() is string beatsValue)
            {
                // Only the first character is parsed, which is the beat count in every listed
                // signature: "6/8" gives 6 and "7/8" gives 7. The lower number is not used.
                if (int.TryParse(beatsValue.Substring(0, 1), out int beats))
                {
                    _beatsPerMeasure = beats;
                }
            }
            
            if (MeasuresComboBox?.SelectedItem is ComboBoxItem measuresItem &&
                measuresItem.Content?.ToString() is string measuresValue)
            {
                if (int.TryParse(measuresValue, out int measures))
                {
                    _numberOfMeasures = measures;
                }
            }
            
            if (SubdivisionComboBox?.SelectedItem is ComboBoxItem subdivisionItem)
            {
                var subdivisionText = subdivisionItem.Content?.ToString();
                
                // The subdivision is recognised by comparing the item text with the current
                // language's translation, so the items must already carry that language's text.
                // Any text that does not match, Viertel included, falls back to 1.
                if (subdivisionText == GetTranslation("Achtel"))
                {
                    _beatSubdivision = 2;
                }
                else if (subdivisionText == GetTranslation("Triolen"))
                {
                    _beatSubdivision = 3;
                }
                else if (subdivisionText == GetTranslation("4erGroup"))
                {
                    _beatSubdivision = 4;
                }
                else
                {
                    _beatSubdivision = 1; // Quarters
                }
            }
            
            // Example: 3/4 with 2 measures and Achtel gives 3 * 2 * 2 = 12 steps.
            _totalBeats = _beatsPerMeasure * _numberOfMeasures * _beatSubdivision;
            UpdateVisualization();
        }

        /// <summary>
        /// Rebuilds every dot from scratch, one row per measure and one dot per step. Dots are
        /// added in the same row-by-row order in which the rendering handler counts _currentBeat,
        /// so dot index equals step index. Any highlight is lost.
        /// </summary>
        private void UpdateVisualization()
        {
            if (VisualizationCanvas == null) return;
            VisualizationCanvas.Children.Clear();
            _beatDots.Clear();

            int dotSize = 16;
            int subDotSize = 14;
            int spacing = 25;
            int rowHeight = 35;
            
            // One row per measure, so 3 measures give 3 rows.
            int rows = _numberOfMeasures;
            int maxBeatsInRow = _beatsPerMeasure * _beatSubdivision;

            // Anpassung der Punktgröße, wenn es viele Beats gibt
            if (maxBeatsInRow > 16)
            {
                // More than 16 steps in a row, such as 5/4 with 4er-Gruppe giving 20, tightens the
                // spacing and shrinks the dots.
                spacing = 20;
                dotSize = 14;
                subDotSize = 12;
            }
            
            // Wenn es viele Reihen gibt, die Höhe anpassen
            if (rows > 4)
            {
                // More than four measures shrink the rows and dots again. These sizes override the
                // ones above, so when both cases apply the dots are 12 and 10.
                rowHeight = 30;
                dotSize = 12;
                subDotSize = 10;
            }

            // Example for 4/4 with Achtel and one measure: 8 dots give a width of 8 * 25 + 40 =
            // 240 and a height of 35 + 40 = 75, leaving the 20-unit start offset as a margin on
            // each side.
            VisualizationCanvas.Width = (maxBeatsInRow * spacing) + 40;
            VisualizationCanvas.Height = (rows * rowHeight) + 40;

            double startX = 20;
            double startY = 20;

            for (int row = 0; row < rows; row++)
            {
                for (int i = 0; i < maxBeatsInRow; i++)
                {
                    // Steps at multiples of _beatSubdivision start a beat and get the larger white
                    // dot, while the steps in between are smaller and yellow. With subdivision 1,
                    // every dot is a main beat.
                    bool isMainBeat = (i % _beatSubdivision == 0);
                    int size = isMainBeat ? dotSize : subDotSize;
                    Brush color = isMainBeat ? Brushes.White : Brushes.Yellow;
                    var dot = new Ellipse
                    {
                        Width = size,
                        Height = size,
                        Fill = color,
                        Opacity = 0.7
                    };
                    
                    double x = startX + (i * spacing);
                    double y = startY + (row * rowHeight);
                    
                    Canvas.SetLeft(dot, x);
                    Canvas.SetTop(dot, y);
                    VisualizationCanvas.Children.Add(dot);
                    _beatDots.Add(dot);
                }
            }
        }

        /// <summary>
        /// Resets the counters and restarts the stopwatch, then subscribes to the per-frame
        /// Rendering event, which drives every click. The _isPlaying check keeps a second start
        /// from subscribing the handler twice.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_isPlaying)
            {
                _isPlaying = true;
                _currentBeat = 0;
                _currentSubdivision = 0;
                _stopwatch.Restart();
                _nextBeatTime = 0;
                
                if (StartButton != null)
                {
                    StartButton.IsEnabled = false;
                }
                
                if (StopButton != null)
                {
                    StopButton.IsEnabled = true;
                }
                
                // Set up a continuous rendering callback for precise timing
                System.Windows.Media.CompositionTarget.Rendering += CompositionTarget_Rendering;
            }
        }

        /// <summary>
        /// Unsubscribing from Rendering stops further steps, and the rebuild removes the red
        /// highlight. The counters are reset only on the next start.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isPlaying)
            {
                _isPlaying = false;
                _stopwatch.Stop();
                System.Windows.Media.CompositionTarget.Rendering -= CompositionTarget_Rendering;
                
                if (StartButton != null)
                {
                    StartButton.IsEnabled = true;
                }
                
                if (StopButton != null)
                {
                    StopButton.IsEnabled = false;
                }
                
                // Reset visualization
                UpdateVisualization();
            }
        }
        
        /// <summary>
        /// Runs once per rendered frame, so a step can fire only on a frame and may come up to one
        /// frame late. Once the due time has passed, it clicks, moves the highlight and schedules
        /// the next step.
        /// </summary>
        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            if (!_isPlaying) return;
            
            long currentTime = _stopwatch.ElapsedMilliseconds;
            // Duration of one subdivision step in milliseconds
            double beatDurationMilliseconds = (60000.0 / _beatTempo) / _beatSubdivision;
            
            // Check timing for current beat
            if (currentTime >= _nextBeatTime)
            {
                // Play sound
                if (SoundEnabledCheckBox != null && SoundEnabledCheckBox.IsChecked == true)
                {
                    // _currentSubdivision is 0 only on the first step of each beat, so only that
                    // step is passed as accented.
                    bool isMainBeat = (_currentSubdivision % _beatSubdivision == 0);
                    _metronomePlayer.PlayMetronomeSound(isMainBeat);
                }
                
                // Update visualization
                for (int i = 0; i < _beatDots.Count; i++)
                {
                    // Every dot is repainted on each step, so the previous red dot returns to
                    // white or yellow while the current one turns red at full opacity.
                    if (i == _currentBeat)
                    {
                        _beatDots[i].Opacity = 1.0;
                        _beatDots[i].Fill = Brushes.Red;
                    }
                    else
                    {
                        bool isMainBeat = (i % _beatSubdivision == 0);
                        _beatDots[i].Fill = isMainBeat ? Brushes.White : Brushes.Yellow;
                        _beatDots[i].Opacity = 0.7;
                    }
                }
                
                // Move to next beat
                _currentBeat = (_currentBeat + 1) % _totalBeats;
                // Both counters wrap: with 12 steps, step 11 is followed by 0. The next due time
                // counts from this step's due time, so a frame's lateness does not add up: at 90
                // BPM with Triolen a step is 222.2 ms, so a step due at 1000 and firing at 1010 is
                // followed by one due at 1222.2. After a stall of a whole step or more, it counts
                // from this frame's time instead, so missed steps are not played in a burst.
                _currentSubdivision = (_currentSubdivision + 1) % _beatSubdivision;
                
                // Schedule the next beat
                _nextBeatTime += beatDurationMilliseconds;
                if (_nextBeatTime <= currentTime)
                {
                    _nextBeatTime = currentTime + beatDurationMilliseconds;
                }
            }
        }
        
        /// <summary>
        /// Takes the slider value as the tempo and mirrors it into the text box. That write raises
        /// TextChanged, which writes the same value back to the slider, so no further change event
        /// follows.
        /// </summary>
        private void TempoSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingFromTextBox || !_isInitialized)
                return;
                
            int newValue = (int)e.NewValue;
            _beatTempo = newValue; // Direct update of the value
            TempoTextBox.Text = newValue.ToString();
        }
        
        /// <summary>
        /// Only whole numbers from 40 to 240 are accepted. While typing 90, the "9" is ignored and
        /// "90" is taken; a value outside the range leaves the tempo and the slider as they were.
        /// </summary>
        private void TempoTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingFromSlider || !_isInitialized)
                return;

            if (int.TryParse(TempoTextBox.Text, out int newTempo))
            {
                if (newTempo >= 40 && newTempo <= 240)
                {
                    _beatTempo = newTempo; // Direct update of the value

                    // The flag stops TempoSlider_ValueChanged from rewriting the text while the
                    // user is typing in it.
                    _updatingFromTextBox = true;
                    TempoSlider.Value = newTempo;
                    _updatingFromTextBox = false;
                }
            }
        }
        
        /// <summary>
        /// Typed text that does not parse as an integer is marked handled, so digits reach the box
        /// and letters or signs are dropped.
        /// </summary>
        private void TempoTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only allow numbers to be entered
            e.Handled = !int.TryParse(e.Text, out _);
        }

        /// <summary>
        /// Each of the three selections triggers a full re-read and a dot rebuild. During playback
        /// the counters keep running and wrap at the new _totalBeats.
        /// </summary>
        private void BeatsPerMeasureComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdateSettingsFromUI();
        }
        
        private void MeasuresComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdateSettingsFromUI();
        }
        
        private void SubdivisionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdateSettingsFromUI();
        }
        
        /// <summary>
        /// This handler is not gated by _isInitialized. Setting the canvas size inside
        /// UpdateVisualization raises it again, but that pass sets the same size, so the rebuild
        /// stops there.
        /// </summary>
        private void VisualizationCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateVisualization();
        }
        
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute is required so that the URI is opened by the shell's default handler
            // rather than started as a program file.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
        
        // Language button click handler
        private void LanguageButton_Click(object sender, RoutedEventArgs e)
        {
            // The button caption itself is the language key, so the captions De, Eng, Ru and Esp
            // must match the outer keys of _translations.
            if (sender is Button button)
            {
                _currentLanguage = button.Content.ToString() ?? "De";
                // Translations are applied before the settings are re-read, because
                // UpdateSettingsFromUI matches subdivision text in the new language. In the
                // reverse order, a selected Achtel would no longer match and the subdivision would
                // fall back to 1.
                ApplyTranslations();
                
                // Update combo boxes with translated values
                UpdateSettingsFromUI();
            }
        }
        
        // Apply translations
        private void ApplyTranslations()
        {
            // Only a known language is applied. The status line is reset to the ready text even
            // during a recording or playback, and the stop-playback button reuses the recording
            // stop key.
            if (_translations.TryGetValue(_currentLanguage, out var translation))
            {
                // Main UI elements
                TitleText.Text = GetTranslation("Title");
                SubtitleText.Text = GetTranslation("Subtitle");
                
                TempoLabel.Text = GetTranslation("TempoLabel");
                TimeSignatureLabel.Text = GetTranslation("TimeSignatureLabel");
                MeasuresLabel.Text = GetTranslation("MeasuresLabel");
                SubdivisionLabel.Text = GetTranslation("SubdivisionLabel");
                
                SoundEnabledCheckBox.Content = GetTranslation("SoundCheckbox");
                StartButton.Content = GetTranslation("StartButton");
                StopButton.Content = GetTranslation("StopButton");
                
                // Recording elements
                RecordingTitleText.Text = GetTranslation("RecordingSection");
                RecordingDeviceLabel.Text = GetTranslation("RecordingDevice");
                RecordingVolumeLabel.Text = GetTranslation("RecordingVolume");
                PlaybackVolumeLabel.Text = GetTranslation("PlaybackVolume");
                RecordStartButton.Content = GetTranslation("RecordStartButton");
                RecordStopButton.Content = GetTranslation("RecordStopButton");
                PlayRecordingButton.Content = GetTranslation("PlayRecordingButton");
                SaveRecordingButton.Content = GetTranslation("SaveRecordingButton");
                RecordingStatusText.Text = GetTranslation("ReadyToRecord");
                StopPlaybackButton.Content = GetTranslation("RecordStopButton");
                
                // Update subdivision combo box items
                UpdateSubdivisionComboBoxItems();
            }
        }
        
        /// <summary>
        /// Renames the four items in place by position and keeps the selection, so the item order
        /// must stay Viertel, Achtel, Triolen, 4er-Gruppe as in the markup.
        /// </summary>
        private void UpdateSubdivisionComboBoxItems()
        {
            if (SubdivisionComboBox == null) return;
            
            // Update the combo box items with translated text
            var items = SubdivisionComboBox.Items.OfType<ComboBoxItem>().ToList();
            
            if (items.Count >= 4)
            {
                items[0].Content = GetTranslation("Viertel");
                items[1].Content = GetTranslation("Achtel");
                items[2].Content = GetTranslation("Triolen");
                items[3].Content = GetTranslation("4erGroup");
            }
        }
        
        // Get translation for a key
        private string GetTranslation(string key)
        {
            // Both lookups use the dictionary indexer, so an unknown language or key throws
            // KeyNotFoundException instead of returning a fallback.
            return _translations[_currentLanguage][key];
        }

        // Recording methods

        private void RecordStartButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isRecording) return;
            
            // Stop any ongoing playback
            StopPlayback();
            
            // Playback has been stopped just before this, which disposes the reader that holds the
            // temp file, so the previous take can be deleted and rewritten.
            try
            {
                // Delete existing temp file if exists
                if (System.IO.File.Exists(_tempAudioFile))
                {
                    System.IO.File.Delete(_tempAudioFile);
                }
                
                // Initialize recording device
                _waveIn = new WaveInEvent();
                // The combo box index doubles as the WaveIn device number, as filled in by
                // InitializeRecordingDevices.
                int selectedDevice = RecordingDeviceComboBox.SelectedIndex;
                
                if (selectedDevice < 0) return;
                
                _waveIn.DeviceNumber = selectedDevice;
                // 44.1 kHz, 16-bit stereo. The writer copies this format into the file header, so
                // it must be set before the writer is created.
                _waveIn.WaveFormat = new WaveFormat(44100, 16, 2);
                
                _waveFileWriter = new WaveFileWriter(_tempAudioFile, _waveIn.WaveFormat);
                // The handler is attached after the writer exists and before StartRecording, so
                // every captured buffer has a file to go to.
                _waveIn.DataAvailable += OnDataAvailable;
                
                // Start recording. The flag is set first, so that StopRecording in the catch below
                // also releases the device and the writer when the start fails.
                _isRecording = true;
                _waveIn.StartRecording();
                _recordingStartTime = DateTime.Now;
                
                // Update UI
                RecordStartButton.IsEnabled = false;
                RecordStopButton.IsEnabled = true;
                PlayRecordingButton.IsEnabled = false;
                SaveRecordingButton.IsEnabled = false;
                RecordingStatusText.Text = GetTranslation("RecordingStatus");
                _recordingTimer?.Start();
            }
            catch (Exception ex)
            {
                // A failure shows the message and then goes through the normal stop path.
                MessageBox.Show($"Fehler beim Starten der Aufnahme: {ex.Message}");
                StopRecording();
            }
        }

        /// <summary>
        /// Scales each 16-bit sample by the recording volume and writes only BytesRecorded bytes,
        /// since the buffer can be larger than the captured data. The null check, under the
        /// writer lock, skips buffers that arrive after StopRecording has released the writer.
        /// </summary>
        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            lock (_waveFileWriterLock)
            {
                if (_waveFileWriter != null)
                {
                    for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                    {
                        BitConverter.TryWriteBytes(e.Buffer.AsSpan(i), (short)(BitConverter.ToInt16(e.Buffer, i) * _recordingVolume));
                    }
                    _waveFileWriter.Write(e.Buffer, 0, e.BytesRecorded);
                }
            }
        }

        /// <summary>
        /// Shows wall-clock time since the start, not the length of audio actually written.
        /// </summary>
        private void RecordingTimer_Tick(object? sender, EventArgs e)
        {
            if (_isRecording)
            {
                var elapsed = DateTime.Now - _recordingStartTime;
                RecordingTimeText.Text = FormatTimeSpan(elapsed);
            }
        }

        /// <summary>
        /// Minutes are total minutes, not wrapped at an hour: 75 s gives 01:15 and 3725 s gives
        /// 62:05. Fractions of a second are dropped.
        /// </summary>
        private string FormatTimeSpan(TimeSpan timeSpan)
        {
            return $"{(int)timeSpan.TotalMinutes:D2}:{timeSpan.Seconds:D2}";
        }

        private void RecordStopButton_Click(object sender, RoutedEventArgs e)
        {
            StopRecording();
        }

        /// <summary>
        /// Clears the flag first, then stops and disposes the input before the writer. The capture
        /// thread may still be writing a last buffer, so the writer is released under the writer
        /// lock. Disposing the writer completes the WAV header that playback and saving read.
        /// </summary>
        private void StopRecording()
        {
            if (!_isRecording) return;
            
            _isRecording = false;
            _recordingTimer?.Stop();
            
            if (_waveIn != null)
            {
                _waveIn.StopRecording();
                _waveIn.Dispose();
                _waveIn = null;
            }
            
            lock (_waveFileWriterLock)
            {
                if (_waveFileWriter != null)
                {
                    _waveFileWriter.Dispose();
                    _waveFileWriter = null;
                }
            }
            
            // Update UI
            RecordStartButton.IsEnabled = true;
            RecordStopButton.IsEnabled = false;
            // Play and save become available only if the temp file was actually created.
            PlayRecordingButton.IsEnabled = System.IO.File.Exists(_tempAudioFile);
            SaveRecordingButton.IsEnabled = PlayRecordingButton.IsEnabled;
            RecordingStatusText.Text = GetTranslation("RecordingStopped");
        }

        /// <summary>
        /// Works as a toggle: during playback it stops. Otherwise it opens a fresh reader on the
        /// temp file, so playback always starts from the beginning of the take.
        /// </summary>
        private void PlayRecordingButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isRecording) return;
            
            if (_isPlaybackActive)
            {
                StopPlayback();
                return;
            }
            
            if (!System.IO.File.Exists(_tempAudioFile)) return;
            
            try
            {
                // Stop existing playback
                StopPlayback();
                
                // Start playback. The flag is set first, so that StopPlayback in the catch below
                // also releases the reader and the device when the start fails.
                _isPlaybackActive = true;
                _audioFileReader = new AudioFileReader(_tempAudioFile);
                _playbackDevice = new WaveOutEvent();
                _playbackDevice.Init(_audioFileReader);
                // The stored volume is applied here, so a slider change made while nothing was
                // playing takes effect at start.
                _playbackDevice.Volume = _playbackVolume;
                _playbackDevice.Play();
                
                PlaybackPositionSlider.IsEnabled = true;
                
                // Display playback time
                PlaybackTimeText.Text = $"00:00 / {FormatTimeSpan(_audioFileReader.TotalTime)}";
                RecordingStatusText.Text = GetTranslation("Playing");
                
                // Button state
                StopPlaybackButton.IsEnabled = true;
                PlayRecordingButton.IsEnabled = false;
                
                _playbackTimer?.Start();
                
                // PlaybackStopped is raised when the file ends and after Stop; OnPlaybackStopped
                // then restores the idle state.
                _playbackDevice.PlaybackStopped += OnPlaybackStopped;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Fehler beim Abspielen: {ex.Message}");
                StopPlayback();
            }
        }
        
        private void StopPlaybackButton_Click(object sender, RoutedEventArgs e)
        {
            StopPlayback();
        }
        
        /// <summary>
        /// Clearing _isPlaybackActive first makes every later call return at once, including the
        /// one from OnPlaybackStopped after the Stop below. The device is stopped and disposed
        /// before the reader it plays from.
        /// </summary>
        private void StopPlayback()
        {
            if (!_isPlaybackActive) return;
            
            _isPlaybackActive = false;
            _playbackTimer?.Stop();
            
            if (_playbackDevice != null)
            {
                _playbackDevice.Stop();
                _playbackDevice.Dispose();
                _playbackDevice = null;
            }
            
            if (_audioFileReader != null)
            {
                _audioFileReader.Dispose();
                _audioFileReader = null;
            }
            
            // Update UI
            PlaybackPositionSlider.IsEnabled = false;
            StopPlaybackButton.IsEnabled = false;
            PlayRecordingButton.IsEnabled = true;
            RecordingStatusText.Text = GetTranslation("RecordingStopped");
        }
        
        private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
        {
            // Dispatcher.Invoke runs the reset on the UI thread. Setting the slider to 0 after
            // StopPlayback raises ValueChanged while _audioFileReader is null, so no seek happens.
            Dispatcher.Invoke(() =>
            {
                StopPlayback();
                PlaybackPositionSlider.Value = 0;
            });
        }
        
        /// <summary>
        /// Copies the temp take to a file chosen by the user, overwriting an existing file of that
        /// name. The temp file stays in place for further playback or saves.
        /// </summary>
        private void SaveRecordingButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isRecording || _isSaving) return;
            
            if (!System.IO.File.Exists(_tempAudioFile)) return;
            
            _isSaving = true;
            
            // The suggested file name carries the current date and time to the second, so repeated
            // saves do not clash by default.
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Wave-Dateien (*.wav)|*.wav",
                DefaultExt = ".wav",
                FileName = $"AuraTakt_Aufnahme_{DateTime.Now:yyyyMMdd_HHmmss}.wav"
            };
            
            bool? result = saveDialog.ShowDialog();
            
            if (result == true)
            {
                try
                {
                    System.IO.File.Copy(_tempAudioFile, saveDialog.FileName, true);
                    // The same translated text serves as both the message and the title.
                    MessageBox.Show(GetTranslation("SaveSuccess"), GetTranslation("SaveSuccess"));
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"{GetTranslation("SaveError")}: {ex.Message}", GetTranslation("SaveError"));
                }
            }
            
            _isSaving = false;
        }
        
        /// <summary>
        /// Scales the 0 to 100 slider to 0 to 1, so 65 gives 0.65, while the text shows only the
        /// whole-number part.
        /// </summary>
        private void RecordingVolumeSlider_ValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isInitialized) return;
            
            if (RecordingVolumeText != null)
            {
                var value = (int)e.NewValue;
                RecordingVolumeText.Text = $"{value}%";
                _recordingVolume = (float)e.NewValue / 100.0f;
            }
        }
        
        /// <summary>
        /// Same scaling as for recording, applied at once to the output device if one is open.
        /// </summary>
        private void PlaybackVolumeSlider_ValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isInitialized) return;
            
            if (PlaybackVolumeText != null)
            {
                var value = (int)e.NewValue;
                PlaybackVolumeText.Text = $"{value}%";
                _playbackVolume = (float)e.NewValue / 100.0f;
            }
            
            // Update volume when playback is active
            if (_playbackDevice != null)
            {
                _playbackDevice.Volume = _playbackVolume;
            }
        }
        
        /// <summary>
        /// Seeks only when the user moves the slider, because the playback timer sets
        /// _updatingPlaybackSlider around its own writes. The value is a percentage, so 25 on a 40
        /// s take jumps to 10 s.
        /// </summary>
        private void PlaybackPositionSlider_ValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingPlaybackSlider || _audioFileReader == null) return;
            
            // User wants to jump to a different position
            if (_isPlaybackActive)
            {
                _audioFileReader.CurrentTime = TimeSpan.FromSeconds(_audioFileReader.TotalTime.TotalSeconds * (e.NewValue / 100.0));
            }
        }
        
        private void PlaybackTimer_Tick(object? sender, EventArgs e)
        {
            if (_audioFileReader != null && _isPlaybackActive)
            {
                _updatingPlaybackSlider = true;
                // Progress as a percentage of the total length: 10 s into a 40 s take puts the
                // slider at 25. A take without audio stays at 0, as the slider takes no NaN.
                double progress = _audioFileReader.TotalTime > TimeSpan.Zero ? (_audioFileReader.CurrentTime.TotalSeconds / _audioFileReader.TotalTime.TotalSeconds) * 100 : 0;
                PlaybackPositionSlider.Value = progress;
                _updatingPlaybackSlider = false;
                
                // Update time display
                PlaybackTimeText.Text = $"{FormatTimeSpan(_audioFileReader.CurrentTime)} / {FormatTimeSpan(_audioFileReader.TotalTime)}";
            }
        }
        
        /// <summary>
        /// Deletes the temporary take when the window closes, after stopping a recording or
        /// playback that holds it open. Any failure to delete is swallowed, so closing always goes
        /// ahead.
        /// </summary>
        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            StopRecording();
            StopPlayback();
            
            // Clean up temp file
            if (System.IO.File.Exists(_tempAudioFile))
            {
                try
                {
                    System.IO.File.Delete(_tempAudioFile);
                }
                catch (Exception)
                {
                    // Ignore errors when deleting temp file
                }
            }
        }
    }
}
