/*
 * A dialog view model for entering a queue number with on-screen pad buttons or the physical
 * keyboard. Key presses and pad commands all go through OnClickNumpad, OnRemoveNumpad and
 * OnClearNumpad. These edit ValueNumpad and then copy it into DisplayNumber. Confirming publishes
 * DisplayNumber through the event aggregator, clears both strings, and closes the dialog only when
 * closeWhenEnter is set. OnDialogOpened applies optional parameters such as the title, starting
 * value, button caption, close behaviour, length limit and placeholder.
 */
using System;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Prism.Events;
using solbeto.Events;
using solbeto.Extensions;

namespace solbeto.ViewModels
{
    public class QueueNumPadViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Only OnExecutionCommand uses this, to publish the entered value. Listeners get the
        /// number through that event, not through the dialog result.
        /// </summary>
        private IEventAggregator _ea;

        private string _title = "";
        /// <summary>
        /// 视窗抬头
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// Reassigned from ValueNumpad after every edit. The one exception is OnDialogOpened: a
        /// null starting value leaves this null while ValueNumpad becomes empty.
        /// </summary>
        private string _displayNumber = "";
        /// <summary>
        /// 输入面板的显示内容
        /// </summary>
        public string DisplayNumber
        {
            get { return _displayNumber; }
            set { SetProperty(ref _displayNumber, value); }
        }

        /// <summary>
        /// The working buffer that the edit methods append to and trim.
        /// </summary>
        private string _valueNumpad = "";
        /// <summary>
        /// 输入面板下方，最后整理出来的数字
        /// </summary>
        public string ValueNumpad
        {
            get { return _valueNumpad; }
            set { SetProperty(ref _valueNumpad, value); }
        }

        private bool _closeWhenEnter;
        /// <summary>
        /// 按下输入键后，关闭窗口
        /// </summary>
        public bool closeWhenEnter
        {
            get { return _closeWhenEnter; }
            set { SetProperty(ref _closeWhenEnter, value); }
        }

        /// <summary>
        /// OnClickNumpad treats zero or a negative value as no limit. With the default 4, "123"
        /// accepts one more key, and after "1234" further keys are ignored.
        /// </summary>
        private int _maxDigits = 4;
        /// <summary>
        /// 队列号最大位数
        /// </summary>
        public int maxDigits
        {
            get { return _maxDigits; }
            set { SetProperty(ref _maxDigits, value); }
        }

        /// <summary>
        /// Flipped by OnToggleLetterMode and set back to false by OnClickNumpad once an uppercase
        /// letter is appended.
        /// </summary>
        private bool _isLetterMode;
        public bool isLetterMode
        {
            get { return _isLetterMode; }
            set { SetProperty(ref _isLetterMode, value); }
        }

        /// <summary>
        /// Translated once, when the object is built. OnDialogOpened can replace it with the
        /// CustomSaveButtonTitle parameter.
        /// </summary>
        private string _saveButtonTitle = "DialogOkBtn".Translate();
        /// <summary>
        /// 确认按钮
        /// </summary>
        public string SaveButtonTitle
        {
            get { return _saveButtonTitle; }
            set { SetProperty(ref _saveButtonTitle, value); }
        }

        /// <summary>
        /// Replaced by a run of '#' characters when a positive queueDigitLength parameter is
        /// passed.
        /// </summary>
        private string _placeholderText = "EnterQueueNumber".Translate();
        /// <summary>
        /// 输入框占位文字
        /// </summary>
        public string PlaceholderText
        {
            get { return _placeholderText; }
            set { SetProperty(ref _placeholderText, value); }
        }

        #region Commands

        /// <summary>
        /// 确认
        /// </summary>
        public DelegateCommand ExecutionCommand { get; private set; }
        /// <summary>
        /// 取消退出
        /// </summary>
        public DelegateCommand CancelCommand { get; private set; }

        /// <summary>
        /// 按下数字面板
        /// </summary>
        public DelegateCommand<string> ClickNumpadCommand { get; private set; }

        /// <summary>
        /// 清空上一个
        /// </summary>
        public DelegateCommand RemoveNumpadCommand { get; private set; }

        /// <summary>
        /// 清空全部
        /// </summary>
        public DelegateCommand ClearNumpadCommand { get; private set; }

        /// <summary>
        /// 切换数字 / 字母输入
        /// </summary>
        public DelegateCommand ToggleLetterModeCommand { get; private set; }

        /// <summary>
        /// 键盘按键监听事件
        /// </summary>
        public DelegateCommand<System.Windows.Input.KeyEventArgs> KeyDownEventCommand { get; private set; }
        #endregion

        /// <summary>
        /// Each command is created once here and forwards to a single private handler.
        /// </summary>
        public QueueNumPadViewModel(IEventAggregator ea)
        {
            _ea = ea;

            ExecutionCommand = new DelegateCommand(OnExecutionCommand);
            CancelCommand = new DelegateCommand(OnCancel);
            ClickNumpadCommand = new DelegateCommand<string>(OnClickNumpad);
            RemoveNumpadCommand = new DelegateCommand(OnRemoveNumpad);
            ClearNumpadCommand = new DelegateCommand(OnClearNumpad);
            ToggleLetterModeCommand = new DelegateCommand(OnToggleLetterMode);

            KeyDownEventCommand = new DelegateCommand<System.Windows.Input.KeyEventArgs>(KeyDownEventHandler);
        }

