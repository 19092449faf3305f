// Stand-in for Prism (Prism.Wpf): Prism.Services.Dialogs.DialogService. Shows the view registered
// under a dialog name (RegisterDialog) inside the registered dialog window (RegisterDialogWindow),
// hands the parameters to the view model's OnDialogOpened, closes the window when the view model
// raises RequestClose (if CanCloseDialog allows it) and then runs the callback with the result.
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Services.Dialogs
{
    public class DialogService : IDialogService
    {
        private readonly IContainerExtension _containerExtension;

        public DialogService(IContainerExtension containerExtension)
        {
            _containerExtension = containerExtension;
        }

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            ShowDialogInternal(name, parameters, callback, false);
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            ShowDialogInternal(name, parameters, callback, true);
        }

        private void ShowDialogInternal(string name, IDialogParameters parameters, Action<IDialogResult> callback, bool isModal)
        {
            if (parameters == null)
                parameters = new DialogParameters();

            IDialogWindow window = _containerExtension.Resolve<IDialogWindow>();

            var content = _containerExtension.Resolve<object>(name) as FrameworkElement;
            if (content == null)
                throw new InvalidOperationException($"The dialog '{name}' must be a FrameworkElement.");
            ViewModelBinder.Bind(content, _containerExtension);
            var viewModel = content.DataContext as IDialogAware;
            if (viewModel == null)
                throw new InvalidOperationException($"The view model of the dialog '{name}' must implement IDialogAware.");

            Action<IDialogResult> requestCloseHandler = result =>
            {
                window.Result = result;
                window.Close();
            };
            RoutedEventHandler loadedHandler = null;
            loadedHandler = (s, e) =>
            {
                window.Loaded -= loadedHandler;
                viewModel.RequestClose += requestCloseHandler;
            };
            CancelEventHandler closingHandler = (s, e) =>
            {
                if (!viewModel.CanCloseDialog())
                    e.Cancel = true;
            };
            EventHandler closedHandler = null;
            closedHandler = (s, e) =>
            {
                window.Closed -= closedHandler;
                window.Closing -= closingHandler;
                viewModel.RequestClose -= requestCloseHandler;
                viewModel.OnDialogClosed();
                if (window.Result == null)
                    window.Result = new DialogResult();
                callback?.Invoke(window.Result);
                window.DataContext = null;
                window.Content = null;
            };
            window.Loaded += loadedHandler;
            window.Closing += closingHandler;
            window.Closed += closedHandler;

            // Unlike Prism, the window's Title is not bound to the view model's Title and no
            // Dialog.WindowStyle is applied.
            window.Content = content;
            window.DataContext = viewModel;
            if (window.Owner == null)
                window.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && !ReferenceEquals(w, window));

            viewModel.OnDialogOpened(parameters);

            if (isModal)
                window.ShowDialog();
            else
                window.Show();
        }
    }
}
