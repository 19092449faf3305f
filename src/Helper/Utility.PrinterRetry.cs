/*
 * Builds a failure report for two zip-file sends, picks which dialog host should show a prompt,
 * and merges printer connection failures into a single retry prompt. A failing print call goes
 * through HandleGlobalPrinterConnectionErrorAsync. It records the printer in a static list under a
 * static lock, waits 1.5 seconds, and only the last waiting caller opens the prompt. The prompt
 * works from a snapshot of the list, gets its host name from GetCurrentDialogHostName on the UI
 * thread, then removes the answered printers, clears the shared flag and counter, and on Yes
 * queues each retry. Failures that arrive while it is open get a follow-up prompt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Prism.Events;
using solbeto.Extensions;

namespace solbeto.Helper
{
    public sealed partial class Utility
    {
        /// <summary>
        /// Returns null when neither result carries a FailureDetail, which includes both being
        /// null. Otherwise it returns lines with a fixed header, each side's tier and sent flag, a
        /// detail line only for a side that has one, and both file sizes last, with no trailing
        /// newline.
        /// </summary>
        private string BuildSendDebugDiagnostic(string appZipFilePath, string shopZipFilePath,
            TelegramSendResult appResult, TelegramSendResult shopResult)
        {
            bool anyFailure = (appResult != null && !string.IsNullOrEmpty(appResult.FailureDetail))
                              || (shopResult != null && !string.IsNullOrEmpty(shopResult.FailureDetail));
            if (!anyFailure) return null;

            string appSize = SafeFileSizeMb(appZipFilePath, "App");
            string shopSize = SafeFileSizeMb(shopZipFilePath, "Shop");

            var sb = new System.Text.StringBuilder();
            sb.Append("ส่ง log วิเคราะห์: tier fallback report\n");
            // A null result prints tier "?" and sent False; the bool is appended as "True" or
            // "False".
            sb.Append("App: tier=").Append(appResult?.Tier ?? "?").Append(" sent=").Append(appResult?.Sent ?? false).Append("\n");
            if (!string.IsNullOrEmpty(appResult?.FailureDetail))
                sb.Append("  detail: ").Append(appResult.FailureDetail).Append("\n");
            sb.Append("Shop: tier=").Append(shopResult?.Tier ?? "?").Append(" sent=").Append(shopResult?.Sent ?? false).Append("\n");
            if (!string.IsNullOrEmpty(shopResult?.FailureDetail))
                sb.Append("  detail: ").Append(shopResult.FailureDetail).Append("\n");
            sb.Append(appSize).Append("\n").Append(shopSize);
            return sb.ToString();
        }

        /// <summary>
        /// Divides the byte length by 1024 twice and shows two decimals, so 5,242,880 bytes gives
        /// "App file size: 5.00 MB". Any exception, such as a null path or a missing file, gives
        /// "n/a" instead.
        /// </summary>
        private string SafeFileSizeMb(string path, string label)
        {
            try
            {
                var fi = new FileInfo(path);
                return $"{label} file size: {fi.Length / 1024.0 / 1024.0:F2} MB";
            }
            catch { return $"{label} file size: n/a"; }
        }

        // List of UserControl types and their corresponding DialogHost names
        public string GetCurrentDialogHostName()
        {
            // Define mapping: Class Name -> DialogHost Name
            var dialogHostMapping = new Dictionary<string, DialogHostMapping>()
            {
                { "PrintPauseSaleView", new DialogHostMapping { HostName = "PrintPauseSaleDialogHost", Priority = 10 } },
                { "PauseSaleView", new DialogHostMapping { HostName = "PauseSaleDialogHost", Priority = 9 } },
                { "ReceiptFullView", new DialogHostMapping { HostName = "ReceiptFullDialogHost", Priority = 9 } },
                { "TransactionHistoryView", new DialogHostMapping { HostName = "TransactionHistoryDialogHost", Priority = 8 } },
                { "NumpadForQuickSaleView", new DialogHostMapping { HostName = "NumpadForQuickSaleDialogHost", Priority = 7 } },
                { "NumpadForCreditSaleView", new DialogHostMapping { HostName = "NumpadForCreditSaleDialogHost", Priority = 6 } },
                { "NumpadForSaleView", new DialogHostMapping { HostName = "NumpadForSaleDialogHost", Priority = 5 } },
                { "CancelBillDialogView", new DialogHostMapping { HostName = "CancelBillDialogHost", Priority = 5 } },
                { "RefundBillDialogView", new DialogHostMapping { HostName = "CancelBillDialogHost", Priority = 5 } },
                { "RefundAddChannelDialogView", new DialogHostMapping { HostName = "RefundAddChannelDialogHost", Priority = 6 } },
                { "TransactionSuccessSellOnCreditView", new DialogHostMapping { HostName = "TransactionSuccessSellOnCreditDialogHost", Priority = 4 } },
                { "SellOnCreditView", new DialogHostMapping { HostName = "SellOnCreditDialogHost", Priority = 3 } },
                { "TransactionSuccessView", new DialogHostMapping { HostName = "TransactionSuccessDialogHost", Priority = 2 } },
                { "TransactionView", new DialogHostMapping { HostName = "TransactionDialogHost", Priority = 1 } },
                { "RestaurantView", new DialogHostMapping { HostName = "RestaurantDialogHost", Priority = 0 } }
            };

            // Get all visible windows that might contain DialogHost
            List<DialogHostCandidate> candidates = new List<DialogHostCandidate>();

            // Reads WPF windows and their properties, so it must run on the UI thread; that is why
            // the retry prompt marshals this call through the dispatcher.
            foreach (Window window in Application.Current.Windows)
            {
                // The main window never becomes a candidate, so when only the main window is open
                // the result is "RootDialogHost".
                if (window == Application.Current.MainWindow || !window.IsVisible || window.Content == null)
                    continue;

                // Get the actual content that might contain DialogHost
                object content = window.Content;
                var type = content.GetType();
                // The lookup uses the short type name without its namespace, so two views with the
                // same class name in different namespaces map to the same host.
                var className = type.Name;

                // Check if this window content has a mapped DialogHost
                if (dialogHostMapping.ContainsKey(className))
                {
                    var mapping = dialogHostMapping[className];

                    // Get window activation information
                    bool isActive = false;
                    DateTime lastActivated = DateTime.MinValue;

                    try
                    {
                        // Try to get activation time from window
                        isActive = window.IsActive;
                        // Only the active window gets a timestamp; inactive ones keep MinValue, so
                        // the timestamp key never separates two inactive windows.
                        lastActivated = isActive ? DateTime.Now : DateTime.MinValue;
                    }
                    catch
                    {
                        isActive = false;
                        lastActivated = DateTime.MinValue;
                    }

                    candidates.Add(new DialogHostCandidate
                    {
                        HostName = mapping.HostName,
                        Priority = mapping.Priority,
                        LastActivated = lastActivated,
                        IsActive = isActive
                    });
                }
                else
                {
                    // Fallback: try to find by checking the content's full name or inheritance
                    var fullName = type.FullName;
                    if (fullName != null)
                    {
                        foreach (var mapping in dialogHostMapping)
                        {
                            // Keys are tried in dictionary enumeration order, and the first one
                            // that ends the full type name after a dot wins.
                            if (fullName.EndsWith("." + mapping.Key))
                            {
                                var mappingInfo = mapping.Value;

                                // Get window activation information
                                bool isActive = false;
                                DateTime lastActivated = DateTime.MinValue;

                                try
                                {
                                    isActive = window.IsActive;
                                    lastActivated = isActive ? DateTime.Now : DateTime.MinValue;
                                }
                                catch
                                {
                                    isActive = false;
                                    lastActivated = DateTime.MinValue;
                                }

                                candidates.Add(new DialogHostCandidate
                                {
                                    HostName = mappingInfo.HostName,
                                    Priority = mappingInfo.Priority,
                                    LastActivated = lastActivated,
                                    IsActive = isActive
                                });
                                // Stops after the first match, so each window adds at most one
                                // candidate.
                                break;
                            }
                        }
                    }
                }
            }

            // Sort candidates by active state first, then priority, then timestamp
            if (candidates.Count > 0)
            {
                // Example: an active TransactionView (priority 1) beats an inactive
                // PrintPauseSaleView (priority 10). Between two inactive windows the higher
                // priority wins. Equal priorities, such as 5 for both NumpadForSaleView and
                // CancelBillDialogView, keep window enumeration order because LINQ ordering is
                // stable.
                var bestCandidate = candidates
                    .OrderByDescending(c => c.IsActive ? 1 : 0)  // Active windows first
                    .ThenByDescending(c => c.Priority)            // Then by priority
                    .ThenByDescending(c => c.LastActivated)       // Then by timestamp
                    .First();

                // RefundBillDialogView maps to the same host name as CancelBillDialogView, so both
                // return "CancelBillDialogHost".
                return bestCandidate.HostName;
            }

            // If no specific DialogHost found, return default
            return "RootDialogHost";
        }

        // Helper class for DialogHost candidates
        public class DialogHostCandidate
        {
            public string HostName { get; set; }
            public int Priority { get; set; }
            /// <summary>
            /// DateTime.Now when the window was active at scan time, otherwise MinValue.
            /// </summary>
            public DateTime LastActivated { get; set; }
            public bool IsActive { get; set; }
        }

        // Helper class for DialogHost mapping
        public class DialogHostMapping
        {
            public string HostName { get; set; }
            public int Priority { get; set; }
        }

        /// <summary>
        /// Creates a single Utility on the first read of Value; the default Lazy mode runs the
        /// factory only once even when several threads read it at the same time.
        /// </summary>
        private static readonly Lazy<Utility> lazy = new Lazy<Utility>(() => new Utility());
        private static DateTime _lastRefreshAtUtc = DateTime.MinValue;
        /// <summary>
        /// One slot, so only one caller at a time can hold this semaphore.
        /// </summary>
        private static readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);

        // Global connection manager for printer connection errors
        private static readonly object _globalFailedPrintersLock = new object();
        /// <summary>
        /// True from the moment one caller wins the right to show the retry prompt until that
        /// prompt is answered or fails. It is changed only inside _globalFailedPrintersLock.
        /// </summary>
        private static volatile bool _isGlobalRetryDialogShowing = false;
        /// <summary>
        /// Counts handlers still inside their 1.5-second wait. The ++ and -- are not atomic on
        /// their own, so every change is made under _globalFailedPrintersLock.
        /// </summary>
        private static volatile int _globalPendingDialogHandlers = 0;
        /// <summary>
        /// Live list of printers waiting for a prompt, guarded by _globalFailedPrintersLock.
        /// Entries are unique by IP, name and action type.
        /// </summary>
        private static readonly List<GlobalFailedPrinter> _globalFailedPrinters = new List<GlobalFailedPrinter>();

        /// <summary>
        /// Immutable holder for a JSON string and two rule/value pairs. All fields are readonly and
        /// set once in the constructor, so an instance can only be replaced as a whole.
        /// </summary>
        private sealed class DiscountRoundingCache
        {
            public readonly string Json;
            public readonly int ProductRule;
            public readonly double ProductValue;
            public readonly int BillRule;
            public readonly double BillValue;

            public DiscountRoundingCache(string json, int productRule, double productValue, int billRule, double billValue)
            {
                Json = json;
                ProductRule = productRule;
                ProductValue = productValue;
                BillRule = billRule;
                BillValue = billValue;
            }
        }

        /// <summary>
        /// Immutable pair of a token string and a UTC time, both set once in the constructor.
        /// </summary>
        private sealed class UnauthorizedTokenSnapshot
        {
            public readonly string Token;
            public readonly DateTime AtUtc;

            public UnauthorizedTokenSnapshot(string token, DateTime atUtc)
            {
                Token = token;
                AtUtc = atUtc;
            }
        }

        // Global failed printer model
        public class GlobalFailedPrinter
        {
            public string IpAddress { get; set; }
            public string PrinterName { get; set; }
            /// <summary>
            /// Replaced in place when the same printer fails again, so the prompt retries with the
            /// newest action.
            /// </summary>
            public Func<Task> RetryAction { get; set; }
            public string ActionType { get; set; }
        }

        /// <summary>
        /// Merges failures that arrive close together. Example: three printers fail almost at once,
        /// so the counter goes to 1, 2 and 3 and each caller waits 1.5 seconds. The first two
        /// callers decrement it to 2 and 1 and return, and the third reaches 0 and shows one prompt
        /// listing all three. A failure arriving while a prompt is open only joins the list and is
        /// prompted for once the open prompt is answered.
        /// </summary>
        public async Task HandleGlobalPrinterConnectionErrorAsync(string printerIpAddress, string printerName, Func<Task> retryAction, string actionType, IEventAggregator _ea)
        {
            // Use global connection manager for all printer connection errors
            bool shouldShowDialog = false;
            
            // Add printer to failed list and manage pending handlers
            int currentPendingHandlers = 0;
            lock (_globalFailedPrintersLock)
            {
                _globalPendingDialogHandlers++;
                currentPendingHandlers = _globalPendingDialogHandlers;
                
                // Check if this printer is already in the failed list
                var existingPrinter = _globalFailedPrinters.FirstOrDefault(p => p.IpAddress == printerIpAddress && p.PrinterName == printerName && p.ActionType == actionType);
                if (existingPrinter == null)
                {
                    _globalFailedPrinters.Add(new GlobalFailedPrinter
                    {
                        IpAddress = printerIpAddress,
                        PrinterName = printerName,
                        RetryAction = retryAction,
                        ActionType = actionType
                    });
                }
                else
                {
                    // Update retry action for existing printer
                    existingPrinter.RetryAction = retryAction;
                }
            }
            
            // Wait longer for potential additional handlers to register
            await Task.Delay(1500);
            
            // Check if we should show dialog (no more pending handlers)
            lock (_globalFailedPrintersLock)
            {
                // The guard keeps the counter from going negative, because prompt handling resets
                // it to 0 while other callers may still be waiting.
                if (_globalPendingDialogHandlers > 0) _globalPendingDialogHandlers--;
                
                // Only show dialog if no other handlers are pending and not already showing a dialog
                if (_globalPendingDialogHandlers == 0 && !_isGlobalRetryDialogShowing && _globalFailedPrinters.Count > 0)
                {
                    // Setting the flag inside the same lock as the check means only one caller can
                    // win the right to show the prompt.
                    _isGlobalRetryDialogShowing = true;
                    shouldShowDialog = true;
                }
            }
            
            if (shouldShowDialog)
            {
                // Awaiting keeps this caller's task pending until the user answers the prompt.
                await ShowGlobalFailedPrintersRetryDialogAsync(_ea);
            }
        }

        /// <summary>
        /// Each early return and each catch here clears the flag and the counter; otherwise the
        /// flag would stay set and no later failure could open a prompt.
        /// </summary>
        private async Task ShowGlobalFailedPrintersRetryDialogAsync(IEventAggregator _ea)
        {
            try
            {
                // With no application or dispatcher there is nowhere to show the prompt.
                if (Application.Current == null || Application.Current.Dispatcher == null)
                {
                    // Reset flag if application is not available
                    lock (_globalFailedPrintersLock)
                    {
                        _isGlobalRetryDialogShowing = false;
                        _globalPendingDialogHandlers = 0;
                    }
                    return;
                }

                // Bridges the callback-style confirm dialog to await; the callback completes it
                // with the answer or with an exception.
                var taskCompletionSource = new TaskCompletionSource<bool>();
                
                // Get actual DialogHost name before entering UI thread
                string actualDialogHostName = "";
                try
                {
                    // InvokeAsync is used only when off the UI thread, because
                    // GetCurrentDialogHostName reads window objects.
                    if (Application.Current.Dispatcher.CheckAccess())
                    {
                        // Already on UI thread
                        actualDialogHostName = GetCurrentDialogHostName();
                    }
                    else
                    {
                        // Need to switch to UI thread
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            actualDialogHostName = GetCurrentDialogHostName();
                        });
                    }
                }
                catch (Exception)
                {
                    // Fallback to default
                    actualDialogHostName = "RootDialogHost";
                }

                // Get current failed printers list while holding lock
                List<GlobalFailedPrinter> currentFailedPrinters;
                lock (_globalFailedPrintersLock)
                {
                    // The prompt text, the removal and the retries all use this fixed copy, while
                    // other callers may keep adding to the live list.
                    currentFailedPrinters = new List<GlobalFailedPrinter>(_globalFailedPrinters);
                }

                if (currentFailedPrinters.Count == 0)
                {
                    // No printers to handle, reset flags and return
                    lock (_globalFailedPrintersLock)
                    {
                        _isGlobalRetryDialogShowing = false;
                        _globalPendingDialogHandlers = 0;
                    }
                    return;
                }

                // Example: two printers named A and B give the translated count label, "- A" and
                // "- B" on separate lines, then the translated retry-all question; a single
                // printer gets the single-printer wording.
                var printerNames = currentFailedPrinters.Select(p => $"- {p.PrinterName}").ToList();
                string message = currentFailedPrinters.Count == 1 
                    ? $"{"CannotConnentToPrinter".Translate()}:\n{printerNames[0]}\n\n{"WouldYouLikeToRetry".Translate()}"
                    : $"{currentFailedPrinters.Count} {"PrinterUnit".Translate()}:\n{string.Join("\n", printerNames)}\n\n{"WouldYouLikeToRetryAll".Translate()}";

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The prompt opens on the UI thread in the dialog host chosen above.
                    ShowConfirmDialog(
                        header: "CannotConnentToPrinter".Translate(),
                        content: message,
                        yesButton: "Yes".Translate(),
                        noButton: "No".Translate(),
                        identifier: actualDialogHostName,
                        callback: async (result) =>
                        {
                            try
                            {
                                if (result) // Retry all clicked
                                {
                                    // Prepare for retry by removing the answered printers from the list
                                    lock (_globalFailedPrintersLock)
                                    {
                                        // GlobalFailedPrinter does not override Equals, so
                                        // Contains compares references. Entries from the snapshot
                                        // are removed, entries added after it stay, and an entry
                                        // whose RetryAction was replaced is still the same object,
                                        // so the retry uses the newest action. The flags are
                                        // cleared before the retries run, so a retry that fails
                                        // again starts a fresh cycle.
                                        _globalFailedPrinters.RemoveAll(p => currentFailedPrinters.Contains(p));
                                        _isGlobalRetryDialogShowing = false;
                                        _globalPendingDialogHandlers = 0;
                                    }
                                    
                                    // Small delay to ensure cleanup completes
                                    await Task.Delay(200);
                                    
                                    // Retry each failed printer
                                    foreach (var failedPrinter in currentFailedPrinters)
                                    {
                                        // Entries without a retry action are dropped without a
                                        // retry.
                                        if (failedPrinter.RetryAction != null)
                                        {
                                            // Create a task for each retry and handle exceptions properly
                                            _ = Application.Current.Dispatcher.InvokeAsync(async () =>
                                            {
                                                try
                                                {
                                                    // Each retry is queued on the dispatcher and not
                                                    // awaited, and its exceptions are swallowed, so one
                                                    // failing printer does not stop the others or delay
                                                    // this callback.
                                                    await failedPrinter.RetryAction();
                                                }
                                                catch (Exception)
                                                {
                                                }
                                            });
                                        }
                                    }
                                }
                                else // Cancel clicked
                                {
                                    // User cancelled, reset flags and remove the answered printers from the list
                                    lock (_globalFailedPrintersLock)
                                    {
                                        // Cancel drops the answered printers without retrying
                                        // them.
                                        _globalFailedPrinters.RemoveAll(p => currentFailedPrinters.Contains(p));
                                        _isGlobalRetryDialogShowing = false;
                                        _globalPendingDialogHandlers = 0;
                                    }
                                    // Cleared only on the cancel path, and only when
                                    // StatusPrinterReceipt is set.
                                    if(StatusPrinterReceipt!=null)
                                    {
                                        StatusPrinterReceipt.active = false;
                                    }
                                    
                                }
                                // Printers that failed while this prompt was open get their own prompt.
                                bool showRemaining = false;
                                lock (_globalFailedPrintersLock)
                                {
                                    // Same three conditions the failure handler checks, so a
                                    // printer added while the prompt was open gets exactly one new
                                    // prompt.
                                    if (_globalPendingDialogHandlers == 0 && !_isGlobalRetryDialogShowing && _globalFailedPrinters.Count > 0)
                                    {
                                        _isGlobalRetryDialogShowing = true;
                                        showRemaining = true;
                                    }
                                }
                                if (showRemaining)
                                {
                                    // Not awaited, so this callback can complete its
                                    // TaskCompletionSource while the next prompt is still open.
                                    _ = ShowGlobalFailedPrintersRetryDialogAsync(_ea);
                                }
                                // Releases the caller waiting at the end of
                                // ShowGlobalFailedPrintersRetryDialogAsync, and through it the
                                // failure handler that opened this prompt.
                                taskCompletionSource.SetResult(result);
                            }
                            catch (Exception ex)
                            {
                                // Error in dialog callback, reset flags
                                lock (_globalFailedPrintersLock)
                                {
                                    _isGlobalRetryDialogShowing = false;
                                    _globalPendingDialogHandlers = 0;
                                }
                                // Faulting the task makes the await below throw, so the outer
                                // catch clears the flags again and the exception goes no further.
                                taskCompletionSource.SetException(ex);
                            }
                        }
                    );
                });

                // Waits for the answer; the method returns only after the callback has completed
                // or faulted this task.
                await taskCompletionSource.Task;
            }
            catch (Exception)
            {
                // Error showing dialog, reset flags
                lock (_globalFailedPrintersLock)
                {
                    // Errors opening the prompt are swallowed here after the flags are cleared, so
                    // the failure handler that awaits this method does not throw.
                    _isGlobalRetryDialogShowing = false;
                    _globalPendingDialogHandlers = 0;
                }
            }
        }
    }
}
