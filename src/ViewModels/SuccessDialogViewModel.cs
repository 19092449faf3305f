/*
 * Bindable holder for the text a success dialog displays; ContentText raises a change notification
 * when set.
 */
using Prism.Mvvm;

namespace solbeto.ViewModels
{
    public class SuccessDialogViewModel : BindableBase
    {
        private string _contentText;
        public string ContentText
        {
            get
            {
                return _contentText;
            }
            set
            {
                SetProperty(ref _contentText, value);
            }
        }

        public SuccessDialogViewModel()
        {

        }

    }
}
