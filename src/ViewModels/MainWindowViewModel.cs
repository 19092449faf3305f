/*
 * Acts as the view model of the main shell window. It turns global keyboard and text input into
 * passcode digits on the lock screen, and into hotkey events and barcode scans on the shop tabs
 * view. It also turns string messages into window-style changes, settings dialogs or shutdown.
 * Other components reach it only through Prism's event aggregator, subscribed in the constructor,
 * and it answers by publishing events rather than by holding references to other view models.
 * Scanned characters collect in one shared buffer whose timing is judged against
 * SolveNorettings.SpeedScannerTurning. Two DispatcherTimers on the UI thread drive idle detection
 * and HH:MM scheduled actions.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Must receive OnLoadWindow before any message or font event that touches Window, and a
    /// settings event before scanning works, because both Window and SolveNorettings start out
    /// null.
    /// </summary>
    public class MainWindowViewModel : BindableBase
    {
        /// <summary>
        /// Used both to subscribe in the constructor and to publish every outgoing request, so
        /// nothing here needs a reference to the receiving view models.
        /// </summary>
        IEventAggregator _ea;
        /// <summary>
        /// Read for the current navigation journal entry of "ContentRegion", which decides how keys
        /// are routed, and passed to Utility for navigation.
        /// </summary>
        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Null while idle locking is disabled; it is rebuilt each time settings arrive through
        /// UpdateSolveNorettings.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer inactivityTimer;
        /// <summary>
        /// Created by OnLoadWindow and ticking every 30 seconds to check the scheduled lock, unlock
        /// and queue-reset times.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer scheduleTimer;
        /// <summary>
        /// Assigned in OnLoadWindow; the message cases and the font handlers dereference it, so
        /// they throw until it is set.
        /// </summary>
        private Window _window;
        public Window Window { get { return _window; } set { SetProperty(ref _window, value); } }

        // Rate-limit the short-scan warning so a scanner timeout spam
        // can't flood the log (one warning per ScanWarningCooldownSeconds at most).
        private const int ScanWarningCooldownSeconds = 10;

        // Some scanners deliver characters as text input without a matching
        // character key. A scan window is opened on every KeyDown that produced
        // no character, and the text-input fallback then appends the received
        // characters to the scan buffer if it arrives within this window.
        private const int TextFallbackWindowMs = 1000;
        /// <summary>
        /// DateTime.MinValue (zero ticks) means no text-fallback window is open; a real time means
        /// a key without a character was just pressed.
        /// </summary>
        private DateTime _lastUncapturedKeyDown = DateTime.MinValue;

        /// <summary>
        /// The scan handlers work on the field directly and clear it in place, so the list instance
        /// lives for the whole window.
        /// </summary>
        private List<char> _barcodeChar;
        public List<char> BarcodeChar { get { return _barcodeChar; } set { SetProperty(ref _barcodeChar, value); } }
        private string _title = "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public bool FullScreen { get; set; } = true;

        /// <summary>
        /// Set from ShopSentEvent; value 0 enables barcode scanning and the Ctrl hotkeys on the
        /// shop tabs view.
        /// </summary>
        private int _tabIndex;
        public int TabIndex { get { return _tabIndex; } set { SetProperty(ref _tabIndex, value); } }

        private const bool CaptureOnlyInForeground = true;

        /// <summary>
        /// Starts at tick 0, so the first keystroke's elapsed time is huge, exceeds any
        /// SpeedScannerTurning and clears the buffer before it is used.
        /// </summary>
        private DateTime _lastKeystroke = new DateTime(0);

        private System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
        // Schedule idempotency: in case the dispatcher tick fires twice within
        // the same minute (slow tick processing), guard against firing the
        // scheduled action more than once per minute by stamping the last
        // triggered time per action.
        private DateTime _lastScheduledLockTrigger = DateTime.MinValue;
        private DateTime _lastScheduledUnlockTrigger = DateTime.MinValue;
        private DateTime _lastScheduledQueueResetTrigger = DateTime.MinValue;
        // Rate-limit the short-scan warning so a scanner timeout spam
        // can't flood the log (one per ScanWarningCooldownSeconds at most).
        private DateTime _lastShortScanWarning = DateTime.MinValue;

        /// <summary>
        /// Holds the trimmed text of the last committed scan of more than three characters.
        /// </summary>
        private string _keySearch;
        public string keySearch { get { return _keySearch; } set { SetProperty(ref _keySearch, value); } }

        /// <summary>
        /// Copied from Utility.Instance on the settings and font events; the scan code reads
        /// SpeedScannerTurning from it on every key.
        /// </summary>
        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings { get { return _solveNorettings; } set { SetProperty(ref _solveNorettings, value); } }

        /// <summary>
        /// A private file logger built in the constructor; the short-scan message in
        /// CommitStandardBuffer goes through Serilog's static Log instead.
        /// </summary>
        private Serilog.Core.Logger _log;

        /// <summary>
        /// Wires shared services into Utility, builds the file logger and subscribes to events;
        /// timers are started later by settings events and OnLoadWindow.
        /// </summary>
        public MainWindowViewModel(IRegionManager regionManager, IDialogService dialogService, IEventAggregator ea)
        {
            _regionManager = regionManager;
            _dialogService = dialogService;
            _ea = ea;

            // Handing the dialog service and aggregator to the Utility singleton lets the alert
            // helpers used by every catch block below show dialogs and publish.
            Utility.Instance.DialogService = dialogService;
            Utility.Instance.EventAggregator = ea;

            // Path.Combine with a single argument returns it unchanged, so the folder is the
            // concatenated string under LocalApplicationData.
            var logFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\OBLAREX" + @"\" + @"Logs");
            // Rolls to a new file daily or at 1 GiB (1073741824 bytes, 1024³) and keeps at most 14
            // files, logging from Verbose upward.
            _log = new LoggerConfiguration()
                .WriteTo.File(System.IO.Path.Combine(logFilePath, "log.txt"), restrictedToMinimumLevel: LogEventLevel.Verbose, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1073741824, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: 14)
                .CreateLogger();


            BarcodeChar = new List<char>();

            keySearch = "";

            // Every handler except the kiosk-dialog and font-family handlers runs on the
            // publisher's thread.
            _ea.GetEvent<TitleSentEvent>().Subscribe(ReceiveTitleEvent);
            _ea.GetEvent<MessageSentEvent>().Subscribe(MessageReceived);
            _ea.GetEvent<ShopSentEvent>().Subscribe( ReceiveShopEvent );
            // Both settings events run the same refresh, so either one re-reads the settings and
            // rebuilds the inactivity timer.
            _ea.GetEvent<ScanBarcodeSettingsSentEvent>().Subscribe(UpdateSolveNorettings);
            _ea.GetEvent<ApplicationIdleSettingChangeEvent>().Subscribe(UpdateSolveNorettings);
            // isOpen becomes true only while in kiosk mode; outside kiosk mode an open request
            // still leaves it false.
            _ea.GetEvent<OpenDialogForKioskModeSentEvent>().Subscribe(open => { isOpen = isKioskMode && open; }, ThreadOption.UIThread);
            // Unlike UpdateSolveNorettings, this refresh does not rebuild the inactivity timer; it
            // reads Window, so it throws if it arrives before OnLoadWindow.
            _ea.GetEvent<ShopSettingFontFamilySentEvent>().Subscribe(() =>
            {
                SolveNorettings = Utility.Instance.SolveNorettings;

                // The font is reloaded, and ChangeFontFamily published, only when the current
                // family source does not already contain the name. Fonts are loaded from the Fonts
                // folder embedded in the OBLAREX assembly.
                if (!Window.FontFamily.Source.Contains(SolveNorettings.FontFamily))
                {
                    Window.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + SolveNorettings.FontFamily);
                    _ea.GetEvent<ChangeFontFamily>().Publish(SolveNorettings.FontFamily);
                }

                if (Utility.Instance.isDebugMode)
                    _log.Information($"SolveNorettings SpeedScannerTurning: {SolveNorettings.SpeedScannerTurning}");
            }, ThreadOption.UIThread);
        }
        /// <summary>
        /// A value of zero or below tears the timer down; any positive value replaces it with a
        /// fresh one and starts counting at once.
        /// </summary>
        private void InitializeInactivityTimer(int idleCountDownMinutesLockScreen)
        {
            // With the timer nulled, ResetInactivityTimer and InactivityTimer_Tick both do
            // nothing, so no idle event can be raised.
            if (idleCountDownMinutesLockScreen <= 0)
            {
                _log.Information($"[Close-Audit] INACTIVITY timer DISABLED (idleCountDownMinutesLockScreen={idleCountDownMinutesLockScreen})");
                if (inactivityTimer != null)
                {
                    inactivityTimer.Stop();
                    inactivityTimer.Tick -= InactivityTimer_Tick;
                    inactivityTimer = null;
                }
                return;
            }

            // If it already exists, clear it before resetting
            if (inactivityTimer != null)
            {
                // The old timer is stopped and unhooked before the reference is overwritten, so it
                // cannot tick again.
                inactivityTimer.Stop();
                inactivityTimer.Tick -= InactivityTimer_Tick;
            }

            // Interval unit: <15 = Minutes, >=15 = Seconds
            inactivityTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = idleCountDownMinutesLockScreen < 15 ? TimeSpan.FromMinutes(idleCountDownMinutesLockScreen) : TimeSpan.FromSeconds(idleCountDownMinutesLockScreen)
            };
            // On a freshly built timer the removal finds no handler and has no effect; the add
            // then hooks exactly one.
            inactivityTimer.Tick -= InactivityTimer_Tick;
            inactivityTimer.Tick += InactivityTimer_Tick;
            inactivityTimer.Start();

            _log.Information($"[Close-Audit] INACTIVITY timer STARTED => setting={idleCountDownMinutesLockScreen}, resolved interval={inactivityTimer.Interval.TotalSeconds} sec ({(idleCountDownMinutesLockScreen < 15 ? "minutes" : "seconds")} mode)");
            // Class handlers run for input on any element of type Window, so any click, key press
            // or touch in such a window restarts the countdown.
            System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Window), System.Windows.UIElement.PreviewMouseDownEvent,
            new System.Windows.Input.MouseButtonEventHandler(ResetInactivityTimer));
            System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Window), System.Windows.UIElement.PreviewKeyDownEvent,
            new System.Windows.Input.KeyEventHandler(ResetInactivityTimer));
            System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Window), System.Windows.UIElement.TouchDownEvent,
            new EventHandler<System.Windows.Input.TouchEventArgs>(ResetInactivityTimer));
        }

        /// <summary>
        /// Shared by the mouse, key and touch class handlers, whose argument types all derive from
        /// EventArgs.
        /// </summary>
        private void ResetInactivityTimer(object sender, EventArgs e)
        {
            // It has to be in the restart process only after the timer has been initialized.
            if (inactivityTimer != null)
            {
                // Stop followed by Start restarts a DispatcherTimer's interval from zero. It also
                // re-arms a timer that stopped itself after firing, so the next idle period is
                // counted again after input.
                inactivityTimer.Stop();
                inactivityTimer.Start();
            }
        }

        /// <summary>
        /// Fires once per interval of uninterrupted idleness.
        /// </summary>
        private void InactivityTimer_Tick(object sender, EventArgs e)
        {
            // Only raise the idle event when the timer is initialized and the inactivity policy is not temporarily disabled.
            if (inactivityTimer != null && !Utility.Instance.isInactivityPolicyTemporarilyDisabled)
            {
                _log.Information("[Close-Audit] INACTIVITY tick FIRED (no lock active) => publishing ApplicationIdleEvent");
                // When blocked, the timer is not stopped, so it keeps ticking and logs the blocked
                // message every interval until the policy is re-enabled.
                inactivityTimer.Stop(); // Stop once to prevent infinite loop
                _ea.GetEvent<ApplicationIdleEvent>().Publish();
            }
            else if (inactivityTimer != null)
            {
                _log.Information("[Close-Audit] INACTIVITY tick BLOCKED by active lock (isInactivityPolicyTemporarilyDisabled=true) => idle suppressed");
            }
        }

        /// <summary>
        /// Safe to call again: an existing timer is stopped and unhooked before being replaced.
        /// </summary>
        private void InitializeScheduleTimer()
        {
            if (scheduleTimer != null)
            {
                scheduleTimer.Stop();
                scheduleTimer.Tick -= ScheduleTimer_Tick;
            }

            // A 30-second period gives each clock minute about two ticks, so a HH:MM target is
            // never skipped; the per-action timestamps stop the second tick from firing again.
            scheduleTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            scheduleTimer.Tick += ScheduleTimer_Tick;
            scheduleTimer.Start();
        }

        /// <summary>
        /// Reads live settings on each tick, so schedule changes take effect within 30 seconds
        /// without restarting the timer.
        /// </summary>
        private void ScheduleTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                var settings = Utility.Instance.SolveNorettings;
                // Settings arrive through events after startup, so early ticks do nothing.
                if (settings == null) return;

                var now = DateTime.Now;
                var extra = settings.ExtraSettingsObj;

                // Scheduled Lock / Unlock Screens
                if (extra != null && extra.isEnableScheduledLockScreen)
                {
                    if (IsTimeMatch(now, extra.scheduledAutoLockTime))
                    {
                        // Example: lock set to 08:00, ticks at 08:00:10 and 08:00:40; the first
                        // fires and stamps, the second is 0.5 minutes later and is skipped; the
                        // next day the gap is about 1440 minutes, so it fires again.
                        if ((now - _lastScheduledLockTrigger).TotalMinutes >= 1)
                        {
                            _lastScheduledLockTrigger = now;
                            _ea.GetEvent<ScheduledLockScreenRequestEvent>().Publish();
                        }
                    }
                    // Lock and unlock are checked independently, so equal times would publish both
                    // in the same tick, lock first.
                    if (IsTimeMatch(now, extra.scheduledAutoUnlockTime))
                    {
                        if ((now - _lastScheduledUnlockTrigger).TotalMinutes >= 1)
                        {
                            _lastScheduledUnlockTrigger = now;
                            _ea.GetEvent<ScheduledUnlockScreenRequestEvent>().Publish();
                        }
                    }
                }

                // Scheduled Physical Queue Reset.
                if (extra != null && extra.isEnableScheduledQueueReset && extra.isEnableScheduledQueueReset && IsTimeMatch(now, extra.scheduledQueueResetTime))
                {
                    // Same once-per-minute rule as the lock guard, with its own timestamp.
                    if ((now - _lastScheduledQueueResetTrigger).TotalMinutes >= 1)
                    {
                        _lastScheduledQueueResetTrigger = now;
                        RunScheduledQueueReset(settings);
                    }
                }
            }
            catch (Exception)
            {
                // Silent — scheduler failure shouldn't surface a modal
                // to a running POS.
            }
        }

        /// <summary>
        /// Run the daily-close queue reset. Publishes an event so the
        /// scheduler doesn't need a direct ref to the shop tabs view model.
        /// </summary>
        private void RunScheduledQueueReset(SolveNorettings settings)
        {
            // The string names the source of the request for whoever handles the reset; the
            // settings argument is not read.
            _ea.GetEvent<QueueResetToShopTabViewModelRequestEvent>()
                .Publish("Scheduler");
        }

        /// <summary>
        /// Return true if <paramref name="now"/> matches a hh:mm pattern.
        /// Empty/whitespace input → false (nothing scheduled).
        /// Non-HH:MM input → false (defensive against typos).
        /// Seconds and dates ignored — schedule fires once per minute, idempotency
        /// is handled by the caller's last-fired timestamp guard.
        /// </summary>
        private static bool IsTimeMatch(DateTime now, string hhmm)
        {
            if (string.IsNullOrWhiteSpace(hhmm)) return false;
            // "08:05" splits into two parts and matches 08:05; "08:05:00" has three parts and
            // never matches.
            var parts = hhmm.Split(':');
            if (parts.Length != 2) return false;
            // int.TryParse accepts "8" and "05" alike, so "8:5" matches 08:05; out-of-range values
            // such as "25:00" parse but no clock time ever equals them.
            if (!int.TryParse(parts[0], out int h) || !int.TryParse(parts[1], out int m)) return false;
            return now.Hour == h && now.Minute == m;
        }

        /// <summary>
        /// Subscribed to both the scan-barcode and idle settings events; it copies the shared
        /// settings and rebuilds the inactivity timer from idleCountDownMinutesLockScreen.
        /// </summary>
        private void UpdateSolveNorettings()
        {
            try
            {
                // While the shared settings are still null, the event is ignored and the previous
                // timer and settings stay in place.
                if (Utility.Instance.SolveNorettings != null)
                {
                    SolveNorettings = Utility.Instance.SolveNorettings;
                    if (Utility.Instance.isDebugMode)
                        _log.Information($"SolveNorettings SpeedScannerTurning: {SolveNorettings.SpeedScannerTurning}");
                    InitializeInactivityTimer(Utility.Instance.SolveNorettings.idleCountDownMinutesLockScreen);
                }
            }
            catch (Exception ex)
            {
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, identifier: "RootDialogHost");
            }
        }

        private void ReceiveTitleEvent(StringData body)
        {
            try
            {
                // Title combines the application version, a label with the shop name from
                // body.value, and the machine's local IP address.
                Title = "OBLAREX - Version: " + Utility.Instance.Version + "  |  ร้าน " + body.value + " | " + Utility.Instance.GetLocalIPAddress();
            }
            catch (Exception ex)
            {
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, identifier: "RootDialogHost");
            }
        }

        private void ReceiveShopEvent( StringData body )
        {
            try
            {
                // Messages with other names are ignored; a non-numeric value makes int.Parse
                // throw, which surfaces as the alert below.
                if( body.name.Equals( "TabIndex" ) ) TabIndex = int.Parse( body.value );
            }
            catch( Exception ex )
            {
                Utility.Instance.ShowAlertDialogAsync( "DialogConfirmErrorCommonTitle".Translate(), ex.Message, identifier: "RootDialogHost" );
            }
        }

        /// <summary>
        /// Called once the window has loaded; it stores the window for later window changes and
        /// starts the schedule timer, replacing any timer from an earlier call.
        /// </summary>
        public void OnLoadWindow(Window window)
        {
            try
            {
                Window = window;
                InitializeScheduleTimer();
            }
            catch (Exception ex)
            {
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, identifier: "RootDialogHost");
            }

        }

        /// <summary>
        /// Needs SolveNorettings, which only the settings and font-family events assign. Until one
        /// of them has arrived, the reads here throw, and KeyDownEventHandler's catch shows the
        /// alert.
        /// </summary>
        public void HandleScanbarcodeTypeStandard(System.Windows.Input.KeyEventArgs e)
        {
            // Gap since the previous keystroke, used to tell scanner bursts from human typing.
            TimeSpan elapsed = DateTime.Now - _lastKeystroke;
            if (Utility.Instance.isDebugMode) _log.Information("Elapsed Standard: " + elapsed.TotalMilliseconds.ToString());
			
			if (Utility.Instance.isDebugMode) _log.Information("SolveNorettings.SpeedScannerTurning: " + SolveNorettings.SpeedScannerTurning.ToString());

            // Example: SpeedScannerTurning 50 ms; scanner keys about 10 ms apart accumulate, but
            // human keys 200 ms apart clear the buffer each time, so it never exceeds one
            // character and the commit drops it.
            if (elapsed.TotalMilliseconds > SolveNorettings.SpeedScannerTurning)
            {
                _barcodeChar.Clear();
                if (Utility.Instance.isDebugMode) _log.Information("Elapsed Standard Clear");
            }

			// The clear above runs first, so a Return after a long pause commits an empty buffer
			// and publishes nothing.
			if (e.Key == Key.Return)
			{
				CommitStandardBuffer("Enter");
				return;
			}

            // KeyToChar yields '\0' for keys it has no character for; such a key opens the window
            // in which PreviewTextInputHandler accepts text instead.
            char pressedChar = Helper.KeyboardHelper.KeyToChar(e.Key);
            if (pressedChar != '\0')
            {
                _barcodeChar.Add(pressedChar);
                // A key that produced a character closes any open text-fallback window, so the
                // same character is not appended twice.
                _lastUncapturedKeyDown = DateTime.MinValue;
            }
            else
            {
                _lastUncapturedKeyDown = DateTime.Now;
            }

			// Every key, including those that produced no character, updates the timestamp the
			// next gap is measured from.
			_lastKeystroke = DateTime.Now;
			if (Utility.Instance.isDebugMode) _log.Information("Elapsed Standard Data: " + Utility.Instance.SerializeObject<char>(_barcodeChar));
		}

		/// <summary>
		/// Called from a Return key or a CR/LF in text input. More than three characters are
		/// published as a scan, one to three are logged and discarded, and an empty buffer does
		/// nothing.
		/// </summary>
		private void CommitStandardBuffer(string terminator)
		{
            // Closes the text-fallback window so text arriving after the terminator is not taken
            // into the next scan.
            _lastUncapturedKeyDown = DateTime.MinValue;

			if (_barcodeChar.Count > 3)
			{
				// Kept untrimmed so the error alert can show exactly what was captured.
				string rawScan = new string(_barcodeChar.ToArray());

                keySearch = new string(_barcodeChar.ToArray());
                try
				{
					keySearch = keySearch.Trim();
					if (Utility.Instance.isDebugMode) _log.Information("Elapsed Standard keySearch: " + keySearch);
					// Substring(0, 1) throws when trimming leaves nothing, for example a buffer of
					// four spaces, which lands in the catch below.
					string leftChar = keySearch.Substring(0, 1);
					string rightChar = keySearch.Substring(1);

					// Only the first character is filtered: "]C1234" becomes "C1234", while
					// "A-123" is published unchanged because the rest of the text is not touched.
					leftChar = Regex.Replace(leftChar, @"[^0-9a-zA-Z]+", "");
					rightChar = leftChar + rightChar;

					// Subscribers to ScannerSentEvent receive the cleaned text.
					_ea.GetEvent<ScannerSentEvent>().Publish(rightChar);
				}
				catch (Exception)
				{
					// The alert shows the untrimmed captured text when there is any.
					if (string.IsNullOrEmpty(rawScan))
						Utility.Instance.ShowAlertDialogAsync("รูปแบบข้อมูลที่ได้รับไม่ถูกต้อง", identifier: "RootDialogHost");
					else
						Utility.Instance.ShowAlertDialogAsync("รูปแบบข้อมูลไม่ถูกต้อง", $"ข้อมูลที่ได้รับ : {rawScan}", identifier: "RootDialogHost");
				}
			}
			else if (_barcodeChar.Count > 0)
			{
				// A scan that is too short to be a barcode was discarded (typically a
				// scanner that takes a moment to emit its first character).
				// Rate-limited: scanner timeout spam would otherwise flood the log.
				if ((DateTime.Now - _lastShortScanWarning).TotalSeconds > ScanWarningCooldownSeconds)
				{
					_lastShortScanWarning = DateTime.Now;
					Log.Information("[Scanner] Scan discarded: only {Count} character(s) captured ({Data}) before the {Terminator} terminator. Check SpeedScannerTurning ({Speed} ms) or the scanner's suffix configuration.", _barcodeChar.Count, new string(_barcodeChar.ToArray()), terminator, SolveNorettings.SpeedScannerTurning);
				}
			}

			// Runs on every path, including after a failed publish, so each terminator starts a
			// fresh buffer.
			_barcodeChar.Clear();
		}

        /// <summary>
        /// Appends a scanner barcode body received as plain text into the
        /// standard-type scan buffer. A CR/LF inside the text is treated as a
        /// scan terminator and commits the scan.
        /// </summary>
        private void AppendComposedTextToStandardBuffer(string text)
        {
            // Called only from PreviewTextInputHandler, inside the text-fallback window.
            if (string.IsNullOrEmpty(text)) return;

            TimeSpan elapsed = DateTime.Now - _lastKeystroke;
            // Applies the same gap rule as key input, so text arriving after a pause starts a
            // fresh buffer.
            if (elapsed.TotalMilliseconds > SolveNorettings.SpeedScannerTurning)
            {
                _barcodeChar.Clear();
            }

            foreach (char c in text)
            {
                // "1234\r" adds four characters and commits them. For "1234\r\n" the LF commits an
                // already-empty buffer, and characters after a terminator start a new buffer in
                // the same call.
                if (c == '\r' || c == '\n')
                {
                    // Stamped before committing so the next key or text measures its gap from the
                    // terminator.
                    _lastKeystroke = DateTime.Now;
                    CommitStandardBuffer("CR/LF as text");
                }
                else
                {
                    _barcodeChar.Add(c);
                }
            }
            _lastKeystroke = DateTime.Now;
        }

        /// <summary>
        /// Receives text input. While the shop tab view is shown on its first tab
        /// and a key without a character was pressed within TextFallbackWindowMs,
        /// the text is appended to the scan buffer.
        /// </summary>
        public void PreviewTextInputHandler(string key)
        {
            // Reads the current view like KeyDownEventHandler; a missing region or journal entry
            // throws and surfaces as the alert below.
            try
            {
                var selectedItem = _regionManager.Regions["ContentRegion"].NavigationService.Journal.CurrentEntry.Uri;
                if (selectedItem.Equals("ShopTabsView") && TabIndex == 0)
                {
                    // Example: KeyDown without a character at time t, text at t+300 ms, so it is
                    // appended; at t+1200 ms it is dropped because 1200 exceeds 1000.
                    bool recentKeyDown = _lastUncapturedKeyDown.Ticks != 0 && (DateTime.Now - _lastUncapturedKeyDown).TotalMilliseconds <= TextFallbackWindowMs;
                    if (recentKeyDown)
                    {
                        // The window is consumed, so each character-less key down admits at most
                        // one text input.
                        _lastUncapturedKeyDown = DateTime.MinValue;
                        AppendComposedTextToStandardBuffer(key);
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, identifier: "RootDialogHost");
            }
        }

        /// <summary>
        /// Routes keys by the view currently shown in ContentRegion; views other than the lock
        /// screen and shop tabs ignore keys here.
        /// </summary>
        public void KeyDownEventHandler(KeyEventArgs e)
        {
            try
            {
                var selectedItem = _regionManager.Regions["ContentRegion"].NavigationService.Journal.CurrentEntry.Uri;
                if (selectedItem.Equals("LockScreenView"))
                {
                    // Backspace and Delete both remove one passcode digit.
                    if (e.Key == System.Windows.Input.Key.Back || e.Key == Key.Delete)
                    {
                        _ea.GetEvent<DeletePassCodeSentEvent>().Publish();
                    }
                    else
                    {
                        // Only keys that KeyToChar maps to a digit reach the passcode; Return
                        // sends the literal "Enter", and every other key is ignored.
                        switch (Helper.KeyboardHelper.KeyToChar(e.Key))
                        {
                            case '0': case '1': case '2': case '3': case '4': case '5': case '6': case '7': case '8': case '9':
                                _ea.GetEvent<PassCodeSentEvent>().Publish(Helper.KeyboardHelper.KeyToChar(e.Key).ToString());
                                break;
                            default:
                                if (e.Key == Key.Return)
                                {
                                    _ea.GetEvent<PassCodeSentEvent>().Publish("Enter");
                                }
                                break;
                        }
                    }
                }
                else if (selectedItem.Equals("ShopTabsView"))
                {
                    // On the first tab every key is handled; on other tabs only F5 gets through,
                    // and it is also passed to the scan handler.
                    if (TabIndex == 0 || e.Key == System.Windows.Input.Key.F5)
                    {
                        // Either Ctrl key enables the letter hotkeys; each key checked below
                        // publishes one Hotkeys value and reports it to analytics.
                        if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) ||
                            System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
                        {
                            if (e.Key == Key.F)
                            {
                                _ea.GetEvent<HotkeysSentEvent>().Publish(Model.Enum.Hotkeys.Search);
                                SendTrackAnlytics("Search");
                            }

                            if (e.Key == Key.D)
                            {
                                _ea.GetEvent<HotkeysSentEvent>().Publish(Model.Enum.Hotkeys.Delivery);
                                SendTrackAnlytics("Delivery");
                            }

                            if (e.Key == Key.M)
                            {
                                _ea.GetEvent<HotkeysSentEvent>().Publish(Model.Enum.Hotkeys.Member);
                                SendTrackAnlytics("Member");
                            }

                            if (e.Key == Key.R)
                            {
                                _ea.GetEvent<HotkeysSentEvent>().Publish(Model.Enum.Hotkeys.ECommerce);
                                SendTrackAnlytics("ECommerce");
                            }

                            if (e.Key == Key.E)
                            {
                                _ea.GetEvent<HotkeysSentEvent>().Publish(Model.Enum.Hotkeys.ClearAll);
                                SendTrackAnlytics("ClearAll");
                            }

                            if (e.Key == Key.H)
                            {
                                _ea.GetEvent<HotkeysSentEvent>().Publish(Hotkeys.HistoryTransaction);
                                SendTrackAnlytics("HistoryTransaction");
                            }

                            if (e.Key == Key.L)
                            {
                                _ea.GetEvent<HotkeysSentEvent>().Publish(Hotkeys.LockScreen);
                                SendTrackAnlytics("LockScreen");
                            }

                            if (e.Key == Key.P)
                            {
                                _ea.GetEvent<HotkeysSentEvent>().Publish(Hotkeys.PauseSale);
                                SendTrackAnlytics("PauseSale");
                            }

                            if (e.Key == Key.T)
                            {
                                _ea.GetEvent<HotkeysSentEvent>().Publish(Hotkeys.CashDrawer);
                                SendTrackAnlytics("CashDrawer");
                            }

                            if (e.Key == Key.K)
                            {
                                _ea.GetEvent<HotkeysSentEvent>().Publish(Hotkeys.SellOnCredit);
                                SendTrackAnlytics("SellOnCredit");
                            }

                            if (e.Key == Key.J)
                            {
                                _ea.GetEvent<HotkeysSentEvent>().Publish(Hotkeys.PinProduct);
                                SendTrackAnlytics("PinProduct");
                            }
                        }
                        // F5 and F12 need no Ctrl; F12 only reaches here on the first tab because
                        // of the outer condition.
                        if (e.Key == Key.F5)
                        {
                            _ea.GetEvent<HotkeysSentEvent>().Publish(Hotkeys.RefreshLastData);
                            SendTrackAnlytics("RefreshLastData");
                        }

                        if (e.Key == Key.F12)
                        {
                            _ea.GetEvent<HotkeysSentEvent>().Publish(Hotkeys.Payment);
                            SendTrackAnlytics("Payment");
                        }
                        // Runs after any hotkey handling, so hotkey and function keys are also fed
                        // to the scan-buffer timing logic.
                        HandleScanbarcodeTypeStandard(e);
                    }

                }
            }
            catch (Exception ex)
            {
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, identifier: "RootDialogHost");
            }
        }


        /// <summary>
        /// Set by the EnterKioskMode and ExitKioskMode messages and read by the kiosk-dialog
        /// subscription.
        /// </summary>
        private bool _isKioskMode;
        public bool isKioskMode
        {
            get { return _isKioskMode; }
            set { SetProperty( ref _isKioskMode, value ); }
        }

        /// <summary>
        /// Bindable flag, true only while a kiosk-mode dialog open request is active and kiosk mode
        /// is on.
        /// </summary>
        private bool _isOpen;
        public bool isOpen
        {
            get { return _isOpen; }
            set { SetProperty( ref _isOpen, value ); }
        }

        /// <summary>
        /// Dispatches string commands from MessageSentEvent; unrecognised strings are ignored, and
        /// any exception, including a null Window, becomes an alert.
        /// </summary>
        private void MessageReceived( string message )
        {
            try { 
            switch( message )
            {
                case "FocusWindow":

                    Window.Focus();

                    break;

                // The window is collapsed during the style change and shown again afterwards; with
                // kiosk debugging on it keeps its border and can still be resized.
                case "EnterKioskMode":

                    isKioskMode = true;
                    Window.WindowState = WindowState.Maximized;

                    Window.Visibility = Visibility.Collapsed;
                    if (!Utility.Instance.isDebuggingKioskMode)
                    {
                        Window.Topmost = false;
                        Window.WindowStyle = WindowStyle.None;
                        Window.ResizeMode = ResizeMode.NoResize;
                    }
                    Window.Visibility = Visibility.Visible;

                    break;

                case "ExitKioskMode":

                    // Restores a normal resizable window and returns to the dashboard.
                    isKioskMode = false;

                    Window.WindowState = WindowState.Maximized;

                    Window.Topmost = false;
                    Window.WindowStyle = WindowStyle.SingleBorderWindow;
                    Window.ResizeMode = ResizeMode.CanResize;


                    Utility.Instance.NavigateToView(_regionManager, "DashboardView", null);

                    break;

                // Decides by the current style: SingleBorderWindow switches to borderless, and any
                // other style switches back to SingleBorderWindow.
                case "ToggleFullScreen":

                    Window.WindowState = WindowState.Maximized;

                    if ( Window.WindowStyle == WindowStyle.SingleBorderWindow)
                    {
                        Window.Visibility = Visibility.Collapsed;
                            Window.Topmost = false;
                        Window.WindowStyle = WindowStyle.None;
                        Window.ResizeMode = ResizeMode.NoResize;
                        Window.Visibility = Visibility.Visible;

                    }
                    else
                    {
                        Window.Topmost = false;
                        Window.WindowStyle = WindowStyle.SingleBorderWindow;
                        Window.ResizeMode = ResizeMode.CanResize;
                    }

                    break;

                case "ExitFullScreen":

                    Window.Topmost = false;
                    Window.WindowStyle = WindowStyle.SingleBorderWindow;
                    Window.ResizeMode = ResizeMode.CanResize;

                    break;

                // Ends the whole application without any further checks here.
                case "ExitProgram":

                    Application.Current.Shutdown();

                    break;

                case "ShopSettings":

                    // On OK, applies the chosen font only when it is not already part of the
                    // window font, then may reopen the shop view.
                    _dialogService.ShowDialogSafe( "ShopSettingView", new DialogParameters(), result =>
                    {
                        if( result.Result == ButtonResult.OK )
                        {
                            string fontFamilyName = result.Parameters.GetValue<string>( "FontFamilyName" );
                            if( !Window.FontFamily.Source.Contains( fontFamilyName ) )
                            {
                                                Window.FontFamily = new FontFamily(new Uri( "pack://application:,,,/OBLAREX;component" ), "./Fonts/#" + fontFamilyName );
                                _ea.GetEvent<ChangeFontFamily>().Publish( fontFamilyName );
                            }

                            bool isDisplayTemplateChange = result.Parameters.GetValue<bool>( "isShopDisplayTemplateChange" );
                            var selectedItem = _regionManager.Regions["ContentRegion"].NavigationService.Journal.CurrentEntry.Uri;

                            // Reopens only when the display template changed, the shop tabs view
                            // is showing and no transaction is in progress; the dashboard
                            // parameter depends on Utility's kiosk flag, not on this view model's.
                            if( isDisplayTemplateChange && selectedItem.Equals( "ShopTabsView" ) && !Utility.Instance.isProcessingTransaction )
                            {
                                if( Utility.Instance.isKioskMode )
                                    Utility.Instance.NavigateToView(_regionManager, "DashboardView", new NavigationParameters{ { "isReopenKiosk", true } });
                                else
                                {
                                    Utility.Instance.NavigateToView(_regionManager, "DashboardView", new NavigationParameters { { "isReopenShop", true } });
                                }
                            }
                        }
                    } );

                    break;

                case "PrinterSettings":

                    // This dialog and the similar ones below ignore their result; their callbacks
                    // are empty.
                    _dialogService.ShowDialogSafe( "PrinterListView", new DialogParameters(), result =>
                    {

                    } );

                    break;

                case "KitchenDisplaySettings":

                    _dialogService.ShowDialogSafe( "KitchenDisplayListView", new DialogParameters(), result =>
                    {

                    } );

                    break;

                case "MenuForAdmin":

                    _dialogService.ShowDialogSafe( "MenuForAdminView", new DialogParameters(), result =>
                    {
                        if( result.Result == ButtonResult.OK )
                        {
                            // After OK, passes on the current private-connect setting read from
                            // the shared settings.
                            _ea.GetEvent<PrivateConnectSentEvent>().Publish( Utility.Instance.SolveNorettings.isEnablePrivateConnect );

                        }

                    } );

                    break;


                case "CustomerDisplaySettings":

                    _dialogService.ShowDialogSafe( "CustomerDisplaySettingsView", new DialogParameters(), result =>
                    {

                    } );

                    break;

                case "ScanBarcodeSettings":

                    _dialogService.ShowDialogSafe( "ScanBarcodetSettingsView", new DialogParameters(), result =>
                    {

                    } );

                    break;

                case "CashDrawerSettings":

                    _dialogService.ShowDialogSafe( "CashDrawerSettingsView", new DialogParameters(), result =>
                    {

                    } );

                    break;

                case "WebHookSettings":

                    _dialogService.ShowDialogSafe( "CashMachineSettingView", new DialogParameters(), result =>
                    {

                    } );

                    break;

                case "OrderStickerSettings":

                    _dialogService.ShowDialogSafe( "OrderStickerSettingsView", new DialogParameters(), result =>
                    {

                    } );

                    break;

                case "MQTTServerSettings":

                    _dialogService.ShowDialogSafe( "MQTTServerSettingsView", new DialogParameters(), result =>
                    {

                    } );

                    break;

                case "CCTVSettings":

                    _dialogService.ShowDialogSafe( "CCTVSettingsView", new DialogParameters(), result =>
                    {

                    } );

                    break;

                case "EDCSettings":

                    _dialogService.ShowDialogSafe( "EDCSettingsView", new DialogParameters(), result =>
                    {

                    } );

                    break;
                case "DigitalScaleSettings":

                    _dialogService.ShowDialogSafe("DigitalScaleSettingsView", new DialogParameters(), result =>
                    {

                    });

                    break;

                case "CheckVersionUpdate":

                    // Publishes RefreshNotificationSetting after any result. MessageReceived has
                    // no case for that string, so it is left to other subscribers.
                    _dialogService.ShowDialogSafe( "CheckVersionUpdateView", new DialogParameters(), result =>
                    {
                        _ea.GetEvent<MessageSentEvent>().Publish("RefreshNotificationSetting");
                    } );

                    break;

                case "CheckVersionUpdateAll":
                    // Same dialog as CheckVersionUpdate, with a "status" parameter of "all".
                    var checkVersionDialogParams = new DialogParameters();
                    checkVersionDialogParams.Add("status", "all");

                    _dialogService.ShowDialogSafe( "CheckVersionUpdateView", checkVersionDialogParams, result =>
                    {
                        _ea.GetEvent<MessageSentEvent>().Publish("RefreshNotificationSetting");
                    } );

                    break;

                case "About":

                    _dialogService.ShowDialogSafe( "AboutView", new DialogParameters(), result =>
                    {

                    } );

                    break;

                case "ManageMA":

                    _dialogService.ShowDialogSafe( "ManageMAView", new DialogParameters(), result =>
                    {

                    } );

                    break;

                case "LanguageSettings":

                    _dialogService.ShowDialogSafe( "LanguageSettingsView", new DialogParameters(), result =>
                    {
                        // Reopens the shop through the dashboard after any dialog result unless a
                        // transaction is in progress.
                        if( !Utility.Instance.isProcessingTransaction )
                        {
                            Utility.Instance.NavigateToView(_regionManager, "DashboardView", new NavigationParameters { { "isReopenShop", true } });
                        }

                    } );

                    break;

                case "QueueDisplaySettings":
                    _dialogService.ShowDialogSafe("QueueDisplaySettingsView", new DialogParameters(), result =>
                    {

                    });
                    break;
            }


            }
            catch (Exception ex)
            {
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, identifier: "RootDialogHost");
            }

        }

        /// <summary>
        /// Sends one App Center Analytics event named "Hotkeys" with the action in an EventAction
        /// property.
        /// </summary>
        private static void SendTrackAnlytics( string eventAction )
        {
            var event_data = new Dictionary<string, string>
            {
                { "EventAction", eventAction }
            };
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent( "Hotkeys", event_data );
        }
    }
}
