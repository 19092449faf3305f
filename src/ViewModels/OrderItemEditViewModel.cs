/*
 * Backs a dialog that edits one order line: its unit price, a per-item discount in baht or
 * percent, and the notes attached to it. OnDialogOpened reads the product, price, shop settings,
 * staff and existing notes from the dialog parameters. It then loads favorite notes from Realm on
 * a worker thread and builds the composite collections the view binds to. Price and discount edits
 * go through a PIN check when the current permission lacks access, then through a numpad dialog,
 * and are written straight onto the passed-in Product. Save closes with the note names and that
 * same Product, while Cancel and Reset close with other results.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Realms;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements IDialogAware, so Prism's dialog service calls OnDialogOpened with the caller's
    /// parameters and listens on RequestClose for the outcome.
    /// </summary>
    public class OrderItemEditViewModel: BindableBase, IDialogAware
    {
        /// <summary>
        /// Raised by OnSave, OnCancel and OnReset. The DialogResult passed here is what the code
        /// that opened the dialog receives.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Returning true means this view model never blocks the dialog from closing.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }
        private readonly Prism.Services.Dialogs.IDialogService _dialogService;
        private readonly RealmManager _realmManager;
        private string _title;

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// Backing field for isEditNote. It is true while the favorite-note list shows the extra
        /// editable row added by OnToggleEditNote.
        /// </summary>
        private bool _isEdit;

        public bool isEditNote
        {
            get { return _isEdit; }
            set { SetProperty(ref _isEdit, value); }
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

        private bool _isFocusNote;

        public bool isFocusNote
        {
            get { return _isFocusNote; }
            set { SetProperty(ref _isFocusNote, value); }
        }

        private bool _isFocusNoteFavorite;

        public bool isFocusNoteFavorite
        {
            get { return _isFocusNoteFavorite; }
            set { SetProperty(ref _isFocusNoteFavorite, value); }
        }


        private Product _selectedProduct;

        public Product SelectedProduct
        {
            get { return _selectedProduct; }
            set { SetProperty(ref _selectedProduct, value); }
        }

        private Member _selectedMember;

        public Member SelectedMember
        {
            get { return _selectedMember; }
            set { SetProperty(ref _selectedMember, value); }
        }

        private bool _isEnableUpdatePriceProduct;

        public bool isEnableUpdatePriceProduct
        {
            get { return _isEnableUpdatePriceProduct; }
            set { SetProperty(ref _isEnableUpdatePriceProduct, value); }
        }


        private string _warningEnableUpdatePriceProduct;

        public string WarningEnableUpdatePriceProduct
        {
            get { return _warningEnableUpdatePriceProduct; }
            set { SetProperty(ref _warningEnableUpdatePriceProduct, value); }
        }

        private bool _isShowPriceBeforeUpdate;
        public bool isShowPriceBeforeUpdate
        {
            get { return _isShowPriceBeforeUpdate; }
            set { SetProperty(ref _isShowPriceBeforeUpdate, value); }
        }


        private double _productPrice;
        public double ProductPrice
        {
            get { return _productPrice; }
            set {SetProperty(ref _productPrice, value);
                // Runs only when a product is loaded. It flags whether the new price differs from
                // price_before_update: with price_before_update 100, a new price of 90 gives true
                // and 100 gives false. If ProductPrice is set while SelectedProduct is still null,
                // this update is skipped.
                if (SelectedProduct != null)
                {
                    isShowPriceBeforeUpdate = value != SelectedProduct.price_before_update;
                }
            }
        }

        /// <summary>
        /// 1 means a discount in baht and 2 means a percent, as set by the two change-type
        /// commands. OnAddDiscountToProduct treats any value other than 1 as percent.
        /// </summary>
        private int _discountType;
        public int DiscountType
        {
            get { return _discountType; }
            set { SetProperty(ref _discountType, value); }
        }


        /// <summary>
        /// The discount amount in the unit chosen by DiscountType. It is mirrored into
        /// SelectedProduct.cost_discount_price whenever it is edited.
        /// </summary>
        private double _discountValue;
        public double DiscountValue
        {
            get { return _discountValue; }
            set { SetProperty(ref _discountValue, value); }
        }


        /// <summary>
        /// Starts with one container over NoteFavoriteList. OnToggleEditNote appends a second
        /// container holding the edit row and later removes the last item, so that row must still
        /// be last when edit mode is turned off.
        /// </summary>
        private CompositeCollection _noteFavoriteCollection;
        public CompositeCollection NoteFavoriteCollection
        {
            get { return _noteFavoriteCollection; }
            set { SetProperty(ref _noteFavoriteCollection, value); }
        }


        /// <summary>
        /// Wraps SelectedNoteList followed by NoteAddTextblock, which holds one empty entry, so an
        /// empty row always follows the selected notes.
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
            set { SetProperty(ref _shopSetting, value); }
        }


        /// <summary>
        /// Rounding settings read from Utility.Instance in OnDialogOpened. They are used for price
        /// and baht-discount rounding only when the product has enable_rounding set.
        /// </summary>
        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }


        private DelegateCommand _changeTypeDiscountToBahtCommand;
        public DelegateCommand ChangeTypeDiscountToBahtCommand =>
            _changeTypeDiscountToBahtCommand ??= new DelegateCommand(OnChangeTypeDiscountToBaht);

        private DelegateCommand _changeTypeDiscountToPercentCommand;
        public DelegateCommand ChangeTypeDiscountToPercentCommand =>
            _changeTypeDiscountToPercentCommand ??= new DelegateCommand(OnChangeTypeDiscountToPercent);  

        private DelegateCommand _openNumpadForChangeValueUpdatePriceProductCommand;

        public DelegateCommand OpenNumpadForChangeValueUpdatePriceProductCommand
        {
            // ObservesCanExecute ties this command to isEnableUpdatePriceProduct. The command
            // stays disabled until CheckChangeValueUpdatePriceProduct sets that flag, and it
            // re-evaluates whenever the flag changes.
            get { return _openNumpadForChangeValueUpdatePriceProductCommand ?? (_openNumpadForChangeValueUpdatePriceProductCommand = new DelegateCommand(OpenNumpadForChangeValueUpdatePriceProduct).ObservesCanExecute(() => isEnableUpdatePriceProduct)); }
        }

        private DelegateCommand _openNumpadForDiscountCommand;

        public DelegateCommand OpenNumpadForDiscountCommand =>
            _openNumpadForDiscountCommand ??= new DelegateCommand(OnAddDiscountToProduct);

        private DelegateCommand<NoteInOrder> _addNoteCommand;
        public DelegateCommand<NoteInOrder> AddNoteCommand =>
            _addNoteCommand ??= new DelegateCommand<NoteInOrder>(OnAddNote);

        private DelegateCommand _editNoteCommand;
        public DelegateCommand EditNoteCommand =>
            _editNoteCommand ??= new DelegateCommand(OnToggleEditNote);

        private DelegateCommand<NoteInOrder> _deleteNoteCommand;
        public DelegateCommand<NoteInOrder> DeleteNoteCommand =>
            _deleteNoteCommand ??= new DelegateCommand<NoteInOrder>(OnDeleteNote);

        private DelegateCommand<NoteInOrder> _deleteNoteFavoriteCommand;
        public DelegateCommand<NoteInOrder> DeleteNoteFavoriteCommand =>
            _deleteNoteFavoriteCommand ??= new DelegateCommand<NoteInOrder>(OnDeleteFavoriteNote);

        private DelegateCommand _saveCommand;
        public DelegateCommand SaveCommand =>
            _saveCommand ??= new DelegateCommand(OnSave);

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand =>
            _cancelCommand ??= new DelegateCommand(OnCancel);

        private DelegateCommand _resetCommand;
        public DelegateCommand ResetCommand =>
            _resetCommand ??= new DelegateCommand(OnReset);

        /// <summary>
        /// Toasts appear at the main window's bottom-left corner, offset 10 each way, last three
        /// seconds, and at most five show at once. The main window and dispatcher are read when the
        /// view model is constructed.
        /// </summary>
        SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(Application.Current.MainWindow,Corner.BottomLeft, 10, 10);
            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                TimeSpan.FromSeconds(3), MaximumNotificationCount.FromCount(5));
            cfg.Dispatcher = Application.Current.Dispatcher;
        });

        /// <summary>
        /// Collections start empty so bindings see non-null values before OnDialogOpened replaces
        /// most of them. Each instance creates its own RealmManager for favorite-note reads and
        /// writes.
        /// </summary>
        public OrderItemEditViewModel(Prism.Services.Dialogs.IDialogService dialogService)
        {
            _dialogService = dialogService;
            _realmManager = new RealmManager();
            NoteFavoriteList = new ObservableCollection<NoteInOrder>();
            SelectedNoteList = new ObservableCollection<NoteInOrder>();
            NoteFavoriteEditTextblock = new ObservableCollection<StringData>();
            NoteAddTextblock = new ObservableCollection<StringData>();
            StaffList = new List<Staff>();
        }

        /// <summary>
        /// These three checks read flags on SelectedProduct and so require it to be set.
        /// </summary>
        private bool CheckUseRelationPrice()
        {
            return SelectedProduct.status_received_relation_price;
        }
        private bool CheckUseWholeSalePrice()
        {
            return SelectedProduct.status_received_wholesale_price;
        }

        private bool CheckMemberUsePriceLevel()
        {
            return SelectedProduct.status_received_price_levels;
        }

        /// <summary>
        /// Decides whether the unit price may be edited. Any special-price flag on the product is
        /// checked first and disables editing with its own warning; only after that does the shop's
        /// update_product_price setting decide. For example, a wholesale-priced product stays
        /// locked even when the shop setting is on. This needs SelectedProduct and ShopSetting,
        /// which OnDialogOpened sets from the parameters before calling it.
        /// </summary>
        private void CheckChangeValueUpdatePriceProduct()
        {
            if (CheckUseWholeSalePrice() || CheckMemberUsePriceLevel() || CheckUseRelationPrice())
            {
                WarningEnableUpdatePriceProduct = "ไม่สามารถแก้ไขได้ เนื่องจากลูกค้าได้ราคาพิเศษแล้ว";
                isEnableUpdatePriceProduct = false;
                return;
            }

            if (ShopSetting.update_product_price)
            {
                isEnableUpdatePriceProduct = true;
                return;
            }
            else
            {
                isEnableUpdatePriceProduct = false;
                WarningEnableUpdatePriceProduct = "คุณยังไม่ได้เปิดใช้งาน \"แก้ไขราคาขาย\" กรุณาเปิดใช้งานในเมนูตั้งค่าหลังร้าน";
            }
        }

        private List<Staff> _staffList;
        public List<Staff> StaffList
        {
            get { return _staffList; }
            set { SetProperty(ref _staffList, value); }
        }

        private PermissionData _permission;
        public PermissionData Permission
        {
            get { return _permission; }
            set { SetProperty(ref _permission, value); }
        }

        /// <summary>
        /// Returns true straight away when no staff hold a PIN for this permission key, or when
        /// access is already granted. Otherwise it shows VerifyPinCodeView and returns true only on
        /// an OK result. isVerify is read after ShowDialogSafe returns, so the answer depends on
        /// the callback having run by then, as it does with a modal dialog.
        /// </summary>
        private bool VerifyPinCode(bool access, List<Staff> selectedStaffList, string key)
        {
            if (selectedStaffList.Count == 0)
            {
                return true;
            }
            bool isVerify = access;
            if (!access)
            {
                var dialogParam = new DialogParameters();
                dialogParam.Add("StaffList", selectedStaffList);
                dialogParam.Add("PermissionKey", key);
                _dialogService.ShowDialogSafe("VerifyPinCodeView", dialogParam, r =>
                {
                    isVerify = r.Result == ButtonResult.OK;
                });
            }
            return isVerify;
        }

        private void OpenNumpadForChangeValueUpdatePriceProduct()
        {
            // Staff who could authorize the edit are picked from StaffList by permission key. The
            // current user's own permission is then passed in as the first check.
            var selectedStaffList = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_product_price_edit_access");
            bool isVerify = VerifyPinCode(Permission?.shop_product_price_edit_access ?? false, selectedStaffList, "shop_product_price_edit_access");

            if (isVerify)
            {
                var dialogParam = new DialogParameters();
                dialogParam.Add("Title", "ราคาขายต่อหน่วย");
                // The numpad opens showing the product's current price.
                dialogParam.Add("ValueNumpad", SelectedProduct.price);
                dialogParam.Add("NumpadType", NumpadType.UpdatePrice);
                _dialogService.ShowDialogSafe("NumpadView", dialogParam, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        var value = r.Parameters.GetValue<double>("ValueNumpad");
                        // Marks the product as price-edited, then stores the possibly rounded
                        // value in ProductPrice, special_price and price. ProductPrice is assigned
                        // first so its setter refreshes isShowPriceBeforeUpdate, and the other two
                        // then copy the final rounded figure.
                        SelectedProduct.is_update_price_order_lines = true;
                        SelectedProduct.status_edited_price = true;
                        ProductPrice = SelectedProduct.enable_rounding? Utility.Instance.AdjustRoundingNumber(value, SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue): value;
                        SelectedProduct.special_price = ProductPrice;
                        SelectedProduct.price = ProductPrice;
                    }
                });
            }
        }

        /// <summary>
        /// Switching unit resets the discount to zero on both the view model and the product. Both
        /// change-type methods do this, so an amount entered in one unit is not carried into the
        /// other; 20 baht does not become 20 percent.
        /// </summary>
        private void OnChangeTypeDiscountToBaht()
        {
            if (SelectedProduct != null)
            {
                SelectedProduct.discount_type = 1;
                DiscountType = 1;
                SelectedProduct.cost_discount_price = 0;
                DiscountValue = 0;
            }
        }
        private void OnChangeTypeDiscountToPercent()
        {
            if (SelectedProduct != null)
            {
                SelectedProduct.discount_type = 2;
                DiscountType = 2;
                SelectedProduct.cost_discount_price = 0;
                DiscountValue = 0;
            }
        }

        /// <summary>
        /// Runs the PIN check for per-item discounts, then opens the numpad that matches
        /// DiscountType. Any exception from the checks or dialogs is shown in a message box instead
        /// of propagating to the command.
        /// </summary>
        private void OnAddDiscountToProduct()
        {
            try
            {
                var selectedStaffList = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_discount_per_item_edit_access");
                bool isVerify = VerifyPinCode(Permission?.shop_discount_per_item_edit_access ?? false, selectedStaffList, "shop_discount_per_item_edit_access");
                if (isVerify)
                {
                    if (DiscountType == 1)
                    {
                        OpenNumpadForDiscountBaht();
                    }
                    else
                    {
                        OpenNumpadForDiscountPercent();
                    }
                }

            }catch(Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Opens the numpad with the current discount. On OK, the capped amount is rounded only
        /// when the product's enable_rounding is set.
        /// </summary>
        private void OpenNumpadForDiscountBaht()
        {
            var dialogParam = new DialogParameters();
            dialogParam.Add("Title", "ส่วนลด");
            dialogParam.Add("ValueNumpad", SelectedProduct.cost_discount_price);
            dialogParam.Add("NumpadType", NumpadType.Price);
            _dialogService.ShowDialogSafe("NumpadView", dialogParam, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var value = r.Parameters.GetValue<double>("ValueNumpad");
                    // discount_status follows the raw entry, so any positive entry sets it, even
                    // one that is capped below.
                    SelectedProduct.discount_status = value > 0;
                    // A baht discount is capped at ProductPrice: with a price of 50, an entry of
                    // 80 becomes 50, while 30 stays 30.
                    var discount = value <= ProductPrice? value: ProductPrice;
                    DiscountValue = SelectedProduct.enable_rounding ? Utility.Instance.AdjustProductDiscountRounding(discount, ProductPrice, SolveNorettings.OrderPriceRoundingRule) : discount;
                    SelectedProduct.cost_discount_price = DiscountValue; 
                }
            });
        }

        private void OpenNumpadForDiscountPercent()
        {
            var dialogParam = new DialogParameters();
            dialogParam.Add("Title", "ส่วนลด");
            dialogParam.Add("ValueNumpad", SelectedProduct.cost_discount_price);
            // Uses the same NumpadType.Price as the baht dialog; the percent limit is applied only
            // after the numpad returns.
            dialogParam.Add("NumpadType", NumpadType.Price);
            _dialogService.ShowDialogSafe("NumpadView", dialogParam, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var value = r.Parameters.GetValue<double>("ValueNumpad");
                    SelectedProduct.discount_status = value > 0;
                    // Percent is capped at 100, so 120 becomes 100. No rounding is applied on this
                    // path, unlike the baht path.
                    DiscountValue = value <= 100 ? value : 100;
                    SelectedProduct.cost_discount_price = DiscountValue;
                }
            });
        }

        /// <summary>
        /// Adds a favorite to the order's notes unless a note with the same name is already there.
        /// Analytics are logged only when something was added. The copy made by CreateDeepCopy is
        /// stored, not the favorite object itself.
        /// </summary>
        private void OnAddNote(NoteInOrder note)
        {
            var travesalNote = SelectedNoteList.Where(item => item.name.Equals(note.name)).FirstOrDefault();
            if (travesalNote == null)
            {
                SelectedNoteList.Add(note.CreateDeepCopy());
                SendTrackAnlytics("UseNoteFavorite");
            }
        }

        /// <summary>
        /// Commits the text typed into Note as a new selected note, ignoring blank or
        /// whitespace-only text. There is no name check here, unlike OnAddNote, so the same text
        /// can be added twice. OnSave calls this first so pending text is included.
        /// </summary>
        public void OnAddNoteForClickOutside()
        {
            if (string.IsNullOrWhiteSpace(Note) == false)
            {
                //เพิ่มรายการใหม่
                SelectedNoteList.Add(new NoteInOrder{name = Note});
                // Clearing Note means a repeat call with no new typing adds nothing.
                Note = "";
            }
        }

        /// <summary>
        /// Adds the typed text to the favorites, or shows a warning toast when that name already
        /// exists. The list and input box are updated on the calling thread before the Realm write
        /// is pushed to a worker thread, so the view changes without waiting for the write.
        /// </summary>
        public async void OnAddNoteFavoriteForClickOutside()
        {
            if (string.IsNullOrWhiteSpace(NoteFavorite) == false)
            {
                //เพิ่มรายการใหม่
                var travesalNote = NoteFavoriteList.Where(item => item.name.Equals(NoteFavorite)).FirstOrDefault();
                if (travesalNote == null)
                {
                    var note = new NoteInOrder { name = NoteFavorite };
                    NoteFavoriteList.Add(note);
                    NoteFavorite = "";
                    await Task.Run(() => _realmManager.AddNoteFavorite(note));
                }
                else
                {
                    notifier.ShowWarning($"มีรายการนี้แล้ว");
                }
            }
        }

        /// <summary>
        /// Toggles edit mode for favorites. Turning it on appends a container with one empty
        /// StringData row to NoteFavoriteCollection and requests focus. Turning it off removes the
        /// last container, relying on it being the one added here. Needs NoteFavoriteCollection,
        /// which OnDialogOpened creates.
        /// </summary>
        private void OnToggleEditNote()
        {
            isEditNote = !isEditNote;
            if (isEditNote)
            {
                NoteFavoriteEditTextblock = new ObservableCollection<StringData>(new List<StringData> {
                    new StringData()
                });
                NoteFavoriteCollection.Add(new CollectionContainer() { Collection = NoteFavoriteEditTextblock });
                isFocusNoteFavorite = true;
            }
            else
            {
                NoteFavoriteEditTextblock = new ObservableCollection<StringData>();
                NoteFavoriteCollection.RemoveAt(NoteFavoriteCollection.Count - 1);
            }
        }


        /// <summary>
        /// Removes the first selected note whose _id matches. The ToList copy is used only to find
        /// the index, and nothing happens when there is no match.
        /// </summary>
        private void OnDeleteNote(NoteInOrder note)
        {
            var index = SelectedNoteList.ToList().FindIndex(item => item._id.Equals(note._id));
            if (index > -1)
            {
                SelectedNoteList.RemoveAt(index);
            }
        }

        /// <summary>
        /// Removes the favorite from the list first, then deletes it from Realm by _id on a worker
        /// thread. An id that is not in the list causes no database call.
        /// </summary>
        private async void OnDeleteFavoriteNote(NoteInOrder note)
        {
            var index = NoteFavoriteList.ToList().FindIndex(item => item._id.Equals(note._id));
            if (index > -1)
            {
                NoteFavoriteList.RemoveAt(index);
                await Task.Run(() => _realmManager.DeleteNoteFavorite(note._id));
            }
        }

        private void OnSave()
        {
            OnAddNoteForClickOutside();
            var dialogParam = new DialogParameters();
            // Only note names go back to the caller. SelectedProduct is the same object received
            // in OnDialogOpened and carries every price and discount change already written to it.
            dialogParam.Add("SelectedNoteList", SelectedNoteList.Select(item => item.name).ToList());
            dialogParam.Add("SelectedProduct", SelectedProduct);
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogParam));
        }
        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private void OnReset()
        {
            // Closes with Retry, a result distinct from OK and Cancel, and leaves it to the caller
            // to decide what resetting means.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Retry));
        }

        public void OnDialogClosed()
        {

        }

        public async void OnDialogOpened(IDialogParameters parameters)
        {
            // Fills state in a set order. SelectedProduct is assigned before ProductPrice so the
            // price setter can compare against price_before_update. SelectedNoteList is replaced
            // before NoteCollection is built so the composite wraps the new list. Keys absent from
            // the parameters leave the values set in the constructor in place.
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");

            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }
            SolveNorettings = Utility.Instance.SolveNorettings;
            if (parameters.ContainsKey("StaffList"))
            {
                StaffList = parameters.GetValue<List<Staff>>("StaffList");
            }

            Permission = PermissionHelper.Instance.permission;

            if (parameters.ContainsKey("SelectedNoteList"))
            {
                var list = parameters.GetValue<List<string>>("SelectedNoteList");
                // Incoming notes are names only, so each becomes a new NoteInOrder with just name
                // set.
                var items = list.Select(item => new NoteInOrder { name = item });
                SelectedNoteList = new ObservableCollection<NoteInOrder>(items);
            }

            if (parameters.ContainsKey("SelectedProduct"))
            {
                SelectedProduct = parameters.GetValue<Product>("SelectedProduct");
                DiscountValue = SelectedProduct.cost_discount_price;
                DiscountType = SelectedProduct.discount_type;
            }

            if (parameters.ContainsKey("SelectedMember"))
            {
                SelectedMember = parameters.GetValue<Member>("SelectedMember");
            }

            if (parameters.ContainsKey("ShopSetting"))
            {
                ShopSetting = parameters.GetValue<Shop>("ShopSetting");
            }
            if (parameters.ContainsKey("ProductPrice"))
            {
                ProductPrice = parameters.GetValue<double>("ProductPrice");
            }
          
            // The favorites load runs on a worker thread. After the await, the method continues on
            // the calling context and rebuilds the collections the view binds to.
            var favoriteNoteList = await Task.Run(() => _realmManager.GetNoteFavoriteAll());
            NoteFavoriteList = new ObservableCollection<NoteInOrder>(favoriteNoteList);

            NoteFavoriteCollection = new CompositeCollection() { 
                new CollectionContainer(){Collection = NoteFavoriteList}
            };

            // A single empty StringData gives the note list its trailing blank row.
            NoteAddTextblock = new ObservableCollection<StringData>(new List<StringData>() { new StringData() });

            NoteCollection = new CompositeCollection() {
                new CollectionContainer() {Collection = SelectedNoteList},
                new CollectionContainer() {Collection = NoteAddTextblock }
            };

            // Runs last so the price-edit check sees SelectedProduct and ShopSetting. It then
            // records one Navigate analytics event.
            isFocusNote = true;
            CheckChangeValueUpdatePriceProduct();
            SendTrackNavigateAnlytics();
        }

        private static void SendTrackAnlytics(String eventAction)
        {
            // Both analytics helpers send an event named NoteInOrderView with an EventAction
            // property. This one takes the action from its caller; OnAddNote passes
            // UseNoteFavorite.
            var dictWithEventProperties = new Dictionary<string, string> {
                { "EventAction", eventAction }
            };
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("NoteInOrderView", dictWithEventProperties);
        }

        private static void SendTrackNavigateAnlytics()
        {
            var dictWithEventProperties = new Dictionary<string, string> {
                { "EventAction", "Navigate" }
            };
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("NoteInOrderView", dictWithEventProperties);
        }

    }
}
