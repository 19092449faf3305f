/*
 * Lets a user pick or type a barcode and replay it as simulated key input through
 * BarcodeScanSimulator. OnDialogOpened builds the preset list, reads SpeedScannerTurning from the
 * shared settings, and restores the barcode, mode, delay and Enter choice from static fields that
 * last for the whole process. OnSend writes those choices back into the static fields, closes the
 * dialog, and then starts the simulation without waiting for it. TimingHint compares the per-key
 * delay with SpeedScannerTurning and is raised again whenever either one changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Serilog;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Dialog that fires a simulated barcode scan into whatever screen
    /// currently holds focus, without needing a physical scanner.
    /// </summary>
    public class BarcodeSimulatorDialogViewModel : BindableBase, IDialogAware
    {
        private const string DIALOG_HOST = "BarcodeSimulatorDialogViewHost";
        /// <summary>
        /// Public key that callers use to pass the queue prefix in the dialog parameters.
        /// </summary>
        public const string PARAM_QUEUE_PREFIX = "queuePrefix";

        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;

        private string _title = "Barcode Scan Simulator";
        private string _barcode;
        private ObservableCollection<BarcodePreset> _presets = new ObservableCollection<BarcodePreset>();
        private BarcodePreset _selectedPreset;
        private bool _isNormalMode = true;
        private bool _isAltNumpadMode;
        private double _interKeyDelayMs = 10;
        private bool _isAppendEnter = true;
        /// <summary>
        /// Kept when Utility.Instance.SolveNorettings is null; otherwise OnDialogOpened overwrites
        /// it.
        /// </summary>
        private int _speedScannerTurning = 150;

        // Session memory: barcode value, mode, delay and enter are kept between openings.
        private static string _lastBarcode = "8850002001015";
        private static bool _lastAltNumpad;
        private static double _lastDelayMs = 10;
        private static bool _lastAppendEnter = true;
        private static bool _hasLastRun;

        public event Action<IDialogResult> RequestClose;

        public string Title { get => _title; set => SetProperty(ref _title, value); }

        public string Barcode
        {
            get => _barcode;
            set => SetProperty(ref _barcode, value);
        }

        public ObservableCollection<BarcodePreset> Presets
        {
            get => _presets;
            set => SetProperty(ref _presets, value);
        }

        public BarcodePreset SelectedPreset
        {
            get => _selectedPreset;
            set
            {
                // Picking a preset overwrites Barcode. Setting the selection to null leaves the
                // current barcode text as it is.
                SetProperty(ref _selectedPreset, value);
                if (value != null)
                {
                    Barcode = value.Value;
                }
            }
        }

        /// <summary>
        /// The two mode flags are separate properties. OnSend reads only isAltNumpadMode, and the
        /// restore step sets them as opposites.
        /// </summary>
        public bool isNormalMode { get => _isNormalMode; set => SetProperty(ref _isNormalMode, value); }
        public bool isAltNumpadMode { get => _isAltNumpadMode; set => SetProperty(ref _isAltNumpadMode, value); }
        public double InterKeyDelayMs
        {
            get => _interKeyDelayMs;
            set
            {
                SetProperty(ref _interKeyDelayMs, value);
                // TimingHint is computed and has no field of its own, so its change has to be
                // raised by hand.
                RaisePropertyChanged(nameof(TimingHint));
            }
        }
        public bool isAppendEnter { get => _isAppendEnter; set => SetProperty(ref _isAppendEnter, value); }

        public int SpeedScannerTurning
        {
            get => _speedScannerTurning;
            set
            {
                SetProperty(ref _speedScannerTurning, value);
                RaisePropertyChanged(nameof(TimingHint));
            }
        }

        public string TimingHint
        {
            get
            {
                // The cast drops the fraction before comparing. With SpeedScannerTurning 150, a
                // delay of 150.9 counts as 150, which is not greater, so the normal hint shows; a
                // delay of 151 gives the warning.
                if ((int)InterKeyDelayMs > SpeedScannerTurning)
                {
                    return $"{(int)InterKeyDelayMs} ms > SpeedScannerTurning ({SpeedScannerTurning} ms) — buffer will be CLEARED mid-scan (split barcode)";
                }
                return $"{(int)InterKeyDelayMs} ms — under SpeedScannerTurning ({SpeedScannerTurning} ms), scan should complete normally";
            }
        }

        private DelegateCommand _sendCommand;
        private DelegateCommand _closeCommand;
        public DelegateCommand SendCommand => _sendCommand ?? (_sendCommand = new DelegateCommand(OnSend));
        public DelegateCommand CloseCommand => _closeCommand ?? (_closeCommand = new DelegateCommand(OnClose));

        public BarcodeSimulatorDialogViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            try
            {
                // A null parameters object gives a null prefix, and the queue-ticket preset is
                // then left out.
                string queuePrefix = parameters?.GetValue<string>(PARAM_QUEUE_PREFIX);
                BuildPresets(queuePrefix);

                SolveNorettings settings = Utility.Instance.SolveNorettings;
                if (settings != null)
                {
                    SpeedScannerTurning = settings.SpeedScannerTurning;
                }

                // The barcode is restored before the _hasLastRun check, so even the first open
                // shows the stored starting value.
                Barcode = _lastBarcode;
                if (_hasLastRun)
                {
                    isAltNumpadMode = _lastAltNumpad;
                    isNormalMode = !_lastAltNumpad;
                    InterKeyDelayMs = _lastDelayMs;
                    isAppendEnter = _lastAppendEnter;
                }
            }
            catch (Exception ex)
            {
                // The error is only logged. The dialog still opens with whatever was set before
                // the failure.
                Log.Warning(ex, "[BarcodeSim] OnDialogOpened failed");
            }
        }

        // The queue ticket preset is appended only when the caller passes a
        // non-empty queue prefix via the dialog parameters.
        private void BuildPresets(string queuePrefix)
        {
            // A new collection is built and assigned on every open, so the queue-ticket entry
            // matches the current caller's prefix.
            var presets = new ObservableCollection<BarcodePreset>
            {
                new BarcodePreset { Name = "Plain EAN-13", Value = "8850002001015" },
                new BarcodePreset { Name = "Alphanumeric (keyboard-layout sensitive)", Value = "ABC1234567890" },
                new BarcodePreset { Name = "Promotion (ppp prefix)", Value = "ppp1234567890" },
                new BarcodePreset { Name = "SKU (sku- prefix)", Value = "sku-1234567890-01" },
                new BarcodePreset { Name = "Weight / price EAN-13 (2 prefix, 13 digits)", Value = "2000001012345" },
                new BarcodePreset { Name = "Too short (<= 4 chars, should be ignored)", Value = "123" },
            };
            if (!string.IsNullOrWhiteSpace(queuePrefix))
            {
                presets.Add(new BarcodePreset { Name = $"Queue ticket ({queuePrefix}- prefix)", Value = queuePrefix + "-0001" });
            }
            Presets = presets;
        }

        private void OnSend()
        {
            // For an empty or whitespace barcode, nothing happens: the dialog stays open and the
            // session memory is not touched.
            if (string.IsNullOrWhiteSpace(Barcode))
            {
                return;
            }

            string barcode = Barcode;
            ScanEmulationMode mode = isAltNumpadMode ? ScanEmulationMode.AltNumpad : ScanEmulationMode.Normal;
            // The delay is cut to whole milliseconds (10.7 becomes 10), while the session memory
            // keeps the exact value.
            int delayMs = (int)InterKeyDelayMs;
            bool appendEnter = isAppendEnter;

            // Session memory
            _lastBarcode = barcode;
            _lastAltNumpad = isAltNumpadMode;
            _lastDelayMs = InterKeyDelayMs;
            _lastAppendEnter = appendEnter;
            _hasLastRun = true;

            // Dialog closes immediately, before the simulated keys are sent.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));

            // All inputs were copied into locals first, so the simulation does not depend on the
            // view model after it closes. The call is not awaited.
            RunSimulationAsync(barcode, mode, delayMs, appendEnter);
        }

        /// <summary>
        /// async void and static: nothing awaits it, so every exception is caught and logged here.
        /// After ConfigureAwait(false) the log call may run off the UI thread.
        /// </summary>
        private static async void RunSimulationAsync(string barcode, ScanEmulationMode mode, int delayMs, bool appendEnter)
        {
            try
            {
                Log.Information("[BarcodeSim] Sending {Barcode} in {Mode} mode ({Delay} ms/key, enter={Enter})", barcode, mode, delayMs, appendEnter);
                await BarcodeScanSimulator.SendAsync(barcode, mode, delayMs, appendEnter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[BarcodeSim] RunSimulationAsync failed");
            }
        }

        private void OnClose()
        {
            // Closing this way returns Cancel and leaves the session memory unchanged.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        public bool CanCloseDialog() => true;
        public void OnDialogClosed() { }
    }
}
