/*
 * Runs a Prism dialog where the user picks several categories and returns the picks to the caller;
 * a special "all" entry cannot be selected together with any other. OnDialogOpened takes an
 * optional title, subtitle and earlier selection, then starts LoadDataAsync. That method fetches
 * categories from the shops repository and fills both the flat list and the parent/child tree.
 * Each click rebuilds SelectedCategoryList and a fresh SelectedCategoryObservableList for the
 * view. OnConnect closes with OK and the list, OnCancel closes with Cancel, and the layout setter
 * mirrors its value into Utility.Instance.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    public class SpecificPrintingCategoryViewModel : BindableBase, IDialogAware
    {
        #region Attribute
        private const string SPECIFIC_PRINTING_CATEGORY_DIALOG_HOST = "SpecificPrintingCategoryDialogHost";
        private readonly IShopsRepository _repository;

        private String _title = "";
        public String Title { get { return _title; } set { SetProperty(ref _title, value, "Title"); } }

        private String _subTitle = "";
        public String SubTitle { get { return _subTitle; } set { SetProperty(ref _subTitle, value, "SubTitle"); } }

        private bool _isLoading;
        public bool isLoading { get { return _isLoading; } set { SetProperty(ref _isLoading, value, "isLoading"); } }

        private ObservableCollection<Category> _categoryList;
        public ObservableCollection<Category> CategoryList { get { return _categoryList; } set { SetProperty(ref _categoryList, value, "CategoryList"); } }

        /// <summary>
        /// Working selection returned by OnConnect; some clicks replace it with a new list and
        /// others change it in place.
        /// </summary>
        private List<Category> _selectedCategoryList;
        public List<Category> SelectedCategoryList { get { return _selectedCategoryList; } set { SetProperty(ref _selectedCategoryList, value, "SelectedCategoryList"); } }

        /// <summary>
        /// Copy of the selection for binding; rebuilt after every change, because the plain list
        /// above raises no collection events.
        /// </summary>
        private ObservableCollection<Category> _selectedCategoryObservableList;
        public ObservableCollection<Category> SelectedCategoryObservableList { get { return _selectedCategoryObservableList; } set { SetProperty(ref _selectedCategoryObservableList, value, "SelectedCategoryObservableList"); } }

        private Category _selectedCategory;
        public Category SelectedCategory { get { return _selectedCategory; } set { SetProperty(ref _selectedCategory, value, "SelectedCategory"); } }
        private int _categoryLayoutType = 2;
        /// <summary>
        /// The setter writes the value to Utility.Instance on every set, even when it has not
        /// changed.
        /// </summary>
        public int CategoryLayoutType { get { return _categoryLayoutType; } set { SetProperty(ref _categoryLayoutType, value, "CategoryLayoutType"); Utility.Instance.SpecificPrintingCategoryLayoutType = value; } }

        private bool _isTreeExpanded = true;
        public bool IsTreeExpanded { get { return _isTreeExpanded; } set { SetProperty(ref _isTreeExpanded, value, "IsTreeExpanded"); } }
        private IEnumerable<TreeItem<Category>> _categoryTreeList;
        public IEnumerable<TreeItem<Category>> CategoryTreeList { get { return _categoryTreeList; } set { SetProperty(ref _categoryTreeList, value, "CategoryTreeList"); } }

        #endregion
        
        public DelegateCommand<Category> ClickCategoryCommand => _clickCategoryCommand ?? (_clickCategoryCommand = new DelegateCommand<Category>(OnClickCategory));
        private DelegateCommand<Category> _clickCategoryCommand;

        public DelegateCommand ConnectCommand => _connectCommand ?? (_connectCommand = new DelegateCommand(OnConnect));
        private DelegateCommand _connectCommand;

        public DelegateCommand<string> SelectedCategoryLayoutTypeCommand => _selectedCategoryLayoutTypeCommand ?? (_selectedCategoryLayoutTypeCommand = new DelegateCommand<string>(OnSelectedCategoryLayoutType));
        private DelegateCommand<string> _selectedCategoryLayoutTypeCommand;

        public DelegateCommand ToggleTreeExpandCommand => _toggleTreeExpandCommand ?? (_toggleTreeExpandCommand = new DelegateCommand(() => {
            IsTreeExpanded = !IsTreeExpanded;
        }));
        private DelegateCommand _toggleTreeExpandCommand;

        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));
        private DelegateCommand _cancelCommand;

        #region Constructor
        public SpecificPrintingCategoryViewModel(IEventAggregator ea,
            IShopsRepository repository
            )
        {
            _repository = repository;
            SelectedCategoryList = new List<Category>();
            SelectedCategoryObservableList = new ObservableCollection<Category>();
            // Assigns the backing field directly, so loading the stored layout neither raises
            // PropertyChanged nor writes the same value back.
            _categoryLayoutType = Utility.Instance.SpecificPrintingCategoryLayoutType;
        }
        #endregion

        #region Func
        private void ShowLoading()
        {
            isLoading = true;
        }
        private void HideLoading()
        {
            isLoading = false;
        }

        private void OnSelectedCategoryLayoutType(string parameter)
        {
            CategoryLayoutType = int.Parse(parameter);
        }

        /// <summary>
        /// Toggles a category in the selection. Traces: [A,B] then click A gives [B]; [A] then
        /// click A stays [A]; [A,B] then click "all" gives [all]; [all] then click C gives [C].
        /// </summary>
        private void OnClickCategory(Category category)
        {
            try
            {
                Model.Category newCategory = ObjectCopier.Clone(category);
                // Clicking "all" wipes every other pick, and any other click drops "all" first, so
                // the two never coexist.
                if (category._id.Equals("all"))
                {
                    SelectedCategoryList.Clear();
                }
                else
                {
                    SelectedCategoryList = SelectedCategoryList.Where(item => !item._id.Equals("all")).ToList();
                }
                // Membership is matched by name, not _id, so two categories that share a name
                // count as one.
                int exists = SelectedCategoryList.FindIndex(item => item.name.Equals(newCategory.name));
                if (exists == -1)
                {
                    SelectedCategoryList = SelectedCategoryList.Where(item => !item.name.Equals(newCategory.name)).ToList();
                    SelectedCategoryList.Add(newCategory);
                }
                else if (SelectedCategoryList.Count >= 2)
                {
                    SelectedCategoryList.RemoveAt(exists);
                }
                SelectedCategoryObservableList = new ObservableCollection<Category>(SelectedCategoryList);
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
        public void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Returns SelectedCategoryList under "SpecificPrintingCategories"; the list is empty if
        /// nothing was picked or restored.
        /// </summary>
        public void OnConnect()
        {
            try
            {
                DialogParameters dicParam = new DialogParameters();
                dicParam.Add("SpecificPrintingCategories", SelectedCategoryList);

                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dicParam));
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// async void, started without await from OnDialogOpened, so the dialog shows with
        /// isLoading true until the repository call ends; HideLoading runs on both the success and
        /// the failure path.
        /// </summary>
        private async void LoadDataAsync()
        {
            try
            {
                ShowLoading();
                List<Model.Category> categories;
                categories = await _repository.LoadCategoriesAsync(true, true, false);
                CategoryList = new ObservableCollection<Model.Category>(categories);
                CategoryTreeList = GenericHelpers.GenerateTree(
                    categories,
                    (c => c._id),
                    (c => c.parent_id)
                    );

                // The default highlight is the "all" entry when the repository supplies one,
                // otherwise the first category; an empty result leaves SelectedCategory unchanged.
                if(CategoryList.Count > 0)
                {
                    int foundIndex = CategoryList.ToList().FindIndex(c => c._id.Equals("all"));
                    if(foundIndex > -1)
                    {
                        SelectedCategory = CategoryList[foundIndex];
                    }
                    else
                    {
                        SelectedCategory = CategoryList[0];
                    }
                }

                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                await Task.Delay(300);
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Takes message before title but passes them to ShowAlertDialogAsync as title then
        /// message; the returned task is not awaited.
        /// </summary>
        private void ShowAlertMessage(string message, string title)
        {
            Utility.Instance.ShowAlertDialogAsync(title, message, "", SPECIFIC_PRINTING_CATEGORY_DIALOG_HOST);
        }
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("SpecificPrintingCategoryView", new Dictionary<string, string>
            {
                 {"EventAction", "Navigate" }
            });
        }
        #endregion

        public event Action<IDialogResult> RequestClose;

        #region DialogExtension
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");
            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }
            if (parameters.ContainsKey("SubTitle"))
            {
                SubTitle = parameters.GetValue<string>("SubTitle");
            }
            // Restores an earlier selection before loading, so clicks continue from it, and
            // refreshes the view's observable copy to match.
            if (parameters.ContainsKey("RestoreSpecificPrintingCategories"))
            {
                SelectedCategoryList = parameters.GetValue<List<Model.Category>>("RestoreSpecificPrintingCategories");

                SelectedCategoryObservableList = new ObservableCollection<Model.Category>(SelectedCategoryList);
            }
            // Not awaited, so the analytics event below is sent while categories are still
            // loading.
            LoadDataAsync();
            SendTrackNavigateAnlytics();

        }
        #endregion
    }
}
