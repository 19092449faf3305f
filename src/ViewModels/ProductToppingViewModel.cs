/*
 * Drives the dialog where toppings, an order quantity and notes are chosen for one product before
 * it is added to the cart. OnDialogOpened reads the dialog parameters, attaches the toppings from
 * ToppingDict to each category of the selected product and loads favourite notes from
 * RealmManager. The topping commands then change SelectedToppingList and CategoryToppings
 * together, rebuild the observable copies the view binds to, recompute Total and re-query
 * AddToCartCommand. OnCanAddToCart checks each required category against its minimum and maximum
 * and stores the outcome in isSelectedToppingComplete, which gates the order-quantity commands.
 * OnAddToCart returns the selection, unit price and quantity to the opener through RequestClose
 * with OK.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using ToastNotifications.Lifetime;

namespace solbeto.ViewModels
{
    public class ProductToppingViewModel : Prism.Mvvm.BindableBase, IDialogAware
    {
        private IEventAggregator _ea;
        /// <summary>
        /// Name of the dialog host that ShowAlertMessage passes to Utility when an error alert is
        /// shown inside this dialog.
        /// </summary>
        private const string PRODUCT_TOPPING_DIALOG_HOST = "ProductToppingDialogHost";
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Both data helpers are created directly in the constructor rather than injected;
        /// RealmManager is the store used for shop settings and favourite notes.
        /// </summary>
        private readonly RealmManager _realmManager;
        private readonly IShopsRepository _repository;

        private string _title;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private bool _isLoading;
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        private bool _isFocusNote;
        public bool isFocusNote
        {
            get { return _isFocusNote; }
            set
            {
                SetProperty(ref _isFocusNote, value);
            }
        }

        /// <summary>
        /// Quantity of the whole configured product, as opposed to each topping's stock. It starts
        /// at 1 in the constructor, and the order-quantity commands never take it below 1.
        /// </summary>
        private double _OrderStock;
        public double OrderStock
        {
            get { return _OrderStock; }
            set { SetProperty(ref _OrderStock, value); }
        }

        private Product _selectedProduct;
        public Product SelectedProduct
        {
            get { return _selectedProduct; }
            set { SetProperty(ref _selectedProduct, value); }
        }

        //Key : categoryId, Value : List of available toppings
        private Dictionary<string, List<ProductTopping>> _toppingDict;
        public Dictionary<string, List<ProductTopping>> ToppingDict
        {
            get { return _toppingDict; }
            set { SetProperty(ref _toppingDict, value); }
        }

        private bool _isEditNote;
        public bool isEditNote
        {
            get { return _isEditNote; }
            set { SetProperty(ref _isEditNote, value); }
        }

        private bool _hideRightLargeImageColumn;
        public bool hideRightLargeImageColumn
        {
            get { return _hideRightLargeImageColumn; }
            set { SetProperty(ref _hideRightLargeImageColumn, value); }
        }

        private bool _isLandscapeLayout;
        public bool isLandscapeLayout
        {
            get { return _isLandscapeLayout; }
            set { SetProperty(ref _isLandscapeLayout, value); }
        }

        /// <summary>
        /// Defaults to true and is only overwritten when the opener passes an "isKioskMode"
        /// parameter.
        /// </summary>
        private bool _showMainProductQtyInTopping = true;
        public bool showMainProductQtyInTopping
        {
            get { return _showMainProductQtyInTopping; }
            set { SetProperty(ref _showMainProductQtyInTopping, value); }
        }


        private bool _isKioskMode;
        public bool isKioskMode
        {
            get { return _isKioskMode; }
            set { SetProperty(ref _isKioskMode, value); }
        }

        private int _widthDialog = 600;
        public int WidthDialog
        {
            get { return _widthDialog; }
            set { SetProperty(ref _widthDialog, value); }
        }


        private int _heightDialog = 580;
        public int HeightDialog
        {
            get { return _heightDialog; }
            set { SetProperty(ref _heightDialog, value); }
        }

        private string _note;
        public string Note
        {
            get { return _note; }
            set { SetProperty(ref _note, value); }
        }

        private string _noteFavorite;
        public string NoteFavorite
        {
            get { return _noteFavorite; }
            set { SetProperty(ref _noteFavorite, value); }
        }

        /// <summary>
        /// Price of the current configuration times OrderStock; it is written only by
        /// UpdateTotalPrice.
        /// </summary>
        private double _total;
        public double Total
        {
            get { return _total; }
            set
            {
                SetProperty(ref _total, value);
            }
        }

        /// <summary>
        /// Written as a side effect of OnCanAddToCart. While false, the add, remove and numpad
        /// order-quantity commands return without doing anything.
        /// </summary>
        private bool _isSelectedToppingComplete;
        public bool isSelectedToppingComplete
        {
            get { return _isSelectedToppingComplete; }
            set { SetProperty(ref _isSelectedToppingComplete, value); }
        }

        /// <summary>
        /// Working list of categories, each holding its toppings and their current stock. Handlers
        /// change items in place and then replace CategoryToppingObservableList so the view gets a
        /// change notification.
        /// </summary>
        private List<CategoryTopping> categoryToppings;
        public List<CategoryTopping> CategoryToppings
        {
            get { return categoryToppings; }
            set
            {
                SetProperty(ref categoryToppings, value);
            }
        }

        private ObservableCollection<CategoryTopping> _categoryToppingObservableList;
        public ObservableCollection<CategoryTopping> CategoryToppingObservableList
        {
            get { return _categoryToppingObservableList; }
            set
            {
                SetProperty(ref _categoryToppingObservableList, value);
            }
        }

        /// <summary>
        /// Working list of chosen toppings. SelectedToppingObservableList is rebuilt from it after
        /// every change, so both hold the same items in the same order and an index found in one is
        /// used on the other.
        /// </summary>
        private List<ProductTopping> _selectedToppingList;
        public List<ProductTopping> SelectedToppingList
        {
            get { return _selectedToppingList; }
            set { SetProperty(ref _selectedToppingList, value); }
        }

        private ObservableCollection<ProductTopping> _selectedToppingObservableList;
        public ObservableCollection<ProductTopping> SelectedToppingObservableList
        {
            get { return _selectedToppingObservableList; }
            set
            {
                SetProperty(ref _selectedToppingObservableList, value);
            }
        }

        /// <summary>
        /// Composite of the favourite notes plus, while edit mode is on, one extra container
        /// holding an empty entry for typing a new favourite.
        /// </summary>
        private CompositeCollection _noteFavoriteCollection;
        public CompositeCollection NoteFavoriteCollection
        {
            get { return _noteFavoriteCollection; }
            set { SetProperty(ref _noteFavoriteCollection, value); }
        }

        /// <summary>
        /// Composite of the notes already chosen followed by NoteAddTextblock, a single empty
        /// StringData that gives the view a slot for new note text.
        /// </summary>
        private CompositeCollection _noteCollection;
        public CompositeCollection NoteCollection
        {
            get { return _noteCollection; }
            set { SetProperty(ref _noteCollection, value); }
        }

        private ObservableCollection<StringData> _noteAddTextblock;
        public ObservableCollection<StringData> NoteAddTextblock
        {
            get { return _noteAddTextblock; }
            set { SetProperty(ref _noteAddTextblock, value); }
        }

        private ObservableCollection<StringData> _noteFavoriteEditTextblock;
        public ObservableCollection<StringData> NoteFavoriteEditTextblock
        {
            get { return _noteFavoriteEditTextblock; }
            set { SetProperty(ref _noteFavoriteEditTextblock, value); }
        }

        private ObservableCollection<NoteInOrder> _noteFavoriteList;
        public ObservableCollection<NoteInOrder> NoteFavoriteList
        {
            get { return _noteFavoriteList; }
            set { SetProperty(ref _noteFavoriteList, value); }
        }

        private ObservableCollection<NoteInOrder> _selectedNoteList;
        public ObservableCollection<NoteInOrder> SelectedNoteList
        {
            get { return _selectedNoteList; }
            set { SetProperty(ref _selectedNoteList, value); }
        }

        private Shop _shopSetting;
        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set
            {
                SetProperty(ref _shopSetting, value);
            }
        }

        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        #region Command

        /// <summary>
        /// Each command is created on first access and the same instance is returned after that.
        /// AddToCartCommand is the only one with a CanExecute check.
        /// </summary>
        private DelegateCommand<ProductTopping> _addToppingCommand;
        public DelegateCommand<ProductTopping> AddToppingCommand =>
            _addToppingCommand ?? (_addToppingCommand = new DelegateCommand<ProductTopping>(OnAddTopping));

        private DelegateCommand<ProductTopping> _addToppingQtyCommand;
        public DelegateCommand<ProductTopping> AddToppingQtyCommand =>
            _addToppingQtyCommand ?? (_addToppingQtyCommand = new DelegateCommand<ProductTopping>(OnAddToppingQty));

        private DelegateCommand _addOrderCommand;
        public DelegateCommand AddOrderQtyCommand =>
            _addOrderCommand ?? (_addOrderCommand = new DelegateCommand(OnAddOrderQty));


        private DelegateCommand _removeOrderQtyCommand;
        public DelegateCommand RemoveOrderQtyCommand =>
            _removeOrderQtyCommand ?? (_removeOrderQtyCommand = new DelegateCommand(OnRemoveOrderQty));


        private DelegateCommand<ProductTopping> _removeToppingQtyCommand;
        public DelegateCommand<ProductTopping> RemoveToppingQtyCommand =>
            _removeToppingQtyCommand ?? (_removeToppingQtyCommand = new DelegateCommand<ProductTopping>(OnRemoveToppingQty));


        private DelegateCommand _addOrderQtyByNumpadCommand;
        public DelegateCommand AddOrderQtyByNumpadCommand =>
            _addOrderQtyByNumpadCommand ?? (_addOrderQtyByNumpadCommand = new DelegateCommand(OnAddOrderQtyByNumpad));

        private DelegateCommand<ProductTopping> _addToppingQtyByNumpadCommand;
        public DelegateCommand<ProductTopping> AddToppingQtyByNumpadCommand =>
            _addToppingQtyByNumpadCommand ?? (_addToppingQtyByNumpadCommand = new DelegateCommand<ProductTopping>(OnAddToppingQtyByNumpad));

        private DelegateCommand<NoteInOrder> _addNoteCommand;
        public DelegateCommand<NoteInOrder> AddNoteCommand =>
            _addNoteCommand ?? (_addNoteCommand = new DelegateCommand<NoteInOrder>(OnAddNote));

        private DelegateCommand _editNoteCommand;
        public DelegateCommand EditNoteCommand =>
            _editNoteCommand ?? (_editNoteCommand = new DelegateCommand(OnToggleEditNote));

        private DelegateCommand<NoteInOrder> _deleteNoteCommand;
        public DelegateCommand<NoteInOrder> DeleteNoteCommand =>
            _deleteNoteCommand ?? (_deleteNoteCommand = new DelegateCommand<NoteInOrder>(OnDeleteNote));

        private DelegateCommand<NoteInOrder> _deleteNoteFavoriteCommand;
        public DelegateCommand<NoteInOrder> DeleteNoteFavoriteCommand =>
            _deleteNoteFavoriteCommand ?? (_deleteNoteFavoriteCommand = new DelegateCommand<NoteInOrder>(OnDeleteFavoriteNote));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        private DelegateCommand _addToCartCommand;
        public DelegateCommand AddToCartCommand =>
            _addToCartCommand ?? (_addToCartCommand = new DelegateCommand(OnAddToCart, OnCanAddToCart));

        private DelegateCommand _closeDialogCommand;
        public DelegateCommand CloseDialogCommand =>
            _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(ExecuteCloseDialogCommand));

        private DelegateCommand _deleteProductCommand;
        public DelegateCommand DeleteProductCommand =>
            _deleteProductCommand ?? (_deleteProductCommand = new DelegateCommand(ExecuteDeleteProductCommand));

        /// <summary>
        /// The opener receives ButtonResult.No here, which tells this apart from the Cancel result
        /// sent by close and cancel.
        /// </summary>
        private void ExecuteDeleteProductCommand()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        }

        private void ExecuteCloseDialogCommand()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
        #endregion

        /// <summary>
        /// Toast notifier used for the duplicate-favourite warning. It anchors at the bottom-left
        /// of the main window with a 10 by 10 offset, keeps each toast for 3 seconds and shows at
        /// most 5 at a time. As a field initializer it runs before the constructor and reads
        /// Application.Current, so it needs a running WPF application.
        /// </summary>
        SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(
                    System.Windows.Application.Current.MainWindow,
                    ToastNotifications.Position.Corner.BottomLeft,
                    10,
                    10
                );
            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(System.TimeSpan.FromSeconds(3), MaximumNotificationCount.FromCount(5));
            cfg.Dispatcher = System.Windows.Application.Current.Dispatcher;
        });
        /// <summary>
        /// The collections are created empty here so that sums, lookups and UpdateTotalPrice-style
        /// aggregates over them work before OnDialogOpened fills them. OrderStock is set through
        /// its field, so no change notification is raised.
        /// </summary>
        public ProductToppingViewModel(IDialogService dialogService, IEventAggregator ea)
        {
            _ea = ea;
            _dialogService = dialogService;
            _realmManager = new RealmManager();
            _repository = new ShopsRepository();
            _OrderStock = 1;
            SelectedToppingList = new List<ProductTopping>();
            SelectedToppingObservableList = new ObservableCollection<ProductTopping>();
            NoteFavoriteList = new ObservableCollection<NoteInOrder>();
            SelectedNoteList = new ObservableCollection<NoteInOrder>();
            NoteFavoriteEditTextblock = new ObservableCollection<StringData>();
            NoteAddTextblock = new ObservableCollection<StringData>();
        }

        /// <summary>
        /// Tapping a topping. A topping that is already selected is removed whatever its stock. In
        /// a category whose maximum is 1, the new topping replaces the one already chosen, which
        /// works like a radio button. In other categories it is added only while the category's
        /// summed stock is below its maximum. For example, with a maximum of 3 and chosen stocks of
        /// 2 and 1, the sum is 3, so the tap adds nothing, but the view, total and command state
        /// are still refreshed.
        /// </summary>
        private void OnAddTopping(ProductTopping topping)
        {
            ProductTopping newTopping = ObjectCopier.Clone(topping);
            newTopping.stock = 1;
            // The index comes from the observable list but is used to remove from
            // SelectedToppingList, which relies on the two lists being in the same order.
            int indexToCheck = SelectedToppingObservableList.ToList().FindIndex(item => item._id.Equals(newTopping._id));
            // Sum of the stock of all chosen toppings in the same category, built with the decimal
            // extension helpers from a decimal zero seed and then turned back into a double.
            double totalItem = SelectedToppingObservableList.Where(item => item.category._id.Equals(newTopping.category._id)).Aggregate(decimal.Zero, (total, item) => total.Addition(item.stock)).ToDouble();
            if (indexToCheck > -1)
            {
                //Remove
                SelectedToppingList.RemoveAt(indexToCheck);
            }
            else if (newTopping.category.maximum_topping == 1)
            {
                // Only the first chosen topping of the category is removed, which is enough when
                // the maximum of 1 has been respected.
                if (totalItem > 0)
                {
                    ProductTopping lastSelectedTopping = SelectedToppingList.Where(item => item.category._id.Equals(newTopping.category._id)).FirstOrDefault();
                    if (lastSelectedTopping != null)
                    {
                        SelectedToppingList.Remove(lastSelectedTopping);
                    }
                }
                SelectedToppingList.Add(newTopping);
            }
            else if (totalItem < newTopping.category.maximum_topping)
            {
                // Update in CategoryToppings
                int indexCategory = CategoryToppings.FindIndex(item => item._id.Equals(newTopping.category._id));
                // find the index of topping
                int indexItem = CategoryToppings[indexCategory].toppings.ToList().FindIndex(item => item._id.Equals(newTopping._id));
                // The category entry's stock is reset to 1 so the category view shows the same
                // quantity as the newly added copy.
                if (indexCategory > -1 && indexItem > -1)
                {
                    CategoryToppings[indexCategory].toppings[indexItem].stock = 1;
                    CategoryToppingObservableList = new ObservableCollection<CategoryTopping>(CategoryToppings);
                }
                // Add
                SelectedToppingList.Add(newTopping);
            }

            // update UI
            SelectedToppingObservableList = new ObservableCollection<ProductTopping>(SelectedToppingList);
            UpdateTotalPrice();
            AddToCartCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Adds one to a topping that is already selected, and only while the category's summed
        /// stock is below its maximum. With a maximum of 3 and a current sum of 2, the topping goes
        /// up by 1 to make 3, and the next tap is ignored. A topping that is not yet selected is
        /// not changed here, because indexTopping is then -1.
        /// </summary>
        private void OnAddToppingQty(ProductTopping topping)
        {
            ProductTopping newTopping = ObjectCopier.Clone(topping);
            double totalItem = SelectedToppingObservableList.Where(item => item.category._id.Equals(newTopping.category._id)).Aggregate(decimal.Zero, (total, item) => total.Addition(item.stock)).ToDouble();
            if (totalItem < newTopping.category.maximum_topping)
            {
                // find the index of topping in SelectedToppingList
                int indexTopping = SelectedToppingList.FindIndex(item => item._id.Equals(newTopping._id));
                // Update in CategoryToppings
                int indexCategory = CategoryToppings.FindIndex(item => item._id.Equals(newTopping.category._id));
                if (indexTopping > -1 && indexCategory > -1)
                {
                    // find the index of topping in a Category
                    int indexItem = CategoryToppings[indexCategory].toppings.ToList().FindIndex(item => item._id.Equals(newTopping._id));
                    if (indexItem > -1)
                    {
                        // The chosen copy and the category entry are separate entries, so both
                        // stocks are raised by 1 to keep the selection list and the category
                        // display in agreement.
                        SelectedToppingList[indexTopping].stock = SelectedToppingList[indexTopping].stock.Addition(1).ToDouble();
                        SelectedToppingObservableList = new ObservableCollection<ProductTopping>(SelectedToppingList);

                        // Update in CategoryToppings
                        CategoryToppings[indexCategory].toppings[indexItem].stock = CategoryToppings[indexCategory].toppings[indexItem].stock.Addition(1).ToDouble();
                        CategoryToppingObservableList = new ObservableCollection<CategoryTopping>(CategoryToppings);
                        UpdateTotalPrice();
                        
                        SendTrackAnlytics("AddToppingQty");
                        AddToCartCommand?.RaiseCanExecuteChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Lowers a selected topping's stock by 1. It stops at 1: an unselected topping, or one
        /// with stock 1 or less, returns at once, so removing a topping completely goes through the
        /// toggle in OnAddTopping.
        /// </summary>
        private void OnRemoveToppingQty(ProductTopping topping)
        {
            var itemToCheck = SelectedToppingObservableList.Where(item => item._id.Equals(topping._id)).FirstOrDefault();

            if(itemToCheck == null || itemToCheck.stock <= 1)
            {
                return;
            }

            double totalItem = SelectedToppingObservableList.Where(item => item.category._id.Equals(topping.category._id)).Aggregate(decimal.Zero, (total, item) => total.Addition(item.stock)).ToDouble();
            
            // find the index of topping in SelectedToppingList
            int indexTopping = SelectedToppingObservableList.ToList().FindIndex(item => item._id.Equals(topping._id));
            // Update in CategoryToppings
            int indexCategory = CategoryToppings.FindIndex(item => item._id.Equals(topping.category._id));
            if (indexTopping > -1 && indexCategory > -1)
            {
                // find the index of topping in a Category
                int indexItem = CategoryToppings[indexCategory].toppings.ToList().FindIndex(item => item._id.Equals(topping._id));
                if (indexItem > -1)
                {
                    // Both the chosen entry and the matching category entry go down by 1 to keep
                    // the two views equal.
                    SelectedToppingList[indexTopping].stock = SelectedToppingList[indexTopping].stock.Subtract(1).ToDouble();
                    SelectedToppingObservableList = new ObservableCollection<ProductTopping>(SelectedToppingList);
                    
                    // Update in CategoryToppings
                    CategoryToppings[indexCategory].toppings[indexItem].stock = CategoryToppings[indexCategory].toppings[indexItem].stock.Subtract(1).ToDouble();
                    CategoryToppingObservableList = new ObservableCollection<CategoryTopping>(CategoryToppings);
                    UpdateTotalPrice();
                    SendTrackAnlytics("RemoveToppingQty");
                    AddToCartCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Opens the numpad with the topping's current stock and, when OK is pressed, sets that
        /// stock directly instead of adding to it. The entered value is raised to at least 1 and
        /// capped at the category maximum minus the stock of the other chosen toppings in that
        /// category. For example, with a maximum of 5, others at 3 and an entry of 4, the cap is 2
        /// and the stock becomes 2.
        /// </summary>
        private void OnAddToppingQtyByNumpad(ProductTopping topping)
        {
            ProductTopping newTopping = ObjectCopier.Clone(topping);
            DialogParameters keyValues = new DialogParameters
            {
                { "Title","Quantity".Translate() },
                { "ValueNumpad", newTopping.stock},
                { "NumpadType", NumpadType.Qty}
            };
            _dialogService.ShowDialogSafe("NumpadView", keyValues, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    double newQty = Math.Max(1, r.Parameters.GetValue<double>("ValueNumpad"));
                    // The topping being edited is left out of the sum so that its old stock does
                    // not count against the new value.
                    double totalItem = SelectedToppingObservableList.Where(item => item.category._id.Equals(newTopping.category._id)
                    && !item._id.Equals(newTopping._id)).Aggregate(decimal.Zero, (total, item) => total.Addition(item.stock)).ToDouble();
                    double maxQtyCanAdd = newTopping.category.maximum_topping - totalItem;
                    double newQtyCanAdd = newQty <= maxQtyCanAdd ? newQty : maxQtyCanAdd;

                    // find the index of topping in SelectedToppingList
                    int indexTopping = SelectedToppingObservableList.ToList().FindIndex(item => item._id.Equals(topping._id));
                    // Update in CategoryToppings
                    int indexCategory = CategoryToppings.FindIndex(item => item._id.Equals(newTopping.category._id));
                    // Only a topping that is already in the selection is updated; otherwise the
                    // numpad result is dropped.
                    if (indexTopping > -1 && indexCategory > -1)
                    {
                        // find the index of topping in a Category
                        int indexItem = CategoryToppings[indexCategory].toppings.ToList().FindIndex(item => item._id.Equals(newTopping._id));
                        if (indexItem > -1)
                        {
                            SelectedToppingList[indexTopping].stock = newQtyCanAdd;
                            SelectedToppingObservableList = new ObservableCollection<ProductTopping>(SelectedToppingList);

                            // Update in CategoryToppings
                            CategoryToppings[indexCategory].toppings[indexItem].stock = newQtyCanAdd;
                            CategoryToppingObservableList = new ObservableCollection<CategoryTopping>(CategoryToppings);
                            UpdateTotalPrice();
                            SendTrackAnlytics("AddToppingQtyByNumpad");
                            AddToCartCommand?.RaiseCanExecuteChanged();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Order quantity can only change once every required category is satisfied, as recorded by
        /// the last OnCanAddToCart run.
        /// </summary>
        private void OnAddOrderQty()
        {
            if (!isSelectedToppingComplete)
            {
                return;
            }
            OrderStock = OrderStock.Addition(1).ToDouble();
            UpdateTotalPrice();
            SendTrackAnlytics("AddOrderQty");
        }

        private void OnRemoveOrderQty()
        {
            if (!isSelectedToppingComplete)
            {
                return;
            }

            // A quantity of 1 is the floor, so this command does nothing at 1.
            if (OrderStock > 1)
            {
                OrderStock = OrderStock.Subtract(1).ToDouble();
                UpdateTotalPrice();
                SendTrackAnlytics("RemoveOrderQty");
            }
        }

        /// <summary>
        /// The numpad starts at the current OrderStock, and a confirmed value below 1 is raised to
        /// 1.
        /// </summary>
        private void OnAddOrderQtyByNumpad()
        {
            if (!isSelectedToppingComplete)
            {
                return;
            }
            DialogParameters keyValues = new DialogParameters
            {
                { "Title","Quantity".Translate() },
                { "ValueNumpad", OrderStock},
                { "NumpadType", NumpadType.Qty}
            };
            _dialogService.ShowDialogSafe("NumpadView", keyValues, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    OrderStock = Math.Max(1, r.Parameters.GetValue<double>("ValueNumpad"));
                    UpdateTotalPrice();
                    SendTrackAnlytics("AddOrderQtyByNumpad");
                    AddToCartCommand?.RaiseCanExecuteChanged();
                }
            });
        }

        /// <summary>
        /// Total is (product price + sum of each topping's price × stock) × OrderStock. For
        /// example, a product at 5 with one topping at 1.5 and stock 2 gives 5 + 3 = 8, and with
        /// OrderStock 2 the total is 16. It reads SelectedProduct.price, so SelectedProduct must
        /// already be set.
        /// </summary>
        private void UpdateTotalPrice()
        {
            decimal totalTopping = SelectedToppingObservableList.Aggregate(decimal.Zero, (pre, item) => item.price.Multiply(item.stock).Addition(pre));

            Total = SelectedProduct.price.Addition(totalTopping).Multiply(OrderStock).ToDouble();
        }

        #region Note
        /// <summary>
        /// Adds a copy of a tapped note unless a note with the same name is already chosen. Names
        /// are compared with case-sensitive Equals.
        /// </summary>
        private void OnAddNote(NoteInOrder note)
        {
            NoteInOrder currentNote = SelectedNoteList.Where(item => item.name.Equals(note.name)).FirstOrDefault();
            if (currentNote == null)
            {
                SelectedNoteList.Add(ObjectCopier.Clone<NoteInOrder>(note));
            }
        }

        /// <summary>
        /// Turns the free text in Note into a new chosen note and clears the input. Blank or
        /// whitespace-only text is ignored, and there is no duplicate check on this path.
        /// OnAddToCart also calls it, so text still sitting in the box goes out with the order.
        /// </summary>
        public void OnAddNoteForClickOutside()
        {
            if (!string.IsNullOrWhiteSpace(Note))
            {
                NoteInOrder note = new NoteInOrder()
                {
                    name = Note,
                };
                SelectedNoteList.Add(note);
                Note = "";
            }
        }

        /// <summary>
        /// Adds the typed favourite unless one with the same name exists, in which case a warning
        /// toast is shown and the text is kept. The list and the input are updated at once on the
        /// calling thread, and the entry is then saved through RealmManager on a background task.
        /// Being async void, any failure in that save is not seen by the caller.
        /// </summary>
        public async void OnAddNoteFavoriteForClickOutside()
        {
            if (!string.IsNullOrWhiteSpace(NoteFavorite))
            {
                NoteInOrder currentNote = NoteFavoriteList.Where(item => item.name.Equals(NoteFavorite)).FirstOrDefault();
                if (currentNote == null)
                {
                    NoteInOrder note = new NoteInOrder()
                    {
                        name = NoteFavorite,
                    };
                    NoteFavoriteList.Add(note);
                    NoteFavorite = "";
                    await Task.Run(() => this._realmManager.AddNoteFavorite(note));
                }
                else
                {
                    notifier.ShowWarning("AlreadyExists".Translate());
                }

            }
        }

        /// <summary>
        /// Toggles favourite-note edit mode. Turning it on appends a container with one empty entry
        /// to NoteFavoriteCollection; turning it off removes the last container. This relies on
        /// that container being the last item and on NoteFavoriteCollection having been built in
        /// OnDialogOpened.
        /// </summary>
        private void OnToggleEditNote()
        {
            isEditNote = !isEditNote;
            if (isEditNote)
            {
                NoteFavoriteEditTextblock = new ObservableCollection<StringData>(new List<StringData>()
                {
                    new StringData()
                });

                NoteFavoriteCollection.Add(new CollectionContainer() { Collection = NoteFavoriteEditTextblock });
            }
            else
            {
                NoteFavoriteEditTextblock = new ObservableCollection<StringData>();
                NoteFavoriteCollection.RemoveAt(NoteFavoriteCollection.Count - 1);
            }
        }
        /// <summary>
        /// Removes the first chosen note whose _id matches the given note's _id; if none matches,
        /// nothing changes.
        /// </summary>
        private void OnDeleteNote(NoteInOrder note)
        {
            int indexToCheck = SelectedNoteList.ToList().FindIndex(item => item._id.Equals(note._id));
            if (indexToCheck > -1)
            {
                SelectedNoteList.RemoveAt(indexToCheck);
            }

        }

        /// <summary>
        /// Removes the favourite from the visible list first, then deletes it from the store by _id
        /// on a background task. A note that is not in the list is not deleted from the store.
        /// </summary>
        private async void OnDeleteFavoriteNote(NoteInOrder note)
        {
            int indexToCheck = NoteFavoriteList.ToList().FindIndex(item => item._id.Equals(note._id));
            if (indexToCheck > -1)
            {
                NoteFavoriteList.RemoveAt(indexToCheck);
                await Task.Run(() => this._realmManager.DeleteNoteFavorite(note._id));
            }
        }
        #endregion

        #region Dialog Command
        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// For each category marked required_select_topping, the summed stock of its chosen
        /// toppings must lie between minimum_topping and maximum_topping inclusive; categories that
        /// are not required are not checked. For example, a required category with a minimum of 1
        /// and a maximum of 2 fails with 0 or 3 chosen. A missing product or category list makes it
        /// false. The result is also stored in isSelectedToppingComplete.
        /// </summary>
        private bool OnCanAddToCart()
        {
            if (SelectedProduct == null || SelectedProduct.category_toppings == null)
            {
                return false;
            }
            bool isValid = true;
            SelectedProduct.category_toppings.ToList().ForEach(category =>
            {
                if (!category.required_select_topping)
                {
                    return;
                }
                double totalCategoryTopping = SelectedToppingObservableList.Where(item => item.category._id.Equals(category._id)).Aggregate(decimal.Zero, (total, item) => total.Addition(item.stock)).ToDouble();
                if (totalCategoryTopping < category.minimum_topping || totalCategoryTopping > category.maximum_topping)
                {
                    isValid = false;
                }
            });
            isSelectedToppingComplete = isValid;
            return isValid;
        }

        private void OnAddToCart()
        {
            // Unit price of one configured item: product price plus each topping's price × stock,
            // not multiplied by OrderStock, which is returned separately.
            decimal totalTopping = SelectedToppingObservableList.Aggregate(decimal.Zero, (pre, item) => item.price.Multiply(item.stock).Addition(pre));

            decimal newPrice = SelectedProduct.price.Addition(totalTopping);
            // Commits any note text still typed in the box before the note names are collected.
            OnAddNoteForClickOutside();

            // Notes go back to the opener as plain names, the same form OnDialogOpened accepts
            // under "SelectedNoteList". TotalToppingPrice is sent as a decimal, while NewPrice is
            // converted to a double.
            var result = new DialogParameters
            {

                { "SelectedNoteList", SelectedNoteList.Select(item => item.name).ToList() },
                { "SelectedToppingList", SelectedToppingList },
                { "NewPrice", newPrice.ToDouble() },
                { "TotalToppingPrice", totalTopping },
                { "OrderStock", OrderStock }
            };
            SendTrackAnlytics("AddTopping");
            // Clears the temporary animation flag that OnDialogOpened set; among the ways this
            // dialog closes, only this one clears it.
            Helper.Utility.Instance.isTemporaryDisableAnimation = false;
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, result));

        }
        #endregion
        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        private void ShowAlertMessage(string message, string title)
        {
            Utility.Instance.ShowAlertDialogAsync(title, message, "", PRODUCT_TOPPING_DIALOG_HOST);
        }

        /// <summary>
        /// Sends an App Center analytics event named "ProductToppingView" with the given action
        /// under the "EventAction" key.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            var data = new Dictionary<string, string> { { "EventAction", eventAction } };
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("ProductToppingView", data);
        }

        /// <summary>
        /// Same event as SendTrackAnlytics with the fixed action "Navigate", sent once when the
        /// dialog has finished opening.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            var data = new Dictionary<string, string> { { "EventAction", "Navigate" } };
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("ProductToppingView", data);
        }



        #region Dialog
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Sets up the dialog from its parameters in a fixed order. The product must be known
        /// before the categories are built, and the categories need ToppingDict. The price and note
        /// collections are built last. A missing "SelectedProduct" or "ToppingDict" makes the
        /// category step throw, and any exception is turned into an error alert. Being async void,
        /// the dialog can show before the awaited loads finish.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            try
            {
                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }

                // The layout flags are set only when the opener sends "isKioskMode". The right
                // image column is hidden only in portrait with the kiosk setting off. The main
                // quantity is shown when the extra setting asks for it or when Utility is not in
                // kiosk mode; that check reads Utility's own kiosk flag, not the parameter.
                if (parameters.ContainsKey("isKioskMode"))
                {
                    isKioskMode = parameters.GetValue<bool>("isKioskMode");
                    isLandscapeLayout = !Utility.Instance.isPortraitDisplay();
                    hideRightLargeImageColumn = !isLandscapeLayout && !Utility.Instance.SolveNorettings.kioskShowRightToppingSkuImageColumn;
                    showMainProductQtyInTopping = Utility.Instance.SolveNorettings.ExtraSettingsObj.showMainProductQtyInTopping || !Utility.Instance.isKioskMode;
                }

                SolveNorettings = Utility.Instance.SolveNorettings;
                // Shop settings are read from RealmManager on a background task so the UI thread
                // is not blocked.
                ShopSetting = await Task.Run(() => this._realmManager.GetShopSetting());

                if (parameters.ContainsKey("SelectedNoteList"))
                {
                    List<string> selectedNoteList = parameters.GetValue<List<string>>("SelectedNoteList");
                    // Each restored note is built from its name only.
                    var newSelectedNoteList = selectedNoteList.Select(item => new NoteInOrder() { name = item });
                    SelectedNoteList = new ObservableCollection<NoteInOrder>(newSelectedNoteList);
                }

                if (parameters.ContainsKey("SelectedProduct"))
                {
                    SelectedProduct = parameters.GetValue<Product>("SelectedProduct");
                    AddToCartCommand?.RaiseCanExecuteChanged();
                }

                if (parameters.ContainsKey("ToppingDict"))
                {
                    ToppingDict = parameters.GetValue<Dictionary<string, List<ProductTopping>>>("ToppingDict");
                }

                bool CategorySort = false;
                if (parameters.ContainsKey("CategorySort"))
                {
                    CategorySort = parameters.GetValue<bool>("CategorySort");
                }

                // Category Topping
                CategoryToppings = CategorySort ? SelectedProduct.category_toppings.OrderBy(item => item.sort_index).ToList() : SelectedProduct.category_toppings.ToList();
                CategoryToppings.ForEach(categoryTopping =>
                {
                    // init stock
                    if (ToppingDict.ContainsKey(categoryTopping._id))
                    {

                        // Every attached topping starts with stock 1 and is marked multi-select
                        // when its category allows more than one. Because index is raised before
                        // the comparison, is_text_decoration is true for every topping except the
                        // last: with 3 toppings, index runs 1, 2, 3 and gives true, true, false.
                        var index = 0;
                        ToppingDict[categoryTopping._id].ForEach(topping =>
                        {
                            index++;
                            topping.stock = 1;
                            topping.is_select_multiple_topping = categoryTopping.maximum_topping > 1;
                            topping.is_text_decoration = index < ToppingDict[categoryTopping._id].Count;
                            categoryTopping.toppings.Add(topping);
                        });
                    }
                        
                });
                CategoryToppingObservableList = new ObservableCollection<CategoryTopping>(CategoryToppings);


                // Favourite notes are loaded from the store on a background task and then wrapped
                // for the view on the calling thread.
                var noteFavoriteList = await Task.Run(() => this._realmManager.GetNoteFavoriteAll());

                NoteFavoriteList = new ObservableCollection<NoteInOrder>(noteFavoriteList);

                NoteFavoriteCollection = new CompositeCollection()
                {
                    new CollectionContainer() { Collection = NoteFavoriteList },
                };

                NoteAddTextblock = new ObservableCollection<StringData>(new List<StringData>()
                {
                    new StringData()
                });
                NoteCollection = new CompositeCollection()
                {
                    new CollectionContainer() { Collection = SelectedNoteList },
                    new CollectionContainer() { Collection = NoteAddTextblock },

                };



                UpdateTotalPrice();
                // Sets the shared animation flag that OnAddToCart later clears.
                Helper.Utility.Instance.isTemporaryDisableAnimation = true;
                SendTrackNavigateAnlytics();
            }
            catch (Exception e)
            {
                // The error alert is shown 300 milliseconds later, using the exception's message
                // and a translated title.
                await Task.Delay(300);
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
        #endregion
    }
}
