/*
 * Backs a Prism dialog that lists recorded video history rows from the SQLite helper, filtered by
 * search text, a search column and a date, and shows them one page at a time. Every refresh goes
 * through GetPage, which re-runs the query, refills CCTVHistories with all matching rows and then
 * cuts PageCCTVHistories out of it using CurrentPage and SelectedLimitPerPage. Each delete command
 * asks for confirmation in the dialog host, removes the file if it exists, deletes the database
 * row and refreshes. Play and browse commands pass paths to Process.Start, and IO or access errors
 * on files are swallowed without notice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace solbeto.ViewModels
{
    public class CCTVHistoryViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host identifier passed to every ShowConfirmDialog call in this class.
        /// </summary>
        const string CCTV_HISTORY_DIALOG_HOST = "CCTVHistoriesDialogHost";
        const int PACKAGE_SMART = 4;
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        private string _title = "Recording History";
        public string Title { get => _title; set => SetProperty(ref _title, value); }

        public event Action<IDialogResult> RequestClose;

        private string _searchText;
        public string SearchText { get => _searchText; set => SetProperty(ref _searchText, value); }
        private string _searchDate;
        public string SearchDate { get => _searchDate; set => SetProperty(ref _searchDate, value); }
        private string _SearchType;
        public string SearchType { get => _SearchType; set => SetProperty(ref _SearchType, value); }
        private List<string> _searchTypeList;
        public List<string> SearchTypeList { get => _searchTypeList; set => SetProperty(ref _searchTypeList, value); }
        private string _hintText;
        public string HintText { get => _hintText; set => SetProperty(ref _hintText, value); }
        private List<int> _limitPerPageList;
        public List<int> LimitPerPageList { get => _limitPerPageList; set => SetProperty(ref _limitPerPageList, value); }
        private int _selectedLimitPerPage;
        public int SelectedLimitPerPage { get => _selectedLimitPerPage; set => SetProperty(ref _selectedLimitPerPage, value); }
        private int _currentPage;
        public int CurrentPage { get => _currentPage; set => SetProperty(ref _currentPage, value); }
        private int _totalPages;
        public int TotalPages { get => _totalPages; set => SetProperty(ref _totalPages, value); }
        /// <summary>
        /// CCTVHistories holds every row of the last query, while PageCCTVHistories holds only the
        /// visible slice; GetTotalPage and BrowseVideoFolder read the full list.
        /// </summary>
        public ObservableCollection<CCTVHistory> CCTVHistories { get; set; } = new ObservableCollection<CCTVHistory>();
        public ObservableCollection<CCTVHistory> PageCCTVHistories { get; set; } = new ObservableCollection<CCTVHistory>();

        public DelegateCommand<CCTVHistory> PlayCommand { private set; get; }
        public DelegateCommand<CCTVHistory> DeleteCommand { private set; get; }
        public DelegateCommand DeleteVideoOlderthan1DayCommand { private set; get; }
        public DelegateCommand DeleteVideoOlderthan1WeekCommand { private set; get; }
        public DelegateCommand DeleteVideoOlderthan1MonthCommand { private set; get; }
        public DelegateCommand<CCTVHistory> BrowseVideoFileCommand { private set; get; }
        public DelegateCommand BrowseVideoFolderCommand { private set; get; }
        public DelegateCommand FirstCommand { private set; get; }
        public DelegateCommand PreviousCommand { private set; get; }
        public DelegateCommand LastCommand { private set; get; }
        public DelegateCommand NextCommand { private set; get; }
        public CCTVHistoryViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;
            PlayCommand = new DelegateCommand<CCTVHistory>(PlayVideo);
            DeleteCommand = new DelegateCommand<CCTVHistory>(DeleteVideo);
            DeleteVideoOlderthan1DayCommand = new DelegateCommand(DeleteVideoOlderThan1Day);
            DeleteVideoOlderthan1WeekCommand = new DelegateCommand(DeleteVideoOlderThan1Week);
            DeleteVideoOlderthan1MonthCommand = new DelegateCommand(DeleteVideoOlderThan1Month);
            BrowseVideoFileCommand = new DelegateCommand<CCTVHistory>(BrowseVideoFile);
            BrowseVideoFolderCommand = new DelegateCommand(BrowseVideoFolder);
            FirstCommand = new DelegateCommand(FirstPage);
            PreviousCommand = new DelegateCommand(PreviousPage);
            LastCommand = new DelegateCommand(LastPage);
            NextCommand = new DelegateCommand(NextPage);
            // The choices are translated labels, and GetDBSearchType maps them back by comparing
            // against the same translations, so both places must use the same keys; a null
            // translation becomes an empty string.
            SearchTypeList = new List<string>() { "Code".Translate()??"","Id".Translate()??"","Type".Translate() ?? "","Camera".Translate() ?? "", "Duration".Translate() ?? ""};
            SearchType = SearchTypeList[0];
            // Page sizes offered to the view; index 1 makes 8 rows per page the default.
            LimitPerPageList = new List<int>() { 5, 8, 16, 32, 64, 143 };
            SelectedLimitPerPage = LimitPerPageList[1];
            HintText = "Search by code";
            CurrentPage = 1;
            // GetCCTVHistory is async void, so the constructor returns before the rows arrive and
            // the collections fill in later.
            GetPage();
        }

        private void PlayVideo(CCTVHistory CctvHistory)
        {
            try
            {
                // A missing file is ignored silently, and IO or access exceptions are caught and
                // dropped.
                if (File.Exists(CctvHistory.path))
                {
                    Process.Start(CctvHistory.path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        private void BrowseVideoFile(CCTVHistory CctvHistory)
        {
            try
            {
                if (File.Exists(CctvHistory.path))
                {
                    // The path is wrapped in quotes so paths with spaces stay one argument to
                    // Explorer's /select switch, which highlights the file.
                    Process.Start("explorer.exe", "/select, \"" + CctvHistory.path + "\"");
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// The cutoff goes to the query as dateTime.ToString(), so it is written in the current
        /// culture's date format.
        /// </summary>
        private async Task DeleteOlderVideos(DateTime dateTime)
        {
            var list = await SQLiteHelper.InstanceCustoms.GetCCTVHistory(dateTime.ToString());
            if (list.Count > 0)
            {
                // The count prefixes the translated message, e.g. 12 matching rows give "12 "
                // followed by the text; callers have already asked once, so the user confirms
                // twice.
                Utility.Instance.ShowConfirmDialog(string.Format("{0} {1}", list.Count, "VideosWillDelete".Translate()), "AreYouSure".Translate() ?? "", "DialogConfirmBtn".Translate() ?? "", "DialogCancelBtn".Translate() ?? "", CCTV_HISTORY_DIALOG_HOST, async (bool result) =>
                {
                    if (result)
                    {
                        foreach (var cctv in list)
                        {
                            try
                            {
                                if (File.Exists(cctv.path))
                                {
                                    File.Delete(cctv.path);
                                }
                            }
                            catch (IOException)
                            {
                            }
                            catch (UnauthorizedAccessException)
                            {
                            }
                            // The row is deleted even when the file was missing or could not be
                            // deleted, because the exceptions above are swallowed.
                            await SQLiteHelper.InstanceCustoms.DeleteCCTVHistoryTable((long)cctv.id);
                        }
                        // Refreshes once after the whole batch rather than per row.
                        GetPage();
                    }
                });
            }
            else
            {
                // Shown when the query returns no rows; the cutoff is formatted as day/month/year
                // here regardless of culture.
                System.Windows.MessageBox.Show("No videos older than " + dateTime.ToString("dd/MM/yyyy"), "", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void DeleteVideoOlderThan1Day()
        {
            Utility.Instance.ShowConfirmDialog("ConfirmDelete1DayOld".Translate() ?? "", "AreYouSure".Translate() ?? "", "DialogConfirmBtn".Translate() ?? "", "DialogCancelBtn".Translate() ?? "", CCTV_HISTORY_DIALOG_HOST, async (bool result) =>
            {
                if (result)
                {
                    // Cutoff is exactly 24 hours before now, time of day included.
                    await DeleteOlderVideos(DateTime.Now.AddDays(-1));
                    // Refreshes again after the helper's own refresh inside its confirmation
                    // callback.
                    GetPage();
                }
            });
        }

        private void DeleteVideoOlderThan1Week()
        {

            Utility.Instance.ShowConfirmDialog("ConfirmDelete1WeekOld".Translate() ?? "", "AreYouSure".Translate() ?? "", "DialogConfirmBtn".Translate() ?? "", "DialogCancelBtn".Translate() ?? "", CCTV_HISTORY_DIALOG_HOST, async (bool result) =>
            {
                if (result)
                {
                    await DeleteOlderVideos(DateTime.Now.AddDays(-7));
                    GetPage();
                }
            });
        }

        private void DeleteVideoOlderThan1Month()
        {
            Utility.Instance.ShowConfirmDialog("ConfirmDelete1MonthOld".Translate() ?? "", "AreYouSure".Translate() ?? "", "DialogConfirmBtn".Translate() ?? "", "DialogCancelBtn".Translate() ?? "", CCTV_HISTORY_DIALOG_HOST, async (bool result) =>
            {
                if (result)
                {
                    // AddMonths clamps to the last valid day when the earlier month is shorter
                    // than the current day number.
                    await DeleteOlderVideos(DateTime.Now.AddMonths(-1));
                    GetPage();
                }
            });
        }

        private void BrowseVideoFolder()
        {
            // An empty result, including one emptied by the current search filter, shows the
            // message instead.
            if(CCTVHistories.Count > 0)
            {
                try
                {
                    // Only the folder of the first row in the current result is opened; rows
                    // stored in other folders are not covered.
                    string path = Path.GetDirectoryName(CCTVHistories[0].path);
                    if (Directory.Exists(path))
                    {
                        Process.Start("explorer.exe", path);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            else
            {
                MessageBox.Show("No video files recorded previously", "", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void DeleteVideo(CCTVHistory CctvHistory)
        {
            // String concatenation treats a null translation as empty, so no ?? fallback is needed
            // in this first argument.
            Utility.Instance.ShowConfirmDialog("ConfirmDelete".Translate() + " " + CctvHistory.name + " " + "Video".Translate(), "AreYouSureDeleteVideo".Translate() ?? "", "DialogConfirmBtn".Translate() ?? "", "DialogCancelBtn".Translate() ?? "", CCTV_HISTORY_DIALOG_HOST, async (bool result) =>
            {
                if (result)
                {
                    try
                    {
                        if (File.Exists(CctvHistory.path))
                        {
                            File.Delete(CctvHistory.path);
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    // As in bulk deletion, the row is removed whatever happened to the file, then
                    // the page reloads.
                    await SQLiteHelper.InstanceCustoms.DeleteCCTVHistoryTable((long)CctvHistory.id);
                    GetPage();
                }
            });
        }
        public void OnDialogOpened(IDialogParameters parameters)
        {
        }



        #region Paging
        public void FirstPage()
        {
            CurrentPage = 1;
            GetPage();
        }

        /// <summary>
        /// Stays on page 1 without re-querying when already there.
        /// </summary>
        public void PreviousPage()
        {
            if (CurrentPage > 1)
            {
                CurrentPage--;
                GetPage();
            }
        }
        public void NextPage()
        {
            // Bound is computed from the rows of the previous query, before GetPage reloads them.
            if (CurrentPage < GetTotalPage())
            {
                CurrentPage++;
                GetPage();
            }
        }
        public void LastPage()
        {
            // With no rows GetTotalPage returns 0, so CurrentPage becomes 0; the slice then skips
            // a negative count, which Skip treats as zero.
            CurrentPage = GetTotalPage();
            GetPage();
        }
        /// <summary>
        /// Every page move re-queries the database and re-slices instead of reusing the loaded
        /// rows.
        /// </summary>
        public void GetPage()
        {
            GetCCTVHistory();
        }
        public int GetTotalPage()
        {
            // Ceiling division: 20 rows at 8 per page give 20 / 8 = 2 with remainder 4, so 3
            // pages.
            var totalPages = CCTVHistories.Count / SelectedLimitPerPage;
            if (CCTVHistories.Count % SelectedLimitPerPage != 0)
            {
                totalPages++;
            }
            return totalPages;
        }
        #endregion



        #region Search
        /// <summary>
        /// Falls back to "Code" when SearchType matches no label, for example if it was set to text
        /// outside SearchTypeList.
        /// </summary>
        private string GetDBSearchType()
        {
            if (SearchType == "Code".Translate())
            {
                return "Code";
            }
            if (SearchType == "Id".Translate())
            {
                return "Id";
            }
            if (SearchType == "Type".Translate())
            {
                return "Type";
            }
            if (SearchType == "Camera".Translate())
            {
                return "Camera";
            }
            if (SearchType == "Duration".Translate())
            {
                return "Duration";
            }
            return "Code";
        }
        public async void GetCCTVHistory()
        {
            // The "Code" choice queries the "name" column; other choices pass their key unchanged,
            // and SearchText and SearchDate may still be null if never set.
            var respond = await SQLiteHelper.InstanceCustoms.GetSearchedTypedCCTVHistory(SearchText, GetDBSearchType().ToLower() == "code" ? "name" : GetDBSearchType(), SearchDate);
            CCTVHistories.Clear();
            CCTVHistories.AddRange(respond);
            // CurrentPage is not clamped to the new TotalPages, so after deletions or a narrower
            // search the current page can come out empty.
            TotalPages = GetTotalPage();
            PageCCTVHistories.Clear();
            // Page 3 at 8 per page skips (3 - 1) * 8 = 16 rows and takes the next 8, rows 17 to
            // 24.
            PageCCTVHistories.AddRange(CCTVHistories.Skip((CurrentPage - 1) * SelectedLimitPerPage).Take(SelectedLimitPerPage));
        }
        #endregion


        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }
    }
}
