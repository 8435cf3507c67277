/*
 * Drives a WPF recorder window that captures from a chosen input device or from system output
 * through loopback, shows a live waveform, spectrum, pitch readout and level meter, saves
 * recordings in several formats and plays them back. OnDataAvailable converts each captured buffer
 * to floats, applies gain and optional filters, fills a shared 2048-slot ring under visualLock,
 * and routes samples to the active sink: a WAV writer or AAC provider directly, or packetQueue,
 * which EncodeLoop drains on a worker task for the MP3 writer and the external encoder process.
 * OnRendering runs once per frame, reads that ring to redraw the displays, and advances the
 * recording clock and playback position. OnRecordClick builds the sinks before starting capture,
 * and StopAll tears capture and encoding down again. StartMonitoring declines while a capture or
 * player exists, and PlayFile and OnRecordClick close the other side first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using App.Resources;
using Caching;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Lame;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace 錄音程式2
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Row shown in recordingsListView. LoadRecordings fills every property with preformatted
        /// text, so the list binds to plain strings and nothing is parsed on display. Name is the
        /// bare file name, which rename, delete, move and playback each combine with outputFolder
        /// to get a path.
        /// </summary>
        public class RecordingItem
        {
            public string Name { get; set; } = StringTable.GetString64();
            public string Duration { get; set; } = StringTable.GetString64();
            public string Date { get; set; } = StringTable.GetString64();
            public string Size { get; set; } = StringTable.GetString64();
        }

        /// <summary>
        /// One captured buffer handed from OnDataAvailable to EncodeLoop through packetQueue.
        /// FloatBuffer holds processed, interleaved samples clamped to -1..1, and Channels tells
        /// EncodeLoop whether each sample must be duplicated into a stereo frame.
        /// </summary>
        public class AudioBufferPacket
        {
            public float[] FloatBuffer { get; set; } = Array.Empty<float>();
            public int Channels { get; set; }
        }

        /// <summary>
        /// Win32 values of the device-change window message and two of its wParam codes; WndProc
        /// compares against them to notice a device being removed or the device tree changing.
        /// </summary>
        const int WM_DEVICECHANGE = 0x0219;
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        const int DBT_DEVNODES_CHANGED = 0x0007;

        /// <summary>
        /// At most one of micCapture and loopbackCapture is set at a time, since OnRecordClick
        /// calls StopCapture first and StartMonitoring returns early when either exists. player and
        /// audioReader belong to the same playback and are disposed together.
        /// </summary>
        WasapiCapture? micCapture; WaveOutEvent? player; AudioFileReader? audioReader; WasapiLoopbackCapture? loopbackCapture;
        /// <summary>
        /// Output sinks for a recording; which one is non-null depends on the chosen format, and
        /// OnDataAvailable and EncodeLoop test them to decide where samples go. StopAll flushes and
        /// disposes them.
        /// </summary>
        WaveFileWriter? waveWriter; LameMP3FileWriter? mp3Writer; Process? encoderProcess;
        /// <summary>
        /// Encoding state for a recording: encodeCts cancels EncodeLoop running as encodeTask,
        /// while aacTask runs the Media Foundation encoder that pulls from aacProvider.
        /// </summary>
        MediaFoundationEncoder? aacEncoder; BlockingWaveProvider? aacProvider; CancellationTokenSource? encodeCts; Task? encodeTask; Task? aacTask;
        /// <summary>
        /// Bridge from the capture callback to EncodeLoop. OnDataAvailable stops adding once 50
        /// packets are waiting, and the queue is drained whenever a recording starts or stops.
        /// </summary>
        ConcurrentQueue<AudioBufferPacket> packetQueue = new ConcurrentQueue<AudioBufferPacket>();
        /// <summary>
        /// Ring of 2048 interleaved left/right samples scaled to 16-bit, written by the capture
        /// callback and OnVisualizerSample and read by the draw methods. visualIndex is the next
        /// slot to write; both are only touched under visualLock.
        /// </summary>
        short[] visualBuffer = new short[2048]; int visualIndex; readonly object visualLock = new object();
        /// <summary>
        /// Smoothed channel peaks in roughly 0..1, written by the audio callbacks and read by
        /// OnRendering for the level meter.
        /// </summary>
        float levelLeft, levelRight;
        /// <summary>
        /// outputFolder is where recordings are written and listed; settingsPath is set in the
        /// constructor to the JSON settings file.
        /// </summary>
        string outputFolder = StringTable.GetString64(), settingsPath = StringTable.GetString64();
        string loopbackDeviceId = StringTable.GetString64();
        /// <summary>
        /// Elapsed recording time is recordedOffset plus recordWatch.Elapsed: pausing adds the
        /// watch's time to the offset and stops it, and resuming restarts the watch from zero.
        /// </summary>
        Stopwatch recordWatch = new Stopwatch(); TimeSpan recordedOffset = TimeSpan.Zero;
        /// <summary>
        /// isRefreshingDevices makes OnDeviceSelectionChanged ignore selection changes while
        /// RefreshDevices rebuilds the combo box.
        /// </summary>
        bool isRecordingPaused, isMonitoring, isRecording, isPlaybackPaused, isSeeking, noiseFilterOn, eqFilterOn, isRefreshingDevices;
        Storyboard? noiseFilterPulse, eqFilterPulse, recordPulse, playPulse;
        /// <summary>
        /// Per-channel biquad filters for the noise and EQ modes, created lazily in OnDataAvailable
        /// at the capture rate and set back to null by StopAll.
        /// </summary>
        BiQuadFilter? highPassLeft, highPassRight, lowPassLeft, lowPassRight, peakLeft, peakRight;
        /// <summary>
        /// volatile because the volume slider writes it on the UI thread while the capture callback
        /// reads it.
        /// </summary>
        volatile float volumeGain = 1f;
        string format = StringTable.GetString2(), bitrate = StringTable.GetString3(), channels = StringTable.GetString4(), sampleRate = StringTable.GetString5();
        /// <summary>
        /// Advanced by 0.15 on each rendered frame; it moves the idle waveform and idle spectrum
        /// animations.
        /// </summary>
        double animationPhase;
        Random random = new Random();
        /// <summary>
        /// Per-bar heights in 0..1 kept between frames, giving live bars their peak-hold falloff
        /// and idle bars their smoothing; the length 80 matches barCount in DrawSpectrum.
        /// </summary>
        readonly float[] spectrumLeft = new float[80], spectrumRight = new float[80];
        ObservableCollection<RecordingItem> recordings = new ObservableCollection<RecordingItem>();
        string language = StringTable.GetString9(), bitsPerSample = StringTable.GetString6();
        bool enableVbr;
        string minBitrate = StringTable.GetString7(), maxBitrate = StringTable.GetString8();
        /// <summary>
        /// LAME VBR quality passed to LameConfig.VBRQuality when VBR is enabled; FormatWindow can
        /// change it.
        /// </summary>
        int vbrQuality = 4;
        /// <summary>
        /// Window height remembered before the advanced toggle switches to SizeToContent, and
        /// restored when it is unchecked.
        /// </summary>
        double savedHeight = 980d;
        /// <summary>
        /// Last frequency and dB shown per channel; UpdatePitchDisplay rebuilds the text only when
        /// a new value moves past a small threshold, so the labels do not change on every frame.
        /// </summary>
        double lastFreqLeft, lastFreqRight, lastDbLeft, lastDbRight;
        /// <summary>
        /// Cached label text shown again on frames where those thresholds are not crossed.
        /// </summary>
        string noteLeftText = StringTable.GetString65(), noteRightText = StringTable.GetString65();
        string pitchLeftText = StringTable.GetString66(), pitchRightText = StringTable.GetString66();
        string dbLeftText = StringTable.GetString67(), dbRightText = StringTable.GetString67();

        /// <summary>
        /// Any failure in InitializeComponent or Media Foundation startup is fatal: the exception
        /// text is written to a file and shown, and the process exits with code 1 before any named
        /// control is used.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();
                MediaFoundationApi.Startup();
            }
            catch (Exception e)
            {
                File.WriteAllText(StringTable.GetString68(), e.ToString());
                MessageBox.Show(e.ToString());
                Environment.Exit(1);
            }
            // Monitoring starts in OnLoaded rather than here because the device-change hook needs
            // the window handle, which exists only after load.
            Loaded += OnLoaded;
            recordingsListView.ItemsSource = recordings;

            // Settings live in a file under the user's local application data folder.
            // LoadSavedFolder returns null when that file is missing or unreadable, and the
            // recordings folder then defaults to a subfolder of the Music folder.
            settingsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString69(), StringTable.GetString70());
            var saved = LoadSavedFolder();
            if (!string.IsNullOrEmpty(saved))
            {
                outputFolder = saved;
            }
            else
            {
                string music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                outputFolder = System.IO.Path.Combine(music, StringTable.GetString71());
            }

            folderPathBox.Text = outputFolder;
            // Devices are listed here and again by SetLanguage just below, which rewrites device
            // names for the chosen language.
            RefreshDevicesAndRecordings();
            SetLanguage(StringTable.GetString9());

            BuildAnimations();
            // OnRendering runs once per WPF frame and does all drawing; OnCloseClick removes it
            // before disposing the audio objects.
            CompositionTarget.Rendering += OnRendering;

            deviceComboBox.SelectionChanged += OnDeviceSelectionChanged;
        }

        /// <summary>
        /// Builds the pulsing storyboards used while recording and playing: each animates its
        /// button's target property from 1.0 to 0.3 over 0.6 s and back with a sine ease, repeating
        /// until stopped.
        /// </summary>
        void BuildAnimations()
        {
            DoubleAnimation recordAnimation = new DoubleAnimation { From = 1.0, To = 0.3, Duration = TimeSpan.FromSeconds(0.6), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            recordAnimation.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
            recordPulse = new Storyboard();
            Storyboard.SetTarget(recordAnimation, recordStartButton);
            Storyboard.SetTargetProperty(recordAnimation, new PropertyPath(StringTable.GetString72()));
            recordPulse.Children.Add(recordAnimation);

            DoubleAnimation playAnimation = new DoubleAnimation { From = 1.0, To = 0.3, Duration = TimeSpan.FromSeconds(0.6), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            playAnimation.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
            playPulse = new Storyboard();
            Storyboard.SetTarget(playAnimation, playButton);
            Storyboard.SetTargetProperty(playAnimation, new PropertyPath(StringTable.GetString72()));
            playPulse.Children.Add(playAnimation);
        }

        void RefreshDevicesAndRecordings()
        {
            RefreshDevices();
            LoadRecordings();
        }

        /// <summary>
        /// Reopens monitoring on the newly chosen device. Changes are ignored while the list is
        /// being rebuilt, before load, and during a recording. StopCapture does not restart
        /// monitoring here because nothing was recording, so StartMonitoring is called explicitly.
        /// </summary>
        void OnDeviceSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (isRefreshingDevices) return;
            if (!IsLoaded) return;
            if (isRecording) return;
            if (isMonitoring)
            {
                StopCapture();
                StartMonitoring();
            }
        }

        /// <summary>
        /// Lets the window be dragged by pressing the left button within its top 40 pixels; presses
        /// lower down are left to the controls.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                if (e.GetPosition(this).Y < 40)
                {
                    DragMove();
                }
            }
        }

        void OnMinimizeClick(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        void OnMaximizeClick(object? sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>
        /// Unhooks rendering first so no frame draws against objects being disposed, then stops
        /// capture with monitoring suppressed, releases playback and shuts Media Foundation down,
        /// ignoring errors there so the window still closes.
        /// </summary>
        void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            CompositionTarget.Rendering -= OnRendering;
            if (recordWatch.IsRunning) recordWatch.Stop();
            StopAll(true);
            if (player != null) { player.Stop(); player.Dispose(); }
            if (audioReader != null) audioReader.Dispose();
            try { MediaFoundationApi.Shutdown(); } catch { }
            Close();
        }

        void OnInfoClick(object? sender, RoutedEventArgs e)
        {
            string text = language == StringTable.GetString9() ? StringTable.GetString74() : StringTable.GetString73();
            string caption = language == StringTable.GetString9() ? StringTable.GetString76() : StringTable.GetString75();
            MessageBox.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Toggles the noise filter. Noise and EQ modes are exclusive: turning one on first
        /// switches the other off through its own handler, and since that handler finds this mode
        /// already off, the calls go no deeper. OnDataAvailable reads the flag on its next buffer.
        /// </summary>
        void OnNoiseFilterClick(object? sender, RoutedEventArgs? e)
        {
            if (eqFilterOn)
            {
                OnEqFilterClick(null, null);
            }
            noiseFilterOn = !noiseFilterOn;
            if (noiseFilterOn)
            {
                noiseFilterButton.Content = language == StringTable.GetString9() ? StringTable.GetString78() : StringTable.GetString77();
                noiseFilterButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString79()));
                noiseFilterButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString80()));
                noiseFilterButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString80()));
                // The pulse storyboard is built once and reused; it fades the button's opacity
                // between 1.0 and 0.2 each second until stopped.
                if (noiseFilterPulse == null)
                {
                    noiseFilterPulse = new Storyboard();
                    DoubleAnimation animation = new DoubleAnimation { From = 1.0, To = 0.2, Duration = new Duration(TimeSpan.FromSeconds(1)), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
                    Storyboard.SetTarget(animation, noiseFilterButton);
                    Storyboard.SetTargetProperty(animation, new PropertyPath(OpacityProperty));
                    noiseFilterPulse.Children.Add(animation);
                }
                noiseFilterPulse.Begin();
            }
            else
            {
                noiseFilterButton.Content = language == StringTable.GetString9() ? StringTable.GetString82() : StringTable.GetString81();
                noiseFilterButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString79()));
                noiseFilterButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString83()));
                noiseFilterButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString84()));
                // After the pulse is stopped the opacity is set back to 1 so the button is not
                // left dimmed.
                noiseFilterPulse?.Stop();
                noiseFilterButton.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Mirror of OnNoiseFilterClick for the EQ mode. In OnDataAvailable the EQ mode runs the
        /// same high-pass and low-pass chain as the noise mode and adds the 900 Hz peaking stage on
        /// top.
        /// </summary>
        void OnEqFilterClick(object? sender, RoutedEventArgs? e)
        {
            if (noiseFilterOn)
            {
                OnNoiseFilterClick(null, null);
            }
            eqFilterOn = !eqFilterOn;
            if (eqFilterOn)
            {
                eqFilterButton.Content = language == StringTable.GetString9() ? StringTable.GetString86() : StringTable.GetString85();
                eqFilterButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString79()));
                eqFilterButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString87()));
                eqFilterButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString87()));
                if (eqFilterPulse == null)
                {
                    eqFilterPulse = new Storyboard();
                    DoubleAnimation animation = new DoubleAnimation { From = 1.0, To = 0.2, Duration = new Duration(TimeSpan.FromSeconds(1)), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
                    Storyboard.SetTarget(animation, eqFilterButton);
                    Storyboard.SetTargetProperty(animation, new PropertyPath(OpacityProperty));
                    eqFilterPulse.Children.Add(animation);
                }
                eqFilterPulse.Begin();
            }
            else
            {
                eqFilterButton.Content = language == StringTable.GetString9() ? StringTable.GetString89() : StringTable.GetString88();
                eqFilterButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString79()));
                eqFilterButton.Foreground = Brushes.White;
                eqFilterButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString90()));
                eqFilterPulse?.Stop();
                eqFilterButton.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Switches between the two language values; SetLanguage relabels every control and the
        /// device list.
        /// </summary>
        void OnLanguageClick(object? sender, RoutedEventArgs e)
        {
            if (language == StringTable.GetString9()) SetLanguage(StringTable.GetString91());
            else SetLanguage(StringTable.GetString9());
        }

        /// <summary>
        /// Opens the modal FormatWindow seeded with every current setting. Only a true dialog
        /// result copies the nine chosen values back; cancelling keeps the old ones. Exceptions
        /// from the dialog are shown in a message box rather than propagated.
        /// </summary>
        void OnFormatClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                FormatWindow formatWindow = new FormatWindow(format, bitrate, channels, sampleRate, bitsPerSample, language, enableVbr, minBitrate, maxBitrate, vbrQuality);
                formatWindow.Owner = this;
                if (formatWindow.ShowDialog() == true)
                {
                    format = formatWindow.SelectedFormat;
                    bitrate = formatWindow.SelectedBitrate;
                    channels = formatWindow.SelectedChannels;
                    sampleRate = formatWindow.SelectedSampleRate;
                    bitsPerSample = formatWindow.SelectedBitsPerSample;
                    enableVbr = formatWindow.SelectedEnableVBR;
                    minBitrate = formatWindow.SelectedMinBitrate;
                    maxBitrate = formatWindow.SelectedMaxBitrate;
                    vbrQuality = formatWindow.SelectedVBRQuality;
                    UpdateFormatText();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), StringTable.GetString92(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the one-line format summary. The MP3 branch shows either the VBR range and
        /// quality or the fixed bitrate, the WAV branch shows bit depth, the AAC branch shows
        /// bitrate, and any other format shows only rate and channels.
        /// </summary>
        void UpdateFormatText()
        {
            // Returns without effect when the text block is not available.
            if (formatTextBlock == null) return;
            string channelText = channels == StringTable.GetString20() ? (language == StringTable.GetString9() ? StringTable.GetString94() : StringTable.GetString20()) : (language == StringTable.GetString9() ? StringTable.GetString93() : StringTable.GetString4());
            // Integer division truncates: a sample rate of 44100 shows as 44 and 48000 as 48.
            // int.Parse throws if sampleRate is not a number.
            int kHz = int.Parse(sampleRate) / 1000;
            if (format == StringTable.GetString2())
            {
                if (enableVbr) formatTextBlock.Text = $"{StringTable.GetString95()}{minBitrate}{StringTable.GetString96()}{maxBitrate}{StringTable.GetString97()}{vbrQuality}{StringTable.GetString98()}{kHz}{StringTable.GetString99()}{channelText}";
                else formatTextBlock.Text = $"{StringTable.GetString100()}{bitrate}{StringTable.GetString101()}{kHz}{StringTable.GetString99()}{channelText}";
            }
            else if (format == StringTable.GetString10())
            {
                formatTextBlock.Text = $"{StringTable.GetString102()}{bitsPerSample}{StringTable.GetString103()}{kHz}{StringTable.GetString99()}{channelText}";
            }
            else if (format == StringTable.GetString13())
            {
                formatTextBlock.Text = $"{StringTable.GetString104()}{bitrate}{StringTable.GetString101()}{kHz}{StringTable.GetString99()}{channelText}";
            }
            else
            {
                formatTextBlock.Text = $"{StringTable.GetString105()}{kHz}{StringTable.GetString99()}{channelText}";
            }
        }

        /// <summary>
        /// Sets language first, because UpdateFormatText and UpdateRecordButton pick their strings
        /// from that field. Then every fixed control is relabelled, and finally RefreshDevices
        /// rewrites the device names for the new language.
        /// </summary>
        void SetLanguage(string lang)
        {
            language = lang;
            if (lang == StringTable.GetString9())
            {
                languageButton.Content = StringTable.GetString91();
                modeLabel.Text = StringTable.GetString106();
                browseFolderButton.Content = StringTable.GetString107();
                headerTextBlock.Text = StringTable.GetString108();
                noiseFilterButton.Content = noiseFilterOn ? StringTable.GetString78() : StringTable.GetString82();
                eqFilterButton.Content = eqFilterOn ? StringTable.GetString86() : StringTable.GetString89();
                UpdateFormatText();
                nameColumn.Header = StringTable.GetString109();
                durationColumn.Header = StringTable.GetString110();
                dateColumn.Header = StringTable.GetString111();
                sizeColumn.Header = StringTable.GetString112();
                renameMenuItem.Header = StringTable.GetString180();
                deleteMenuItem.Header = StringTable.GetString190();
                moveMenuItem.Header = StringTable.GetString230();
                UpdateRecordButton();
            }
            else
            {
                languageButton.Content = StringTable.GetString113();
                modeLabel.Text = StringTable.GetString114();
                browseFolderButton.Content = StringTable.GetString115();
                headerTextBlock.Text = StringTable.GetString116();
                noiseFilterButton.Content = noiseFilterOn ? StringTable.GetString77() : StringTable.GetString81();
                eqFilterButton.Content = eqFilterOn ? StringTable.GetString85() : StringTable.GetString88();
                UpdateFormatText();
                nameColumn.Header = StringTable.GetString117();
                durationColumn.Header = StringTable.GetString118();
                dateColumn.Header = StringTable.GetString119();
                sizeColumn.Header = StringTable.GetString120();
                renameMenuItem.Header = StringTable.GetString179();
                deleteMenuItem.Header = StringTable.GetString189();
                moveMenuItem.Header = StringTable.GetString229();
                UpdateRecordButton();
            }
            RefreshDevices();
        }

        /// <summary>
        /// Rebuilds the device list while keeping the user's choice. The loopback entry always
        /// comes first, followed by active capture endpoints numbered from 1, each tagged with its
        /// device ID. The previous selection is found again by tag, then by index, and otherwise
        /// the first entry is chosen.
        /// </summary>
        void RefreshDevices()
        {
            if (deviceComboBox == null) return;
            // Set before the items are touched so that selection changes raised by clearing and by
            // restoring the selection are ignored.
            isRefreshingDevices = true;
            int previousIndex = deviceComboBox.SelectedIndex;
            string? previousTag = null;
            if (deviceComboBox.SelectedItem is ComboBoxItem selected) previousTag = selected.Tag as string;
            else if (previousIndex >= 0 && previousIndex < deviceComboBox.Items.Count) previousTag = (deviceComboBox.Items[previousIndex] as ComboBoxItem)?.Tag as string;
            // Detached during the rebuild and reattached at the end, so clearing and refilling the
            // items does not raise it.
            deviceComboBox.SelectionChanged -= OnDeviceSelectionChanged;
            deviceComboBox.Items.Clear();

            string loopbackLabel = language == StringTable.GetString9() ? StringTable.GetString122() : StringTable.GetString121();
            // The loopback item is tagged with a fixed StringTable value rather than a device ID;
            // StartMonitoring and OnRecordClick compare the selected tag with that value to choose
            // loopback capture.
            deviceComboBox.Items.Add(new ComboBoxItem { Content = StringTable.GetString123() + loopbackLabel, Tag = StringTable.GetString124() });

            int number = 1;
            try
            {
                var enumerator = new MMDeviceEnumerator();
                foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                {
                    string deviceName = device.FriendlyName;
                    // Device names are rewritten through ten paired replacements, applied in one
                    // direction for one language and in the opposite direction otherwise.
                    if (language == StringTable.GetString91())
                    {
                        deviceName = deviceName
                         .Replace(StringTable.GetString125(), StringTable.GetString126())
                         .Replace(StringTable.GetString127(), StringTable.GetString128())
                         .Replace(StringTable.GetString129(), StringTable.GetString130())
                         .Replace(StringTable.GetString131(), StringTable.GetString132())
                         .Replace(StringTable.GetString133(), StringTable.GetString134())
                         .Replace(StringTable.GetString135(), StringTable.GetString136())
                         .Replace(StringTable.GetString137(), StringTable.GetString138())
                         .Replace(StringTable.GetString139(), StringTable.GetString140())
                         .Replace(StringTable.GetString141(), StringTable.GetString142())
                         .Replace(StringTable.GetString143(), StringTable.GetString144());
                    }
                    else
                    {
                        deviceName = deviceName
                         .Replace(StringTable.GetString126(), StringTable.GetString125())
                         .Replace(StringTable.GetString128(), StringTable.GetString127())
                         .Replace(StringTable.GetString130(), StringTable.GetString129())
                         .Replace(StringTable.GetString132(), StringTable.GetString131())
                         .Replace(StringTable.GetString134(), StringTable.GetString133())
                         .Replace(StringTable.GetString136(), StringTable.GetString135())
                         .Replace(StringTable.GetString138(), StringTable.GetString137())
                         .Replace(StringTable.GetString140(), StringTable.GetString139())
                         .Replace(StringTable.GetString142(), StringTable.GetString141())
                         .Replace(StringTable.GetString144(), StringTable.GetString143());
                    }
                    // Display text is the running number, a separator and the name; the Tag
                    // carries the endpoint ID that capture creation passes to GetDevice.
                    deviceComboBox.Items.Add(new ComboBoxItem { Content = $"{number}{StringTable.GetString145()}{deviceName}", Tag = device.ID });
                    number++;
                }
            }
            catch { }

            // Enumeration errors are swallowed above, leaving whatever items were added before the
            // failure, at least the loopback entry, for the restore below.
            bool restored = false;
            if (previousTag != null)
            {
                foreach (ComboBoxItem item in deviceComboBox.Items)
                {
                    if (item.Tag as string == previousTag)
                    {
                        deviceComboBox.SelectedItem = item;
                        restored = true;
                        break;
                    }
                }
            }

            // Falling back to the old index can select a different device when the list changed:
            // if entry 2 disappeared, index 2 now points at what used to be entry 3.
            if (!restored)
            {
                if (previousIndex >= 0 && previousIndex < deviceComboBox.Items.Count) deviceComboBox.SelectedIndex = previousIndex;
                else if (deviceComboBox.Items.Count > 0) deviceComboBox.SelectedIndex = 0;
            }

            deviceComboBox.SelectionChanged += OnDeviceSelectionChanged;

            // If the monitored device was not found again, monitoring is reopened on the new
            // selection; when it was restored, the running capture is left untouched.
            if (isMonitoring && IsLoaded && !restored)
            {
                StopCapture();
                StartMonitoring();
            }

            // The flag is cleared at Background priority, so it stays set until higher-priority
            // work queued by the rebuild has run.
            Dispatcher.BeginInvoke(new Action(() => { isRefreshingDevices = false; }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Uses a save dialog as a folder picker: only the directory of the chosen file name is
        /// kept and the name itself is discarded. The folder is then saved to settings and the list
        /// reloaded from it.
        /// </summary>
        void OnBrowseFolderClick(object? sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                InitialDirectory = outputFolder,
                Title = language == StringTable.GetString9() ? StringTable.GetString147() : StringTable.GetString146(),
                FileName = language == StringTable.GetString9() ? StringTable.GetString149() : StringTable.GetString148(),
                CheckPathExists = true
            };
            if (dialog.ShowDialog(this) == true)
            {
                outputFolder = System.IO.Path.GetDirectoryName(dialog.FileName) ?? outputFolder;
                folderPathBox.Text = outputFolder;
                SaveSettings();
                LoadRecordings();
            }
        }

        /// <summary>
        /// Reads the saved recordings folder from the JSON settings file. A missing file, parse
        /// error or absent property yields null, which the constructor treats as no saved folder.
        /// </summary>
        string? LoadSavedFolder()
        {
            try
            {
                if (File.Exists(settingsPath))
                {
                    string text = File.ReadAllText(settingsPath);
                    using JsonDocument doc = JsonDocument.Parse(text);
                    if (doc.RootElement.TryGetProperty(StringTable.GetString150(), out JsonElement element))
                    {
                        return element.GetString();
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Writes outputFolder to the settings file, creating its directory first. Failures are
        /// swallowed, so the folder choice then lasts only for this session.
        /// </summary>
        void SaveSettings()
        {
            try
            {
                string? dir = System.IO.Path.GetDirectoryName(settingsPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                string json = JsonSerializer.Serialize(new Wrapper<string>(outputFolder));
                File.WriteAllText(settingsPath, json);
            }
            catch { }
        }

        /// <summary>
        /// Returns the Tag of the selected item, falling back to the item at SelectedIndex, and the
        /// StringTable default when nothing is selected or the tag is not a string.
        /// </summary>
        string SelectedDeviceId()
        {
            string deviceId = StringTable.GetString64();
            if (deviceComboBox.SelectedItem is ComboBoxItem selected && selected.Tag is string tag) deviceId = tag;
            else if (deviceComboBox.SelectedIndex >= 0 && deviceComboBox.SelectedIndex < deviceComboBox.Items.Count)
            {
                if (deviceComboBox.Items[deviceComboBox.SelectedIndex] is ComboBoxItem item && item.Tag is string itemTag) deviceId = itemTag;
            }
            return deviceId;
        }

        /// <summary>
        /// Opens a capture for live display only; with no writer set, OnDataAvailable just updates
        /// the visuals. It does nothing while any capture or playback is open, so calls from
        /// several places cannot stack captures. On failure the error text goes to a log file, the
        /// field is cleared and isMonitoring stays false.
        /// </summary>
        void StartMonitoring()
        {
            if (micCapture != null || loopbackCapture != null || player != null) return;
            string deviceId = SelectedDeviceId();
            if (deviceId == StringTable.GetString124())
            {
                try
                {
                    loopbackCapture = new WasapiLoopbackCapture();
                    // The default render endpoint's ID is kept so OnDeviceLost can check that
                    // device's state during loopback capture.
                    loopbackDeviceId = WasapiLoopbackCapture.GetDefaultLoopbackCaptureDevice().ID;
                    loopbackCapture.DataAvailable += OnDataAvailable;
                    loopbackCapture.StartRecording();
                    isMonitoring = true;
                    UpdateRecordButton();
                }
                catch (Exception ex)
                {
                    string message = language == StringTable.GetString9() ? StringTable.GetString152() + ex.Message : StringTable.GetString151() + ex.Message;
                    File.WriteAllText(StringTable.GetString153(), message);
                    loopbackCapture = null;
                }
            }
            else
            {
                try
                {
                    var enumerator = new MMDeviceEnumerator();
                    var device = enumerator.GetDevice(deviceId);

                    micCapture = new WasapiCapture(device);
                    micCapture.DataAvailable += OnDataAvailable;
                    micCapture.StartRecording();
                    isMonitoring = true;
                    UpdateRecordButton();
                }
                catch (Exception ex)
                {
                    string message = language == StringTable.GetString9() ? StringTable.GetString155() + ex.Message : StringTable.GetString154() + ex.Message;
                    File.WriteAllText(StringTable.GetString153(), message);
                    micCapture = null;
                }
            }
        }

        /// <summary>
        /// Hooks WndProc onto the window's message loop, which needs the handle that exists only
        /// once loaded, then starts monitoring the selected device.
        /// </summary>
        void OnLoaded(object? sender, RoutedEventArgs e)
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source?.AddHook(WndProc);
            StartMonitoring();
        }

        /// <summary>
        /// Reacts to device-change messages only while capturing. The handling is posted to the
        /// dispatcher so the message returns at once; handled is left false and zero returned, so
        /// WPF still processes the message.
        /// </summary>
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                if (isRecording || isMonitoring)
                {
                    int code = wParam.ToInt32();
                    if (code == DBT_DEVICEREMOVECOMPLETE || code == DBT_DEVNODES_CHANGED)
                    {
                        Dispatcher.BeginInvoke(new Action(OnDeviceLost));
                    }
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Decides whether a device-change notice affects the device in use and, if it does, tears
        /// the capture down and warns the user. It runs later than the message, so it first checks
        /// that capture is still active.
        /// </summary>
        void OnDeviceLost()
        {
            if (!isRecording && !isMonitoring) return;
            // The messages come for every device. While the device in use is still active only the
            // list is refreshed, so the capture goes on and a new device can be chosen.
            try
            {
                // During loopback the saved render-device ID is checked, otherwise the selected
                // capture device. A device that is gone either makes GetDevice throw or reports a
                // non-active state; both cases fall through to the teardown below.
                string deviceId = loopbackCapture != null ? loopbackDeviceId : SelectedDeviceId();
                if (new MMDeviceEnumerator().GetDevice(deviceId).State == DeviceState.Active) { RefreshDevices(); return; }
            }
            catch { }
            // The record button is disabled and the title shows a notice while teardown and the
            // list refresh run; both are restored before the warning box appears.
            recordStartButton.IsEnabled = false;
            Title = language == StringTable.GetString9() ? StringTable.GetString157() : StringTable.GetString156();
            StopAll(true);
            RefreshDevices();
            recordStartButton.IsEnabled = true;
            Title = language == StringTable.GetString9() ? StringTable.GetString106() : StringTable.GetString158();
            MessageBox.Show(language == StringTable.GetString9() ? StringTable.GetString160() : StringTable.GetString159(), StringTable.GetString161(), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Stops capture and encoding and returns the controls to idle. Captures are stopped and
        /// unhooked first so no callback writes into a sink, then the encoder tasks are ended, then
        /// the queue is drained, the writers are flushed and disposed, and the external encoder is
        /// closed.
        /// </summary>
        void StopAll(bool suppressMonitoring)
        {
            // A paused recording is resumed through OnPauseClick so isRecordingPaused is false for
            // the next session; the filters are switched off through their handlers so the button
            // labels and pulses reset too.
            if (isRecordingPaused) OnPauseClick(null, null);
            if (noiseFilterOn) OnNoiseFilterClick(null, null);
            if (eqFilterOn) OnEqFilterClick(null, null);
            if (isRecording) recordWatch.Stop();

            if (loopbackCapture != null)
            {
                try { loopbackCapture.StopRecording(); } catch { }
                loopbackCapture.DataAvailable -= OnDataAvailable; loopbackCapture.Dispose(); loopbackCapture = null;
            }

            if (micCapture != null)
            {
                try { micCapture.StopRecording(); } catch { }
                micCapture.DataAvailable -= OnDataAvailable; micCapture.Dispose(); micCapture = null;
            }
            highPassLeft = highPassRight = lowPassLeft = lowPassRight = peakLeft = peakRight = null;

            // Completing the provider lets the AAC encoder reach end of stream. Cancel then stops
            // the loop, and the 3000 ms cap limits how long closing can block on both tasks.
            if (aacProvider != null) aacProvider.Complete();
            if (encodeCts != null)
            {
                encodeCts.Cancel();
                Task.WaitAll(new[] { encodeTask!, aacTask ?? Task.CompletedTask }, 3000);
                encodeCts.Dispose();
                encodeCts = null; encodeTask = null; aacTask = null;
            }
            // Drained after the encoder tasks have stopped, so leftover packets cannot reach the
            // next recording's writer.
            while (packetQueue.TryDequeue(out _)) { }
            aacProvider = null; aacEncoder = null;

            // Disposing the writers finalises their files; for the WAV writer that is when the
            // header's length fields are written.
            if (waveWriter != null) { waveWriter.Flush(); waveWriter.Dispose(); waveWriter = null; }
            if (mp3Writer != null) { mp3Writer.Flush(); mp3Writer.Dispose(); mp3Writer = null; }
            if (encoderProcess != null)
            {
                // Closing the process's standard input signals end of data; the process then gets
                // one second to finish before being killed. Errors are ignored so teardown always
                // continues.
                try { encoderProcess.StandardInput.BaseStream.Flush(); encoderProcess.StandardInput.BaseStream.Close(); encoderProcess.WaitForExit(1000); if (!encoderProcess.HasExited) encoderProcess.Kill(); } catch { }
                encoderProcess.Dispose(); encoderProcess = null;
            }

            // Captured before the flags are reset, because it decides below whether the list is
            // reloaded and monitoring restarted.
            bool wasRecording = isRecording;
            isMonitoring = false; isRecording = false;
            // Every control disabled by OnRecordClick is enabled again, and the playback pause and
            // stop buttons are disabled.
            recordStartButton.IsEnabled = true; pausePlaybackButton.IsEnabled = false; stopPlaybackButton.IsEnabled = false;
            deviceComboBox.IsEnabled = true; formatButton.IsEnabled = true; recordButton.IsEnabled = true;
            UpdateRecordButton();
            // Styles are looked up by StringTable keys; FindResource throws if a key is missing.
            recordButton.Style = (Style)FindResource(StringTable.GetString162());
            recordStartButton.Style = (Style)FindResource(StringTable.GetString163());
            SetPauseIconColor(Color.FromRgb(0, 229, 255));
            recordPulse?.Stop();
            recordStartButton.Opacity = 1.0; recordButton.Opacity = 1.0;

            if (wasRecording) LoadRecordings();

            // Monitoring restarts only after a recording. On device loss suppressMonitoring stops
            // it from reopening a missing device, and on close from opening one again.
            if (!suppressMonitoring && wasRecording) StartMonitoring();
        }

        /// <summary>
        /// Stops capture without suppressing monitoring, so StopAll restarts it if a recording was
        /// running.
        /// </summary>
        void StopCapture()
        {
            StopAll(false);
        }

        /// <summary>
        /// Starts a new recording with the selected device and format. Playback is released and any
        /// capture stopped first; then the capture is created but not started, the sink for the
        /// format is prepared, and only then does capture start, so the first buffer already has a
        /// destination. Any exception shows a message and StopCapture tears down whatever was
        /// built.
        /// </summary>
        void OnRecordClick(object? sender, RoutedEventArgs e)
        {
            if (player != null)
            {
                player.Stop();
                player.Dispose();
                player = null;
            }
            if (audioReader != null)
            {
                audioReader.Dispose();
                audioReader = null;
            }

            StopCapture();

            if (!Directory.Exists(outputFolder)) Directory.CreateDirectory(outputFolder);
            string extension = format.ToLower();
            // The file name is a StringTable prefix, the current local time in a StringTable
            // format, a separator, and the lower-cased format name as the extension.
            string outPath = System.IO.Path.Combine(outputFolder, $"{StringTable.GetString164()}{DateTime.Now.ToString(StringTable.GetString165())}{StringTable.GetString166()}{extension}");
            string deviceId = SelectedDeviceId();

            // Replaced below by the device's own rate, so every encoder is configured at the rate
            // the samples arrive in.
            int captureRate = 44100;
            try
            {
                if (deviceId == StringTable.GetString124())
                {
                    loopbackCapture = new WasapiLoopbackCapture();
                    loopbackDeviceId = WasapiLoopbackCapture.GetDefaultLoopbackCaptureDevice().ID;
                    loopbackCapture.DataAvailable += OnDataAvailable;
                    captureRate = loopbackCapture.WaveFormat.SampleRate;
                }
                else
                {
                    var enumerator = new MMDeviceEnumerator();
                    var device = enumerator.GetDevice(deviceId);
                    micCapture = new WasapiCapture(device);
                    micCapture.DataAvailable += OnDataAvailable;
                    captureRate = micCapture.WaveFormat.SampleRate;
                }

                // Leftover packets from a previous session are discarded before the new sink
                // exists.
                while (packetQueue.TryDequeue(out _)) { }

                if (format == StringTable.GetString10())
                {
                    // WAV is written in the capture's own format, so OnDataAvailable can write
                    // each processed buffer with its original byte count.
                    WaveFormat waveFormat = deviceId == StringTable.GetString124() ? loopbackCapture!.WaveFormat : micCapture!.WaveFormat;
                    waveWriter = new WaveFileWriter(outPath, waveFormat);
                }
                else
                {
                    // Every non-WAV format is written as stereo; mono captures are duplicated into
                    // both channels by OnDataAvailable for AAC and by EncodeLoop for MP3 and the
                    // external encoder.
                    int channelCount = 2;
                    if (format == StringTable.GetString2())
                    {
                        // new WaveFormat(rate, 2) is 16-bit PCM stereo, which matches the 16-bit
                        // frames EncodeLoop builds when no encoder process exists.
                        var waveFormat = new WaveFormat(captureRate, channelCount);
                        if (enableVbr)
                        {
                            var config = new LameConfig();
                            config.VBR = VBRMode.Default;
                            // Minimum, maximum and quality come from the format dialog; int.Parse
                            // throws on a non-numeric value, which lands in the catch below.
                            config.VBRMinimumRateKbps = int.Parse(minBitrate);
                            config.VBRMaximumRateKbps = int.Parse(maxBitrate);
                            config.VBRQuality = vbrQuality;
                            mp3Writer = new LameMP3FileWriter(outPath, waveFormat, config);
                        }
                        else
                        {
                            mp3Writer = new LameMP3FileWriter(outPath, waveFormat, int.Parse(bitrate));
                        }
                    }
                    else if (format == StringTable.GetString11())
                    {
                        // The external encoder receives raw PCM on standard input. Its arguments
                        // carry channel count, bit depth, rate and output path, and EncodeLoop
                        // produces samples at the depth it reads from bitsPerSample.
                        int bits = 16;
                        int.TryParse(bitsPerSample, out bits);
                        string args = $"{StringTable.GetString167()}{channelCount}{StringTable.GetString168()}{bits}{StringTable.GetString169()}{captureRate}{StringTable.GetString170()}{outPath}{StringTable.GetString171()}";
                        encoderProcess = Process.Start(new ProcessStartInfo { FileName = StringTable.GetString172(), Arguments = args, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true });
                    }
                    else if (format == StringTable.GetString13())
                    {
                        var waveFormat = new WaveFormat(captureRate, channelCount);
                        aacProvider = new BlockingWaveProvider(waveFormat);
                        // The dialog's bitrate is in kbps and Media Foundation takes bits per
                        // second, so 192 becomes 192000. SelectMediaType picks an AAC media type
                        // for that format and bitrate.
                        int aacBitrate = int.Parse(bitrate) * 1000;
                        var mediaType = MediaFoundationEncoder.SelectMediaType(AudioSubtypes.MFAudioFormat_AAC, waveFormat, aacBitrate);
                        aacEncoder = new MediaFoundationEncoder(mediaType);
                        // Locals are captured so the task keeps using this session's encoder and
                        // provider after StopAll sets the fields to null.
                        var encoder = aacEncoder;
                        var provider = aacProvider;
                        // Encode blocks, pulling from the provider until it is completed; errors
                        // go to a log file and the encoder is disposed on every exit from the
                        // task.
                        aacTask = Task.Run(() =>
                        {
                            try { encoder.Encode(outPath, provider); }
                            catch (Exception ex) { File.WriteAllText(StringTable.GetString228(), ex.ToString()); }
                            finally { encoder.Dispose(); }
                        });
                    }
                    // This runs for every non-WAV format, including AAC. StopAll cancels the loop
                    // and waits for it and for the AAC encoder task.
                    encodeCts = new CancellationTokenSource();
                    encodeTask = Task.Run(() => EncodeLoop(encodeCts.Token), encodeCts.Token);
                }
                // Starting capture is the last setup step, after the writers and tasks above
                // exist.
                if (deviceId == StringTable.GetString124()) loopbackCapture!.StartRecording();
                else micCapture!.StartRecording();

                // The clock starts at zero, and the controls that could change device or format or
                // start another recording stay disabled until StopAll enables them.
                isRecordingPaused = false; isRecording = true;
                recordedOffset = TimeSpan.Zero;
                recordWatch.Restart();
                recordStartButton.IsEnabled = false; pausePlaybackButton.IsEnabled = true; stopPlaybackButton.IsEnabled = true;
                deviceComboBox.IsEnabled = false; formatButton.IsEnabled = false;
                recordButton.IsEnabled = false;
                recordPulse?.Begin();
                UpdateRecordButton();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, StringTable.GetString173(), MessageBoxButton.OK, MessageBoxImage.Error);
                StopCapture();
            }
        }

        /// <summary>
        /// Pauses or resumes whichever is active, checking playback before recording. A paused
        /// recording stops the capture itself, and OnDataAvailable also checks isRecordingPaused
        /// before writing. Example: 10 s recorded, pause, resume, 5 s more shows 15 s, because 10 s
        /// went into recordedOffset and the watch restarted from zero.
        /// </summary>
        void OnPauseClick(object? sender, RoutedEventArgs? e)
        {
            if (player != null && player.PlaybackState != PlaybackState.Stopped)
            {
                if (player.PlaybackState == PlaybackState.Playing)
                {
                    player.Pause();
                    isPlaybackPaused = true;
                    SetPauseIconColor(Color.FromRgb(160, 160, 165));
                    playPulse?.Pause();
                }
                else if (player.PlaybackState == PlaybackState.Paused)
                {
                    player.Play();
                    isPlaybackPaused = false;
                    SetPauseIconColor(Color.FromRgb(0, 229, 255));
                    playPulse?.Resume();
                }
            }
            else if (isRecording)
            {
                if (!isRecordingPaused)
                {
                    isRecordingPaused = true;
                    recordedOffset += recordWatch.Elapsed;
                    recordWatch.Stop();
                    if (loopbackCapture != null) loopbackCapture.StopRecording();
                    if (micCapture != null) micCapture.StopRecording();
                    SetPauseIconColor(Color.FromRgb(160, 160, 165));
                }
                else
                {
                    isRecordingPaused = false;
                    recordWatch.Restart();
                    if (loopbackCapture != null) loopbackCapture.StartRecording();
                    if (micCapture != null) micCapture.StartRecording();
                    SetPauseIconColor(Color.FromRgb(0, 229, 255));
                }
            }
        }

        /// <summary>
        /// Stops playback when it runs outside a recording: releases player and reader, resets the
        /// position labels and pulse, and resumes monitoring. Otherwise it ends recording or
        /// monitoring through StopAll, which reloads the list and restarts monitoring after a
        /// recording.
        /// </summary>
        void OnStopClick(object? sender, RoutedEventArgs e)
        {
            if (player != null && !isRecording)
            {
                player.Stop();
                player.Dispose();
                player = null;
                if (audioReader != null)
                {
                    audioReader.Dispose();
                    audioReader = null;
                }
                isPlaybackPaused = false;
                SetPauseIconColor(Color.FromRgb(0, 229, 255));
                seekSlider.Value = 0;
                positionTextBlock.Text = StringTable.GetString174();
                durationTextBlock.Text = StringTable.GetString174();
                elapsedTextBlock.Text = StringTable.GetString175();
                playPulse?.Stop();
                playButton.Opacity = 1.0;
                pausePlaybackButton.IsEnabled = false;
                stopPlaybackButton.IsEnabled = false;
                StartMonitoring();
                return;
            }
            StopAll(false);
        }

        /// <summary>
        /// Recolours the rectangles drawn inside the pause button's Canvas; callers pass cyan for
        /// active and grey for paused. Content other than a Canvas is left alone.
        /// </summary>
        void SetPauseIconColor(Color color)
        {
            if (pausePlaybackButton.Content is Canvas canvas)
            {
                SolidColorBrush brush = new SolidColorBrush(color);
                foreach (var child in canvas.Children)
                {
                    if (child is Rectangle rect) rect.Fill = brush;
                }
            }
        }

        /// <summary>
        /// Processes every captured buffer: converts bytes to floats, applies gain and the active
        /// filter chain, clamps, feeds the visual ring and level meters, then routes samples to the
        /// recording sink. It can run off the UI thread, so the shared ring is written under
        /// visualLock.
        /// </summary>
        void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            // Empty buffers and senders that are not a WasapiCapture are skipped;
            // WasapiLoopbackCapture derives from WasapiCapture, so loopback passes.
            if (e.BytesRecorded == 0) return;
            WasapiCapture? source = sender as WasapiCapture;
            if (source == null) return;
            WaveFormat waveFormat = source.WaveFormat;
            // A zero bit depth falls back to 4 bytes per sample so the division below cannot fail.
            int bytesPerSample = waveFormat.BitsPerSample / 8; if (bytesPerSample == 0) bytesPerSample = 4;
            // sampleCount counts individual channel samples, not frames: a 10 ms stereo float
            // buffer at 48000 Hz is 3840 bytes, giving 960 samples.
            int sampleCount = e.BytesRecorded / bytesPerSample; float[] samples = new float[sampleCount];

            // && binds tighter than ||, so this is IEEE float, or Extensible at 32 bits;
            // Extensible 32-bit data is read as float. A format matching neither test leaves the
            // samples at zero.
            if (waveFormat.Encoding == WaveFormatEncoding.IeeeFloat || waveFormat.Encoding == WaveFormatEncoding.Extensible && waveFormat.BitsPerSample == 32)
            {
                for (int k = 0; k < sampleCount; k++) samples[k] = BitConverter.ToSingle(e.Buffer, k * 4);
            }
            else if (waveFormat.Encoding == WaveFormatEncoding.Pcm || waveFormat.Encoding == WaveFormatEncoding.Extensible && waveFormat.BitsPerSample == 16)
            {
                if (bytesPerSample == 2)
                {
                    for (int k = 0; k < sampleCount; k++) samples[k] = BitConverter.ToInt16(e.Buffer, k * 2) / 32768f;
                }
                else if (bytesPerSample == 3)
                {
                    // 24-bit samples are assembled little-endian, with the top byte cast through
                    // sbyte to carry the sign: bytes 00 00 80 give -8388608, which is -1.0 after
                    // dividing by 2^23.
                    for (int k = 0; k < sampleCount; k++) { int v = e.Buffer[k * 3] | (e.Buffer[k * 3 + 1] << 8) | ((sbyte)e.Buffer[k * 3 + 2] << 16); samples[k] = v / 8388608f; }
                }
                else if (bytesPerSample == 4)
                {
                    for (int k = 0; k < sampleCount; k++) samples[k] = BitConverter.ToInt32(e.Buffer, k * 4) / 2147483648f;
                }
            }

            float gain = volumeGain;
            // Gain within 0.001 of unity is skipped to save a pass over the buffer.
            if (Math.Abs(gain - 1.0f) > 0.001f)
            {
                for (int k = 0; k < sampleCount; k++) samples[k] *= gain;
            }

            float peakL = 0, peakR = 0;

            // Filters are created lazily at the device's own rate. StopAll drops them, so the next
            // capture creates them again at its rate.
            if (noiseFilterOn || eqFilterOn)
            {
                if (highPassLeft == null)
                {
                    int rate = waveFormat.SampleRate;
                    // High-pass at 100 Hz and low-pass at 2 kHz, both with Q 1, form the band kept
                    // by both modes; the peaking stage boosts 900 Hz by 8 dB with Q 1. Each
                    // channel has its own instances because biquads keep state between samples.
                    highPassLeft = BiQuadFilter.HighPassFilter(rate, 100f, 1f);
                    highPassRight = BiQuadFilter.HighPassFilter(rate, 100f, 1f);
                    lowPassLeft = BiQuadFilter.LowPassFilter(rate, 2000f, 1f);
                    lowPassRight = BiQuadFilter.LowPassFilter(rate, 2000f, 1f);
                    peakLeft = BiQuadFilter.PeakingEQ(rate, 900f, 1f, 8f);
                    peakRight = BiQuadFilter.PeakingEQ(rate, 900f, 1f, 8f);
                }
            }

            lock (visualLock)
            {
                for (int k = 0; k < sampleCount; k++)
                {
                    float s = samples[k];
                    if (noiseFilterOn || eqFilterOn)
                    {
                        // Stereo data is interleaved, so even indices use the left filters and odd
                        // ones the right; any other channel count runs through the left set only.
                        if (waveFormat.Channels == 2)
                        {
                            if (k % 2 == 0)
                            {
                                if (highPassLeft != null) s = highPassLeft.Transform(s);
                                if (lowPassLeft != null) s = lowPassLeft.Transform(s);
                                if (eqFilterOn && peakLeft != null) s = peakLeft.Transform(s);
                            }
                            else
                            {
                                if (highPassRight != null) s = highPassRight.Transform(s);
                                if (lowPassRight != null) s = lowPassRight.Transform(s);
                                if (eqFilterOn && peakRight != null) s = peakRight.Transform(s);
                            }
                        }
                        else
                        {
                            if (highPassLeft != null) s = highPassLeft.Transform(s);
                            if (lowPassLeft != null) s = lowPassLeft.Transform(s);
                            if (eqFilterOn && peakLeft != null) s = peakLeft.Transform(s);
                        }
                    }

                    // Clamping keeps the later integer conversions in range after gain or the EQ
                    // boost: 0.8 with a gain of 1.5 would be 1.2 and becomes 1.0.
                    if (s > 1.0f) s = 1.0f;
                    if (s < -1.0f) s = -1.0f;

                    samples[k] = s;

                    // Mono samples are written twice so the ring always holds left/right pairs,
                    // which the draw methods read at even and odd offsets; a mono peak also drives
                    // both meters.
                    if (waveFormat.Channels == 1)
                    {
                        float va = Math.Abs(s);
                        if (va > peakL) peakL = va;
                        if (va > peakR) peakR = va;
                        visualBuffer[visualIndex] = (short)(s * 32767);
                        visualIndex = (visualIndex + 1) % visualBuffer.Length;
                        visualBuffer[visualIndex] = (short)(s * 32767);
                        visualIndex = (visualIndex + 1) % visualBuffer.Length;
                    }
                    else
                    {
                        if (k % 2 == 0)
                        {
                            float v = Math.Abs(s);
                            if (v > peakL) peakL = v;
                        }
                        else
                        {
                            float v = Math.Abs(s);
                            if (v > peakR) peakR = v;
                        }
                        visualBuffer[visualIndex] = (short)(s * 32767);
                        visualIndex = (visualIndex + 1) % visualBuffer.Length;
                    }
                }
            }

            // Exponential smoothing in which each buffer contributes 30% of its peak: from 0 with
            // a steady peak of 1 the level goes 0.3, 0.51, 0.657 over three buffers.
            levelLeft = levelLeft * 0.7f + peakL * 0.3f;
            levelRight = levelRight * 0.7f + peakR * 0.3f;

            // WAV writing keeps the capture's byte layout and count: 32-bit buffers receive the
            // processed floats' bytes, 16-bit ones the processed samples scaled to short, and any
            // other depth the captured bytes as they arrived.
            if (waveWriter != null && !isRecordingPaused)
            {
                byte[] output = new byte[e.BytesRecorded];
                if (waveFormat.BitsPerSample == 32)
                {
                    for (int k = 0; k < sampleCount; k++)
                    {
                        byte[] bytes = BitConverter.GetBytes(samples[k]);
                        output[k * 4] = bytes[0]; output[k * 4 + 1] = bytes[1]; output[k * 4 + 2] = bytes[2]; output[k * 4 + 3] = bytes[3];
                    }
                }
                else if (waveFormat.BitsPerSample == 16)
                {
                    for (int k = 0; k < sampleCount; k++)
                    {
                        short v = (short)(samples[k] * 32767);
                        byte[] bytes = BitConverter.GetBytes(v);
                        output[k * 2] = bytes[0]; output[k * 2 + 1] = bytes[1];
                    }
                }
                else
                {
                    Buffer.BlockCopy(e.Buffer, 0, output, 0, e.BytesRecorded);
                }
                waveWriter.Write(output, 0, e.BytesRecorded);
            }

            if (aacProvider != null && !isRecordingPaused)
            {
                // The AAC provider was created as 16-bit stereo, so floats are always converted to
                // 16-bit PCM here, whatever the capture depth, and each mono sample goes to both
                // channels.
                int copies = waveFormat.Channels == 1 ? 2 : 1;
                // Example: a mono buffer of 480 samples gives copies 2 and 1920 bytes, each 16-bit
                // value written into both slots of its frame.
                byte[] pcm16 = new byte[sampleCount * 2 * copies];
                for (int k = 0; k < sampleCount; k++)
                {
                    float v = samples[k];
                    if (v > 1.0f) v = 1.0f;
                    if (v < -1.0f) v = -1.0f;
                    byte[] bytes = BitConverter.GetBytes((short)(v * 32767));
                    for (int c = 0; c < copies; c++)
                    {
                        pcm16[(k * copies + c) * 2] = bytes[0];
                        pcm16[(k * copies + c) * 2 + 1] = bytes[1];
                    }
                }
                aacProvider.AddData(pcm16, 0, pcm16.Length);
            }

            // MP3 and the external encoder are fed through the queue, so encoding runs on
            // EncodeLoop's task rather than in this callback. While 50 packets are waiting, new
            // buffers are dropped instead of queued.
            if (mp3Writer != null || encoderProcess != null)
            {
                if (!isRecordingPaused && packetQueue.Count < 50)
                {
                    // Each packet gets its own array, so the consumer owns its data.
                    float[] copy = new float[sampleCount];
                    Array.Copy(samples, copy, sampleCount);
                    packetQueue.Enqueue(new AudioBufferPacket { FloatBuffer = copy, Channels = waveFormat.Channels });
                }
            }
        }

        /// <summary>
        /// Maps the slider to a gain: up to 50 it is linear (25 gives 0.5, 50 gives 1.0); above 50
        /// it grows tenfold per 50 steps (75 gives about 3.16, 100 gives 10). The same gain applies
        /// to capture and to the playing file.
        /// </summary>
        void OnVolumeChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (volumeSlider == null) return;
            double value = volumeSlider.Value;
            float v;
            if (value <= 50) v = (float)(value / 50.0);
            else v = (float)Math.Pow(10, (value - 50) / 50.0);
            volumeGain = v;
            if (audioReader != null) audioReader.Volume = v;
        }

        /// <summary>
        /// Resumes a paused playback; otherwise starts the selected recording, and does nothing
        /// with no selection.
        /// </summary>
        void OnPlayClick(object? sender, RoutedEventArgs e)
        {
            if (player != null && isPlaybackPaused)
            {
                player.Play();
                isPlaybackPaused = false;
                SetPauseIconColor(Color.FromRgb(0, 229, 255));
                playPulse?.Resume();
                return;
            }
            RecordingItem? item = recordingsListView.SelectedItem as RecordingItem;
            if (item != null) PlayFile(item.Name);
        }

        void OnRecordingDoubleClick(object? sender, MouseButtonEventArgs e)
        {
            RecordingItem? item = recordingsListView.SelectedItem as RecordingItem;
            if (item != null) PlayFile(item.Name);
        }

        /// <summary>
        /// Replaces any current playback with the named file from outputFolder. Filters are
        /// switched off first. The reader is wrapped in VisualizerSampleProvider so played samples
        /// reach the same ring the capture fills; a missing file returns without change.
        /// </summary>
        void PlayFile(string fileName)
        {
            if (noiseFilterOn) OnNoiseFilterClick(null, null);
            if (eqFilterOn) OnEqFilterClick(null, null);
            string filePath = System.IO.Path.Combine(outputFolder, fileName);
            if (!File.Exists(filePath)) return;

            if (player != null)
            {
                player.Stop();
                player.Dispose();
                player = null;
            }
            if (audioReader != null)
            {
                audioReader.Dispose();
                audioReader = null;
            }

            try
            {
                audioReader = new AudioFileReader(filePath) { Volume = volumeGain };
                player = new WaveOutEvent();
                var visualizer = new VisualizerSampleProvider(audioReader, OnVisualizerSample);
                player.Init(visualizer);

                // player is already set when StopCapture runs, so if this stops a recording, the
                // StartMonitoring call inside StopAll returns at its guard and no device opens
                // during playback.
                StopCapture();

                isPlaybackPaused = false;
                SetPauseIconColor(Color.FromRgb(0, 229, 255));

                // The seek slider's range is the file length in seconds, matching OnRendering,
                // which sets its value to the reader's position in seconds.
                var seconds = audioReader.TotalTime.TotalSeconds;
                seekSlider.Maximum = seconds;
                seekSlider.Value = 0;
                durationTextBlock.Text = FormatTime(seconds);
                positionTextBlock.Text = StringTable.GetString174();

                player.Play();
                playPulse?.Begin();

                pausePlaybackButton.IsEnabled = true;
                stopPlaybackButton.IsEnabled = true;
            }
            catch (Exception e)
            {
                MessageBox.Show(StringTable.GetString176() + e.Message);
            }
        }

        /// <summary>
        /// Truncates to whole seconds: 125.7 gives minutes 2 and seconds 5, with seconds formatted
        /// by the StringTable pattern. There is no hour part, so 3725 s shows 62 minutes.
        /// </summary>
        string FormatTime(double seconds)
        {
            int minutes = (int)seconds / 60;
            int s = (int)seconds % 60;
            return $"{minutes}{StringTable.GetString177()}{s.ToString(StringTable.GetString178())}";
        }

        /// <summary>
        /// While dragging, OnRendering stops moving the slider so it does not fight the user; the
        /// actual seek happens on release.
        /// </summary>
        void OnSeekDragStarted(object? sender, DragStartedEventArgs e) => isSeeking = true;

        void OnSeekDragCompleted(object? sender, DragCompletedEventArgs e)
        {
            isSeeking = false;
            if (audioReader != null)
                audioReader.CurrentTime = TimeSpan.FromSeconds(seekSlider.Value);
        }

        /// <summary>
        /// While dragging, the labels preview the target time; the elapsed label shows tenths of a
        /// second as Milliseconds / 100.
        /// </summary>
        void OnSeekValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (isSeeking)
            {
                positionTextBlock.Text = FormatTime(seekSlider.Value);
                TimeSpan ts = TimeSpan.FromSeconds(seekSlider.Value);
                elapsedTextBlock.Text = $"{ts.Hours}{StringTable.GetString177()}{ts.Minutes.ToString(StringTable.GetString178())}{StringTable.GetString177()}{ts.Seconds.ToString(StringTable.GetString178())}{StringTable.GetString166()}{ts.Milliseconds / 100}";
            }
        }

        /// <summary>
        /// Renames the selected recording through a small dialog built in code. The extension is
        /// kept and only the base name is edited; blank names and names that already exist are
        /// refused, and the list reloads after a successful move.
        /// </summary>
        void OnRenameClick(object? sender, RoutedEventArgs e)
        {
            RecordingItem? item = recordingsListView.SelectedItem as RecordingItem;
            if (item == null) return;

            string oldPath = System.IO.Path.Combine(outputFolder, item.Name);
            if (!File.Exists(oldPath)) return;

            string extension = System.IO.Path.GetExtension(item.Name);
            string baseName = System.IO.Path.GetFileNameWithoutExtension(item.Name);

            Window dialog = new Window
            {
                Title = language == StringTable.GetString9() ? StringTable.GetString180() : StringTable.GetString179(),
                Width = 400,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 34))
            };

            StackPanel panel = new StackPanel { Margin = new Thickness(15) };
            panel.Children.Add(new TextBlock { Text = language == StringTable.GetString9() ? StringTable.GetString182() : StringTable.GetString181(), Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 8) });
            TextBox nameBox = new TextBox { Text = baseName, Background = new SolidColorBrush(Color.FromRgb(42, 42, 48)), Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(0, 229, 255)), Padding = new Thickness(6, 4, 6, 4) };
            panel.Children.Add(nameBox);
            Button okButton = new Button { Content = StringTable.GetString61(), Width = 80, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Background = new SolidColorBrush(Color.FromRgb(0, 122, 255)), Foreground = Brushes.White, BorderThickness = new Thickness(0), Padding = new Thickness(8, 4, 8, 4) };
            // Only this button sets DialogResult to true; closing the dialog any other way makes
            // ShowDialog return false, so nothing is renamed.
            okButton.Click += (s, args) => { dialog.DialogResult = true; dialog.Close(); };
            panel.Children.Add(okButton);
            dialog.Content = panel;

            if (dialog.ShowDialog() == true)
            {
                // Trimmed, so a name made only of spaces cancels the rename.
                string newName = nameBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(newName)) return;

                string newPath = System.IO.Path.Combine(outputFolder, newName + extension);
                if (File.Exists(newPath))
                {
                    MessageBox.Show(language == StringTable.GetString9() ? StringTable.GetString184() : StringTable.GetString183(), StringTable.GetString173(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                try { File.Move(oldPath, newPath); LoadRecordings(); }
                catch (Exception ex) { MessageBox.Show(ex.Message, StringTable.GetString173(), MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        /// <summary>
        /// Deletes every selected recording after a Yes answer. Playback is released first because
        /// the reader holds its file open; files already gone are skipped, and the first exception
        /// ends the loop and is shown.
        /// </summary>
        void OnDeleteClick(object? sender, RoutedEventArgs e)
        {
            if (recordingsListView.SelectedItems.Count == 0) return;
            // The selection is copied to a list before anything changes, since LoadRecordings
            // clears the collection it refers to.
            List<RecordingItem> items = recordingsListView.SelectedItems.Cast<RecordingItem>().ToList();

            string message = language == StringTable.GetString9() ? $"{StringTable.GetString187()}{items.Count}{StringTable.GetString188()}" : $"{StringTable.GetString185()}{items.Count}{StringTable.GetString186()}";
            string caption = language == StringTable.GetString9() ? StringTable.GetString190() : StringTable.GetString189();

            if (MessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    if (player != null)
                    {
                        player.Stop(); player.Dispose(); player = null;
                        if (audioReader != null) { audioReader.Dispose(); audioReader = null; }
                    }
                    foreach (var item in items)
                    {
                        string filePath = System.IO.Path.Combine(outputFolder, item.Name);
                        if (File.Exists(filePath)) File.Delete(filePath);
                    }
                    LoadRecordings();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, StringTable.GetString173(), MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        /// <summary>
        /// Moves the selected recordings into the directory of a name picked in a save dialog, as
        /// in OnBrowseFolderClick. Items whose target already exists are skipped silently;
        /// outputFolder stays the same, so moved files drop out of the list on reload.
        /// </summary>
        void OnMoveClick(object? sender, RoutedEventArgs e)
        {
            if (recordingsListView.SelectedItems.Count == 0) return;
            List<RecordingItem> items = recordingsListView.SelectedItems.Cast<RecordingItem>().ToList();
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = language == StringTable.GetString9() ? $"{StringTable.GetString193()}{items.Count}{StringTable.GetString194()}" : $"{StringTable.GetString191()}{items.Count}{StringTable.GetString192()}",
                FileName = language == StringTable.GetString9() ? StringTable.GetString149() : StringTable.GetString148(),
                InitialDirectory = outputFolder,
                CheckPathExists = true
            };
            if (dialog.ShowDialog(this) == true)
            {
                string target = System.IO.Path.GetDirectoryName(dialog.FileName) ?? outputFolder;
                try
                {
                    if (player != null) { player.Stop(); player.Dispose(); player = null; if (audioReader != null) { audioReader.Dispose(); audioReader = null; } }
                    foreach (var item in items)
                    {
                        string fromPath = System.IO.Path.Combine(outputFolder, item.Name);
                        string toPath = System.IO.Path.Combine(target, item.Name);
                        if (File.Exists(fromPath) && !File.Exists(toPath)) File.Move(fromPath, toPath);
                    }
                    LoadRecordings();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, StringTable.GetString173(), MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        /// <summary>
        /// Starts the StringTable-named program with the folder path as its argument, only when the
        /// folder exists.
        /// </summary>
        void OnOpenFolderClick(object? sender, RoutedEventArgs e)
        {
            if (Directory.Exists(outputFolder))
            {
                Process.Start(StringTable.GetString195(), outputFolder);
            }
        }

        /// <summary>
        /// Launches the StringTable target through the shell; a failure is written to the log file
        /// instead of being shown.
        /// </summary>
        void OnHelpClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = StringTable.GetString196(),
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                string message = language == StringTable.GetString9() ? StringTable.GetString198() + ex.Message : StringTable.GetString197() + ex.Message;
                File.WriteAllText(StringTable.GetString153(), message);
            }
        }

        /// <summary>
        /// Checked hides the main panel and status rows by giving them zero height; unchecked
        /// restores them to 240 and 35 pixels.
        /// </summary>
        void OnSettingsToggleClick(object? sender, RoutedEventArgs e)
        {
            if (settingsToggle.IsChecked == true)
            {
                mainPanelRow.Height = new GridLength(0);
                statusRow.Height = new GridLength(0);
            }
            else
            {
                mainPanelRow.Height = new GridLength(240);
                statusRow.Height = new GridLength(35);
            }
        }

        /// <summary>
        /// Checked collapses the recordings row and advanced area and lets the window shrink to its
        /// content. The height is remembered only while sizing is still Manual, so a second
        /// collapse does not store the content-sized height. Unchecked returns to manual sizing at
        /// the remembered height, 980 by default.
        /// </summary>
        void OnAdvancedToggleClick(object? sender, RoutedEventArgs e)
        {
            if (advancedToggle.IsChecked == true)
            {
                if (SizeToContent == SizeToContent.Manual)
                    savedHeight = Height;
                recordingsRow.Height = new GridLength(0);
                advancedBorder.Visibility = Visibility.Collapsed;
                SizeToContent = SizeToContent.Height;
            }
            else
            {
                SizeToContent = SizeToContent.Manual;
                Height = savedHeight;
                recordingsRow.Height = new GridLength(1, GridUnitType.Star);
                advancedBorder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Finds the strongest bin of each channel between bin 1 and fftSize/2 - 1, leaving out bin
        /// 0 and the mirrored upper half, and hands it to UpdatePitchDisplay. A channel with no
        /// positive magnitude keeps index -1.
        /// </summary>
        void AnalyzePitch(Complex[] left, Complex[] right, double rate, int fftSize)
        {
            float maxLeft = 0;
            int maxLeftIndex = -1;
            for (int j = 1; j < fftSize / 2; j++)
            {
                float magnitude = (float)Math.Sqrt(left[j].X * left[j].X + left[j].Y * left[j].Y);
                if (magnitude > maxLeft) { maxLeft = magnitude; maxLeftIndex = j; }
            }
            UpdatePitchDisplay(maxLeft, maxLeftIndex, rate, fftSize, true);

            float maxRight = 0;
            int maxRightIndex = -1;
            for (int j = 1; j < fftSize / 2; j++)
            {
                float magnitude = (float)Math.Sqrt(right[j].X * right[j].X + right[j].Y * right[j].Y);
                if (magnitude > maxRight) { maxRight = magnitude; maxRightIndex = j; }
            }
            UpdatePitchDisplay(maxRight, maxRightIndex, rate, fftSize, false);
        }

        /// <summary>
        /// Turns a peak bin into note name, frequency, level in dB and cents for one side.
        /// Magnitudes at or below 0.005, about -46 dB, reset that side's labels; notes outside MIDI
        /// 0..127 return and leave the labels as they were.
        /// </summary>
        void UpdatePitchDisplay(float magnitude, int peakIndex, double rate, int fftSize, bool isLeft)
        {
            if (magnitude <= 0.005f || peakIndex == -1)
            {
                if (isLeft)
                {
                    noteTextLeft.Text = StringTable.GetString65();
                    pitchTextLeft.Text = StringTable.GetString66();
                    levelTextLeft.Text = StringTable.GetString67();
                    levelSliderLeft.Value = 0;
                }
                else
                {
                    noteTextRight.Text = StringTable.GetString65();
                    pitchTextRight.Text = StringTable.GetString66();
                    levelTextRight.Text = StringTable.GetString67();
                    levelSliderRight.Value = 0;
                }
                return;
            }
            // Worked example at 44100 Hz with 1024 points: bin 10 is 430.66 Hz; midi = 69 +
            // 12·log2(430.66/440) ≈ 68.63, so note 69 and cents ≈ -37, giving noteIndex 9 and
            // octave 4.
            double freq = peakIndex * rate / fftSize;
            if (freq <= 0) return;
            double midi = 69 + 12 * Math.Log(freq / 440.0) / Math.Log(2);
            int note = (int)Math.Round(midi);
            double cents = (midi - note) * 100;
            if (note < 0 || note > 127) return;

            // Decibels relative to a magnitude of 1, clamped to -100..0; a magnitude of 0.1 gives
            // -20.
            double db = 20 * Math.Log10(magnitude);
            if (db < -100) db = -100;
            if (db > 0) db = 0;

            string[] noteNames = { StringTable.GetString199(), StringTable.GetString200(), StringTable.GetString201(), StringTable.GetString202(), StringTable.GetString203(), StringTable.GetString204(), StringTable.GetString205(), StringTable.GetString206(), StringTable.GetString207(), StringTable.GetString208(), StringTable.GetString209(), StringTable.GetString210() };
            int noteIndex = note % 12; if (noteIndex < 0) noteIndex += 12;
            int octave = (note / 12) - 1;

            if (isLeft)
            {
                // Text changes only when the frequency moves by more than 0.5 Hz or the level by
                // more than 0.05 dB; otherwise the cached strings are shown again. The cents
                // slider is set on every call.
                if (Math.Abs(freq - lastFreqLeft) > 0.5)
                {
                    noteLeftText = noteNames[noteIndex] + octave.ToString();
                    pitchLeftText = string.Format(StringTable.GetString211(), freq);
                    lastFreqLeft = freq;
                }
                if (Math.Abs(db - lastDbLeft) > 0.05)
                {
                    dbLeftText = string.Format(StringTable.GetString212(), db);
                    lastDbLeft = db;
                }
                noteTextLeft.Text = noteLeftText;
                pitchTextLeft.Text = pitchLeftText;
                levelTextLeft.Text = dbLeftText;
                levelSliderLeft.Value = cents;
            }
            else
            {
                if (Math.Abs(freq - lastFreqRight) > 0.5)
                {
                    noteRightText = noteNames[noteIndex] + octave.ToString();
                    pitchRightText = string.Format(StringTable.GetString211(), freq);
                    lastFreqRight = freq;
                }
                if (Math.Abs(db - lastDbRight) > 0.05)
                {
                    dbRightText = string.Format(StringTable.GetString212(), db);
                    lastDbRight = db;
                }
                noteTextRight.Text = noteRightText;
                pitchTextRight.Text = pitchRightText;
                levelTextRight.Text = dbRightText;
                levelSliderRight.Value = cents;
            }
        }

        /// <summary>
        /// Per-frame driver: advances the idle animation phase, updates the recording clock or
        /// playback position, tidies up playback that has ended, and redraws the displays from live
        /// data when a capture or player is open, or in idle mode otherwise.
        /// </summary>
        void OnRendering(object? sender, EventArgs e)
        {
            animationPhase += 0.15;

            if (isRecording && !isRecordingPaused)
            {
                // Updated only while running, so a paused recording keeps its last displayed time.
                TimeSpan elapsed = recordedOffset + recordWatch.Elapsed;
                elapsedTextBlock.Text = $"{elapsed.Hours}{StringTable.GetString177()}{elapsed.Minutes.ToString(StringTable.GetString178())}{StringTable.GetString177()}{elapsed.Seconds.ToString(StringTable.GetString178())}{StringTable.GetString166()}{elapsed.Milliseconds / 100}";
            }

            if (player != null)
            {
                PlaybackState state = player.PlaybackState;
                if (state == PlaybackState.Playing || state == PlaybackState.Paused)
                {
                    if (!isSeeking && audioReader != null)
                    {
                        double position = audioReader.CurrentTime.TotalSeconds;
                        seekSlider.Value = position;
                        positionTextBlock.Text = FormatTime(position);
                        TimeSpan ts = TimeSpan.FromSeconds(position);
                        elapsedTextBlock.Text = $"{ts.Hours}{StringTable.GetString177()}{ts.Minutes.ToString(StringTable.GetString178())}{StringTable.GetString177()}{ts.Seconds.ToString(StringTable.GetString178())}{StringTable.GetString166()}{ts.Milliseconds / 100}";
                    }
                }
                else if (state == PlaybackState.Stopped && !isSeeking)
                {
                    // Playback that has reached its end is released here with the same resets as
                    // OnStopClick, apart from the duration label, and monitoring resumes.
                    player.Dispose();
                    player = null;
                    if (audioReader != null)
                    {
                        audioReader.Dispose();
                        audioReader = null;
                    }
                    isPlaybackPaused = false;
                    SetPauseIconColor(Color.FromRgb(0, 229, 255));
                    seekSlider.Value = 0;
                    positionTextBlock.Text = StringTable.GetString174();
                    elapsedTextBlock.Text = StringTable.GetString175();
                    playPulse?.Stop();
                    playButton.Opacity = 1.0;
                    pausePlaybackButton.IsEnabled = false;
                    stopPlaybackButton.IsEnabled = false;
                    StartMonitoring();
                }
            }

            if (micCapture != null || loopbackCapture != null || player != null)
            {
                DrawWaveform(); DrawSpectrum(); DrawLevelMeter(levelLeft, levelRight);
                // During playback only, OnVisualizerSample raises the levels with Math.Max, so
                // they decay by 15% per frame here: 1.0 falls to 0.85, then about 0.72.
                if (player != null && micCapture == null && loopbackCapture == null)
                {
                    levelLeft *= 0.85f; levelRight *= 0.85f;
                }
            }
            else
            {
                RedrawIdle();
            }
        }

        /// <summary>
        /// Rebuilds the waveform canvas each frame: a 20-pixel dashed grid, centre lines at a
        /// quarter and three quarters of the height for left and right, labels, and one path per
        /// channel. Live data comes from a snapshot of the ring copied under the lock, so the audio
        /// side is held only for the copy.
        /// </summary>
        void DrawWaveform()
        {
            waveformCanvas.Children.Clear();
            double w = waveformCanvas.ActualWidth;
            double h = waveformCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;

            var gridBrush = new SolidColorBrush(Color.FromRgb(80, 95, 105));
            var dash = new DoubleCollection { 2, 2 };
            for (double x = 20; x < w; x += 20)
            {
                waveformCanvas.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = h, Stroke = gridBrush, StrokeThickness = 0.5, StrokeDashArray = dash });
            }
            for (double y = 20; y < h; y += 20)
            {
                waveformCanvas.Children.Add(new Line { X1 = 0, Y1 = y, X2 = w, Y2 = y, Stroke = gridBrush, StrokeThickness = 0.5, StrokeDashArray = dash });
            }

            double yTop = h * 0.25, yBottom = h * 0.75;
            var centerLineL = new Line { X1 = 0, Y1 = yTop, X2 = w, Y2 = yTop, Stroke = gridBrush, StrokeThickness = 1 };
            var centerLineR = new Line { X1 = 0, Y1 = yBottom, X2 = w, Y2 = yBottom, Stroke = gridBrush, StrokeThickness = 1 };
            waveformCanvas.Children.Add(centerLineL);
            waveformCanvas.Children.Add(centerLineR);

            var labelBrush = new SolidColorBrush(Color.FromRgb(140, 155, 165));
            var labelLeft = new TextBlock { Text = StringTable.GetString213(), Foreground = labelBrush, FontFamily = new FontFamily(StringTable.GetString214()), FontSize = 10, FontWeight = FontWeights.Bold };
            Canvas.SetLeft(labelLeft, 6); Canvas.SetTop(labelLeft, 4);
            waveformCanvas.Children.Add(labelLeft);

            var labelRight = new TextBlock { Text = StringTable.GetString215(), Foreground = labelBrush, FontFamily = new FontFamily(StringTable.GetString214()), FontSize = 10, FontWeight = FontWeights.Bold };
            Canvas.SetLeft(labelRight, 6); Canvas.SetTop(labelRight, h / 2 + 4);
            waveformCanvas.Children.Add(labelRight);

            var geometryLeft = new PathGeometry();
            var figureLeft = new PathFigure { StartPoint = new Point(0, yTop) };
            var geometryRight = new PathGeometry();
            var figureRight = new PathFigure { StartPoint = new Point(0, yBottom) };

            // One point per pixel, limited to 120..512: a 300-pixel canvas plots 300 points with
            // step 1, a 1000-pixel canvas 512 points with step about 1.95.
            int points = (int)w;
            if (points < 120) points = 120;
            if (points > 512) points = 512;
            double step = w / points;

            if (micCapture != null || loopbackCapture != null || player != null)
            {
                short[] snapshot = new short[visualBuffer.Length];
                int index = 0;
                lock (visualLock)
                {
                    Array.Copy(visualBuffer, snapshot, snapshot.Length);
                    index = visualIndex;
                }
                for (int j = 0; j < points; j++)
                {
                    double x = j * step;
                    // Going back (points - j) * 4 slots steps two stereo frames per plotted point.
                    // At most 512 points reach back the whole 2048-slot ring and no further. The
                    // modulo and the +2048 correction keep the index in range.
                    int first = (index - (points - j) * 4) % snapshot.Length;
                    if (first < 0) first += snapshot.Length;
                    int second = (first + 1) % snapshot.Length;
                    // Each channel gets a quarter of the height either side of its centre line,
                    // scaled up 1.5 times and clamped: at height 200 a sample of 0.8 would reach
                    // 60 pixels and is cut to 50.
                    float offsetL = snapshot[first] / 32768f * (float)(h / 4) * 1.5f;
                    float offsetR = snapshot[second] / 32768f * (float)(h / 4) * 1.5f;

                    if (offsetL > h / 4) offsetL = (float)(h / 4);
                    if (offsetL < -h / 4) offsetL = (float)(-h / 4);
                    if (offsetR > h / 4) offsetR = (float)(h / 4);
                    if (offsetR < -h / 4) offsetR = (float)(-h / 4);

                    double yL = yTop - offsetL;
                    double yR = yBottom - offsetR;

                    if (j == 0) { figureLeft.StartPoint = new Point(x, yL); figureRight.StartPoint = new Point(x, yR); }
                    else { figureLeft.Segments.Add(new LineSegment(new Point(x, yL), true)); figureRight.Segments.Add(new LineSegment(new Point(x, yR), true)); }
                }
            }
            else
            {
                // Idle shape: two products of sines and cosines whose phase shifts with
                // animationPhase each frame.
                for (int j = 0; j <= points; j++)
                {
                    double x = j * step;
                    double yL = yTop + Math.Sin(j * 0.15 + animationPhase) * Math.Cos(j * 0.05) * (h * 0.06);
                    double yR = yBottom + Math.Cos(j * 0.12 - animationPhase) * Math.Sin(j * 0.08) * (h * 0.05);
                    if (j == 0) { figureLeft.StartPoint = new Point(x, yL); figureRight.StartPoint = new Point(x, yR); }
                    else { figureLeft.Segments.Add(new LineSegment(new Point(x, yL), true)); figureRight.Segments.Add(new LineSegment(new Point(x, yR), true)); }
                }
            }

            geometryLeft.Figures.Add(figureLeft); geometryRight.Figures.Add(figureRight);

            var pathLeft = new System.Windows.Shapes.Path { Stroke = new SolidColorBrush(Color.FromRgb(0, 240, 255)), StrokeThickness = 1.5, Data = geometryLeft };
            var pathRight = new System.Windows.Shapes.Path { Stroke = new SolidColorBrush(Color.FromRgb(255, 0, 180)), StrokeThickness = 1.5, Data = geometryRight };
            waveformCanvas.Children.Add(pathLeft); waveformCanvas.Children.Add(pathRight);
        }

        /// <summary>
        /// Draws both channel spectra and drives the pitch readout. With live data it takes 1024
        /// stereo frames from the ring, applies a Hamming window, runs a forward FFT per channel
        /// and draws 80 log-spaced bars; otherwise it animates idle bars and blanks the pitch
        /// labels.
        /// </summary>
        void DrawSpectrum()
        {
            spectrumCanvas.Children.Clear();
            spectrumCanvasRight.Children.Clear();
            double w = spectrumCanvas.ActualWidth;
            double h = spectrumCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;

            int barCount = 80;
            double gap = 1;
            // Bars and 1-pixel gaps share the width: at 400 pixels each bar is (400 - 79) / 80 ≈
            // 4.01 wide, never less than 1.5.
            double barWidth = (w - (barCount - 1) * gap) / barCount;
            if (barWidth < 1.5) barWidth = 1.5;

            DrawSpectrumGrid(spectrumCanvas, w, h, true);
            DrawSpectrumGrid(spectrumCanvasRight, w, h, false);

            int fftSize = 1024;
            // Bins are turned into Hz at the rate of the capture or of the playing file.
            double rate = 44100.0;
            if (loopbackCapture != null) rate = loopbackCapture.WaveFormat.SampleRate;
            else if (micCapture != null) rate = micCapture.WaveFormat.SampleRate;
            else if (audioReader != null) rate = audioReader.WaveFormat.SampleRate;

            if (micCapture != null || loopbackCapture != null || player != null)
            {
                short[] snapshot = new short[visualBuffer.Length];
                int index = 0;
                lock (visualLock)
                {
                    Array.Copy(visualBuffer, snapshot, snapshot.Length);
                    index = visualIndex;
                }

                Complex[] left = new Complex[fftSize], right = new Complex[fftSize];
                for (int j = 0; j < fftSize; j++)
                {
                    // The FFT window steps one stereo frame (two slots) per point, so its 1024
                    // points fill the 2048-slot ring exactly.
                    int first = (index - (fftSize - j) * 2) % snapshot.Length;
                    if (first < 0) first += snapshot.Length;
                    int second = (first + 1) % snapshot.Length;
                    float sampleL = snapshot[first] / 32768f;
                    float sampleR = snapshot[second] / 32768f;
                    float window = (float)FastFourierTransform.HammingWindow(j, fftSize);
                    left[j].X = sampleL * window; left[j].Y = 0;
                    right[j].X = sampleR * window; right[j].Y = 0;
                }

                // An exponent of 10 means 2^10 = 1024 points, matching fftSize; true selects the
                // forward transform.
                FastFourierTransform.FFT(true, 10, left);
                FastFourierTransform.FFT(true, 10, right);

                AnalyzePitch(left, right, rate, fftSize);

                DrawSpectrumBars(spectrumCanvas, left, spectrumLeft, barCount, barWidth, gap, rate, fftSize, w, h);
                DrawSpectrumBars(spectrumCanvasRight, right, spectrumRight, barCount, barWidth, gap, rate, fftSize, w, h);
                return;
            }

            // Idle bars ease 20% per frame toward a moving target with a little random jitter.
            int bars = Math.Min(barCount, Math.Min(spectrumLeft.Length, spectrumRight.Length));
            for (int j = 0; j < bars; j++)
            {
                double waveL = Math.Sin(j * 0.15 + animationPhase * 0.5) * 0.4 + 0.6;
                float targetL = (float)(0.25 * waveL * (0.8 + random.NextDouble() * 0.2));
                double waveR = Math.Cos(j * 0.12 - animationPhase * 0.4) * 0.3 + 0.7;
                float targetR = (float)(0.22 * waveR * (0.85 + random.NextDouble() * 0.15));

                spectrumLeft[j] = spectrumLeft[j] * 0.8f + targetL * 0.2f;
                spectrumRight[j] = spectrumRight[j] * 0.8f + targetR * 0.2f;
            }

            DrawIdleBars(spectrumCanvas, spectrumLeft, barCount, barWidth, gap, w, h);
            DrawIdleBars(spectrumCanvasRight, spectrumRight, barCount, barWidth, gap, w, h);

            // Without live input the pitch and level labels are reset on every frame.
            noteTextLeft.Text = StringTable.GetString65();
            pitchTextLeft.Text = StringTable.GetString66();
            levelTextLeft.Text = StringTable.GetString67();
            levelSliderLeft.Value = 0;
            noteTextRight.Text = StringTable.GetString65();
            pitchTextRight.Text = StringTable.GetString66();
            levelTextRight.Text = StringTable.GetString67();
            levelSliderRight.Value = 0;
        }

        /// <summary>
        /// Draws the shared backdrop: three dashed level lines at fixed fractions of the height,
        /// and dashed lines at octave frequencies from 31.25 Hz to 16 kHz on a log scale from 20 Hz
        /// to 20 kHz; 1000 Hz sits at (3 - 1.301) / 3 ≈ 0.566 of the width.
        /// </summary>
        void DrawSpectrumGrid(Canvas canvas, double w, double h, bool isLeft)
        {
            var gridBrush = new SolidColorBrush(Color.FromRgb(80, 95, 105));
            var dash = new DoubleCollection { 2, 2 };
            foreach (double level in new double[] { 0.42, 0.64, 0.76 })
            {
                canvas.Children.Add(new Line { X1 = 0, Y1 = level * h, X2 = w, Y2 = level * h, Stroke = gridBrush, StrokeThickness = 0.5, StrokeDashArray = dash });
            }

            double[] frequencies = { 31.25, 62.5, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };
            double logMin = Math.Log10(20.0), logMax = Math.Log10(20000.0);
            foreach (double freq in frequencies)
            {
                double x = (Math.Log10(freq) - logMin) / (logMax - logMin) * w;
                canvas.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = h, Stroke = gridBrush, StrokeThickness = 0.5, StrokeDashArray = dash });
            }

            var labelBrush = new SolidColorBrush(Color.FromRgb(140, 155, 165));
            var label = new TextBlock { Text = isLeft ? StringTable.GetString213() : StringTable.GetString215(), Foreground = labelBrush, FontFamily = new FontFamily(StringTable.GetString214()), FontSize = 10, FontWeight = FontWeights.Bold };
            Canvas.SetLeft(label, 6); Canvas.SetTop(label, 4);
            canvas.Children.Add(label);
        }

        /// <summary>
        /// Draws bars whose centre frequencies run logarithmically from 20 Hz to 20 kHz as 20 ×
        /// 1000^(j/79). Each bar takes the largest FFT magnitude over the bins its band covers,
        /// compresses it with a square root, and keeps a held peak in peaks so falls are gradual.
        /// </summary>
        void DrawSpectrumBars(Canvas canvas, Complex[] spectrum, float[] peaks, int barCount, double barWidth, double gap, double rate, int fftSize, double w, double h)
        {
            double maxHeight = h - 4;
            var barBrush = CreateBarBrush();
            var stripeBrush = new SolidColorBrush(Color.FromRgb(45, 58, 68));

            if (barCount > peaks.Length) barCount = peaks.Length;

            for (int j = 0; j < barCount; j++)
            {
                // Band edges lie half a step either side of the centre. At 44100 Hz with 1024
                // points each bin is about 43 Hz wide: bar 0 spans 20 to 20.9 Hz, bins 0..1, and
                // bar 79 about 19144 to 20894 Hz, bins 444..486. Bin indices are clamped to the
                // array.
                double lowFreq = 20 * Math.Pow(1000, (j - 0.5) / (barCount - 1));
                double highFreq = 20 * Math.Pow(1000, (j + 0.5) / (barCount - 1));
                if (j == 0) lowFreq = 20;
                int lastBin = spectrum.Length - 1;
                int fromBin = (int)Math.Floor(lowFreq * fftSize / rate);
                int toBin = (int)Math.Ceiling(highFreq * fftSize / rate);
                if (fromBin < 0) fromBin = 0;
                if (fromBin > lastBin) fromBin = lastBin;
                if (toBin < fromBin) toBin = fromBin;
                if (toBin > lastBin) toBin = lastBin;

                float maxMagnitude = 0;
                for (int k = fromBin; k <= toBin; k++)
                {
                    float magnitude = (float)Math.Sqrt(spectrum[k].X * spectrum[k].X + spectrum[k].Y * spectrum[k].Y);
                    if (magnitude > maxMagnitude) maxMagnitude = magnitude;
                }

                // Bars further right are weighted more, by 1.2 plus 0.015 per bar index: magnitude
                // 0.04 at bar 0 gives √0.04 × 1.2 × 2 = 0.48. A silent band gets a small random
                // flicker instead of zero.
                float level = (float)Math.Sqrt(maxMagnitude) * (1.2f + j * 0.015f) * 2f;
                if (level <= 0f) level = (float)(random.NextDouble() * 0.025 + 0.005);
                else level += (float)(random.NextDouble() * 0.005);
                if (level > 1f) level = 1f;
                if (level < 0f) level = 0f;

                // Peak hold: a rising level takes over at once; a falling one decays by 15% minus
                // 0.005 per frame but never below the current level, so 0.5 drops to 0.42.
                float peak = peaks[j];
                if (level > peak) peak = level;
                else
                {
                    peak = peak * 0.85f - 0.005f;
                    if (peak < level) peak = level;
                }
                if (peak < 0f) peak = 0f;
                peaks[j] = peak;

                double barHeight = peak * maxHeight;
                double x = j * (barWidth + gap);

                if (barHeight > 0)
                {
                    var bar = new Rectangle { Width = barWidth, Height = barHeight, Fill = barBrush, RadiusX = 1, RadiusY = 1 };
                    Canvas.SetLeft(bar, x); Canvas.SetBottom(bar, 2);
                    canvas.Children.Add(bar);

                    // Horizontal stripes every 3 pixels over the bar give it a segmented look.
                    for (double y = h - 2; y > h - 2 - barHeight; y -= 3)
                    {
                        canvas.Children.Add(new Line { X1 = x, Y1 = y, X2 = x + barWidth, Y2 = y, Stroke = stripeBrush, StrokeThickness = 1 });
                    }
                }
            }
        }

        /// <summary>
        /// Draws precomputed levels as bars with the same geometry and stripes as DrawSpectrumBars,
        /// without FFT or peak hold.
        /// </summary>
        void DrawIdleBars(Canvas canvas, float[] levels, int barCount, double barWidth, double gap, double w, double h)
        {
            double maxHeight = h - 4;
            var barBrush = CreateBarBrush();
            var stripeBrush = new SolidColorBrush(Color.FromRgb(45, 58, 68));

            if (barCount > levels.Length) barCount = levels.Length;
            for (int j = 0; j < barCount; j++)
            {
                double barHeight = levels[j] * maxHeight;
                double x = j * (barWidth + gap);
                if (barHeight > 0)
                {
                    var bar = new Rectangle { Width = barWidth, Height = barHeight, Fill = barBrush, RadiusX = 1, RadiusY = 1 };
                    Canvas.SetLeft(bar, x); Canvas.SetBottom(bar, 2);
                    canvas.Children.Add(bar);

                    for (double y = h - 2; y > h - 2 - barHeight; y -= 3)
                    {
                        canvas.Children.Add(new Line { X1 = x, Y1 = y, X2 = x + barWidth, Y2 = y, Stroke = stripeBrush, StrokeThickness = 1 });
                    }
                }
            }
        }

        /// <summary>
        /// Vertical brush from bottom to top with hard edges: green up to 70%, yellow to 90%, red
        /// above. Its default mapping is relative to each bar's bounds, so the colour bands scale
        /// with each bar's own height.
        /// </summary>
        LinearGradientBrush CreateBarBrush()
        {
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 1), EndPoint = new Point(0, 0) };
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 220, 80), 0.0));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 220, 80), 0.7));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(255, 200, 0), 0.701));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(255, 200, 0), 0.9));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(255, 30, 0), 0.901));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(255, 30, 0), 1.0));
            return brush;
        }

        /// <summary>
        /// Used when nothing is open: the draw methods then take their idle branches, and the meter
        /// is drawn empty.
        /// </summary>
        void RedrawIdle()
        {
            DrawWaveform(); DrawSpectrum(); DrawLevelMeter(0, 0);
        }

        /// <summary>
        /// Draws two horizontal gauges, left on the top half and right on the bottom. Levels are
        /// multiplied by 1.5 and capped at full width, so 0.4 fills 60% of the gauge and anything
        /// from about 0.67 up fills it completely.
        /// </summary>
        void DrawLevelMeter(float left, float right)
        {
            levelMeterCanvas.Children.Clear();
            double w = levelMeterCanvas.ActualWidth;
            double h = levelMeterCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;

            var gridBrush = new SolidColorBrush(Color.FromRgb(80, 95, 105));
            var dash = new DoubleCollection { 2, 2 };

            levelMeterCanvas.Children.Add(new Line { X1 = 0, Y1 = h / 2.0, X2 = w, Y2 = h / 2.0, Stroke = gridBrush, StrokeThickness = 1 });
            for (double x = 40; x < w; x += 40)
            {
                levelMeterCanvas.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = h, Stroke = gridBrush, StrokeThickness = 0.5, StrokeDashArray = dash });
            }

            var labelBrush = new SolidColorBrush(Color.FromRgb(140, 155, 165));
            var labelLeft = new TextBlock { Text = StringTable.GetString213(), Foreground = labelBrush, FontFamily = new FontFamily(StringTable.GetString214()), FontSize = 10, FontWeight = FontWeights.Bold };
            Canvas.SetLeft(labelLeft, 6); Canvas.SetTop(labelLeft, 1);
            levelMeterCanvas.Children.Add(labelLeft);
            var labelRight = new TextBlock { Text = StringTable.GetString215(), Foreground = labelBrush, FontFamily = new FontFamily(StringTable.GetString214()), FontSize = 10, FontWeight = FontWeights.Bold };
            Canvas.SetLeft(labelRight, 6); Canvas.SetTop(labelRight, h / 2.0 + 1);
            levelMeterCanvas.Children.Add(labelRight);

            double gaugeLeft = 25;
            double gaugeWidth = w - gaugeLeft - 10;
            double gaugeHeight = (h - 6) / 2.0;
            if (gaugeWidth > 0 && gaugeHeight > 0)
            {
                levelMeterCanvas.Children.Add(new Rectangle { Width = gaugeWidth, Height = gaugeHeight, Fill = new SolidColorBrush(Color.FromRgb(30, 40, 48)) });
                Canvas.SetLeft(levelMeterCanvas.Children[^1], gaugeLeft); Canvas.SetTop(levelMeterCanvas.Children[^1], 2);
                levelMeterCanvas.Children.Add(new Rectangle { Width = gaugeWidth, Height = gaugeHeight, Fill = new SolidColorBrush(Color.FromRgb(30, 40, 48)) });
                Canvas.SetLeft(levelMeterCanvas.Children[^1], gaugeLeft); Canvas.SetTop(levelMeterCanvas.Children[^1], h / 2.0 + 2);

                float normLeft = Math.Min(1.0f, left * 1.5f);
                if (normLeft > 0)
                {
                    double barWidth = normLeft * gaugeWidth;
                    var bar = new Rectangle { Width = barWidth, Height = gaugeHeight, Fill = CreateMeterBrush() };
                    Canvas.SetLeft(bar, gaugeLeft); Canvas.SetTop(bar, 2);
                    levelMeterCanvas.Children.Add(bar);
                    var stripeBrush = new SolidColorBrush(Color.FromRgb(45, 58, 68));
                    for (double x = gaugeLeft; x < gaugeLeft + barWidth; x += 3)
                    {
                        levelMeterCanvas.Children.Add(new Line { X1 = x, Y1 = 2, X2 = x, Y2 = 2 + gaugeHeight, Stroke = stripeBrush, StrokeThickness = 1 });
                    }
                }
                float normRight = Math.Min(1.0f, right * 1.5f);
                if (normRight > 0)
                {
                    double barWidth = normRight * gaugeWidth;
                    var bar = new Rectangle { Width = barWidth, Height = gaugeHeight, Fill = CreateMeterBrush() };
                    Canvas.SetLeft(bar, gaugeLeft); Canvas.SetTop(bar, h / 2.0 + 2);
                    levelMeterCanvas.Children.Add(bar);
                    var stripeBrush = new SolidColorBrush(Color.FromRgb(45, 58, 68));
                    for (double x = gaugeLeft; x < gaugeLeft + barWidth; x += 3)
                    {
                        levelMeterCanvas.Children.Add(new Line { X1 = x, Y1 = h / 2.0 + 2, X2 = x, Y2 = h / 2.0 + 2 + gaugeHeight, Stroke = stripeBrush, StrokeThickness = 1 });
                    }
                }
            }
        }

        /// <summary>
        /// Horizontal brush from green through yellow at 75% to red, spread over the filled length
        /// of each bar.
        /// </summary>
        LinearGradientBrush CreateMeterBrush()
        {
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 220, 80), 0.0));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(255, 200, 0), 0.75));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(255, 30, 0), 1.0));
            return brush;
        }

        /// <summary>
        /// Rebuilds the list from the files in outputFolder matching the StringTable pattern. Size
        /// is shown in units of 1,048,576 bytes, so 5,242,880 bytes gives 5, formatted with the
        /// StringTable pattern. Each file is opened through GetDuration to read its length.
        /// </summary>
        void LoadRecordings()
        {
            recordings.Clear();
            if (Directory.Exists(outputFolder))
            {
                foreach (string file in Directory.GetFiles(outputFolder, StringTable.GetString216()))
                {
                    FileInfo info = new FileInfo(file);
                    string name = info.Name;
                    string date = info.LastWriteTime.ToString(StringTable.GetString217());
                    string size = $"{(info.Length / 1048576.0).ToString(StringTable.GetString218())}{StringTable.GetString219()}";
                    string duration = GetDuration(file);
                    recordings.Add(new RecordingItem { Name = name, Duration = duration, Date = date, Size = size });
                }
            }
        }

        /// <summary>
        /// Minutes are the truncated total and seconds the seconds component, so 3 min 7.9 s gives
        /// 3 and 7, and 65 minutes shows as 65. Unreadable files get the same placeholder used for
        /// an empty position.
        /// </summary>
        string GetDuration(string filePath)
        {
            try
            {
                using var reader = new AudioFileReader(filePath);
                var total = reader.TotalTime;
                int minutes = (int)total.TotalMinutes;
                int seconds = total.Seconds;
                return $"{minutes}{StringTable.GetString177()}{seconds.ToString(StringTable.GetString178())}";
            }
            catch { return StringTable.GetString174(); }
        }

        /// <summary>
        /// Consumer for packetQueue on a worker task: converts each packet to interleaved
        /// little-endian PCM and writes it to the MP3 writer or the external encoder's standard
        /// input. An empty queue waits 10 ms; exceptions other than cancellation are swallowed so
        /// one bad packet does not end the loop, which ends when ct is cancelled.
        /// </summary>
        void EncodeLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (packetQueue.TryDequeue(out var packet))
                    {
                        int sampleCount = packet.FloatBuffer.Length;
                        // frameSamples counts output samples, doubled for mono because every mono
                        // sample becomes a stereo frame: 480 mono samples become 960.
                        int frameSamples = packet.Channels == 1 ? sampleCount * 2 : sampleCount;

                        int bits = 16;
                        // The MP3 writer always gets 16-bit, matching its 16-bit stereo format;
                        // only the external encoder uses the configured depth.
                        if (encoderProcess != null) int.TryParse(bitsPerSample, out bits);

                        int bytesPerSample = bits / 8;
                        // Example: 960 stereo samples at 24 bits need 960 × 3 = 2880 bytes, and
                        // 480 mono samples at 16 bits need 960 × 2 = 1920.
                        byte[] pcm = new byte[frameSamples * bytesPerSample];

                        if (packet.Channels == 1)
                        {
                            // Each mono sample is written into both halves of its frame, so the
                            // frame stride is twice the sample size: 4, 6 or 8 bytes.
                            for (int j = 0; j < sampleCount; j++)
                            {
                                float s = packet.FloatBuffer[j];
                                if (s > 1f) s = 1f; if (s < -1f) s = -1f;
                                if (bits == 16)
                                {
                                    short v = (short)(s * 32767);
                                    pcm[j * 4] = (byte)(v & 0xFF);
                                    pcm[j * 4 + 1] = (byte)((v >> 8) & 0xFF);
                                    pcm[j * 4 + 2] = (byte)(v & 0xFF);
                                    pcm[j * 4 + 3] = (byte)((v >> 8) & 0xFF);
                                }
                                else if (bits == 24)
                                {
                                    // Full scale is 2^23 - 1 for 24-bit and 2^31 - 1 for 32-bit,
                                    // so +1.0 maps to the largest positive value; the low three
                                    // bytes of the int carry the 24-bit sample.
                                    int v = (int)(s * 8388607f);
                                    pcm[j * 6] = (byte)(v & 0xFF);
                                    pcm[j * 6 + 1] = (byte)((v >> 8) & 0xFF);
                                    pcm[j * 6 + 2] = (byte)((v >> 16) & 0xFF);
                                    pcm[j * 6 + 3] = (byte)(v & 0xFF);
                                    pcm[j * 6 + 4] = (byte)((v >> 8) & 0xFF);
                                    pcm[j * 6 + 5] = (byte)((v >> 16) & 0xFF);
                                }
                                else if (bits == 32)
                                {
                                    int v = (int)(s * 2147483647f);
                                    pcm[j * 8] = (byte)(v & 0xFF);
                                    pcm[j * 8 + 1] = (byte)((v >> 8) & 0xFF);
                                    pcm[j * 8 + 2] = (byte)((v >> 16) & 0xFF);
                                    pcm[j * 8 + 3] = (byte)((v >> 24) & 0xFF);
                                    pcm[j * 8 + 4] = (byte)(v & 0xFF);
                                    pcm[j * 8 + 5] = (byte)((v >> 8) & 0xFF);
                                    pcm[j * 8 + 6] = (byte)((v >> 16) & 0xFF);
                                    pcm[j * 8 + 7] = (byte)((v >> 24) & 0xFF);
                                }
                            }
                        }
                        else
                        {
                            // Stereo input advances one frame per iteration, j / 2 being the frame
                            // index into pcm.
                            for (int j = 0; j < sampleCount; j += 2)
                            {
                                float left = packet.FloatBuffer[j];
                                float right = packet.FloatBuffer[j + 1];
                                if (left > 1f) left = 1f; if (left < -1f) left = -1f;
                                if (right > 1f) right = 1f; if (right < -1f) right = -1f;

                                int frame = j / 2;
                                if (bits == 16)
                                {
                                    short vL = (short)(left * 32767);
                                    short vR = (short)(right * 32767);
                                    pcm[frame * 4] = (byte)(vL & 0xFF);
                                    pcm[frame * 4 + 1] = (byte)((vL >> 8) & 0xFF);
                                    pcm[frame * 4 + 2] = (byte)(vR & 0xFF);
                                    pcm[frame * 4 + 3] = (byte)((vR >> 8) & 0xFF);
                                }
                                else if (bits == 24)
                                {
                                    int vL = (int)(left * 8388607f);
                                    int vR = (int)(right * 8388607f);
                                    pcm[frame * 6] = (byte)(vL & 0xFF);
                                    pcm[frame * 6 + 1] = (byte)((vL >> 8) & 0xFF);
                                    pcm[frame * 6 + 2] = (byte)((vL >> 16) & 0xFF);
                                    pcm[frame * 6 + 3] = (byte)(vR & 0xFF);
                                    pcm[frame * 6 + 4] = (byte)((vR >> 8) & 0xFF);
                                    pcm[frame * 6 + 5] = (byte)((vR >> 16) & 0xFF);
                                }
                                else if (bits == 32)
                                {
                                    int vL = (int)(left * 2147483647f);
                                    int vR = (int)(right * 2147483647f);
                                    pcm[frame * 8] = (byte)(vL & 0xFF);
                                    pcm[frame * 8 + 1] = (byte)((vL >> 8) & 0xFF);
                                    pcm[frame * 8 + 2] = (byte)((vL >> 16) & 0xFF);
                                    pcm[frame * 8 + 3] = (byte)((vL >> 24) & 0xFF);
                                    pcm[frame * 8 + 4] = (byte)(vR & 0xFF);
                                    pcm[frame * 8 + 5] = (byte)((vR >> 8) & 0xFF);
                                    pcm[frame * 8 + 6] = (byte)((vR >> 16) & 0xFF);
                                    pcm[frame * 8 + 7] = (byte)((vR >> 24) & 0xFF);
                                }
                            }
                        }

                        // Writes to the process stop once it has exited.
                        if (mp3Writer != null) mp3Writer.Write(pcm, 0, pcm.Length);
                        else if (encoderProcess != null && !encoderProcess.HasExited) encoderProcess.StandardInput.BaseStream.Write(pcm, 0, pcm.Length);
                    }
                    else
                    {
                        // Short wait when idle; a cancellation during the wait is caught, and the
                        // loop condition then ends the loop.
                        Task.Delay(10, ct).Wait();
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// Sets the record button's text and colours from isRecording and the language; called
        /// after each change of recording or monitoring state and from SetLanguage.
        /// </summary>
        void UpdateRecordButton()
        {
            if (isRecording)
            {
                recordButton.Content = language == StringTable.GetString9() ? StringTable.GetString221() : StringTable.GetString220();
                recordButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString222()));
                recordButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString222()));
            }
            else
            {
                recordButton.Content = language == StringTable.GetString9() ? StringTable.GetString224() : StringTable.GetString223();
                recordButton.Foreground = new SolidColorBrush(Colors.White);
                recordButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString225()));
            }
        }

        /// <summary>
        /// Callback handed to VisualizerSampleProvider in PlayFile. It writes the left/right pair
        /// into the shared ring as 16-bit values and raises each level to the larger of its current
        /// value and the sample, under the same lock the capture side uses; OnRendering applies the
        /// decay.
        /// </summary>
        void OnVisualizerSample(float left, float right)
        {
            lock (visualLock)
            {
                visualBuffer[visualIndex] = (short)(left * 32767f);
                visualIndex = (visualIndex + 1) % visualBuffer.Length;
                visualBuffer[visualIndex] = (short)(right * 32767f);
                visualIndex = (visualIndex + 1) % visualBuffer.Length;
                levelLeft = Math.Max(levelLeft, Math.Abs(left));
                levelRight = Math.Max(levelRight, Math.Abs(right));
            }
        }
    }
}
