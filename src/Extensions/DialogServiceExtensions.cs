/*
 * Wraps Prism's IDialogService.ShowDialog so that any exception thrown by the call is caught, not
 * passed to the caller. The exception is logged as a warning through Serilog's static Log, with
 * the dialog name attached.
 */
using Prism.Services.Dialogs;
using Serilog;
using System;

namespace solbeto.Extensions
{
    public static class DialogServiceExtensions
    {
        /// <summary>
        /// Safe ShowDialog that catches and logs any exception thrown while showing the dialog.
        /// </summary>
        public static void ShowDialogSafe(this IDialogService dialogService, string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            try
            {
                // Only exceptions that escape this call are caught.
                dialogService.ShowDialog(name, parameters, callback);
            }
            catch (Exception ex)
            {
                // The name is logged as the structured property DialogName, so failures can be
                // grouped per dialog.
                Log.Warning(ex, "ShowDialog failed for {DialogName}", name);
            }
        }

        /// <summary>Safe ShowDialog overload with null parameters.</summary>
        public static void ShowDialogSafe(this IDialogService dialogService, string name, Action<IDialogResult> callback)
        {
            try
            {
                // Handles errors the same way as the overload above, but passes null for the
                // dialog parameters.
                dialogService.ShowDialog(name, null, callback);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "ShowDialog failed for {DialogName}", name);
            }
        }
    }
}