        /// <summary>
        /// Back, Delete, Escape and Return are checked before any character mapping, so they never
        /// reach OnClickNumpad as text.
        /// </summary>
        private void KeyDownEventHandler(System.Windows.Input.KeyEventArgs e)
        {
            // 退格/Delete 删除
            if (e.Key == System.Windows.Input.Key.Back || e.Key == System.Windows.Input.Key.Delete)
            {
                OnRemoveNumpad();
                return;
            }

            // Escape 关闭
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                OnCancel();
                return;
            }

            // Enter 确认
            if (e.Key == System.Windows.Input.Key.Return)
            {
                OnExecutionCommand();
                return;
            }

            // Only ASCII digits and letters go on from here. Any other key, for example
            // punctuation, falls through with no effect.
            var key = Helper.InputKey.GetCharFromKey(e.Key);

            // 数字
            if (key >= '0' && key <= '9')
            {
                OnClickNumpad(key.ToString());
                return;
            }

            // 字母
            if ((key >= 'A' && key <= 'Z') || (key >= 'a' && key <= 'z'))
            {
                // Letters are upper-cased, so typing 'a' or 'A' both append "A".
                OnClickNumpad(char.ToUpper(key).ToString());
            }
        }

        /// <summary>
        /// 确认并返回输入值
        /// </summary>
        private void OnExecutionCommand()
        {
            // The value is published before the buffers are cleared, so listeners receive the
            // typed text. That text can be empty if nothing was entered. Without closeWhenEnter
            // the dialog stays open with an empty pad, ready for the next number.
            _ea.GetEvent<QueueNumPadValueEnteredEvent>().Publish(DisplayNumber);
            // 清空
            DisplayNumber = "";
            ValueNumpad = "";

            if (closeWhenEnter)
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
        }

        /// <summary>
        /// 取消输入并退出
        /// </summary>
        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// 切换数字 / 字母输入模式
        /// </summary>
        private void OnToggleLetterMode()
        {
            isLetterMode = !isLetterMode;
        }

        /// <summary>
        /// 按下数字或字母面板
        /// </summary>
        /// <param name="keyContent"></param>
        private void OnClickNumpad(string keyContent)
        {
            // Null, empty or whitespace-only key content is dropped without touching the buffer.
            if (string.IsNullOrWhiteSpace(keyContent))
            {
                return;
            }

            // The limit is checked against the current length before appending. With maxDigits 2
            // and "12" already entered, a third key is rejected.
            if (maxDigits > 0 && (ValueNumpad?.Length ?? 0) >= maxDigits)
            {
                return;
            }

            ValueNumpad += keyContent;
            DisplayNumber = ValueNumpad;

            // A single uppercase letter ends letter mode, so each toggle covers one letter.
            if (keyContent.Length == 1 && keyContent[0] >= 'A' && keyContent[0] <= 'Z')
            {
                isLetterMode = false;
            }
        }

        /// <summary>
        /// 清空上一个
        /// </summary>
        private void OnRemoveNumpad()
        {
            // Returning early on an empty buffer keeps Remove from being called with index -1,
            // which would throw.
            if (string.IsNullOrEmpty(ValueNumpad))
            {
                return;
            }

            // Drops the last character, for example "12A" becomes "12".
            ValueNumpad = ValueNumpad.Remove(ValueNumpad.Length - 1);
            DisplayNumber = ValueNumpad;
        }

        /// <summary>
        /// 清空全部
        /// </summary>
        private void OnClearNumpad()
        {
            // Both strings are reset together, so the display and the buffer stay in step.
            ValueNumpad = "";
            DisplayNumber = ValueNumpad;
        }

        #region Interface
        /// <summary>
        /// Created the first time the property is read, then reused.
        /// </summary>
        private DelegateCommand _closeDialogCommand;
        /// <summary>
        /// 关闭窗口命令
        /// </summary>
        public DelegateCommand CloseDialogCommand =>
            _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(ExecuteCloseDialogCommand));

        private void ExecuteCloseDialogCommand()
        {
            // Closes with Cancel, the same result that OnCancel produces.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing is never blocked, whatever has been typed.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Serilog.Log.Information(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            // Every parameter is optional. A missing key keeps the current value, so the defaults
            // stay: maxDigits 4, closeWhenEnter false and the translated captions.
            if (parameters.ContainsKey("Title"))
                Title = parameters.GetValue<string>("Title");
            // The starting value sets both strings, so editing continues from it. A starting value
            // of "12" lets Backspace give "1".
            if (parameters.ContainsKey("ValueNumpad"))
            {
                DisplayNumber = parameters.GetValue<string>("ValueNumpad");
                ValueNumpad = DisplayNumber ?? "";
            }
            if (parameters.ContainsKey("CustomSaveButtonTitle"))
            {
                SaveButtonTitle = parameters.GetValue<string>("CustomSaveButtonTitle");
            }
            if (parameters.ContainsKey("closeWhenEnter"))
                this.closeWhenEnter = parameters.GetValue<bool>("closeWhenEnter");
            if (parameters.ContainsKey("maxDigits"))
                this.maxDigits = parameters.GetValue<int>("maxDigits");
            if (parameters.ContainsKey("queueDigitLength"))
            {
                // Zero or negative lengths leave the translated placeholder in place. A length of
                // 3 gives "###".
                int queueDigitLength = parameters.GetValue<int>("queueDigitLength");
                if (queueDigitLength > 0)
                    PlaceholderText = new string('#', queueDigitLength);
            }
        }
        #endregion
    }
}
