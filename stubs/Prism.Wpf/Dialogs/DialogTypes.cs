// Stand-in for Prism (Prism.Wpf): Prism.Services.Dialogs contracts and values: IDialogAware,
// IDialogParameters/DialogParameters, IDialogResult/DialogResult, ButtonResult, IDialogWindow, IDialogService.
using System;
using System.ComponentModel;
using System.Windows;
using Prism.Common;

namespace Prism.Services.Dialogs
{
    public enum ButtonResult
    {
        Abort = 3,
        Cancel = 2,
        Ignore = 5,
        No = 7,
        None = 0,
        OK = 1,
        Retry = 4,
        Yes = 6
    }

    public interface IDialogParameters
    {
        void Add(string key, object value);

        bool ContainsKey(string key);

        T GetValue<T>(string key);
    }

    public class DialogParameters : ParametersBase, IDialogParameters
    {
    }

    public interface IDialogResult
    {
        IDialogParameters Parameters { get; }

        ButtonResult Result { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult()
        {
        }

        public DialogResult(ButtonResult result)
        {
            Result = result;
        }

        public DialogResult(ButtonResult result, IDialogParameters parameters)
        {
            Result = result;
            Parameters = parameters;
        }

        public IDialogParameters Parameters { get; private set; } = new DialogParameters();

        public ButtonResult Result { get; private set; } = ButtonResult.None;
    }

    /// <summary>The view model of a dialog view.</summary>
    public interface IDialogAware
    {
        string Title { get; }

        /// <summary>Raised by the view model to close its dialog with a result.</summary>
        event Action<IDialogResult> RequestClose;

        bool CanCloseDialog();

        void OnDialogClosed();

        void OnDialogOpened(IDialogParameters parameters);
    }

    /// <summary>The window that hosts a dialog view.</summary>
    public interface IDialogWindow
    {
        object Content { get; set; }

        object DataContext { get; set; }

        Window Owner { get; set; }

        Style Style { get; set; }

        IDialogResult Result { get; set; }

        event RoutedEventHandler Loaded;

        event CancelEventHandler Closing;

        event EventHandler Closed;

        void Close();

        void Show();

        bool? ShowDialog();
    }

    public interface IDialogService
    {
        /// <summary>Shows the dialog registered under the name without blocking; the callback runs when it closes.</summary>
        void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback);

        /// <summary>Shows the dialog registered under the name modally; the callback runs when it closes.</summary>
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }
}
