/*
 * Exposes a Prism command that passes a fixed address to Utility.OpenUrl when executed. The
 * constructor is protected, so only subclasses create instances, and they may override the
 * handler.
 */
using solbeto.Helper;
using Prism.Commands;

namespace solbeto.Interface
{
    public class QRCodeKbankHelper
    {
        public DelegateCommand RegisterQRCodeKbankCommand { get; private set; }
        protected QRCodeKbankHelper()
        {
            this.RegisterQRCodeKbankCommand = new DelegateCommand(this.OnRegisterQRCodeKbank);
        }

        protected virtual void OnRegisterQRCodeKbank()
        {
            Utility.OpenUrl("https://line.me/ti/p/@example-shop");
        }
    }
}
