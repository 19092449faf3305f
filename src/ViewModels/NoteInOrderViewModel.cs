/*
 * Backs a dialog for picking notes for an order: a list of chosen notes plus a list of saved
 * favorite notes that are read from and written to RealmManager. When the dialog opens,
 * OnDialogOpened rebuilds the chosen notes from the names it is passed, loads the favorites on a
 * background task, and wraps both lists in CompositeCollections so the view can show an extra
 * input row after them. Commands and the click-outside handlers change these collections while the
 * dialog is open. OnSave returns only the chosen note names, under the same "SelectedNoteList" key
 * that OnDialogOpened reads, so the caller can pass the result back in next time.
 */
using Microsoft.AppCenter.Analytics;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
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
using ToastNotifications.Lifetime;
using ToastNotifications.Position;
using System.Windows;
using System.Windows.Data;

namespace solbeto.ViewModels
{
    public class ScreenItem
    {
        public string DeviceName { get; set; }
        public System.Windows.Forms.Screen Screen { get; set; }
        public bool IsDisableOption { get; set; }
    }

    internal class NoArgsHandle
    {
        private readonly Action p;
        public NoArgsHandle(Action p)
        {
            this.p = p;
        }
    }

    /// <summary>
    /// Favorite changes are saved to the store as soon as they happen, but chosen notes are only
    /// handed back to the caller through RequestClose.
    /// </summary>
    public class NoteInOrderViewModel : BindableBase, IDialogAware
    {
        readonly RealmManager _realmManager;
        private string _title;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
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
        private CompositeCollection _noteFavoriteCollection;
        public CompositeCollection NoteFavoriteCollection
        {
            get { return _noteFavoriteCollection; }
            set { SetProperty(ref _noteFavoriteCollection, value); }
        }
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
        public ObservableCollection<StringData> NoteFavoriteEdit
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
        private DelegateCommand _saveCommand;
        public DelegateCommand SaveCommand =>
            _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave));
        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Toasts appear at the bottom-right corner of the main window, 10 units in from each edge,
        /// and disappear after 3 seconds, with at most 5 shown at once. They run on the application
        /// dispatcher, so this field needs Application.Current to exist when the view model is
        /// created.
        /// </summary>
        SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(
                parentWindow: Application.Current.MainWindow,
                corner: Corner.BottomRight,
                offsetX: 10,
                offsetY: 10);

            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                notificationLifetime: TimeSpan.FromSeconds(3),
                maximumNotificationCount: MaximumNotificationCount.FromCount(5));

            cfg.Dispatcher = Application.Current.Dispatcher;
        });

        public NoteInOrderViewModel()
        {
            _realmManager = new RealmManager();

            // Empty collections are created here so commands used before OnDialogOpened don't hit
            // null. NoteFavoriteCollection and NoteCollection are left null until the dialog
            // opens.
            NoteFavoriteList = new ObservableCollection<NoteInOrder>();
            SelectedNoteList = new ObservableCollection<NoteInOrder>();
            NoteFavoriteEdit = new ObservableCollection<StringData>();
            NoteAddTextblock = new ObservableCollection<StringData>();
        }

        /// <summary>
        /// A note whose name already appears in the chosen list is skipped. What gets added is the
        /// result of CreateDeepCopy, not the favorite instance that was passed in.
        /// </summary>
        private void OnAddNote(NoteInOrder note)
        {
            var isExist = SelectedNoteList.Where(item => item.name.Equals(note.name))
                         .FirstOrDefault();
            if (isExist == null)
            {
                SelectedNoteList.Add(note.CreateDeepCopy());
            }
        }

        public void OnAddNoteForClickOutside()
        {
            // Whatever is typed in Note becomes a chosen note, then the box is cleared. Unlike
            // OnAddNote, this does not check for a duplicate name, so the same text entered twice
            // is added twice.
            if (!string.IsNullOrWhiteSpace(Note))
            {
                var noted = new NoteInOrder { name = Note };
                SelectedNoteList.Add(noted);
                Note = "";
            }
        }

        public async void OnAddNoteFavoriteForClickOutside()
        {
            if (!string.IsNullOrWhiteSpace(NoteFavorite))
            {
                // The duplicate check uses string.Equals, so it matches exact case only: "Spicy"
                // and "spicy" both count as separate favorites.
                var isExist = NoteFavoriteList.Where(item => item.name.Equals(NoteFavorite))
                        .FirstOrDefault();
                if (isExist == null)
                {
                    // The favorite goes into the visible list and the input is cleared before the
                    // store write runs on a background task, so the UI updates without waiting for
                    // the write.
                    var note = new NoteInOrder { name = NoteFavorite };
                    NoteFavoriteList.Add(note);
                    NoteFavorite = "";
                    await Task.Run((() =>
                  {
                      _realmManager.AddNoteFavorite(note);
                  }));
                }
                else
                {
                    notifier.ShowWarning("มีรายการนี้แล้ว");
                }
            }

        }

        private void OnToggleEditNote()
        {
            // NoteFavoriteCollection is null until OnDialogOpened has finished loading favorites,
            // so toggling edit mode before then does nothing.
            if (NoteFavoriteCollection == null)
            {
                return;
            }
            isEditNote = !isEditNote;
            if (isEditNote)
            {
                // Turning edit mode on appends a container holding one empty StringData, which the
                // view shows as an input row after the favorites.
                NoteFavoriteEdit = new ObservableCollection<StringData>(new List<StringData> { new StringData() });
                NoteFavoriteCollection.Add(new CollectionContainer() { Collection = NoteFavoriteEdit });
                isFocusNoteFavorite = true;
            }
            else
            {
                NoteFavoriteEdit = new ObservableCollection<StringData>();
                // Turning edit mode off removes the last container. This relies on the edit row
                // still being the last item in NoteFavoriteCollection.
                NoteFavoriteCollection.RemoveAt(NoteFavoriteCollection.Count - 1);
            }
        }

        private void OnDeleteNote(NoteInOrder note)
        {
            // Notes are matched by _id, not by name, and only the first match is removed.
            var index = SelectedNoteList.ToList().FindIndex(item => item._id.Equals(note._id));
            if (index > -1)
            {
                SelectedNoteList.RemoveAt(index);
            }
        }

        private async void OnDeleteFavoriteNote(NoteInOrder note)
        {
            var index = NoteFavoriteList.ToList().FindIndex(item => item._id.Equals(note._id));
            if (index > -1)
            {
                // The note leaves the visible list first, then is deleted from the store by _id on
                // a background task.
                NoteFavoriteList.RemoveAt(index);
                await Task.Run((() =>
                {
                    _realmManager.DeleteNoteFavorite(note._id);
                }));
            }
        }

        private void OnSave()
        {
            // Text still sitting in the Note box is committed first, so a note that was typed but
            // not confirmed is still returned.
            OnAddNoteForClickOutside();
            var data = new DialogParameters();
            // Only the names go back, as a List<string>. This is the same type that OnDialogOpened
            // reads with GetValue<List<string>>.
            data.Add("SelectedNoteList", SelectedNoteList.Select(item => item.name).ToList());
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, data));
        }

        private void OnCancel()
        {
            // A cancel result carries no parameters, so the caller's note list stays as it was.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private static void SendTrackNavigateAnlytics()
        {
            var properties = new Dictionary<string, string>
            {
                { "EventAction", "Navigate" },
            };
            // Records one "NoteInOrderView" event with EventAction set to "Navigate". It is called
            // once at the end of OnDialogOpened.
            Analytics.TrackEvent($"NoteInOrderView", properties);
        }
        public bool CanCloseDialog()
        {
            // The dialog can always close. Closing does not save anything beyond what OnSave
            // returns.
            return true;
        }

        public void OnDialogClosed()
        {

        }

        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            // Both parameters are optional. Without "SelectedNoteList", the empty list from the
            // constructor is kept.
            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }
            if (parameters.ContainsKey("SelectedNoteList"))
            {
                var data = parameters.GetValue<List<string>>("SelectedNoteList");
                // Chosen notes are rebuilt from their names alone, so no other fields of the
                // earlier notes survive the round trip.
                var records = data.Select(item => new NoteInOrder { name = item });
                SelectedNoteList = new ObservableCollection<NoteInOrder>(records);
            }
            // Favorites are loaded on a background task. Until this await finishes,
            // NoteFavoriteCollection and NoteCollection are still null.
            var list = await Task.Run((() =>
             {
                 return _realmManager.GetNoteFavoriteAll();
             }));
            NoteFavoriteList = new ObservableCollection<NoteInOrder>(list);
            NoteFavoriteCollection = new CompositeCollection
            {
                     new CollectionContainer(){ Collection = NoteFavoriteList },
            };

            NoteAddTextblock = new ObservableCollection<StringData>(new List<StringData> { new StringData() });
            // The chosen notes are shown followed by a single-item NoteAddTextblock, which gives
            // the view one input row after the list.
            NoteCollection = new CompositeCollection
            {
                    new CollectionContainer(){ Collection = SelectedNoteList },
                    new CollectionContainer(){ Collection = NoteAddTextblock },
            };
            isFocusNote = true;
            SendTrackNavigateAnlytics();
        }
    }
}
