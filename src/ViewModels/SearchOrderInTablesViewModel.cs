/*
 * Searches a list of paused sales passed in when the dialog opens and lets the user pick one,
 * which is returned as "SelectedPauseSale" with an OK result. Every change to SearchText runs
 * OnSearch. OnSearch waits 300 ms, then asks Utility.Instance.GetPauseSaleForSearchOrders for
 * matches on the lowercased, trimmed term. Single-word terms are ordered by table number.
 * Multi-word terms are ordered by a (keyword position, edit distance) score of each order's
 * best-matching product name. The ordered matches replace the contents of FilteredResults on the
 * UI dispatcher, keeping the same collection instance bound to the view.
 */
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace solbeto.ViewModels
{
    public class SearchOrderInTablesViewModel : BindableBase, IDialogAware
    {
        readonly IEventAggregator _ea;
        readonly IDialogService _dialogService;
        readonly IShopsRepository _repository;

        private List<PauseSaleForSearchOrder> _originalPauseSaleList;
        /// <summary>
        /// Translated once, when the view model is created.
        /// </summary>
        private string _title = "SearchOrderInTables".Translate();
        private string _searchText;
        private bool _isSearching = false;
        
        /// <summary>
        /// Supplied through the "PauseSaleList" dialog parameter and searched on every query.
        /// </summary>
        private List<PauseSale> _pauseSaleList;
        private ObservableCollection<PauseSaleForSearchOrder> _filteredResults;
        private PauseSale _selectedResult;

        private DelegateCommand _searchCommand;
        private DelegateCommand _clearSearchCommand;
        private DelegateCommand<PauseSale> _selectResultCommand;
        private DelegateCommand _closeCommand;

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        // กำหนดตัวแปรยิงข้อมูลนี้
        public string SearchText 
        {
            get { return _searchText; }
            set 
            { 
                SetProperty(ref _searchText, value); 
                // Every assignment starts a new asynchronous search, including the empty one in
                // the constructor and the one in OnClearSearch.
                SearchCommand.Execute();
            }
        }
        public bool IsSearching
        {
            get { return _isSearching; }
            set { SetProperty(ref _isSearching, value); }
        }

        public List<PauseSaleForSearchOrder> allOrdersList { get; set; }
        public ObservableCollection<PauseSaleForSearchOrder> FilteredResults
        {
            get { return _filteredResults; }
            set { SetProperty(ref _filteredResults, value); }
        }

        public PauseSale SelectedResult
        {
            get { return _selectedResult; }
            set { SetProperty(ref _selectedResult, value); }
        }

        public DelegateCommand SearchCommand => 
            _searchCommand ?? (_searchCommand = new DelegateCommand(OnSearch));

        public DelegateCommand ClearSearchCommand => 
            _clearSearchCommand ?? (_clearSearchCommand = new DelegateCommand(OnClearSearch));

        public DelegateCommand<PauseSale> SelectResultCommand => 
            _selectResultCommand ?? (_selectResultCommand = new DelegateCommand<PauseSale>(OnSelectResult));

        public DelegateCommand CloseCommand => 
            _closeCommand ?? (_closeCommand = new DelegateCommand(OnClose));

        public event Action<IDialogResult> RequestClose;

       public SearchOrderInTablesViewModel(IEventAggregator ea, IDialogService dialogService, IShopsRepository repository)
        {
            _ea = ea;
            _dialogService = dialogService;
            _repository = repository;
            allOrdersList = new List<PauseSaleForSearchOrder>();
            // Created once; searches clear and refill it rather than replacing it.
            FilteredResults = new ObservableCollection<PauseSaleForSearchOrder>();
            SearchText = string.Empty;
            IsSearching = false;
        }

        private async void OnSearch()
        {
            IsSearching = true;

            try
            {
                // Waits 300 ms before matching.
                await Task.Delay(300);
                var results = Utility.Instance.GetPauseSaleForSearchOrders(_pauseSaleList, SearchText.ToLower().Trim());

                // When the search term has multiple keywords, rank by the best-matching product name:
                // 1) matching keywords sit near the start of the name,
                // 2) if that's a tie, fewer extra characters around them wins (exact beats "name + something").
                IEnumerable<PauseSaleForSearchOrder> orderedResults;
                if (HasMultipleKeywords(SearchText))
                {
                    // Ranking uses its own normalized copy of the term (lowercased, whitespace
                    // collapsed), separate from the trimmed term used for matching.
                    string normalizedSearch = NormalizeForSearchMatch(SearchText);
                    // A deferred query: scores are computed only when the loop inside the
                    // Dispatcher call enumerates it, so scoring runs on the UI thread.
                    orderedResults = results
                        .Select(order => new { order, score = ComputeBestMatchScore(order, normalizedSearch) })
                        .OrderBy(x => x.score.Item1)
                        .ThenBy(x => x.score.Item2)
                        .ThenBy(x => x.order.table_no)
                        .Select(x => x.order);
                }
                else
                {
                    // Empty or single-keyword terms sort only by table number.
                    orderedResults = results.OrderBy(r => r.table_no);
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    FilteredResults.Clear();
                    foreach (var result in orderedResults)
                    {
                        FilteredResults.Add(result);
                    }
                });
            }
            catch (Exception ex)
            {
                // On any error the list is emptied rather than left showing earlier results.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    FilteredResults.Clear();
                });
            }
            finally
            {
                IsSearching = false;
            }
        }

        private void OnClearSearch()
        {
            SearchText = string.Empty;
            FilteredResults.Clear();
            SelectedResult = null;
        }

        /// <summary>
        /// A null argument is ignored and the dialog stays open.
        /// </summary>
        private void OnSelectResult(PauseSale pauseSale)
        {
            if (pauseSale != null)
            {
                SelectedResult = pauseSale;
                
                //ปิด Dialog และส่งข้อมูล PauseSale ที่เลือกกลับไป
                var parameters = new DialogParameters();
                parameters.Add("SelectedPauseSale", pauseSale);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
            }
        }

        private void OnClose()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        // Returns true if the term holds more than one whitespace-separated keyword.
        private static bool HasMultipleKeywords(string term)
        {
            if (string.IsNullOrWhiteSpace(term))
                return false;

            // A null separator array splits on any whitespace character, and empty entries are
            // dropped, so "  a   b " yields two words.
            string[] words = term.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return words.Length > 1;
        }

        // Lowercase and collapse whitespace so ordering/score comparisons match the search logic.
        private static string NormalizeForSearchMatch(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Example: "  Fried   RICE " becomes "fried rice".
            string[] words = value.ToLower().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", words);
        }

        /// <summary>
        /// Sums, for each keyword, its first ordinal index in the text, or the text's full length
        /// when it is absent; lower is better. For text "fried rice chicken" and term "chicken
        /// rice" the score is 11 + 6 = 17. Matches inside longer words also count.
        /// </summary>
        private static int ComputeKeywordPositionScore(string normalizedText, string normalizedSearchTerm)
        {
            if (string.IsNullOrEmpty(normalizedSearchTerm))
                return 0;

            string[] keywords = normalizedSearchTerm.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int totalScore = 0;

            foreach (string keyword in keywords)
            {
                if (string.IsNullOrEmpty(keyword))
                    continue;

                int position = normalizedText.IndexOf(keyword, StringComparison.Ordinal);
                totalScore += position >= 0 ? position : normalizedText.Length;
            }

            return totalScore;
        }

        /// <summary>
        /// Edit distance: matrix[i,j] holds the fewest insertions, deletions or substitutions that
        /// turn the first i characters of s into the first j of t. "rice" against "rice egg" gives
        /// 4, from four insertions.
        /// </summary>
        private static int ComputeLevenshteinDistance(string s, string t)
        {
            if (string.IsNullOrEmpty(s))
                return string.IsNullOrEmpty(t) ? 0 : t.Length;

            if (string.IsNullOrEmpty(t))
                return s.Length;

            int sLen = s.Length;
            int tLen = t.Length;
            int[,] matrix = new int[sLen + 1, tLen + 1];

            // The first column and row give the cost of deleting or inserting every character.
            for (int i = 0; i <= sLen; i++)
                matrix[i, 0] = i;

            for (int j = 0; j <= tLen; j++)
                matrix[0, j] = j;

            for (int i = 1; i <= sLen; i++)
            {
                for (int j = 1; j <= tLen; j++)
                {
                    int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;
                    matrix[i, j] = Math.Min(Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1), matrix[i - 1, j - 1] + cost);
                }
            }

            return matrix[sLen, tLen];
        }

        // Scans every matched product name in an order and returns the lowest (keywordPosition, levenshtein)
        // found — so the order is ranked by its best-matching product name.
        private static (int, int) ComputeBestMatchScore(PauseSaleForSearchOrder order, string normalizedSearch)
        {
            // Orders with null or empty match_orders keep (int.MaxValue, int.MaxValue) and sort
            // after every scored order.
            int bestPosition = int.MaxValue;
            int bestLevenshtein = int.MaxValue;

            if (order.match_orders != null)
            {
                foreach (ProductForSearch p in order.match_orders)
                {
                    string productName = NormalizeForSearchMatch(p.name);
                    int position = ComputeKeywordPositionScore(productName, normalizedSearch);
                    int levenshtein = ComputeLevenshteinDistance(productName, normalizedSearch);

                    // Position decides first; edit distance only breaks ties between equal
                    // positions.
                    if (position < bestPosition || (position == bestPosition && levenshtein < bestLevenshtein))
                    {
                        bestPosition = position;
                        bestLevenshtein = levenshtein;
                    }
                }
            }

            return (bestPosition, bestLevenshtein);
        }

        private async Task<ObservableCollection<PauseSale>> GetPauseSalesFromDatabase()
        {
            var result = new ObservableCollection<PauseSale>();
            
            return result;
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Without this key no search runs and any previous list stays in place.
            if (parameters.ContainsKey("PauseSaleList"))
            {
                _pauseSaleList = parameters.GetValue<List<PauseSale>>("PauseSaleList");
                // Not awaited, so the dialog opens while the first search, using the current
                // SearchText, runs.
                OnSearch();
            }
        }
    }

}
