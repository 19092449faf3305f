/*
 * Drives a network printer search. OnScan, reached through ScanCommand or StartInitialScan, clears
 * the list and marks scanning. It then awaits NetworkPrinterScanner.Instance.ScanAsync on the
 * validated port with a fresh cancellation token and copies the results into the observable
 * Printers collection. The IsScanning setter refreshes IsEmptyResult and the command's enabled
 * state, so scanning is blocked while a scan runs. The empty state appears only after a finished
 * scan found nothing. Cancel stops a running scan through the shared token source, and a cancelled
 * scan adds no results.
 */
using Prism.Commands;
using Prism.Mvvm;
using solbeto.Extensions;
using solbeto.Helper;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;

namespace solbeto.ViewModels
{
    /// <summary>
    /// ViewModel for the network printer scan dialog.
    /// </summary>
    public class PrinterScanViewModel : BindableBase
    {
        private readonly int _port;
        private CancellationTokenSource _cts;

        private bool _isScanning;
        private bool _hasScanned;
        private string _title;

        private DelegateCommand _scanCommand;

        public ObservableCollection<NetworkPrinterInfo> Printers { get; private set; }

        public bool IsScanning
        {
            get => _isScanning;
            private set
            {
                SetProperty(ref _isScanning, value);
                // IsEmptyResult is computed from IsScanning and has no setter of its own, so its
                // change has to be raised here.
                RaisePropertyChanged(nameof(IsEmptyResult));
                // ScanCommand's canExecute is !IsScanning, so it must be re-queried whenever this
                // flag flips.
                ScanCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>True after a scan has completed and found nothing.</summary>
        public bool IsEmptyResult => _hasScanned && !IsScanning && Printers.Count == 0;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public int Port => _port;

        public DelegateCommand ScanCommand =>
            _scanCommand ?? (_scanCommand = new DelegateCommand(OnScan, () => !IsScanning));

        public PrinterScanViewModel(int port)
        {
            // Ports outside 1..65535 fall back to 9100; e.g. 0 or 70000 becomes 9100, while 631 is
            // kept.
            _port = port > 0 && port <= 65535 ? port : 9100;
            Printers = new ObservableCollection<NetworkPrinterInfo>();
            Title = "SearchPrinterOnNetwork".Translate();
        }

        /// <summary>Kicks off the automatic scan when the dialog opens.</summary>
        public void StartInitialScan()
        {
            OnScan();
        }

        /// <summary>Cancels an in-flight scan (used when the dialog closes).</summary>
        public void Cancel()
        {
            try
            {
                // The source is null before the first scan, so the null-conditional skips it; any
                // exception from cancelling is swallowed.
                _cts?.Cancel();
            }
            catch { }
        }

        private async void OnScan()
        {
            // Guards against a second overlapping scan, since StartInitialScan calls this directly
            // without checking CanExecute.
            if (IsScanning)
                return;

            // Cancels whatever the previous token source still governs before it is replaced, so
            // an older scan's results are dropped by the IsCancellationRequested check.
            Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            Printers.Clear();
            // Reset before IsScanning is raised so IsEmptyResult stays false while the new scan
            // runs.
            _hasScanned = false;
            IsScanning = true;

            try
            {
                var found = await NetworkPrinterScanner.Instance.ScanAsync(_port, token);

                // ScanAsync may return normally after cancellation; its results are discarded
                // then.
                if (token.IsCancellationRequested)
                    return;

                foreach (var p in found)
                    Printers.Add(p);
            }
            catch (OperationCanceledException)
            {
                // dialog closed mid-scan
            }
            catch (Exception ex)
            {
                // Failures end the scan with an empty list and are logged rather than escaping
                // this async void method.
                Serilog.Log.Information("[NetworkPrinterScanner] scan failed - {0}", ex.Message);
            }
            finally
            {
                // Runs in finally so even a failed or cancelled scan with no printers ends in the
                // empty state. _hasScanned is set before IsScanning so the IsEmptyResult
                // notification raised by that setter sees the final value.
                _hasScanned = true;
                IsScanning = false;
            }
        }
    }
}
