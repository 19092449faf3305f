/*
 * Backs a Prism dialog for typing a digit string, edited and returned as plain text with no
 * parsing. OnDialogOpened applies Title, MaxLength, SaveButtonTitle and InitialValue from the
 * parameters. Keypad buttons and the keyboard then append, remove or clear characters of
 * DisplayNumber, bounded by MaxLength. Save returns the text under "TextNumpad" with OK, while
 * Escape and the close command cancel.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Microsoft.AppCenter.Analytics;
using solbeto.Helper;
using Serilog;

namespace solbeto.ViewModels
{
    public class PhonePadViewModel : BindableBase, IDialogAware
    {
        private readonly IEventAggregator _ea;

        private string _title = "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private string _displayNumber = "";
        public string DisplayNumber
        {
            get { return _displayNumber; }
            set { SetProperty(ref _displayNumber, value); }
        }

        private string _saveButtonTitle = "ตกลง";
        public string SaveButtonTitle
        {
            get { return _saveButtonTitle; }
            set { SetProperty(ref _saveButtonTitle, value); }
        }

        /// <summary>
        /// The default of 10 applies unless a MaxLength parameter is passed. It is checked only
        /// when a key is added, so a longer InitialValue is kept as given and simply blocks further
        /// digits.
        /// </summary>
        private int _maxLength = 10;
        public int MaxLength
        {
            get { return _maxLength; }
            set { SetProperty(ref _maxLength, value); }
        }

        public DelegateCommand SaveCommand { get; private set; }
        public DelegateCommand<string> ClickNumpadCommand { get; private set; }
        public DelegateCommand RemoveNumpadCommand { get; private set; }
        public DelegateCommand ClearNumpadCommand { get; private set; }
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand { get; private set; }
        public DelegateCommand CloseDialogCommand { get; private set; }

        public PhonePadViewModel(IEventAggregator ea)
        {
            _ea = ea;
            SaveCommand = new DelegateCommand(OnSave);
            ClickNumpadCommand = new DelegateCommand<string>(OnClickNumpad);
            RemoveNumpadCommand = new DelegateCommand(OnRemoveNumpad);
            ClearNumpadCommand = new DelegateCommand(OnClearNumpad);
            KeyDownEventCommand = new DelegateCommand<KeyEventArgs>(OnKeyDown);
            CloseDialogCommand = new DelegateCommand(OnCancel);
        }

        /// <summary>
        /// Return saves, Escape cancels, and Back or Delete removes one character. Only the
        /// characters '0' to '9' are added, so a '.' or a letter is ignored.
        /// </summary>
        private void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                OnRemoveNumpad();
                return;
            }

            if (e.Key == Key.Return)
            {
                OnSave();
                return;
            }

            if (e.Key == Key.Escape)
            {
                OnCancel();
                return;
            }

            // For number keys
            char numChar = solbeto.Helper.InputKey.GetCharFromKey(e.Key);
            if (numChar >= '0' && numChar <= '9')
            {
                OnClickNumpad(numChar.ToString());
            }
        }

        /// <summary>
        /// With the default limit of 10, "0812345678" is already full and another key is ignored.
        /// </summary>
        private void OnClickNumpad(string keyContent)
        {
            if (string.IsNullOrWhiteSpace(keyContent)) return;
            
            // ถ้าเป็น MaxLength 0 ให้ใส่ได้ไม่จำกัด (ตัวอย่าง: เลขบัตรประชาชน), ถ้ามากกว่า 0 ให้จำกัดตามนั้น
            if (MaxLength <= 0 || DisplayNumber.Length < MaxLength)
            {
                DisplayNumber += keyContent;
            }
        }

        /// <summary>
        /// Does nothing on an empty value, so repeated backspaces stop at "".
        /// </summary>
        private void OnRemoveNumpad()
        {
            if (!string.IsNullOrEmpty(DisplayNumber))
            {
                DisplayNumber = DisplayNumber.Remove(DisplayNumber.Length - 1);
            }
        }

        private void OnClearNumpad()
        {
            DisplayNumber = "";
        }

        /// <summary>
        /// Performs no validation, so an empty string is returned as well. It raises RequestClose
        /// directly, with no guard against repeated calls.
        /// </summary>
        private void OnSave()
        {
            var resultParam = new DialogParameters
            {
                { "TextNumpad", DisplayNumber }
            };
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, resultParam));
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");

            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }

            if (parameters.ContainsKey("MaxLength"))
            {
                MaxLength = parameters.GetValue<int>("MaxLength");
            }

            if (parameters.ContainsKey("SaveButtonTitle"))
            {
                SaveButtonTitle = parameters.GetValue<string>("SaveButtonTitle");
            }

            if (parameters.ContainsKey("InitialValue"))
            {
                // A null InitialValue becomes "", keeping DisplayNumber non-null for the Length
                // checks in the key handlers.
                DisplayNumber = parameters.GetValue<string>("InitialValue") ?? "";
            }

            // Records a "PhonePadView" Navigate event each time the dialog opens.
            SendTrackNavigateAnalytics();
        }

        private static void SendTrackNavigateAnalytics()
        {
            Analytics.TrackEvent("PhonePadView", new System.Collections.Generic.Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            });
        }
    }
}
