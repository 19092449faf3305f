/*
 * Runs a five-second background discovery of EDC terminals on the network and lists them in
 * Terminals. ScanCommand and StartInitialScan both go through OnScan, which cancels any earlier
 * scan, clears the list and toggles IsScanning. The IsScanning setter refreshes IsEmptyResult and
 * the command's enabled state. Cancel stops a running scan through the shared
 * CancellationTokenSource.
 */
using Prism.Commands;
using Prism.Mvvm;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using solbeto.EDCLib.Services;
using solbeto.Extensions;

namespace solbeto.ViewModels
{
    public class EDCWifiScanViewModel : BindableBase
    {
        private static readonly TimeSpan ScanDuration = TimeSpan.FromSeconds(5);

        private CancellationTokenSource _cts;
        private bool _isScanning;
        private bool _hasScanned;
        private string _title;
        private DelegateCommand _scanCommand;

        public ObservableCollection<EDCTerminalInfo> Terminals { get; private set; }

        public bool IsScanning
        {
            get => _isScanning;
            private set
            {
                SetProperty(ref _isScanning, value);
                RaisePropertyChanged("IsEmptyResult");
                ScanCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// True only after a scan has finished with no terminals. It stays false before the first
        /// scan and during scanning, so an empty list is not reported as empty too early.
        /// </summary>
        public bool IsEmptyResult => _hasScanned && !IsScanning && Terminals.Count == 0;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public DelegateCommand ScanCommand => _scanCommand
            ?? (_scanCommand = new DelegateCommand(OnScan, () => !IsScanning));

        public EDCWifiScanViewModel()
        {
            Terminals = new ObservableCollection<EDCTerminalInfo>();
            Title = "SearchEDCOnNetwork".Translate();
        }

        public void StartInitialScan()
        {
            OnScan();
        }

        public void Cancel()
        {
            try
            {
                if (_cts != null)
                {
                    _cts.Cancel();
                }
            }
            catch (Exception)
            {
                // best-effort
            }
        }

        private async void OnScan()
        {
            // Guards against re-entry, because StartInitialScan calls OnScan without going through
            // the command's can-execute check.
            if (IsScanning) return;

            Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            Terminals.Clear();
            _hasScanned = false;
            IsScanning = true;

            try
            {
                // Discovery runs on a thread-pool thread, and the results are added after the
                // await. A scan cancelled while running drops its results.
                var results = await Task.Run(() =>
                    EDCWifiDiscoveryService.Instance.DiscoverTerminals(ScanDuration, token), token);

                if (token.IsCancellationRequested) return;

                foreach (var t in results)
                {
                    Terminals.Add(t);
                }
            }
            catch (OperationCanceledException)
            {
                // expected
            }
            catch (Exception ex)
            {
                Log.Information("[EDCWifiDiscovery] scan failed - {0}", ex.Message);
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so a cancelled or failed scan
                // that added no terminal also ends with IsEmptyResult true.
                _hasScanned = true;
                IsScanning = false;
            }
        }
    }
}
