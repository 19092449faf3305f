/*
 * Bindable view model with no properties, commands or behaviour of its own.
 */
namespace solbeto.ViewModels
{
    public class LoadingViewModel : Prism.Mvvm.BindableBase
    {
    }
}
