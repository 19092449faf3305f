/*
 * Backs a Prism dialog where the user builds the list of notes for a receipt, either by picking
 * from a stored favorites list or by typing free text. OnDialogOpened fills SelectedNoteList from
 * the caller's string list, loads the favorites from RealmManager on a background task, and builds
 * the composite collections the view binds to. Adding or deleting a favorite changes the
 * observable list first, then writes the change through RealmManager off the UI thread. OnSave
 * takes in any half-typed note and returns only the note names under the same
 * "SelectedNoteReceiptList" key that was read on open.
 */
using Newtonsoft.Json;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace solbeto.ViewModels
{
    public class NoteReceiptViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialogService;
        private readonly RealmManager _realmManager;

        #region Properties
        private string _title;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// Flipped by EditNoteCommand; while true, NoteFavoriteCollection carries an extra trailing
        /// container holding one editable row.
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
            set
            {
                SetProperty(ref _isEnableUpdatePriceProduct, value);
            }
        }
        private string _warningEnableUpdatePriceProduct;
        public string WarningEnableUpdatePriceProduct
        {
            get { return _warningEnableUpdatePriceProduct; }
            set
            {
                SetProperty(ref _warningEnableUpdatePriceProduct, value);
            }
        }
        private bool _isShowPriceBeforeUpdate;
        public bool isShowPriceBeforeUpdate
        {
            get { return _isShowPriceBeforeUpdate; }
            set
            {
                SetProperty(ref _isShowPriceBeforeUpdate, value);
            }
        }

        private double _productPrice;
        public double ProductPrice
        {
            get { return _productPrice; }
            // The price-before-update flag is only recomputed when a product is selected, using
            // exact double comparison: with price_before_update 50, setting 45 gives true and
            // setting 50 gives false.
            set {
                SetProperty(ref _productPrice, value);
                if (SelectedProduct != null)
                {
                    isShowPriceBeforeUpdate = value != SelectedProduct.price_before_update;
                }
            }
        }

        private int _discountType;
        public int DiscountType
        {
            get { return _discountType; }
            set { SetProperty(ref _discountType, value); }
        }

        private double _discountValue;
        public double DiscountValue
        {
            get { return _discountValue; }
            set { SetProperty(ref _discountValue, value); }
        }

        /// <summary>
        /// Created in OnDialogOpened with a single container over NoteFavoriteList, so it is null
        /// until then; OnToggleEditNote appends and removes a second container at the end.
        /// </summary>
        private CompositeCollection _noteFavoriteCollection;
        public CompositeCollection NoteFavoriteCollection
        {
            get { return _noteFavoriteCollection; }
            set { SetProperty(ref _noteFavoriteCollection, value); }
        }

        /// <summary>
        /// Holds the selected notes followed by one empty StringData row, so the view shows an
        /// input row after the list.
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

        private ObservableCollection<NoteInReceipt> _noteFavoriteList;
        public ObservableCollection<NoteInReceipt> NoteFavoriteList
        {
            get { return _noteFavoriteList; }
            set { SetProperty(ref _noteFavoriteList, value); }
        }

        private ObservableCollection<NoteInReceipt> _selectedNoteList;
        public ObservableCollection<NoteInReceipt> SelectedNoteList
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

        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }
        #endregion

        #region Commands
        private DelegateCommand<NoteInReceipt> _addNoteCommand;
        /// <summary>
        /// Commands are created lazily on first access and then reused for the life of the view
        /// model.
        /// </summary>
        public DelegateCommand<NoteInReceipt> AddNoteCommand =>
            _addNoteCommand ?? (_addNoteCommand = new DelegateCommand<NoteInReceipt>(OnAddNote));

        private DelegateCommand _editNoteCommand;
        public DelegateCommand EditNoteCommand =>
            _editNoteCommand ?? (_editNoteCommand = new DelegateCommand(OnToggleEditNote));

        private DelegateCommand<NoteInReceipt> _deleteNoteCommand;
        public DelegateCommand<NoteInReceipt> DeleteNoteCommand =>
            _deleteNoteCommand ?? (_deleteNoteCommand = new DelegateCommand<NoteInReceipt>(OnDeleteNote));

        private DelegateCommand<NoteInReceipt> _deleteNoteFavoriteCommand;
        public DelegateCommand<NoteInReceipt> DeleteNoteFavoriteCommand =>
            _deleteNoteFavoriteCommand ?? (_deleteNoteFavoriteCommand = new DelegateCommand<NoteInReceipt>(OnDeleteFavoriteNote));

        private DelegateCommand _saveCommand;
        public DelegateCommand SaveCommand =>
            _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand =>
           _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));
        #endregion

        #region Methods and Command-Methods
        #region Notifications Helper
        /// <summary>
        /// Captures Application.Current.MainWindow and its Dispatcher when the view model is
        /// constructed; toasts appear at the bottom-left with a 10 pixel offset, last 3 seconds,
        /// and at most 5 are shown at once.
        /// </summary>
        private readonly SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(
                Application.Current.MainWindow,
                Corner.BottomLeft, 10, 10);

            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                TimeSpan.FromSeconds(3), MaximumNotificationCount.FromCount(5));

            cfg.Dispatcher = Application.Current.Dispatcher;
        });
        #endregion

        /// <summary>
        /// Collections start empty so bindings and handlers that run before OnDialogOpened find a
        /// list rather than null; the composite collections are not built here.
        /// </summary>
        public NoteReceiptViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;
            _realmManager = new RealmManager();

            NoteFavoriteList = new ObservableCollection<NoteInReceipt>();
            SelectedNoteList = new ObservableCollection<NoteInReceipt>();
            NoteFavoriteEditTextblock = new ObservableCollection<StringData>();
            NoteAddTextblock = new ObservableCollection<StringData>();
        }
        
        /// <summary>
        /// Skips the note if one with the same name is already selected (case-sensitive ordinal
        /// match), and adds a deep copy so the selected entry is a separate object from the
        /// favorite passed in.
        /// </summary>
        private void OnAddNote(NoteInReceipt note)
        {
            var existingItem = SelectedNoteList.Where(item => item.name.Equals(note.name)).FirstOrDefault();
            if(existingItem == null)
            {
                SelectedNoteList.Add(note.CreateDeepCopy());
            }
        }

        /// <summary>
        /// Ignores empty or whitespace-only text but adds the text as typed, with no duplicate
        /// check, so entering "A" twice gives two entries; the input box is cleared afterwards.
        /// </summary>
        public void OnAddNoteForClickOutside()
        {
            if(!String.IsNullOrWhiteSpace(Note))
            {
                SelectedNoteList.Add(new NoteInReceipt { name = Note });
                Note = "";
            }
        }

        /// <summary>
        /// The list is updated before the database write so the view changes at once; on a
        /// duplicate name the text stays in the box and a warning toast is shown instead.
        /// </summary>
        public async void OnAddNoteFavoriteForClickOutside()
        {
            if (!String.IsNullOrWhiteSpace(NoteFavorite))
            {
                var existingItem = NoteFavoriteList.Where(item => item.name.Equals(NoteFavorite)).FirstOrDefault();
                if (existingItem == null)
                {
                    var note = new NoteInReceipt { name = NoteFavorite };
                    NoteFavoriteList.Add(note);
                    NoteFavorite = "";

                    // Runs on a worker thread so the database write does not block the UI; the
                    // method is async void, so callers cannot await it.
                    await Task.Run(() =>
                    {
                        _realmManager.AddNoteReceiptFavorite(note);
                    });
                }
                else
                {
                    notifier.ShowWarning("มีรายการนี้แล้ว");
                }
            }
        }
        
        /// <summary>
        /// The flag is flipped before the collection is touched, and any exception, such as
        /// NoteFavoriteCollection still being null, is caught and shown as a warning toast.
        /// </summary>
        private void OnToggleEditNote()
        {
            try
            {
                isEditNote = !isEditNote;

                if (isEditNote)
                {
                    NoteFavoriteEditTextblock = new ObservableCollection<StringData>(new List<StringData> { new StringData() });
                    // The new container is appended last, which the turn-off branch depends on.
                    NoteFavoriteCollection.Add(new CollectionContainer() { Collection = NoteFavoriteEditTextblock });
                    isFocusNoteFavorite = true;
                }
                else
                {
                    NoteFavoriteEditTextblock = new ObservableCollection<StringData>();
                    // Removes the last container, assumed to be the edit row added when editing
                    // was turned on; the favorites container stays at index 0.
                    NoteFavoriteCollection.RemoveAt(NoteFavoriteCollection.Count - 1);
                }
            } catch(Exception ex)
            {
                notifier.ShowWarning(ex.Message);
            }
        }

        /// <summary>
        /// Matches on _id rather than name and removes only the first match; a note whose _id is
        /// not found leaves the list unchanged.
        /// </summary>
        private void OnDeleteNote(NoteInReceipt note)
        {
            var index = SelectedNoteList.ToList().FindIndex(item => item._id.Equals(note._id));
            if(index > -1)
            {
                SelectedNoteList.RemoveAt(index); 
            } 
        }

        private async void OnDeleteFavoriteNote(NoteInReceipt note)
        {
            var index = NoteFavoriteList.ToList().FindIndex(item => item._id.Equals(note._id));
            if (index > -1)
            {
                NoteFavoriteList.RemoveAt(index);
                // The database delete uses the same _id that matched in memory, after the row is
                // already gone from the view.
                await Task.Run(() =>
                {
                    _realmManager.DeleteNoteReceiptFavorite(note._id);
                });
            }
        }
        
        /// <summary>
        /// Calls OnAddNoteForClickOutside first so text still in the Note box is included; selected
        /// notes "A" and "B" come back as List&lt;string&gt; { "A", "B" }.
        /// </summary>
        private void OnSave()
        {
            OnAddNoteForClickOutside();
            var param = new DialogParameters();

            param.Add("SelectedNoteReceiptList", SelectedNoteList.Select(item => item.name).ToList());

            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
        }

        private void OnCancel()
        {
            // Returns no parameters, so the caller receives nothing about the notes on cancel.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        public event Action<IDialogResult> RequestClose;
        #endregion

        #region Interface-Methods
        public bool CanCloseDialog()
        {
            // Closing is never blocked, whatever state the editor is in.
            return true;
        }

        public void OnDialogClosed()
        {
            
        }

        /// <summary>
        /// Everything after the await runs once the favorites fetch completes, so NoteCollection
        /// and NoteFavoriteCollection stay null until then.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodInfo.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            // Copied from the Utility singleton each time the dialog opens.
            SolveNorettings = Utility.Instance.SolveNorettings;

            // Without this key, SelectedNoteList stays the empty list made in the constructor.
            if (parameters.ContainsKey("SelectedNoteReceiptList"))
            {
                var selectedNoteReceiptList = parameters.GetValue<List<string>>("SelectedNoteReceiptList");
                // Each incoming name becomes a new NoteInReceipt; the lazy Select is enumerated by
                // the ObservableCollection constructor.
                var notes = selectedNoteReceiptList.Select(item => new NoteInReceipt { name = item });
                SelectedNoteList = new ObservableCollection<NoteInReceipt>(notes);
            }

            if (parameters.ContainsKey("ShopSetting"))
            {
                ShopSetting = parameters.GetValue<Shop>("ShopSetting");
            }

            var noteFavoriteList = await Task.Run(() =>
            {
                return _realmManager.GetNoteReceiptFavoriteAll();
            });

            NoteFavoriteList = new ObservableCollection<NoteInReceipt>(noteFavoriteList);
            // The container wraps this exact list instance, so later adds and removes on
            // NoteFavoriteList show in the view without rebuilding the collection.
            NoteFavoriteCollection = new CompositeCollection()
            {
                new CollectionContainer() { Collection = NoteFavoriteList }
            };

            NoteAddTextblock = new ObservableCollection<StringData>(new List<StringData> { new StringData() });
            // Built after SelectedNoteList is replaced, so the container points at the list that
            // OnAddNote, OnDeleteNote and OnSave use.
            NoteCollection = new CompositeCollection()
            {
                new CollectionContainer() { Collection = SelectedNoteList },
                new CollectionContainer() { Collection = NoteAddTextblock }
            };

            // Set last so the focus request comes after the input row exists.
            isFocusNote = true;
        }
        #endregion
    }
}
