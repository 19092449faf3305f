using System;
using System.Windows;
using solbeto.Extensions;
using solbeto.Model;

namespace solbeto.Helper
{
    /// <summary>
    /// Members the sale screen (ShopTabsViewModel) reads and writes through Utility.Instance: the
    /// chosen font scale, the client's id for a sale, the scale-label scan types and the warning
    /// shown when the shop's package lacks an extra feature.
    /// </summary>
    public sealed partial class Utility
    {
        /// <summary>
        /// Values of SolveNorettings.ScanBarcodeType for which a 13-digit code starting with "2"
        /// is read as a scale label: ScaleProduct is code plus price (1), ALL is code plus weight
        /// (2), the two label layouts the barcode settings offer after "item code only" (0).
        /// </summary>
        public enum ScanBarcodeType
        {
            ScaleProduct = (int)Model.Enum.ScanBarcodeType.ProductCodeAndPrice,
            ALL = (int)Model.Enum.ScanBarcodeType.ProductCodeAndWeight
        }

        /// <summary>The font scale the sale screen took from the settings; null when none matched.</summary>
        public FontScale SelectedFontScale { get; set; }

        /// <summary>
        /// The id of this client installation sent with each sale: the same saved GUID that the
        /// requests carry as x-device-id.
        /// </summary>
        public string GetClientUUID()
        {
            return GetClientID();
        }

        /// <summary>
        /// Warns that the feature needs the upgraded package. The shop's package is read from the
        /// package balance last loaded (the dashboard refreshes it), else from the package the
        /// sale screen stored; the warning is skipped only when that package has the extra
        /// features enabled, and with no package data it is shown. OK on the dialog opens the
        /// package page. The caller decides whether the feature is then refused.
        /// </summary>
        public void AlertUpgradePackageWarning(string dialogHost, string featureName)
        {
            PackageData package = PackageBalance?.package_info ?? ShopPackageInfo;
            if (package != null && package.oblarex_extra_enable)
            {
                return;
            }

            // Callers run on broker threads too, and the dialog needs the UI thread.
            Application.Current?.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await ShowLimitPackageDialogAsync($"{"DialogPleaseUpgradePackage".Translate()} {featureName}", "UpgradePackage".Translate() ?? "", dialogHost, (result) =>
                    {
                        if (result)
                        {
                            OpenUrl("https://go.oblarex.example/core/package");
                        }
                    });
                }
                catch (Exception)
                {
                    // A dialog already open on that host keeps this one from showing.
                }
            });
        }
    }
}
