/*
 * Shows a named Prism dialog in a CustomDialogWindow styled for kiosk or normal use. It resolves
 * the view from the container by name, links the view model's close request to the window, and
 * invokes the callback when the window closes.
 */
using System;
using System.Windows;
using Prism.Ioc;
using Prism.Services.Dialogs;
using solbeto.Helper;

namespace solbeto.Services
{
public class CustomDialogService : DialogService
{
    private readonly IContainerExtension _containerExtension;
    public CustomDialogService(IContainerExtension containerExtension) : base(containerExtension)
    {
        _containerExtension = containerExtension;
    }
    public void ShowCustomDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback, bool isKiosk)
    {
        IDialogWindow dialogWindow = CreateDialogWindow();
        if (dialogWindow is CustomDialogWindow window)
            window.ApplyCustomStyle(isKiosk);

        object dialogContent = CreateDialogContent(name);
        dialogWindow.Content = dialogContent;

        // Wiring happens only when the view's DataContext is IDialogAware; otherwise the window
        // still opens, but the callback is never invoked.
        if (dialogContent is FrameworkElement element &&
            element.DataContext is IDialogAware viewModel)
        {
            viewModel.RequestClose += (result) =>
            {
                dialogWindow.Result = result;
                dialogWindow.Close();
            };

            dialogWindow.Closed += (sender, args) =>
            {
                viewModel.OnDialogClosed();
                // A window closed without a result set reports an empty DialogResult.
                callback?.Invoke(dialogWindow.Result ?? new DialogResult());
            };

            // Called before ShowDialog because ShowDialog blocks until the window closes.
            viewModel.OnDialogOpened(parameters);
        }
        dialogWindow.ShowDialog();
    }
    protected IDialogWindow CreateDialogWindow()
    {
        return new CustomDialogWindow();
    }
    private object CreateDialogContent(string dialogName)
    {
        var view = _containerExtension.Resolve<object>(dialogName);
        if (view is FrameworkElement)
            return view;
        // Anything resolved under the name that is not a FrameworkElement is rejected.
        throw new ArgumentException("Dialog content must be a FrameworkElement");
    }
}
}
