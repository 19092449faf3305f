/*
 * Bindable view model with no state or behaviour.
 */
using Prism.Mvvm;

namespace solbeto.ViewModels
{
    public class WarningOverDataSizeViewModel : BindableBase
    {
        public WarningOverDataSizeViewModel()
        {

        }
    }
}
