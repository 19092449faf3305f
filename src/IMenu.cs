/*
 * Menu actions a host implements, one parameterless void method per entry: dashboard, five
 * settings screens, document, purchase, contact, update check, about, logout and exit.
 */
namespace solbeto
{
    public interface IMenu
    {
        void OnGotoDashboard();
        void OnOpenPrinterSettings();
        void OnOpenCustomerDisplaySettings();
        void OnOpenScanBarCodeSettings();
        void OnOpenCashDrawerSettings();
        void OnOpenMQTTServerSettings();
        void OnExitProgram();
        void OnOpenDocument();
        void OnOpenPurchase();
        void OnOpenContact();
        void OnCheckUpdated();
        void OnOpenAbout();
        void OnLogout();
    }
}
