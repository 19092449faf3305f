/*
 * Backs the dialog for training an image-recognition engine on a shop's products from camera
 * frames. On open, it loads products from the local store, falling back to the server. It joins
 * them with the engine's per-product sample counts and puts a fixed background class first. The
 * full list is kept in _allClassAndToggleList, and a filtered, paged subset is exposed in
 * ClassAndToggleList. Status and paging changes run ComputeFilter synchronously, typing runs it on
 * a worker after a debounce, and _searchToken drops stale results. Training commands pass
 * CheckTrainingAllowed, grab a frame through the CaptureFrameFromCamera delegate, train the engine
 * on a worker thread, then update the row count, the persisted trained total, the preview and the
 * gallery.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using PelteVo;
using PelteVo.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements IDialogAware, so Prism's dialog service calls OnDialogOpened to start loading and
    /// listens on RequestClose, which OnCancel raises.
    /// </summary>
    public class ImageClassifierTrainingViewModel : BindableBase, IDialogAware
    {
        private const string CCTV_SETTINGS_DIALOG_HOST = "CCTVSettingsDialogHost";
        private const int PACKAGE_SMART = 4;

        /// <summary>
        /// Number of filtered products rendered per page.
        /// Bounded render count avoids building large view trees on every search keystroke.
        /// </summary>
        private const int PAGE_SIZE = 20;

        /// <summary>
        /// Debounce window (ms) separating keystrokes from the actual filter pass.
        /// </summary>
        private const int SEARCH_DEBOUNCE_MS = 1000;

        /// <summary>
        /// Created on the first search change and reused after that. Because it is a
        /// DispatcherTimer, its Tick runs on the UI thread, which is what lets OnSearchDebounceTick
        /// read and snapshot the live list.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _searchDebounceTimer;

        /// <summary>
        /// Reserved class id for the "empty tray" background class. Always trained via
        /// live capture (no annotation overlay) so the model learns the tray's normal look.
        /// </summary>
        public const string BACKGROUND_CLASS_ID = "__background__";
        /// <summary>
        /// Display name for the background row that LoadClasses builds on every load.
        /// </summary>
        private const string BACKGROUND_CLASS_NAME = "Background (nothing on tray)";
        /// <summary>
        /// Checked only when a product gets its first sample. With 50 non-background classes
        /// already holding samples, a 51st new class is refused unless the shop's DBName is in the
        /// exempt set in CheckTrainingAllowed.
        /// </summary>
        private const int BETA_TRAIN_CLASS_LIMIT = 50;

        /// <summary>
        /// An object counts as "trained" once it has at least this many saved samples.
        /// </summary>
        private const int MIN_SAMPLES_FOR_TRAINED = 1;

        private readonly IEventAggregator _ea;
        /// <summary>
        /// Used only by GetAllProductsAsync for the server fallback.
        /// </summary>
        private readonly IShopsRepository _repository;
        private readonly IDialogService _dialogService;
        private ObservableCollection<ImageClassifierClass> _classList;
        private ObservableCollection<ClassifierClassAndToggleDelete> _classAndToggleList;
        /// <summary>
        /// Target for auto-train when the command is invoked without a row parameter.
        /// </summary>
        private ClassifierClassAndToggleDelete _selectedClassEntry;
        /// <summary>
        /// How many matching products ComputeFilter renders. It starts at PAGE_SIZE, grows by
        /// PAGE_SIZE per LoadMoreItems, and goes back to PAGE_SIZE whenever SearchTerm or
        /// FilterStatus changes.
        /// </summary>
        private int _visibleItemCount = PAGE_SIZE;
        /// <summary>
        /// Set from each filter pass and also adjusted step by step in ApplyTrainedSampleCount
        /// between passes.
        /// </summary>
        private int _trainedCount;
        private int _totalCount;
        private bool _isLoading;
        private bool _isPreviewVisible;
        private BitmapImage _previewImage;
        private string _previewClassName;
        private string _previewStatusText;
        private bool _isTrainedGalleryVisible;
        private ObservableCollection<TrainedImageItem> _selectedTrainedImages;
        private bool _previewRotate180;
        private bool _isCountingDown;
        private bool _hasMoreItems;
        private bool _isSearching;
        private int _remainingItemCount;
        /// <summary>
        /// product_id whose JPEGs currently fill SelectedTrainedImages, or null when the gallery is
        /// closed. UpdateGalleryAfterTrainingAsync compares against it to choose between appending
        /// one thumbnail and reloading the folder.
        /// </summary>
        private string _galleryClassId;
        /// <summary>
        /// Matched count from the last applied filter; LoadMoreItems stops growing the page once
        /// _visibleItemCount reaches it.
        /// </summary>
        private int _filteredProductCount;
        /// <summary>
        /// Incremented by every filter pass, synchronous or debounced. A debounced pass applies its
        /// result only if the token it took is still the current one.
        /// </summary>
        private int _searchToken;
        /// <summary>
        /// Each auto-train burst takes 3 frames with a 3-second countdown before each, so a full
        /// burst spends at least 9 seconds counting down, plus the training time.
        /// </summary>
        private const int SAMPLE_BURST_COUNT = 3;
        private const int SAMPLE_BURST_COUNTDOWN_SECONDS = 3;
        /// <summary>
        /// Re-entry guard for OnAutoTrainThree; set only after the checks pass and cleared in its
        /// finally block.
        /// </summary>
        private bool _autoTrainInProgress;
        /// <summary>
        /// Both players are built on first use from embedded WAV resources and reused afterwards.
        /// </summary>
        private System.Media.SoundPlayer _trainingDoneSound;
        private System.Media.SoundPlayer _autoTrainCompleteSound;

        /// <summary>
        /// The collections are created here so bindings have non-null sources before OnDialogOpened
        /// triggers the first load.
        /// </summary>
        public ImageClassifierTrainingViewModel(IEventAggregator ea, IShopsRepository repository, IDialogService dialogService)
        {
            _ea = ea;
            _repository = repository;
            _dialogService = dialogService;

            ResetCommand = new DelegateCommand(OnReset);
            CancelCommand = new DelegateCommand(OnCancel);
            ClearSearchCommand = new DelegateCommand(OnClearSearch);
            LoadMoreCommand = new DelegateCommand(LoadMoreItems);
            TrainClassCommand = new DelegateCommand<ClassifierClassAndToggleDelete>(OnTrainClass);
            AutoTrainThreeCommand = new DelegateCommand<ClassifierClassAndToggleDelete>(OnAutoTrainThree);
            DeleteClassCommand = new DelegateCommand<ClassifierClassAndToggleDelete>(OnDeleteClass);
            ToggleDeleteClassCommand = new DelegateCommand<ClassifierClassAndToggleDelete>(OnToggleDeleteClass);
            ClassList = new ObservableCollection<ImageClassifierClass>();
            ClassAndToggleList = new ObservableCollection<ClassifierClassAndToggleDelete>();
            SelectedTrainedImages = new ObservableCollection<TrainedImageItem>();
            IsPreviewVisible = false;
            IsTrainedGalleryVisible = false;
        }

        /// <summary>
        /// Lists the JPEGs already trained for <paramref name="entry"/> as thumbnails and opens
        /// the trained-gallery panel. While the panel is open, each freshly captured sample is
        /// appended here right after saving (<see cref="UpdateGalleryAfterTrainingAsync"/>) so
        /// the contributed image is visible immediately.
        /// </summary>
        public void ShowTrainedImages(ClassifierClassAndToggleDelete entry)
        {
            // Without a usable product id, the gallery is emptied and closed. Going through the
            // dispatcher lets this path be called from any thread.
            if (entry == null || entry.Class == null || string.IsNullOrEmpty(entry.Class.product_id))
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    _galleryClassId = null;
                    SelectedTrainedImages.Clear();
                    IsTrainedGalleryVisible = false;
                });
                return;
            }

            var productId = entry.Class.product_id;
            var className = entry.Class.name;

            // Directory listing, file reads and decoding happen on a worker thread. The task is
            // not awaited, so the method returns before the gallery appears, and failures only
            // reach the console.
            Task.Run(() =>
            {
                try
                {
                    // A product whose folder does not exist still opens the gallery, with no
                    // thumbnails.
                    var dir = Utility.Instance.GetImageRecognitionPath(productId);
                    var thumbnails = new List<TrainedImageItem>();

                    if (System.IO.Directory.Exists(dir))
                    {
                        string[] files;
                        // An enumeration failure is treated as an empty folder, so the gallery
                        // still opens.
                        try { files = System.IO.Directory.GetFiles(dir, "*.jpg"); }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Failed to enumerate trained images: {ex.Message}");
                            files = Array.Empty<string>();
                        }

                        // Keep the natural capture order. Files end in "_{seq}.jpg", so plain
                        // ordinal string comparison would not keep them in capture order.
                        SortByCaptureIndex(files);

                        foreach (var path in files)
                        {
                            byte[] bytes;
                            try { bytes = System.IO.File.ReadAllBytes(path); }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Failed to read trained image {path}: {ex.Message}");
                                // An unreadable file is skipped, so one bad file does not hide the
                                // rest.
                                continue;
                            }
                            // Decoding at 160 px wide keeps thumbnails small. Data that cannot be
                            // decoded comes back null and is dropped.
                            var thumb = BytesToThumbnail(bytes, decodePixelWidth: 160);
                            if (thumb != null)
                            {
                                thumbnails.Add(new TrainedImageItem { Thumbnail = thumb, FilePath = path });
                            }
                        }
                    }

                    // The collection and the panel flags are updated together on the UI thread,
                    // replacing whatever gallery was shown. The single-capture preview is hidden
                    // while the gallery is visible.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        SelectedTrainedImages.Clear();
                        foreach (var t in thumbnails)
                        {
                            SelectedTrainedImages.Add(t);
                        }
                        _galleryClassId = productId;
                        PreviewClassName = className;
                        IsPreviewVisible = false;
                        IsTrainedGalleryVisible = true;
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ShowTrainedImages error: " + ex.Message);
                }
            });
        }

        // Orders a product's JPEGs by the numeric capture counter after the last "_"
        // in the filename (parsed once per file, not once per comparison).
        private static void SortByCaptureIndex(string[] files)
        {
            // Keyed by full path, so each file's index is computed once instead of inside the
            // comparer.
            var indexOf = new Dictionary<string, int>(files.Length);
            foreach (var file in files)
            {
                var name = System.IO.Path.GetFileNameWithoutExtension(file);
                var underscore = name.LastIndexOf('_');
                // Names without an underscore, or with a non-numeric tail, get int.MaxValue and
                // sort after all numbered files. Example: a_10, a_2, a_x sort as a_2, a_10, a_x,
                // where ordinal order would give a_10, a_2, a_x.
                if (underscore < 0 || !int.TryParse(name.Substring(underscore + 1), out var seq))
                {
                    seq = int.MaxValue;
                }
                indexOf[file] = seq;
            }
            Array.Sort(files, (a, b) =>
            {
                // Equal indices fall back to a case-insensitive path comparison, so the order does
                // not depend on how the directory listed the files.
                if (indexOf[a] == indexOf[b])
                    return StringComparer.OrdinalIgnoreCase.Compare(a, b);
                return indexOf[a].CompareTo(indexOf[b]);
            });
        }

        /// <summary>
        /// Decodes image bytes into a frozen bitmap, scaled to decodePixelWidth when that is
        /// positive, with the height following the aspect ratio. Empty input or a decode failure
        /// returns null instead of throwing.
        /// </summary>
        private static BitmapImage BytesToThumbnail(byte[] bytes, int decodePixelWidth)
        {
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                var img = new BitmapImage();
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    img.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so the bitmap stays valid
                    // after the MemoryStream is disposed. Freeze lets a bitmap built on a worker
                    // thread be used by the UI thread.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    if (decodePixelWidth > 0) img.DecodePixelWidth = decodePixelWidth;
                    img.StreamSource = ms;
                    img.EndInit();
                    img.Freeze();
                }
                return img;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"BytesToThumbnail failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the full class list from products, fetching them when null, and the engine's
        /// per-product sample counts. It then refilters on the UI thread and persists the trained
        /// total. OnLoad and OnReset call it from worker threads; OnDeleteClass awaits it on the UI
        /// thread.
        /// </summary>
        private async Task LoadClasses(System.Collections.Generic.List<ProductLite> products = null)
        {
            try
            {
                // A missing engine and a null result both become an empty map, so every product
                // then shows zero samples.
                var id_sample = PelteVo.ImageRecognitionEngine.Instance?.GetTrainedImageCounts() ?? new System.Collections.Generic.Dictionary<string, int>();
                if (id_sample == null) id_sample = new System.Collections.Generic.Dictionary<string, int>();

                if (products == null)
                {
                    products = await GetAllProductsLiteAsync();
                }

                var imgURL = Utility.Instance.GetBaseImageURL();
                var dbName = Utility.Instance.SolveNorettings != null ? Utility.Instance.SolveNorettings.DBName : "";

                int bgCount;
                // The background sample count comes from the same map; when absent it counts as 0.
                if (!id_sample.TryGetValue(BACKGROUND_CLASS_ID, out bgCount)) bgCount = 0;
                var bgClass = new ImageClassifierClass
                {
                    product_id = BACKGROUND_CLASS_ID,
                    name = BACKGROUND_CLASS_NAME,
                    image_samples = bgCount,
                    imageUrl = ""
                };

                // Capacity is products.Count + 1 for the background row added first. ComputeFilter
                // keeps that row at the top of every rendered page, whatever the search or status.
                var newEntries = new System.Collections.Generic.List<ClassifierClassAndToggleDelete>(products.Count + 1);
                var codeToName = new System.Collections.Generic.Dictionary<string, string>(products.Count);

                newEntries.Add(new ClassifierClassAndToggleDelete { Class = bgClass, ToggleDelete = false });

                foreach (var p in products)
                {
                    int occurrences;
                    // A product with a null code, or no entry in the map, gets 0 samples but is
                    // still listed.
                    if (p.code == null || !id_sample.TryGetValue(p.code, out occurrences)) occurrences = 0;

                    var imageUrl = "";
                    // The URL is built as base URL + DBName + "/thumbnail_product/" + image name
                    // only when both the image and the base URL are non-empty; otherwise it stays
                    // empty.
                    if (!string.IsNullOrEmpty(p.image) && !string.IsNullOrEmpty(imgURL))
                    {
                        imageUrl = imgURL + dbName + "/thumbnail_product/" + p.image;
                    }

                    var cls = new ImageClassifierClass
                    {
                        product_id = p.code,
                        image_samples = occurrences,
                        name = p.name,
                        imageUrl = imageUrl
                    };

                    newEntries.Add(new ClassifierClassAndToggleDelete { Class = cls, ToggleDelete = false });

                    // Empty codes are left out of the lookup map, and a duplicate code keeps the
                    // last name seen.
                    if (!string.IsNullOrEmpty(p.code))
                        codeToName[p.code] = p.name;
                }

                // The shared lists are swapped and refiltered on the UI thread. ApplySearchFilter
                // uses the current term, status and page size, so a reload keeps the user's
                // filter.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    ClassAndToggleList.Clear();
                    _allClassAndToggleList.Clear();
                    _allClassAndToggleList.AddRange(newEntries);
                    _codeToNameMap = codeToName;
                    ApplySearchFilter();
                });
                // Runs after Invoke has returned, so TrainedCount already holds the total from the
                // fresh filter pass.
                PersistTrainedProductCount();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // On failure, both lists are emptied, so the view shows no classes instead of
                // stale ones.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    ClassAndToggleList.Clear();
                    _allClassAndToggleList.Clear();
                });
            }
        }

        /// <summary>
        /// Starts at -1, so the first PersistTrainedProductCount call writes any non-negative
        /// count.
        /// </summary>
        private int _persistedTrainedProductCount = -1;

        /// <summary>
        /// Writes TrainedCount into the classifier config only when it differs from the last value
        /// saved. The config is the engine's live one, else the one loaded from disk, else a new
        /// default. The remembered value updates only after Save returns, so a failed save is tried
        /// again on the next call.
        /// </summary>
        private void PersistTrainedProductCount()
        {
            if (TrainedCount == _persistedTrainedProductCount)
                return;

            try
            {
                var config = PelteVo.ImageRecognitionEngine.Instance?.Config
                    ?? PelteVo.Services.ImageClassifierConfigPersistence.Load()
                    ?? new ImageClassifierSetting();
                config.trainedProductCount = TrainedCount;
                PelteVo.Services.ImageClassifierConfigPersistence.Save(config);
                _persistedTrainedProductCount = TrainedCount;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to persist trained product count: {ex.Message}");
            }
        }

        // Pure filter pass over a snapshot of the product list. Safe to run on a background thread.
        private static FilterResult ComputeFilter(List<ClassifierClassAndToggleDelete> source, string term, string status, int visibleLimit)
        {
            // rendered first gets the background row, then up to visibleLimit products. filtered
            // holds every product that passes both search and status.
            var rendered = new List<ClassifierClassAndToggleDelete>();
            var filtered = new List<ClassifierClassAndToggleDelete>();
            var totalCount = 0;
            var trainedCount = 0;

            foreach (var entry in source)
            {
                // Null entries and entries without a Class are skipped entirely and are not
                // counted.
                if (entry?.Class == null) continue;
                var isBg = entry.Class.product_id == BACKGROUND_CLASS_ID;

                // The background row bypasses the search and status filters and is left out of
                // TotalCount and TrainedCount.
                if (isBg)
                {
                    rendered.Add(entry);
                    continue;
                }

                // The totals are counted before the search and status checks, so they describe the
                // whole catalogue, not just the matches.
                totalCount++;
                var samples = entry.Class.image_samples;
                var isTrained = samples >= MIN_SAMPLES_FOR_TRAINED;
                if (isTrained) trainedCount++;

                if (!MatchesAllKeywords(entry.Class, term)) continue;
                // Status strings are compared exactly, so any other value, such as "All", filters
                // nothing.
                if (status == "Trained" && !isTrained) continue;
                if (status == "Untrained" && isTrained) continue;

                filtered.Add(entry);
            }

            // Reorder only when multiple keywords are supplied. People with one search
            // keyword expect catalogue/code order to remain unchanged.
            if (HasMultipleKeywords(term))
                filtered = OrderBySearchRelevance(filtered, term);

            // Example: with 45 matches and visibleLimit 20, 20 products are rendered and
            // MatchedCount is 45, so ApplyFilterResult reports 25 remaining.
            var visibleProductCount = 0;
            foreach (var entry in filtered)
            {
                if (visibleProductCount >= visibleLimit) break;
                rendered.Add(entry);
                visibleProductCount++;
            }

            return new FilterResult
            {
                Rendered = rendered,
                MatchedCount = filtered.Count,
                RenderedProductCount = visibleProductCount,
                TotalCount = totalCount,
                TrainedCount = trainedCount
            };
        }

        /// <summary>
        /// Splitting with an empty separator array splits on any whitespace. Example: "coke  zero"
        /// gives two keywords, "  coke " gives one.
        /// </summary>
        private static bool HasMultipleKeywords(string term)
        {
            if (string.IsNullOrWhiteSpace(term)) return false;
            var keywords = term.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            return keywords.Length > 1;
        }

        /// <summary>
        /// Lowercases the text and collapses whitespace runs into single spaces, trimming both
        /// ends. Example: "  Coke   Zero " becomes "coke zero". Null or blank input gives an empty
        /// string.
        /// </summary>
        private static string NormalizeForSearchMatch(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var collapsed = value.ToLower().Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", collapsed);
        }

        /// <summary>
        /// Edit distance using a full (n+1) x (m+1) table, where dp[i,j] is the cost of turning the
        /// first i characters of s into the first j of t. Inserts, deletes and substitutions each
        /// cost 1. Example: "cola" to "coke" is 2 (l to k, a to e). Time and memory grow with n*m
        /// per call.
        /// </summary>
        private static int ComputeLevenshteinDistance(string s, string t)
        {
            if (string.IsNullOrEmpty(s)) return string.IsNullOrEmpty(t) ? 0 : t.Length;
            if (string.IsNullOrEmpty(t)) return s.Length;

            var n = s.Length;
            var m = t.Length;
            var dp = new int[n + 1, m + 1];

            for (var i = 0; i <= n; i++) dp[i, 0] = i;
            for (var j = 0; j <= m; j++) dp[0, j] = j;

            for (var i = 1; i <= n; i++)
            {
                for (var j = 1; j <= m; j++)
                {
                    var cost = t[j - 1] == s[i - 1] ? 0 : 1;
                    dp[i, j] = Math.Min(
                        Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1),
                        dp[i - 1, j - 1] + cost
                    );
                }
            }
            return dp[n, m];
        }

        private static int ComputeKeywordPositionScore(string normalizedText, string normalizedSearchTerm)
        {
            // The term is already normalized, so splitting on single spaces yields the keywords.
            // Matching is ordinal on lowercased text.
            if (string.IsNullOrEmpty(normalizedSearchTerm)) return 0;
            var keywords = normalizedSearchTerm.Split(new[] { ' ' });

            // Add character position of each keyword found in text
            // Lower total means keywords appear earlier in the text
            var totalPosition = 0;
            foreach (var keyword in keywords)
            {
                if (string.IsNullOrEmpty(keyword)) continue;
                var foundIndex = normalizedText.IndexOf(keyword, StringComparison.Ordinal);
                // A keyword missing from the text adds the text's length, which pushes such names
                // below early matches. Example: text "coke zero 330ml" with keywords "zero" and
                // "330" scores 5 + 10 = 15.
                totalPosition += foundIndex >= 0 ? foundIndex : normalizedText.Length;
            }

            return totalPosition;
        }

        /// <summary>
        /// Sorts already-filtered entries by relevance so more 'relevant' matches appear first:
        /// 1) Position score of searched keywords in product name (sum of found keyword indices, lower is better)
        /// 2) Levenshtein distance between full normalized product name and normalized search term
        /// 3) Original catalog order fallback keeps caller-validated matches without re-checking every term.
        /// </summary>
        private static List<ClassifierClassAndToggleDelete> OrderBySearchRelevance(List<ClassifierClassAndToggleDelete> entries, string term)
        {
            // The term is normalized once, and each name once. OrderBy and ThenBy are stable, and
            // the original index is the last key, so ties in position and distance keep catalogue
            // order. Only the name is scored, so an entry matched only through its code gets the
            // text-length penalty for each keyword.
            var normalizedSearch = NormalizeForSearchMatch(term);

            // Project once, sort on cached keys, materialize once.
            return entries
                .Select((entry, originalIndex) => new
                {
                    entry,
                    originalIndex,
                    normalizedName = NormalizeForSearchMatch(entry.Class.name)
                })
                .Select(x => new
                {
                    x.entry,
                    x.originalIndex,
                    position = ComputeKeywordPositionScore(x.normalizedName, normalizedSearch),
                    distance = ComputeLevenshteinDistance(x.normalizedName, normalizedSearch)
                })
                .OrderBy(x => x.position)
                .ThenBy(x => x.distance)
                .ThenBy(x => x.originalIndex)
                .Select(x => x.entry)
                .ToList();
        }

        /// <summary>
        /// Every whitespace-separated keyword in <paramref name="term"/> must match — product
        /// name or barcode. This keeps search as-you-type usable: "coke zero 330" narrows down
        /// even though "Coke Zero 330ml" itself also contains the space.
        /// </summary>
        private static bool MatchesAllKeywords(ImageClassifierClass cls, string term)
        {
            // An empty term matches everything; the callers trim it first. Each
            // whitespace-separated keyword must appear in the code or the name, in any order, so
            // "zero coke" still matches "Coke Zero".
            if (string.IsNullOrEmpty(term)) return true;
            var keywords = term.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            return keywords.All(keyword => MatchesKeyword(cls, keyword));
        }

        /// <summary>
        /// Substring test that ignores case, on product_id or name; a null field simply does not
        /// match.
        /// </summary>
        private static bool MatchesKeyword(ImageClassifierClass cls, string keyword)
        {
            return (cls.product_id != null && cls.product_id.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                || (cls.name != null && cls.name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Replaces the visible list one Add at a time, then sets the paging values and totals. It
        /// must run on the UI thread because it mutates the bound ObservableCollection.
        /// </summary>
        private void ApplyFilterResult(FilterResult result)
        {
            ClassAndToggleList.Clear();
            foreach (var entry in result.Rendered)
            {
                ClassAndToggleList.Add(entry);
            }

            _filteredProductCount = result.MatchedCount;
            var remaining = result.MatchedCount - result.RenderedProductCount;
            RemainingItemCount = remaining;
            HasMoreItems = remaining > 0;

            // The load-more row is a placeholder flagged IsLoadMore, with an empty class so
            // bindings to Class members do not meet null. It exists only in ClassAndToggleList,
            // never in the master list, so ComputeFilter never sees it.
            if (HasMoreItems)
            {
                // Inline load-more row appended at the end of the list.
                ClassAndToggleList.Add(new ClassifierClassAndToggleDelete { IsLoadMore = true, Class = new ImageClassifierClass() });
            }

            TotalCount = result.TotalCount;
            TrainedCount = result.TrainedCount;
        }

        /// <summary>
        /// Synchronous filter on the UI thread, used by status changes, paging and reloads.
        /// Incrementing _searchToken makes a debounced worker pass still in flight discard its
        /// result, so this newer state is not overwritten.
        /// </summary>
        private void ApplySearchFilter()
        {
            _searchToken++;
            // The term is trimmed, and a null status is treated as "All".
            var result = ComputeFilter(_allClassAndToggleList, (SearchTerm ?? "").Trim(), FilterStatus ?? "All", _visibleItemCount);
            ApplyFilterResult(result);
        }

        /// <summary>
        /// Grows the page by PAGE_SIZE and refilters from scratch. Example: with 45 matches the
        /// limit goes 20, then 40, then 60, and further calls return at once since 60 is at least
        /// 45.
        /// </summary>
        public void LoadMoreItems()
        {
            if (_visibleItemCount >= _filteredProductCount) return;
            _visibleItemCount += PAGE_SIZE;
            ApplySearchFilter();
        }

        /// <summary>
        /// After confirmation, removes the class from the engine, reloads the whole list so counts
        /// come from the engine again, and closes any open gallery.
        /// </summary>
        private async void OnDeleteClass(ClassifierClassAndToggleDelete ccclass)
        {
            var confirmed = System.Windows.MessageBox.Show("Remove this class from list", "DialogConfirmBtn".Translate(), MessageBoxButton.YesNo, MessageBoxImage.Question);
            var cclass = ccclass.Class;
            if (confirmed == MessageBoxResult.Yes)
            {
                try
                {
                    if (cclass != null)
                    {
                        ShowLoading();
                        PelteVo.ImageRecognitionEngine.Instance?.RemoveClass(cclass.product_id);
                        // Awaited on the UI thread. LoadClasses routes its list updates through
                        // Dispatcher.Invoke, which runs inline when already on that thread.
                        await LoadClasses();
                        _galleryClassId = null;
                        SelectedTrainedImages.Clear();
                        IsTrainedGalleryVisible = false;
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Error: " + ex.Message);
                }
            }
            // Runs on every path, including "No" and errors; loading was shown only after "Yes".
            HideLoading();
        }

        /// <summary>
        /// Shows the delete control for one row by setting ToggleDelete, then clears it 4 seconds
        /// later from a background task that marshals back to the UI thread.
        /// </summary>
        private void OnToggleDeleteClass(ClassifierClassAndToggleDelete cclass)
        {
            if (cclass == null) return;
            cclass.ToggleDelete = true;

            // Reset after 4 sec
            _ = Task.Run(async () =>
            {
                await Task.Delay(4000);
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    cclass.ToggleDelete = false;
                });
            });
        }

        /// <summary>
        /// Manual single capture: guard check, one sample, a sound on success, then the
        /// notification whether or not the save succeeded. The handler is async void, so exceptions
        /// are caught here and shown in a message box.
        /// </summary>
        private async void OnTrainClass(ClassifierClassAndToggleDelete ccclass)
        {
            if (ccclass == null) return;
            var cclass = ccclass.Class;
            try
            {
                // CanTrainClass shows its own message when it refuses. Returning here happens
                // before ShowLoading, so there is no loading state to undo.
                if (!CanTrainClass(cclass)) return;
                ShowLoading();

                var trained = await TrainSingleSampleAsync(cclass);
                if (trained)
                    PlayTrainingDoneSound();

                NotifyTrainTelegram(cclass);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error: " + ex.Message);
            }
            HideLoading();
        }

        // Captures SAMPLE_BURST_COUNT frames automatically, a short countdown before each one.
        // While a capture is in progress this stops (rather than queues) any new capture —
        // re-entering from UI would only stack up overlapping training jobs on the engine.
        private async void OnAutoTrainThree(ClassifierClassAndToggleDelete ccclass)
        {
            // Checked before anything else, so a second trigger during a burst is ignored rather
            // than queued.
            if (_autoTrainInProgress) return;

            // A null command parameter falls back to the currently selected row.
            var target = ccclass ?? SelectedClassEntry;
            var cclass = target?.Class;
            if (cclass == null) return;
            if (!CanTrainClass(cclass)) return;
            // Set only after every check has passed, so a refused attempt leaves the guard clear.
            _autoTrainInProgress = true;

            try
            {
                var allOk = true;
                // Each round is countdown, capture and train, then sound. The first failed sample
                // ends the burst, and samples saved earlier stay saved.
                for (var i = 1; i <= SAMPLE_BURST_COUNT; i++)
                {
                    await RunCountdownAsync(SAMPLE_BURST_COUNTDOWN_SECONDS, i);
                    // Loading is shown only while a sample is being trained, not during the
                    // countdown.
                    ShowLoading();

                    var ok = await TrainSingleSampleAsync(cclass);
                    HideLoading();

                    if (ok)
                    {
                        PlayTrainingDoneSound();
                    }
                    else
                    {
                        allOk = false;
                        break;
                    }
                }

                if (allOk)
                {
                    // Reached only when all 3 samples succeeded; the 600 ms gap separates the
                    // completion sound from the last per-sample sound.
                    await Task.Delay(600);
                    PlayAutoTrainCompleteSound();
                }

                // Sent even after a partial burst, once the loop has ended.
                NotifyTrainTelegram(cclass);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error: " + ex.Message);
            }
            finally
            {
                // Covers both exit paths (mid-burst failure break and the success path).
                IsCountingDown = false;
                CountdownText = "";
                _autoTrainInProgress = false;
                HideLoading();
            }
        }

        /// <summary>
        /// Counts down once per second on the caller's context, updating the digit and the status
        /// text. Example: seconds 3 shows 3, 2, 1 over about 3 seconds, then clears both.
        /// </summary>
        private async Task RunCountdownAsync(int seconds, int sampleIndex)
        {
            IsCountingDown = true;
            for (var s = seconds; s >= 1; s--)
            {
                CountdownText = s.ToString();
                PreviewStatusText = $"Get ready — capturing sample {sampleIndex}/{SAMPLE_BURST_COUNT} in {s}...";
                await Task.Delay(1000);
            }
            IsCountingDown = false;
            CountdownText = "";
        }

        /// <summary>
        /// Returns the number of saved JPEG samples for a product — the same per-product
        /// count used to render "(N)" in the object list (`image_samples`).
        /// </summary>
        public static int GetTrainedSampleCount(string productCode)
        {
            // Asks the engine for the full count map on every call. Blank codes, a missing engine,
            // or a code without an entry give 0.
            if (string.IsNullOrWhiteSpace(productCode)) return 0;
            var counts = PelteVo.ImageRecognitionEngine.Instance?.GetTrainedImageCounts();
            return counts != null && counts.TryGetValue(productCode, out var count) ? count : 0;
        }

        /// <summary>
        /// Training rules:
        ///   * Training any non-background object requires the background class to already have
        ///     at least 3 samples;
        ///   * Training the background itself is always allowed;
        ///   * A Beta device is capped at <see cref="BETA_TRAIN_CLASS_LIMIT"/> distinct objects.
        /// Returns null when training is allowed; otherwise a guard carrying the title/message to show.
        /// </summary>
        public static TrainingGuard CheckTrainingAllowed(string productCode)
        {
            if (string.IsNullOrWhiteSpace(productCode))
                return new TrainingGuard("Training Unavailable", "This product has no code to train against.");

            // The background returns before the background-sample check, which is what allows its
            // first samples to be taken.
            if (productCode == BACKGROUND_CLASS_ID)
                return null;

            // Example: with 2 background samples every product is refused; the third background
            // sample unlocks them.
            var bgSamples = GetTrainedSampleCount(BACKGROUND_CLASS_ID);
            if (bgSamples < 3)
                return new TrainingGuard(
                    "Background Training Required",
                    "Please train the background (empty tray) with at least 3 images before training any object.");

            // The class limit applies only to a product's first sample, so products that already
            // have samples skip it.
            var isFirstTrainOfClass = GetTrainedSampleCount(productCode) == 0;
            if (isFirstTrainOfClass)
            {
                // Uses GetClassCounts, a separate engine call from GetTrainedImageCounts, and
                // counts only non-background keys with a value above 0.
                var classCounts = PelteVo.ImageRecognitionEngine.Instance?.GetClassCounts()
                    ?? new Dictionary<string, int>();
                var nonBackgroundTrained = classCounts.Count(kv => kv.Key != BACKGROUND_CLASS_ID && kv.Value > 0);

                // Shops whose DBName is in this set are exempt from the class limit.
                var allowedShops = new HashSet<string> { "1641401201318" };
                var shopName = Utility.Instance.SolveNorettings?.DBName ?? "";
                var isAllowedShop = allowedShops.Contains(shopName);

                // Example: with 50 trained objects a new 51st product is refused, while with 49 a
                // 50th is allowed.
                if (nonBackgroundTrained >= BETA_TRAIN_CLASS_LIMIT && !isAllowedShop)
                    return new TrainingGuard(
                        "Training Limit",
                        $"Beta version limit: you can train up to {BETA_TRAIN_CLASS_LIMIT} objects.");
            }

            return null;
        }

        /// <summary>
        /// UI wrapper around CheckTrainingAllowed. It shows the guard's title and message in an
        /// information box and returns false, or returns true when training is allowed.
        /// </summary>
        private bool CanTrainClass(ImageClassifierClass cclass)
        {
            if (cclass == null) return false;
            var guard = CheckTrainingAllowed(cclass.product_id);
            if (guard == null) return true;
            System.Windows.MessageBox.Show(guard.Message, guard.Title,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return false;
        }

        /// <summary>Title/message pair displayed by <see cref="CheckTrainingAllowed"/>.</summary>
        public class TrainingGuard
        {
            public string Title { get; private set; }
            public string Message { get; private set; }

            public TrainingGuard(string title, string message)
            {
                Title = title;
                Message = message;
            }
        }

        /// <summary>
        /// Captures one frame through the delegate, previews it, trains the engine on a worker
        /// thread, and on success syncs the row count and the gallery. Returns true only when the
        /// engine reports status "ok". It is called from command handlers, so the code after each
        /// await runs back on the UI thread.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TrainSingleSampleAsync(ImageClassifierClass cclass)
        {
            // A null delegate or an empty frame fails at once with a status message, and the
            // engine is not called.
            var imageBytes = CaptureFrameFromCamera?.Invoke();
            if (imageBytes == null || imageBytes.Length == 0)
            {
                PreviewStatusText = "Failed to capture image from camera";
                return false;
            }

            var engine = ImageRecognitionEngine.Instance;
            // Background class: feed the raw frame uncropped, no detection annotation.
            var displayBytes = engine?.GetAnnotatedTrainingImage(imageBytes, includeDetectionOverlay: false) ?? imageBytes;
            if (cclass.product_id == BACKGROUND_CLASS_ID)
                displayBytes = imageBytes;

            PreviewClassName = cclass.name;
            PreviewImage = BytesToBitmapImage(displayBytes);
            PreviewStatusText = "Saving...";
            IsPreviewVisible = true;
            // Restore the single-capture preview; a trained-images gallery may be open for
            // another product after a previous "View trained" click.
            IsTrainedGalleryVisible = false;

            // The engine is read again inside the worker, so a missing engine becomes an error
            // result. The raw frame, not the preview bytes, is what gets trained.
            var trainResult = await Task.Run(() =>
            {
                var liveEngine = ImageRecognitionEngine.Instance;
                if (liveEngine == null)
                    return new TrainResult { Status = "error", Message = "Engine not initialized" };
                return liveEngine.Train(cclass.product_id, imageBytes, includeDetectionOverlay: false);
            });

            // A null result or any other status counts as failure. The engine's message, when
            // present, becomes the status text.
            var ok = trainResult != null && trainResult.Status == "ok";
            PreviewStatusText = ok ? $"Saved successfully" : trainResult?.Message ?? "Training failed";

            if (ok)
            {
                ApplyTrainedSampleCount(cclass, trainResult);
                // The saved bytes and path come from the engine's result, so the thumbnail shows
                // the stored sample.
                await UpdateGalleryAfterTrainingAsync(cclass, trainResult.SavedImageBytes, trainResult.SavedImagePath);
            }

            return ok;
        }

        /// <summary>
        /// Keeps the row's "(N)" sample badge in step with the engine after a successful sample —
        /// even while the list is filtered to another status/search, so the per-product count
        /// always tracks the same source of truth as <see cref="TrainedCount"/>.
        /// </summary>
        private void ApplyTrainedSampleCount(ImageClassifierClass cclass, TrainResult trainResult)
        {
            // Proceeds only when the result lists this product. The new count is then re-read
            // through GetTrainedSampleCount instead of being taken from ClassCounts.
            if (trainResult.ClassCounts == null
                || !trainResult.ClassCounts.ContainsKey(cclass.product_id))
            {
                return;
            }

            var newSamples = GetTrainedSampleCount(cclass.product_id);
            var oldSamples = cclass.image_samples;
            // An unchanged count leaves nothing to adjust or persist.
            if (newSamples == oldSamples) return;

            cclass.image_samples = newSamples;
            if (cclass.product_id != BACKGROUND_CLASS_ID)
            {
                // TrainedCount moves only when a product crosses MIN_SAMPLES_FOR_TRAINED: going
                // from 0 to 1 adds one, while 5 to 6 changes nothing. The background row is never
                // counted, matching ComputeFilter.
                var wasTrained = oldSamples >= MIN_SAMPLES_FOR_TRAINED;
                var isTrained = newSamples >= MIN_SAMPLES_FOR_TRAINED;
                if (!wasTrained && isTrained) TrainedCount++;
                else if (wasTrained && !isTrained) TrainedCount--;
            }

            // Saved right away, so the persisted total follows each crossing without waiting for a
            // reload.
            PersistTrainedProductCount();
        }

        /// <summary>
        /// Appends the just-trained sample to an open gallery for that product, or opens the
        /// gallery pre-populated with every JPEG for that product when the product wasn't the
        /// one currently viewed.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateGalleryAfterTrainingAsync(ImageClassifierClass cclass, byte[] trainedBytes, string savedImagePath)
        {
            // For another product, or when no gallery is open, the gallery is reloaded from disk
            // through ShowTrainedImages, which returns before that load finishes. The existing
            // list entry is reused when found, otherwise cclass is wrapped in a new one.
            if (_galleryClassId != cclass.product_id)
            {
                var entry = _allClassAndToggleList.FirstOrDefault(e => e?.Class != null && e.Class.product_id == cclass.product_id)
                            ?? new ClassifierClassAndToggleDelete { Class = cclass };
                ShowTrainedImages(entry);
                return;
            }

            try
            {
                // Decoded on a worker. BytesToThumbnail freezes the bitmap, so the UI thread can
                // use it after the await.
                var thumb = await System.Threading.Tasks.Task.Run(() =>
                    BytesToThumbnail(trainedBytes, decodePixelWidth: 160));
                if (thumb != null)
                {
                    SelectedTrainedImages.Add(new TrainedImageItem { Thumbnail = thumb, FilePath = savedImagePath });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to append trained thumbnail: {ex.Message}");
            }

            // The gallery replaces the single-capture preview once the thumbnail is added.
            PreviewClassName = cclass.name;
            IsPreviewVisible = false;
            IsTrainedGalleryVisible = true;
        }

        /// <summary>
        /// Sends a text notice with the product name and id, shop info, DBName and app version to
        /// the AI channel. Any failure is only logged, so training is unaffected.
        /// </summary>
        private void NotifyTrainTelegram(ImageClassifierClass cclass)
        {
            try
            {
                var dbName = Utility.Instance.SolveNorettings?.DBName ?? "";
                var info = "AI Camera Training : " + cclass.name + " ID: " + cclass.product_id + "\n" + Utility.Instance.ShopInfo + " " + dbName + "\nจาก OBLAREX-Windows v" + Utility.Instance.Version;
                Utility.Instance.NotifyTelegramValneLix(info, Model.Enum.TelegramChannel.AI, "");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Telegram notify failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the embedded WAV once and reuses the player. A missing resource makes the call do
        /// nothing, and loading is tried again next time.
        /// </summary>
        private void PlayTrainingDoneSound()
        {
            try
            {
                if (_trainingDoneSound == null)
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    var stream = asm.GetManifestResourceStream("solbeto.Sounds.scansuccess.wav");
                    if (stream == null) return;
                    _trainingDoneSound = new System.Media.SoundPlayer(stream);
                    _trainingDoneSound.Load();
                }
                _trainingDoneSound.Play();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to play training-done sound: " + ex.Message);
            }
        }

        /// <summary>
        /// Same caching as PlayTrainingDoneSound, but for the burst-complete sound.
        /// </summary>
        private void PlayAutoTrainCompleteSound()
        {
            try
            {
                if (_autoTrainCompleteSound == null)
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    var stream = asm.GetManifestResourceStream("solbeto.Sounds.thankyou.wav");
                    if (stream == null) return;
                    _autoTrainCompleteSound = new System.Media.SoundPlayer(stream);
                    _autoTrainCompleteSound.Load();
                }
                _autoTrainCompleteSound.Play();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to play auto-train complete sound: " + ex.Message);
            }
        }

        /// <summary>
        /// Full-size decode for the preview. Unlike BytesToThumbnail, decode errors propagate; here
        /// the callers are the training command handlers, whose catch blocks show the message.
        /// </summary>
        private static BitmapImage BytesToBitmapImage(byte[] bytes)
        {
            var img = new BitmapImage();
            using (var ms = new System.IO.MemoryStream(bytes))
            {
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = ms;
                img.EndInit();
                img.Freeze();
            }
            return img;
        }

        // Local-only product projection: prefers the local Realm store and only
        // falls back to a network fetch when the store is empty (e.g. first device setup).
        private async Task<System.Collections.Generic.List<Model.ProductLite>> GetAllProductsLiteAsync()
        {
            try
            {
                var db = new Services.RealmManager();
                // The local lite projection is returned directly when it is non-empty.
                var localLite = db.GetProductCodeNameImageAll();
                if (localLite != null && localLite.Count > 0)
                    return localLite;

                // The lite read already found nothing locally, so preferLocal: false goes straight
                // to the server.
                var fullListLocal = await GetAllProductsAsync(preferLocal: false);
                return fullListLocal.Select(p => new Model.ProductLite { code = p.code, name = p.name, image = p.image }).ToList();
            }
            catch (Exception ex)
            {
                // Any error gives an empty list, which leaves LoadClasses with only the background
                // row.
                Console.WriteLine("Error getting product projection: " + ex.Message);
                return new System.Collections.Generic.List<Model.ProductLite>();
            }
        }

        // Local-first read; falls back to a single server request only when the local
        // store has no products at all (preferLocal: false forces the server path).
        private async Task<System.Collections.Generic.List<Model.Product>> GetAllProductsAsync(bool preferLocal = true)
        {
            try
            {
                if (preferLocal)
                {
                    var db = new Services.RealmManager();
                    var localProducts = db.GetProductAll();
                    if (localProducts != null && localProducts.Any())
                        return localProducts;
                }

                // Server fallback. A success value other than 1, or null data, yields an empty
                // list instead of an error.
                var result = await _repository.LoadProductsWithPaginationAsync(true, true, "", false, "", true, false);
                if (result.success == 1 && result.data != null)
                    return result.data.ToList();

                return new System.Collections.Generic.List<Model.Product>();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting all products: " + ex.Message);
                return new System.Collections.Generic.List<Model.Product>();
            }
        }

        /// <summary>
        /// After confirmation, wipes the engine's training in an unawaited worker task and reloads
        /// the list. Loading, the gallery reset and LoadClasses' list updates all go through the
        /// dispatcher, so the worker does not touch bound collections directly.
        /// </summary>
        private void OnReset()
        {
            var confirmed = System.Windows.MessageBox.Show("This will erase all training data. Are you sure?", "DialogConfirmBtn".Translate(), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmed == MessageBoxResult.Yes)
            {
                _ = Task.Run(async () =>
                {
                    ShowLoading();
                    PelteVo.ImageRecognitionEngine.Instance?.Reset();
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        _galleryClassId = null;
                        SelectedTrainedImages.Clear();
                        IsTrainedGalleryVisible = false;
                    });
                    await LoadClasses();
                    HideLoading();
                });
            }
        }

        private void OnCancel()
        {
            // Prism closes the dialog on this event with a Cancel result.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Started by OnDialogOpened. Fetches products and builds the list on a worker thread, logs
        /// any exception, and hides loading in finally.
        /// </summary>
        private async void OnLoad()
        {
            ShowLoading();
            try
            {
                await Task.Run(async () =>
                {
                    var products = await GetAllProductsLiteAsync();
                    await LoadClasses(products);
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                HideLoading();
            }
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The dialog parameters are ignored, and each opening reloads the list from scratch.
            OnLoad();
        }

        private void ShowLoading()
        {
            // Dispatched so that worker threads, such as OnReset's task, can call it.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                isLoading = true;
                RaisePropertyChanged("isLoading");
            });
        }

        private void HideLoading()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                isLoading = false;
                RaisePropertyChanged("isLoading");
            });
        }

        public event Action<IDialogResult> RequestClose;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public ObservableCollection<ImageClassifierClass> ClassList
        {
            get => _classList;
            set => SetProperty(ref _classList, value);
        }

        public ObservableCollection<ClassifierClassAndToggleDelete> ClassAndToggleList
        {
            get => _classAndToggleList;
            set => SetProperty(ref _classAndToggleList, value);
        }

        /// <summary>
        /// Master list: background row first, then every product in load order. Only LoadClasses
        /// replaces it, on the UI thread; filtering reads it or a snapshot of it.
        /// </summary>
        private System.Collections.Generic.List<ClassifierClassAndToggleDelete> _allClassAndToggleList = new System.Collections.Generic.List<ClassifierClassAndToggleDelete>();
        /// <summary>
        /// Replaced on each load; GetProductNameByCode reads it.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> _codeToNameMap = new System.Collections.Generic.Dictionary<string, string>();

        public string GetProductNameByCode(string code)
        {
            // Returns null for empty or unknown codes.
            if (string.IsNullOrEmpty(code)) return null;
            return _codeToNameMap.TryGetValue(code, out var name) ? name : null;
        }

        public ClassifierClassAndToggleDelete SelectedClassEntry
        {
            get => _selectedClassEntry;
            set => SetProperty(ref _selectedClassEntry, value);
        }

        public string SearchTerm
        {
            get => _searchTerm;
            set
            {
                SetProperty(ref _searchTerm, value);
                // A change does not filter right away. It resets paging and restarts the debounce,
                // so filtering runs 1 second after the last change.
                _visibleItemCount = PAGE_SIZE;
                ScheduleSearchDebounce();
            }
        }

        /// <summary>
        /// Stop followed by Start restarts the interval. Example: typing "coke" with 200 ms between
        /// keys filters once, 1000 ms after the "e". IsSearching turns true immediately, and the
        /// tick clears it when it applies a result or fails.
        /// </summary>
        private void ScheduleSearchDebounce()
        {
            if (_searchDebounceTimer == null)
            {
                _searchDebounceTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(SEARCH_DEBOUNCE_MS)
                };
                _searchDebounceTimer.Tick += OnSearchDebounceTick;
            }
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
            IsSearching = true;
        }

        private async void OnSearchDebounceTick(object sender, EventArgs e)
        {
            // Stopping the timer makes it fire once per burst of typing. The term, status and page
            // size are captured before the work moves to a worker thread.
            _searchDebounceTimer.Stop();
            var token = ++_searchToken;
            var term = (SearchTerm ?? "").Trim();
            var status = FilterStatus ?? "All";
            var visibleLimit = _visibleItemCount;
            // Snapshot the products list once on the UI thread so the background pass
            // never touches the live list (avoids cross-thread mutation).
            var snapshot = _allClassAndToggleList.ToList();

            FilterResult result;
            try
            {
                // ComputeFilter is static and reads only the snapshot and the captured values.
                result = await Task.Run(() => ComputeFilter(snapshot, term, status, visibleLimit));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Search filter failed: {ex.Message}");
                IsSearching = false;
                return;
            }

            // A newer keystroke arrived while this pass ran — drop the stale result instead of
            // flashing intermediate states in the UI.
            if (token != _searchToken) return;

            ApplyFilterResult(result);
            IsSearching = false;
        }

        private void OnClearSearch()
        {
            // Goes through the SearchTerm setter, so clearing is debounced like typing.
            SearchTerm = "";
        }

        public string FilterStatus
        {
            get => _filterStatus;
            set
            {
                SetProperty(ref _filterStatus, value);
                // Unlike search, a status change filters immediately on the UI thread, with paging
                // reset.
                _visibleItemCount = PAGE_SIZE;
                ApplySearchFilter();
            }
        }

        /// <summary>
        /// Number of non-background products with at least MIN_SAMPLES_FOR_TRAINED samples; this is
        /// the value PersistTrainedProductCount saves.
        /// </summary>
        public int TrainedCount
        {
            get => _trainedCount;
            set => SetProperty(ref _trainedCount, value);
        }

        /// <summary>
        /// Non-background products in the master list, regardless of search or status.
        /// </summary>
        public int TotalCount
        {
            get => _totalCount;
            set => SetProperty(ref _totalCount, value);
        }

        /// <summary>
        /// Set by ShowLoading and HideLoading through the dispatcher.
        /// </summary>
        public bool isLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsPreviewVisible
        {
            get => _isPreviewVisible;
            set => SetProperty(ref _isPreviewVisible, value);
        }

        public BitmapImage PreviewImage
        {
            get => _previewImage;
            set => SetProperty(ref _previewImage, value);
        }

        public string PreviewClassName
        {
            get => _previewClassName;
            set => SetProperty(ref _previewClassName, value);
        }

        public string PreviewStatusText
        {
            get => _previewStatusText;
            set => SetProperty(ref _previewStatusText, value);
        }

        public bool IsTrainedGalleryVisible
        {
            get => _isTrainedGalleryVisible;
            set => SetProperty(ref _isTrainedGalleryVisible, value);
        }

        public ObservableCollection<TrainedImageItem> SelectedTrainedImages
        {
            get => _selectedTrainedImages;
            set => SetProperty(ref _selectedTrainedImages, value);
        }

        public bool PreviewRotate180
        {
            get => _previewRotate180;
            set => SetProperty(ref _previewRotate180, value);
        }

        public string CountdownText
        {
            get => _countdownText;
            set => SetProperty(ref _countdownText, value);
        }

        public bool IsCountingDown
        {
            get => _isCountingDown;
            set => SetProperty(ref _isCountingDown, value);
        }

        /// <summary>
        /// Set by whoever owns the camera; it returns one encoded frame. A null delegate, or a null
        /// or empty frame, makes training fail with a status message.
        /// </summary>
        public Func<byte[]> CaptureFrameFromCamera { get; set; }

        public DelegateCommand ResetCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand ClearSearchCommand { get; private set; }
        public DelegateCommand LoadMoreCommand { get; private set; }
        public DelegateCommand<ClassifierClassAndToggleDelete> TrainClassCommand { get; private set; }
        public DelegateCommand<ClassifierClassAndToggleDelete> AutoTrainThreeCommand { get; private set; }
        public DelegateCommand<ClassifierClassAndToggleDelete> DeleteClassCommand { get; private set; }
        public DelegateCommand<ClassifierClassAndToggleDelete> ToggleDeleteClassCommand { get; private set; }

        /// <summary>
        /// True when matches exceed the products rendered; ApplyFilterResult then appends the
        /// load-more row.
        /// </summary>
        public bool HasMoreItems
        {
            get => _hasMoreItems;
            set => SetProperty(ref _hasMoreItems, value);
        }

        public bool IsSearching
        {
            get => _isSearching;
            set => SetProperty(ref _isSearching, value);
        }

        /// <summary>
        /// Matched products minus rendered products.
        /// </summary>
        public int RemainingItemCount
        {
            get => _remainingItemCount;
            set => SetProperty(ref _remainingItemCount, value);
        }

        public bool CanCloseDialog()
        {
            // Closing is never blocked, even while a capture or reload is running.
            return true;
        }

        public void OnDialogClosed()
        {
        }

        private string _title = "ตั้งค่าเชิ่อมต่อกล้องวงจรปิด";
        private string _searchTerm = "";
        private string _filterStatus = "All";
        private string _countdownText = "";

        /// <summary>
        /// Row wrapper holding one class plus per-row UI state. ToggleDelete raises change
        /// notifications, and IsLoadMore marks the placeholder row that ApplyFilterResult adds.
        /// </summary>
        public class ClassifierClassAndToggleDelete : BindableBase
        {
            public ImageClassifierClass Class { get; set; }

            private bool _toggleDelete;
            public bool ToggleDelete
            {
                get => _toggleDelete;
                set => SetProperty(ref _toggleDelete, value);
            }

            public bool IsLoadMore { get; set; }
        }

        /// <summary>
        /// One JPEG already trained for the selected object — its thumbnail for the gallery, plus
        /// the on-disk path of the saved image.
        /// </summary>
        public class TrainedImageItem
        {
            public BitmapImage Thumbnail { get; set; }
            public string FilePath { get; set; }
        }

        /// <summary>
        /// Rendered includes the background row, while RenderedProductCount counts products only,
        /// so MatchedCount minus RenderedProductCount is the number still behind load more.
        /// </summary>
        private struct FilterResult
        {
            public List<ClassifierClassAndToggleDelete> Rendered;
            public int MatchedCount;
            public int RenderedProductCount;
            public int TotalCount;
            public int TrainedCount;
        }
    }
}
