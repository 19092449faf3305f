/*
 * Loads one day of printer job history from a daily log file and pages it for a dialog. Opening
 * the dialog scans the log folder for dated files, selects the newest date and starts a background
 * load; changing SelectedDate or running ReloadCommand starts another. Each load cancels the
 * previous one through _loadCts, parses the file on a worker thread and stores the parsed jobs in
 * _allJobs. The filter and page commands then slice that list without rereading the file. Choosing
 * a job builds its step timeline in SelectedJobSteps.
 */
using solbeto.Extensions;
using solbeto.Model;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Reads one day's "log-printer{yyyyMMdd}.txt" from LocalApplicationData\OBLAREX\Logs and
    /// parses the JSON job entries. The jobs are filtered by receipt type and shown newest first,
    /// PAGE_SIZE (100) per page.
    /// </summary>
    public class PrintJobHistoryViewModel : BindableBase, IDialogAware
    {
        private static readonly string LogFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBLAREX", "Logs");
        /// <summary>
        /// The page math and the Skip/Take slice both use this size; e.g. 250 jobs give
        /// Ceiling(2.5) = 3 pages, and the last page holds 50.
        /// </summary>
        private const int PAGE_SIZE = 100;

        /// <summary>
        /// Falls back to an empty title when Translate returns null.
        /// </summary>
        private string _title = StringExtenstions.Translate("PrintReceiptHistory") ?? "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private ObservableCollection<PrintJobLog> _printJobList;
        public ObservableCollection<PrintJobLog> PrintJobList
        {
            get { return _printJobList; }
            set { SetProperty(ref _printJobList, value); }
        }

        private PrintJobLog _selectedJob;
        public PrintJobLog SelectedJob
        {
            get { return _selectedJob; }
            set
            {
                // Step rows are rebuilt on every assignment, even when the same job is set again.
                // The new list copies only references, so offsetTimeDisplay and receiptType are
                // written onto the job's own step objects. Each step's clock time is startTime
                // plus offsetMs; e.g. a start of 10:00:00 with an offset of 2500 shows 10:00:02.
                SetProperty(ref _selectedJob, value);
                if (value != null)
                {
                    IsStepsVisible = true;
                    var steps = new List<PrintStepLog>(value.steps);
                    foreach (var step in steps)
                    {
                        step.offsetTimeDisplay = value.startTime.AddMilliseconds(step.offsetMs).ToString("HH:mm:ss");
                        step.receiptType = value.receiptType;
                    }
                    // When a submit time is known, a SUBMIT row is placed first. Its negative
                    // offset and its duration both equal submitToStartMs, so it reads as the wait
                    // that ends at startTime.
                    if (value.submitTime.HasValue)
                    {
                        steps.Insert(0, new PrintStepLog
                        {
                            step = "SUBMIT",
                            offsetMs = -value.submitToStartMs,
                            durationMs = value.submitToStartMs,
                            status = "ok",
                            detail = "",
                            offsetTimeDisplay = value.submitTime.Value.ToString("HH:mm:ss"),
                            receiptType = value.receiptType
                        });
                    }
                    SelectedJobSteps = new ObservableCollection<PrintStepLog>(steps);
                }
                else
                {
                    // Clearing the selection empties the steps but leaves IsStepsVisible
                    // unchanged.
                    SelectedJobSteps = new ObservableCollection<PrintStepLog>();
                }
            }
        }

        private ObservableCollection<PrintStepLog> _selectedJobSteps;
        public ObservableCollection<PrintStepLog> SelectedJobSteps
        {
            get { return _selectedJobSteps; }
            set { SetProperty(ref _selectedJobSteps, value); }
        }

        private int _jobCount;
        public int JobCount
        {
            get { return _jobCount; }
            set { SetProperty(ref _jobCount, value); }
        }

        private DateTime _selectedDate;
        public DateTime SelectedDate
        {
            get { return _selectedDate; }
            set
            {
                SetProperty(ref _selectedDate, value);
                // Any assignment, even of the same date, starts a new file load.
                // LoadAvailableDates writes the backing field instead, so it does not trigger a
                // second load.
                LoadFromFileAsync();
            }
        }

        private string _statusText;
        public string StatusText
        {
            get { return _statusText; }
            set { SetProperty(ref _statusText, value); }
        }

        private int _currentPage;
        public int CurrentPage
        {
            get { return _currentPage; }
            set
            {
                // Both paging commands re-query CanExecute so the buttons follow the current page.
                SetProperty(ref _currentPage, value);
                RaisePropertyChanged(nameof(PageDisplay));
                PreviousPageCommand.RaiseCanExecuteChanged();
                NextPageCommand.RaiseCanExecuteChanged();
            }
        }

        private int _totalPages;
        public int TotalPages
        {
            get { return _totalPages; }
            set
            {
                // Same refresh as CurrentPage, because the paging limits depend on both values.
                SetProperty(ref _totalPages, value);
                RaisePropertyChanged(nameof(PageDisplay));
                PreviousPageCommand.RaiseCanExecuteChanged();
                NextPageCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The translated "PageOf" text is used as the format string, with CurrentPage and
        /// TotalPages as its arguments.
        /// </summary>
        public string PageDisplay => string.Format(
            StringExtenstions.Translate("PageOf"), CurrentPage, TotalPages);

        private bool _isLoading;
        public bool IsLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        private ObservableCollection<DateTime> _availableDates;
        public ObservableCollection<DateTime> AvailableDates
        {
            get { return _availableDates; }
            set { SetProperty(ref _availableDates, value); }
        }

        private bool _isStepsVisible;
        public bool IsStepsVisible
        {
            get { return _isStepsVisible; }
            set { SetProperty(ref _isStepsVisible, value); }
        }

        private DelegateCommand _toggleStepsCommand;
        public DelegateCommand ToggleStepsCommand => _toggleStepsCommand ?? (_toggleStepsCommand = new DelegateCommand(() => IsStepsVisible = !IsStepsVisible));

        private string _filterType = "Receipt";
        public string FilterType
        {
            get { return _filterType; }
            set
            {
                // Only a real change raises the three IsFilter flags and re-pages from page 1.
                // Setting the current filter again does nothing.
                if (SetProperty(ref _filterType, value))
                {
                    RaisePropertyChanged(nameof(IsFilterAll));
                    RaisePropertyChanged(nameof(IsFilterReceipt));
                    RaisePropertyChanged(nameof(IsFilterOrderList));
                    ApplyFilterAndPaginate();
                }
            }
        }

        /// <summary>
        /// A value other than these three leaves every flag false, while FilterJobs treats such a
        /// value like "Receipt".
        /// </summary>
        public bool IsFilterAll => _filterType == "All";
        public bool IsFilterReceipt => _filterType == "Receipt";
        public bool IsFilterOrderList => _filterType == "OrderList";
        private DelegateCommand<string> _setFilterCommand;
        public DelegateCommand<string> SetFilterCommand => _setFilterCommand ?? (_setFilterCommand = new DelegateCommand<string>(t => FilterType = t));

        /// <summary>
        /// Full parsed list for the selected date, newest first. Filtering and paging always read
        /// from this list.
        /// </summary>
        private List<PrintJobLog> _allJobs = new List<PrintJobLog>();

        private DelegateCommand _reloadCommand;
        public DelegateCommand ReloadCommand => _reloadCommand ?? (_reloadCommand = new DelegateCommand(() => LoadFromFileAsync()));

        private DelegateCommand _nextPageCommand;
        /// <summary>
        /// CanExecute mirrors the guard inside OnNextPage.
        /// </summary>
        public DelegateCommand NextPageCommand => _nextPageCommand ?? (_nextPageCommand = new DelegateCommand(OnNextPage, () => CurrentPage < TotalPages));

        private DelegateCommand _previousPageCommand;
        public DelegateCommand PreviousPageCommand => _previousPageCommand ?? (_previousPageCommand = new DelegateCommand(OnPreviousPage, () => CurrentPage > 1));

        #region IDialogAware

        public PrintJobHistoryViewModel()
        {
            PrintJobList = new ObservableCollection<PrintJobLog>();
            SelectedJobSteps = new ObservableCollection<PrintStepLog>();
            AvailableDates = new ObservableCollection<DateTime>();
            // Sets the backing field directly, so constructing the view model does not load
            // anything. The first load comes from OnDialogOpened.
            _selectedDate = DateTime.Today;
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            LoadAvailableDates();
        }

        /// <summary>
        /// Collects dates from files named log-printer*.txt whose remainder parses exactly as
        /// yyyyMMdd; a name with extra text after the eight digits is skipped.
        /// </summary>
        private void LoadAvailableDates()
        {
            var dates = new List<DateTime>();

            if (Directory.Exists(LogFolder))
            {
                var logFiles = Directory.GetFiles(LogFolder, "log-printer*.txt");
                foreach (var file in logFiles)
                {
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    var dateStr = fileName.Replace("log-printer", "");
                    if (DateTime.TryParseExact(dateStr, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    {
                        dates.Add(date);
                    }
                }
            }

            // Newest first, so dates[0] is the latest file.
            dates.Sort((a, b) => b.CompareTo(a));

            AvailableDates = new ObservableCollection<DateTime>(dates);

            // With no matching files, SelectedDate stays at today and the load below reports that
            // file as not found.
            if (dates.Count > 0)
            {
                // Writes the field and raises the change by hand, so only the single load below
                // runs.
                _selectedDate = dates[0];
                RaisePropertyChanged(nameof(SelectedDate));
            }

            LoadFromFileAsync();
        }

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            // Cancels any load in progress, so its results are dropped after the dialog has
            // closed.
            _loadCts?.Cancel();
        }
        #endregion

        #region Navigation

        private void OnNextPage()
        {
            if (CurrentPage < TotalPages)
            {
                CurrentPage++;
                ShowCurrentPage();
            }
        }

        private void OnPreviousPage()
        {
            if (CurrentPage > 1)
            {
                CurrentPage--;
                ShowCurrentPage();
            }
        }

        /// <summary>
        /// Refilters _allJobs on each page change and then takes that page's slice; e.g. page 3
        /// skips 200 and takes up to 100. The first job on the page becomes selected, or null when
        /// the page is empty.
        /// </summary>
        private void ShowCurrentPage()
        {
            var filtered = FilterJobs(_allJobs);
            var pageJobs = filtered
                .Skip((CurrentPage - 1) * PAGE_SIZE)
                .Take(PAGE_SIZE)
                .ToList();

            PrintJobList = new ObservableCollection<PrintJobLog>(pageJobs);
            SelectedJob = PrintJobList.FirstOrDefault();
        }

        private CancellationTokenSource _loadCts;

        /// <summary>
        /// "All" returns the same list instance and "OrderList" keeps only that type. Any other
        /// value, including "Receipt", keeps every job whose type is not OrderList, so jobs with a
        /// null type count as receipts.
        /// </summary>
        private List<PrintJobLog> FilterJobs(List<PrintJobLog> jobs)
        {
            if (_filterType == "All")
                return jobs;
            if (_filterType == "OrderList")
                return jobs.Where(j => j.receiptType == "OrderList").ToList();
            return jobs.Where(j => j.receiptType != "OrderList").ToList();
        }

        private void ApplyFilterAndPaginate()
        {
            var filtered = FilterJobs(_allJobs);
            JobCount = filtered.Count;
            // Math.Max keeps at least one page, so an empty result shows page 1 of 1 and both page
            // commands stay disabled.
            TotalPages = Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)PAGE_SIZE));
            CurrentPage = 1;
            ShowCurrentPage();
        }

        /// <summary>
        /// Each call cancels the token of the call before it. After its await, that older call
        /// returns without touching any state, so only the newest load writes results. These early
        /// returns leave IsLoading and StatusText for the newer load to set.
        /// </summary>
        private async void LoadFromFileAsync()
        {
            _loadCts?.Cancel();
            _loadCts = new CancellationTokenSource();
            var ct = _loadCts.Token;

            IsLoading = true;
            StatusText = StringExtenstions.Translate("LoadingEllipsis");

            var dateStr = SelectedDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var fileName = $"log-printer{dateStr}.txt";
            var filePath = Path.Combine(LogFolder, fileName);

            ParseResult result;
            try
            {
                // The token only keeps Task.Run from starting. ParseLogFile does not observe it,
                // so a parse that has started runs to the end and the check below discards its
                // result.
                result = await Task.Run(() => ParseLogFile(filePath), ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (ct.IsCancellationRequested)
                return;

            _allJobs = result.Jobs;
            // Job count and pages use the filtered jobs, while the status text below places that
            // count beside the raw line totals.
            JobCount = FilterJobs(_allJobs).Count;
            TotalPages = Math.Max(1, (int)Math.Ceiling(JobCount / (double)PAGE_SIZE));
            CurrentPage = 1;

            // A missing file clears the list and the selection. A file that exists but is empty
            // goes through ShowCurrentPage and shows zero jobs.
            if (result.FileExists)
            {
                ShowCurrentPage();
                StatusText = $"File: {fileName} — {JobCount} jobs (parsed {result.ParsedLines}/{result.TotalLines} lines)";
            }
            else
            {
                PrintJobList = new ObservableCollection<PrintJobLog>();
                SelectedJob = null;
                StatusText = $"File not found: {filePath}";
            }

            IsLoading = false;
        }

        private class ParseResult
        {
            public bool FileExists { get; set; }
            public int TotalLines { get; set; }
            public int ParsedLines { get; set; }
            public List<PrintJobLog> Jobs { get; set; } = new List<PrintJobLog>();
        }

        /// <summary>
        /// Runs on a worker thread. Blank lines are skipped uncounted; every other line adds to
        /// TotalLines, and it adds to ParsedLines only when it yields a job. A read error is logged
        /// and the jobs read up to that point are still returned.
        /// </summary>
        private ParseResult ParseLogFile(string filePath)
        {
            var result = new ParseResult();

            if (!File.Exists(filePath))
                return result;

            result.FileExists = true;

            try
            {
                // FileShare.ReadWrite lets the file open while another handle still has it open
                // for writing.
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        result.TotalLines++;

                        var job = TryParseLogLine(line);
                        if (job != null)
                        {
                            result.ParsedLines++;
                            result.Jobs.Add(job);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "PrintJobHistory: Failed to read log file {FilePath}", filePath);
            }

            // Lines are read in file order, so reversing them puts the last-written job first.
            result.Jobs.Reverse();
            return result;
        }

        /// <summary>
        /// Drops any prefix before the first '{' and deserializes the rest as one PrintJobLog. A
        /// line without a brace, or with invalid JSON, gives null instead of throwing.
        /// </summary>
        private PrintJobLog TryParseLogLine(string line)
        {
            try
            {
                var jsonStart = line.IndexOf('{');
                if (jsonStart < 0)
                    return null;

                var jsonStr = line.Substring(jsonStart);
                return JsonConvert.DeserializeObject<PrintJobLog>(jsonStr);
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion
    }
}
