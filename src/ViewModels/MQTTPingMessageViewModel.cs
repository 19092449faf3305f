/*
 * A Prism dialog view model that lets the user build a list of note names to send with an MQTT
 * ping, and keep a separate list of favorite notes stored through RealmManager. OnDialogOpened
 * fills the selected notes from the "SelectedNoteList" parameter and loads the favorites on a
 * background task. It then builds the CompositeCollections the view binds to, each joining a data
 * list with a one-item StringData list used as an input row. Adding or deleting a favorite changes
 * the in-memory list first and then writes to Realm on a thread-pool task. The dialog closes
 * through RequestClose: OnPing returns the selected names, OnTest returns one serialized
 * timestamp, and OnCancel returns Cancel with no parameters.
 */
using Newtonsoft.Json;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Data;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Built with a parameterless constructor, so it creates its own RealmManager rather than
    /// receiving one.
    /// </summary>
    public class MQTTPingMessageViewModel : BindableBase, IDialogAware
    {
        //DataSource
        private readonly RealmManager _realmManager;

        //Note
        private string _title = "";
        /// <summary>
        /// True while the favorite list shows an extra editing row; only OnToggleEditNote flips it.
        /// </summary>
        private bool _isEdit;
        private string _note;
        private string _noteFavorite;
        private bool _isFocusNote;
        private bool _isFocusNoteFavorite;
        /// <summary>
        /// Holds the favorites container, plus the edit-row container as its last item while
        /// editing.
        /// </summary>
        private CompositeCollection _noteFavoriteCollection;
        /// <summary>
        /// Holds the selected-notes container followed by the add-row container, in that order.
        /// </summary>
        private CompositeCollection _noteCollection;

        //สร้างตัวเพื่อให้ textblock มัน render ข้อความลูกศรกับ selected item ใหม่ทุกครั้ง
        private ObservableCollection<StringData> _noteAddTextblock;
        private ObservableCollection<StringData> _noteFavoriteEditTextblock;
        private ObservableCollection<NoteInMQTT> _noteFavoriteList;
        private ObservableCollection<NoteInMQTT> _selectedNoteList;

        private DelegateCommand<NoteInMQTT> _addNoteCommand;
        private DelegateCommand _editNoteCommand;
        private DelegateCommand<NoteInMQTT> _deleteNoteCommand;
        private DelegateCommand<NoteInMQTT> _deleteNoteFavoriteCommand;
        private DelegateCommand _testCommand;
        private DelegateCommand _pingCommand;
        private DelegateCommand _cancelCommand;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public bool isEditNote
        {
            get => _isEdit;
            set => SetProperty(ref _isEdit, value);
        }

        public string Note
        {
            get { return _note; }
            set { SetProperty(ref _note, value); }
        }

        public string NoteFavorite
        {
            get { return _noteFavorite; }
            set { SetProperty(ref _noteFavorite, value); }
        }

        public bool isFocusNote
        {
            get => _isFocusNote;
            set => SetProperty(ref _isFocusNote, value);
        }

        public bool isFocusNoteFavorite
        {
            get => _isFocusNoteFavorite;
            set => SetProperty(ref _isFocusNoteFavorite, value);
        }

        public CompositeCollection NoteFavoriteCollection
        {
            get { return _noteFavoriteCollection; }
            set { SetProperty(ref _noteFavoriteCollection, value); }
        }

        public CompositeCollection NoteCollection
        {
            get { return _noteCollection; }
            set { SetProperty(ref _noteCollection, value); }
        }

        public ObservableCollection<StringData> NoteAddTextblock
        {
            get => _noteAddTextblock;
            set => SetProperty(ref _noteAddTextblock, value);
        }

        public ObservableCollection<StringData> NoteFavoriteEdit
        {
            get => _noteFavoriteEditTextblock;
            set => SetProperty(ref _noteFavoriteEditTextblock, value);
        }

        public ObservableCollection<NoteInMQTT> NoteFavoriteList
        {
            get => _noteFavoriteList;
            set => SetProperty(ref _noteFavoriteList, value);
        }

        public ObservableCollection<NoteInMQTT> SelectedNoteList
        {
            get => _selectedNoteList;
            set => SetProperty(ref _selectedNoteList, value);
        }

        /// <summary>
        /// Each command is created on first access and cached, so the view always binds the same
        /// instance.
        /// </summary>
        public DelegateCommand<NoteInMQTT> AddNoteCommand =>
            _addNoteCommand ?? (_addNoteCommand = new DelegateCommand<NoteInMQTT>(OnAddNote));
        public DelegateCommand EditNoteCommand =>
            _editNoteCommand ?? (_editNoteCommand = new DelegateCommand(OnToggleEditNote));
        public DelegateCommand<NoteInMQTT> DeleteNoteCommand =>
            _deleteNoteCommand ?? (_deleteNoteCommand = new DelegateCommand<NoteInMQTT>(OnDeleteNote));
        public DelegateCommand<NoteInMQTT> DeleteNoteFavoriteCommand =>
            _deleteNoteFavoriteCommand ?? (_deleteNoteFavoriteCommand = new DelegateCommand<NoteInMQTT>(OnDeleteFavoriteNote));
        public DelegateCommand TestCommand =>
            _testCommand ?? (_testCommand = new DelegateCommand(OnTest));
        public DelegateCommand PingCommand =>
            _pingCommand ?? (_pingCommand = new DelegateCommand(OnPing));
        public DelegateCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        /// <summary>
        /// Every list starts empty so bindings and the add/delete handlers have something to work
        /// on before OnDialogOpened replaces them; both CompositeCollections stay null until then.
        /// </summary>
        public MQTTPingMessageViewModel()
        {
            _realmManager = new RealmManager();

            NoteFavoriteList = new ObservableCollection<NoteInMQTT>();
            SelectedNoteList = new ObservableCollection<NoteInMQTT>();
            NoteFavoriteEdit = new ObservableCollection<StringData>();
            NoteAddTextblock = new ObservableCollection<StringData>();
        }

        /// <summary>
        /// Toasts appear at the bottom-right corner of the main window, offset 10 on each axis,
        /// last 3 seconds, and at most 5 are shown at once.
        /// </summary>
        private Helper.SafeNotifier notifier = new Helper.SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new Helper.SafeWindowPositionProvider(
                parentWindow: System.Windows.Application.Current.MainWindow,
                corner: ToastNotifications.Position.Corner.BottomRight,
                offsetX: 10,
                offsetY: 10);

            cfg.LifetimeSupervisor = new ToastNotifications.Lifetime.TimeAndCountBasedLifetimeSupervisor(
                notificationLifetime: TimeSpan.FromSeconds(3),
                maximumNotificationCount: ToastNotifications.Lifetime.MaximumNotificationCount.FromCount(5));

            cfg.Dispatcher = System.Windows.Application.Current.Dispatcher;
        });

        /// <summary>
        /// Duplicates are detected by name, not _id: choosing favorite "A" twice adds it once. The
        /// list gets the copy from CreateDeepCopy, not the favorite instance itself.
        /// </summary>
        private void OnAddNote(NoteInMQTT note)
        {
            var found = SelectedNoteList.Where(item => item.name.Equals(note.name))
                    .FirstOrDefault();

            if (found == null)
            {
                SelectedNoteList.Add(note.CreateDeepCopy());
            }
        }

        /// <summary>
        /// Turns the text in Note into a new selected note and clears the box. Blank or
        /// whitespace-only text is ignored. Unlike OnAddNote there is no duplicate-name check.
        /// </summary>
        public void OnAddNoteForClickOutside()
        {
            if (!string.IsNullOrWhiteSpace(this.Note))
            {
                SelectedNoteList.Add(new NoteInMQTT { name = this.Note });
                this.Note = "";
            }
        }

        /// <summary>
        /// Rejects a name already in the favorites by showing a warning toast and leaves the text
        /// in the box. A new name is shown in the list and the box is cleared before the Realm
        /// write.
        /// </summary>
        public async void OnAddNoteFavoriteForClickOutside()
        {
            if (!string.IsNullOrWhiteSpace(this.NoteFavorite))
            {
                var found = NoteFavoriteList.Where(item => item.name.Equals(this.NoteFavorite))
                    .FirstOrDefault();

                if (found == null)
                {
                    var note = new NoteInMQTT
                    {
                        name = this.NoteFavorite
                    };

                    this.NoteFavoriteList.Add(note);
                    this.NoteFavorite = "";

                    // The Realm write runs off the UI thread so the dialog stays responsive while
                    // it saves.
                    await Task.Run(() =>
                    {
                        _realmManager.AddNoteMQTTFavorite(note);
                    });
                }
                else
                {
                    notifier.ShowWarning("มีรายการนี้แล้ว");
                }
            }
        }

        /// <summary>
        /// Turning editing on puts one empty StringData into a new NoteFavoriteEdit list, appends
        /// its container after the favorites, and asks for focus. Turning it off removes the last
        /// container. Each add must be matched by one remove, or a different container would be
        /// dropped. NoteFavoriteCollection must already exist, so this depends on OnDialogOpened
        /// having finished.
        /// </summary>
        private void OnToggleEditNote()
        {
            isEditNote = !isEditNote;
            if (isEditNote)
            {
                this.NoteFavoriteEdit = new ObservableCollection<StringData>(new List<StringData> { new StringData() });
                NoteFavoriteCollection.Add(new CollectionContainer() { Collection = this.NoteFavoriteEdit });
                isFocusNoteFavorite = true;
            }
            else
            {
                this.NoteFavoriteEdit = new ObservableCollection<StringData>();
                NoteFavoriteCollection.RemoveAt(NoteFavoriteCollection.Count - 1);
            }
        }

        /// <summary>
        /// Matches by _id, so of two selected notes with the same name only the one with the
        /// matching id is removed. Only the first match is removed.
        /// </summary>
        private void OnDeleteNote(NoteInMQTT note)
        {
            int index = SelectedNoteList.ToList().FindIndex(item => item._id.Equals(note._id));
            if (index > -1)
            {
                SelectedNoteList.RemoveAt(index);
            }
        }

        /// <summary>
        /// Finds the note by _id and removes it from the displayed list before deleting it from
        /// Realm by the same id on a background task. A note not found in the list is not deleted
        /// from Realm.
        /// </summary>
        private async void OnDeleteFavoriteNote(NoteInMQTT note)
        {
            int index = this.NoteFavoriteList.ToList().FindIndex(item => item._id.Equals(note._id));
            if (index > -1)
            {
                this.NoteFavoriteList.RemoveAt(index);
                await Task.Run(() =>
                {
                    _realmManager.DeleteNoteMQTTFavorite(note._id);
                });
            }
        }

        /// <summary>
        /// Formats local time with the en-US culture so the year and digits come from the Gregorian
        /// calendar whatever the system culture is. Serializing to JSON wraps the text in double
        /// quotes. It is returned as a one-item list under the same key OnPing uses, so the caller
        /// reads both the same way.
        /// </summary>
        private void OnTest()
        {
            string json = JsonConvert.SerializeObject(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", new System.Globalization.CultureInfo("en-US")));
            var p = new DialogParameters();
            p.Add("SelectedNoteList", new List<string> { json });
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
        }

        /// <summary>
        /// Commits any text still in the box first. For example, with "A" selected and "B" typed,
        /// the result is ["A", "B"].
        /// </summary>
        private void OnPing()
        {
            OnAddNoteForClickOutside();

            var p = new DialogParameters();
            p.Add("SelectedNoteList",
                this.SelectedNoteList.Select(item => item.name)
                .ToList());
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
        }

        /// <summary>
        /// No parameters are attached, so the caller gets only ButtonResult.Cancel.
        /// </summary>
        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Sends a Navigate event to App Center Analytics under the view name. It is called at the
        /// end of OnDialogOpened.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            var properties = new Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            };

            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("MQTTPingMessageView", properties);
        }

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// The dialog can always close.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            Log.Information($"onExited {this.GetType().Name}\n");
        }

        /// <summary>
        /// Title and the selected notes are set before the await, and the favorites and bound
        /// collections after it. Until then, the CompositeCollections are null.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");
            Log.Information($"onEntered {this.GetType().Name}\n");

            if (parameters.ContainsKey("Title"))
            {
                this.Title = parameters.GetValue<string>("Title");
            }

            // Without this parameter, SelectedNoteList stays the empty list made in the
            // constructor.
            if (parameters.ContainsKey("SelectedNoteList"))
            {
                var list = parameters.GetValue<List<string>>("SelectedNoteList");
                // Each incoming string becomes a note with only its name set.
                var notelist = list.Select(item => new NoteInMQTT { name = item });
                this.SelectedNoteList = new ObservableCollection<NoteInMQTT>(notelist);
            }

            var noteMQTT = await Task.Run(() =>
            {
                return _realmManager.GetNoteMQTTFavoriteAll();
            });

            this.NoteFavoriteList = new ObservableCollection<NoteInMQTT>(noteMQTT);
            // A new collection replaces any earlier one, so an edit row added before this point is
            // discarded.
            this.NoteFavoriteCollection = new CompositeCollection();
            this.NoteFavoriteCollection.Add(new CollectionContainer() { Collection = this.NoteFavoriteList });
            // One empty StringData gives the view a single add-row after the selected notes.
            this.NoteAddTextblock = new ObservableCollection<StringData>(new List<StringData> { new StringData() });
            this.NoteCollection = new CompositeCollection();
            // The container holds the SelectedNoteList instance that exists now. Replacing that
            // property later would leave the view showing the old list.
            this.NoteCollection.Add(new CollectionContainer() { Collection = this.SelectedNoteList });
            this.NoteCollection.Add(new CollectionContainer() { Collection = this.NoteAddTextblock });
            // Focus is requested only after the collections the input row lives in exist.
            this.isFocusNote = true;

            SendTrackNavigateAnlytics();
        }
    }
}
