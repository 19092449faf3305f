/*
 * Drives a Prism dialog for picking one shop category, plus a comparer that orders Product objects
 * by one of two index fields. The caller passes the categories through OnDialogOpened, and can
 * also pass a wider set for the tree and the id of the current selection. The view binds to
 * CategoryList, CategoryTreeList and SelectedCategory. Clicking a category closes the dialog with
 * OK and that category's id. The layout type is read from Utility.Instance and written back there,
 * so it carries over to the next opening, and errors appear as alerts inside the dialog's own
 * host.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using SkiaSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Orders Product items by the index field named in SortKey; the key is fixed when the comparer
    /// is built.
    /// </summary>
    public class SortProductCollectionView : IComparer
    {
        public string SortKey { get; }
        public SortProductCollectionView(string sortKey)
        {
            SortKey = sortKey;
        }
        public int Compare(object x, object y)
        {
            // Precondition: both arguments must be Product, because both are cast below; this
            // check throws only when neither one is.
            if (!(x is Product) && !(y is Product))
            {
                throw new ArgumentException("SortCreatures can only sort CreatureModel objects.");
            }
            // Keys match exactly and case-sensitively; for example, global_index 3 against 7
            // returns a negative value, so the first item sorts earlier.
            if (SortKey.Equals("global_index"))
            {
                return ((Product)x).global_index.CompareTo(((Product)y).global_index);
            }
            else if (SortKey.Equals("category_index"))
            {
                return ((Product)x).category_index.CompareTo(((Product)y).category_index);
            }
            // Any other key makes every pair compare equal, so the comparer then imposes no order.
            return 0;
        }
    }
    public class ShopCategoryDialogViewModel : BindableBase, IDialogAware
    {
        #region Attribute

        private IEventAggregator _ea;
        /// <summary>
        /// Identifier of the dialog host that ShowAlertDialog targets, so alerts from this dialog
        /// open in it.
        /// </summary>
        private const string SHOP_CATEGORY_DIALOG_HOST = "ShopCategoryDialogDialogHost";

        private String _title = "ProductCategories".Translate() as String;
        public String Title { get { return _title; } set { SetProperty(ref _title, value, "Title"); } }

        private bool _isKioskMode;
        public bool isKioskMode { get { return _isKioskMode; } set { SetProperty(ref _isKioskMode, value, "isKioskMode"); } }

        private int _widthDialog = 642;
        public int WidthDialog { get { return _widthDialog; } set { SetProperty(ref _widthDialog, value, "WidthDialog"); } }

        private ObservableCollection<Category> _categoryList;
        public ObservableCollection<Category> CategoryList { get { return _categoryList; } set { SetProperty(ref _categoryList, value, "CategoryList"); } }

        private Model.Category _selectedCategory;
        public Model.Category SelectedCategory { get { return _selectedCategory; } set { SetProperty(ref _selectedCategory, value, "SelectedCategory"); } }

        /// <summary>
        /// Numeric layout choice; starts from the value stored in Utility.Instance and is changed
        /// only by OnSelectedCategoryLayoutType.
        /// </summary>
        private int _categoryLayoutType;
        public int CategoryLayoutType { get { return _categoryLayoutType; } set { SetProperty(ref _categoryLayoutType, value, "CategoryLayoutType"); } }

        private bool _isTreeExpanded = true;
        public bool IsTreeExpanded { get { return _isTreeExpanded; } set { SetProperty(ref _isTreeExpanded, value, "IsTreeExpanded"); } }
        /// <summary>
        /// Hierarchy built from parent_id links in OnDialogOpened; it stays null until a Category
        /// parameter arrives.
        /// </summary>
        private IEnumerable<TreeItem<Category>> _categoryTreeList;
        public IEnumerable<TreeItem<Category>> CategoryTreeList { get { return _categoryTreeList; } set { SetProperty(ref _categoryTreeList, value, "CategoryTreeList"); } }
        #endregion

        public DelegateCommand<Category> ClickCategoryCommand => _clickCategoryCommand ?? (_clickCategoryCommand = new DelegateCommand<Category>(OnClickCategory));
        private DelegateCommand<Category> _clickCategoryCommand;

        public DelegateCommand<string> SelectedCategoryLayoutTypeCommand => _selectedCategoryLayoutTypeCommand ?? (_selectedCategoryLayoutTypeCommand = new DelegateCommand<string>(OnSelectedCategoryLayoutType));
        private DelegateCommand<string> _selectedCategoryLayoutTypeCommand;

        public DelegateCommand ToggleTreeExpandCommand => _toggleTreeExpandCommand ?? (_toggleTreeExpandCommand = new DelegateCommand(() => {
            IsTreeExpanded = !IsTreeExpanded;
        }));
        private DelegateCommand _toggleTreeExpandCommand;

        public DelegateCommand CloseDialogCommand => _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(ExecuteCloseDialogCommand));
        private DelegateCommand _closeDialogCommand;

        #region Constructor
        public ShopCategoryDialogViewModel(IEventAggregator ea)
        {
            _ea = ea;

            // Starts empty, so the id lookup in OnDialogOpened has a list to search even when no
            // categories are passed.
            CategoryList = new ObservableCollection<Category>();

            //init category layout type
            CategoryLayoutType = Utility.Instance.ShopCategoryDialogLayoutType;
        }


        #endregion

        #region Func
        private void ExecuteCloseDialogCommand()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Reports the choice by id only, under "SelectedCategoryId", and closes with OK; if
        /// anything throws, an alert is shown and the dialog stays open.
        /// </summary>
        private void OnClickCategory(Category category)
        {
            try
            {
                Model.Category completeCategory = ObjectCopier.Clone(category);
                DialogParameters dicParam = new DialogParameters();
                dicParam.Add("SelectedCategoryId", category._id);

                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dicParam));
            }
            catch (Exception err)
            {
                ShowAlertDialog(
                    "DialogConfirmErrorCommonTitle".Translate(),
                    err.Message
                );
            }
        }
        private void OnSelectedCategoryLayoutType(string parameter)
        {
            // int.Parse throws FormatException on a non-numeric parameter, and nothing here
            // catches it; the value goes both to the view model and to Utility.Instance, so the
            // next opening starts with it.
            int categoryLayoutType = int.Parse(parameter);
            CategoryLayoutType = categoryLayoutType;
            Utility.Instance.ShopCategoryDialogLayoutType = categoryLayoutType;
        }

        /// <summary>
        /// async void with an empty catch: any failure while showing the alert is swallowed, and
        /// callers cannot await the alert.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", SHOP_CATEGORY_DIALOG_HOST);
            }
            catch (Exception)
            {

            }
        }

        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("ShopCategoryDialogView", new Dictionary<string, string>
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

        /// <summary>
        /// async void, so the caller gets no completion signal; exceptions from any parameter step
        /// land in the catch below, which waits 300 ms and then alerts.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");


            try
            {
                if (parameters.ContainsKey("isKioskMode"))
                {
                    isKioskMode = parameters.GetValue<bool>("isKioskMode");
                }
                if (parameters.ContainsKey("Category"))
                {
                    List<Category> categories = parameters.GetValue<List<Category>>("Category");
                    CategoryList = new ObservableCollection<Category>(categories);
                    // The tree can be built from a wider set than the flat list: "AllCategory"
                    // when it is supplied, otherwise the same categories, linked child to parent
                    // by _id and parent_id.
                    List<Category> allCategories = parameters.ContainsKey("AllCategory") ? parameters.GetValue<List<Category>>("AllCategory") : categories;
                    CategoryTreeList = GenericHelpers.GenerateTree<Category, string>(
                        allCategories,
                        c => c._id,
                        c => c.parent_id
                    );
                }
                if (parameters.ContainsKey("CurrentSelectedCategoryId"))
                {
                    var selectedcategoryId = parameters.GetValue<String>("CurrentSelectedCategoryId");

                    // Matches by exact _id within CategoryList, so an unknown id, or a call with
                    // no Category parameter, leaves SelectedCategory null.
                    SelectedCategory = CategoryList.Where(c => c._id.Equals(selectedcategoryId)).FirstOrDefault();
                }

                SendTrackNavigateAnlytics();

            }
            catch (System.Exception ex)
            {
                await Task.Delay(300);
                ShowAlertDialog(
                                   "DialogConfirmErrorCommonTitle".Translate(),
                                   ex.Message);
            }

        }
        #endregion
    }
}
