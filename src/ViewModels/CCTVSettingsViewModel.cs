/*
 * Backs a Prism dialog for editing one CCTV camera setting. When the dialog opens, LoadData reads
 * the stored cameras from SQLite, then selects the first one or builds a disabled IPCam default,
 * and lists the local video input devices for WebCam mode. The toggle commands flip flags on
 * SelectedCCTV and raise a change for the whole object so bindings refresh. OnSave validates the
 * input, applies package gating and quality clamping, then inserts or updates the row in a
 * transaction. It then creates the output folder, publishes CCTVSttingsSentEvent and closes with
 * OK. Errors appear through ShowAlertMessage in the host named by CCTV_SETTINGS_DIALOG_HOST.
 */
using Accord.Video.DirectShow;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Microsoft.AppCenter.Analytics;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    public class CCTVSettingsViewModel : BindableBase, IDialogAware
    {
        LibVLC libVLC;
        MediaPlayer webcamMediaPlayer;
        /// <summary>
        /// Host identifier passed to both the alert dialog and the package-limit dialog, so both
        /// target the same dialog host.
        /// </summary>
        private const string CCTV_SETTINGS_DIALOG_HOST = "CCTVSettingsDialogHost";
        private const int PACKAGE_SMART = 4; // package id for SMART tier

        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        private readonly IDialogService _dialogService;

        private string _title = "ตั้งค่าเชิ่อมต่อกล้องวงจรปิด";
        private ObservableCollection<CCTVSetting> _cctvList;
        private CCTVSetting _selectedCCTV;
        private List<StringData> _recordTypeList;
        private List<string> _cameraModes;
        private List<string> _webCamList;
        private StringData _selectedRecordType;
        VideoView _vlcPlayer;
        private bool _isLoading;
        private bool _isUpdate;
        private bool _isTest;
        /// <summary>
        /// Copied from Utility.Instance in LoadData; OnSave reads package_info.cctv_enable from it
        /// to decide whether an enabled camera may be saved.
        /// </summary>
        private UserPackageBalancesData _packageBalance;

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref this._title, value); }
        }
        public ObservableCollection<CCTVSetting> CCTVList
        {
            get { return _cctvList; }
            set
            {
                SetProperty(ref this._cctvList, value);
            }
        }
        public CCTVSetting SelectedCCTV
        {
            get { return _selectedCCTV; }
            set
            {
                SetProperty(ref this._selectedCCTV, value);
            }
        }
        public List<StringData> RecordTypeList
        {
            get { return _recordTypeList; }
            set
            {
                SetProperty(ref this._recordTypeList, value);
            }
        }
        public List<string> CameraModes
        {
            get { return _cameraModes; }
            set
            {
                SetProperty(ref this._cameraModes, value);
            }
        }
        public List<string> WebCamList
        {
            get { return _webCamList; }
            set
            {
                SetProperty(ref this._webCamList, value);
            }
        }
        public StringData SelectedRecordType
        {
            get { return _selectedRecordType; }
            set
            {
                SetProperty(ref this._selectedRecordType, value);
            }
        }
        public VideoView VlcPlayer
        {
            get { return _vlcPlayer; }
            set
            {
                SetProperty(ref this._vlcPlayer, value);
            }
        }
        /// <summary>
        /// Turned on and off by ShowLoading and HideLoading; LoadData clears it on both its success
        /// and its failure path.
        /// </summary>
        public bool isLoading
        {
            get { return _isLoading; }
            set
            {
                SetProperty(ref this._isLoading, value);
            }
        }

        /// <summary>
        /// Set in OnDialogOpened from the presence of an "isUpdate" key in the dialog parameters;
        /// the key's value is never read.
        /// </summary>
        public bool isUpdate
        {
            get { return _isUpdate; }
            set
            {
                SetProperty(ref this._isUpdate, value);
            }
        }
        /// <summary>
        /// Set to true by OnTest only when the selected camera is enabled; nothing in this class
        /// sets it back to false.
        /// </summary>
        public bool isTest
        {
            get { return _isTest; }
            set
            {
                SetProperty(ref this._isTest, value);
            }
        }
        public UserPackageBalancesData PackageBalance
        {
            get { return _packageBalance; }
            set
            {
                SetProperty(ref this._packageBalance, value);
            }
        }

        #region DialogClose event
        public event Action<IDialogResult> RequestClose;
        #endregion
        public DelegateCommand SaveCommand { get; private set; }
        public DelegateCommand TestCommand { get; private set; }
        public DelegateCommand ShowHistoryCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand DeleteCommand { get; private set; }
        public DelegateCommand JumpToRecordFolderCommand { get; private set; }
        public DelegateCommand BrowseFolderCommand { get; private set; }
        public DelegateCommand ToggleEnableCommand { get; private set; }
        public DelegateCommand ToggleShowLiveCameraCommand { get; private set; }
        public DelegateCommand HelpCommand { get; private set; }

        /// <summary>
        /// Commands are created here, before LoadData has set SelectedCCTV, so the handlers that
        /// read SelectedCCTV depend on the dialog having loaded first.
        /// </summary>
        public CCTVSettingsViewModel(IEventAggregator ea, IDialogService dialogService,
            IShopsRepository repository)
        {
            this._ea = ea;
            this._repository = repository;
            this._dialogService = dialogService;

            CCTVList = new ObservableCollection<CCTVSetting>();
            SaveCommand = new DelegateCommand(OnSave);
            TestCommand = new DelegateCommand(OnTest);
            ShowHistoryCommand = new DelegateCommand(OnShowHistory);
            CancelCommand = new DelegateCommand(OnCancel);
            DeleteCommand = new DelegateCommand(OnDelete);
            JumpToRecordFolderCommand = new DelegateCommand(OnJumpToRecordFolder);
            BrowseFolderCommand = new DelegateCommand(OnBrowseFolder);
            ToggleEnableCommand = new DelegateCommand(OnToggleEnable);
            HelpCommand = new DelegateCommand(OnHelp);
            ToggleShowLiveCameraCommand = new DelegateCommand(OnToggleShowLiveCameraCommand);
        }

        private void OnToggleShowLiveCameraCommand()
        {
            // The same object stays selected, so raising SelectedCCTV by name makes bound controls
            // re-read it and show the flipped flag.
            SelectedCCTV.showLiveCamera = !SelectedCCTV.showLiveCamera;
            RaisePropertyChanged("SelectedCCTV");
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        private void OnToggleEnable()
        {
            SelectedCCTV.isEnable = !SelectedCCTV.isEnable;
            // Disabling a camera also turns live view off; enabling leaves showLiveCamera as it
            // was.
            if (!SelectedCCTV.isEnable) { SelectedCCTV.showLiveCamera = false; }
            RaisePropertyChanged("SelectedCCTV");
        }

        private void OnTest()
        {
            // The LibVLC core is initialised only for an enabled camera. The URL check below runs
            // for disabled cameras too, and alerts only in IPCam mode with a blank address.
            if (SelectedCCTV.isEnable)
            {
                LibVLCSharp.Shared.Core.Initialize();
                isTest = true;
            }

            if (string.IsNullOrWhiteSpace(SelectedCCTV.address) && SelectedCCTV.mode == "IPCam")
            { ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), "กรุณาระบุ URL"); return; }
        }

        private void OnShowHistory()
        {
            var data = new DialogParameters();
            _dialogService.ShowDialogSafe("CCTVHistoryView", data, r => { });
        }

        private void OnJumpToRecordFolder()
        {
        }

        private void OnHelp()
        {
            Utility.OpenUrl("https://www.youtube.com/watch?v=GsaDiD3xXbU");
        }

        private void OnBrowseFolder()
        {
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The chosen folder is not used as is: a fixed records subfolder and the current
                // DBName are appended. For example, choosing D:\Video gives D:\Video\<records
                // folder>\<DBName>. OnSave creates the folder later.
                SelectedCCTV.outputPath = Path.Combine(folderBrowserDialog.SelectedPath, "OBLAREX-Records", Utility.Instance.SolveNorettings.DBName);
                RaisePropertyChanged("SelectedCCTV");
            }
        }

        /// <summary>
        /// Because this is async void, callers cannot observe failure. Every exception, including
        /// the rethrow from the database step, lands in the outer catch and is shown as an alert
        /// while the dialog stays open.
        /// </summary>
        private async void OnSave()
        {
            try
            {
                // An enabled camera needs a name, an attached webcam in WebCam mode or an address
                // in IPCam mode, and an output path; the first missing item alerts and stops the
                // save.
                if (SelectedCCTV.isEnable)
                {
                    if (string.IsNullOrWhiteSpace(SelectedCCTV.name))
                    { ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), "กรุณาระบุชื่อกล้องวงจร"); return; }
                    else if (SelectedCCTV.mode == "WebCam")
                    {
                        // The name must exactly equal the name of a DirectShow video input device
                        // attached now; on a miss WebCamList is rebuilt so the user can pick from
                        // the current devices.
                        var enumerator = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                        bool isFoundWebCam = false;
                        foreach (FilterInfo device in enumerator)
                        {
                            if (SelectedCCTV.name == device.Name)
                            { isFoundWebCam = true; }
                        }
                        if (!isFoundWebCam)
                        {
                            InitialCameraModeData();
                            ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), "WebCam not found"); return;
                        }
                    }
                    if (string.IsNullOrWhiteSpace(SelectedCCTV.address) && SelectedCCTV.mode == "IPCam")
                    { ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), "กรุณาระบุ URL กล้องวงจร"); return; }
                    if (string.IsNullOrWhiteSpace(SelectedCCTV.outputPath))
                    { ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), "กรุณาระบุ ที่อยู่ปลายทางสำหรับเก็บข้อมูล"); return; }
                }
                else
                {
                    // A disabled camera is not rejected for empty fields; placeholders are filled
                    // in so it can still be stored.
                    if (string.IsNullOrWhiteSpace(SelectedCCTV.name)) { SelectedCCTV.name = "CCTV01"; }
                    if (string.IsNullOrWhiteSpace(SelectedCCTV.address)) { SelectedCCTV.address = "-"; }
                    if (string.IsNullOrWhiteSpace(SelectedCCTV.outputPath)) { SelectedCCTV.outputPath = "-"; }
                }

                //Package gating: smart package — block enabling CCTV (null = offline, fail open)
                if (SelectedCCTV.isEnable && PackageBalance != null
                    && !PackageBalance.package_info.cctv_enable)
                {
                    await Utility.Instance.ShowLimitPackageDialogAsync(
                        "กรุณาอัพเกรดแพคเกจ เพื่อใช้งานความสามารถ CCTV",
                        "อัพเกรดแพคเกจ", CCTV_SETTINGS_DIALOG_HOST,
                        result => { if (result) Utility.OpenUrl("https://vendor.example/core/package"); });
                    return;
                }

                // Forces quality into 20..100: 150 becomes 100, 10 becomes 20, and 50 is kept.
                // Because the lower branch uses <=, a value of 20 is simply rewritten as 20.
                if (SelectedCCTV.quality > 100)
                {
                    SelectedCCTV.quality = 100;
                }
                else if (SelectedCCTV.quality <= 20)
                {
                    SelectedCCTV.quality = 20;
                }
                // In WebCam mode the stored address is the device name that was just checked
                // against the attached devices.
                if (SelectedCCTV.mode == "WebCam")
                {
                    SelectedCCTV.address = SelectedCCTV.name;
                }

                // A blank _id marks a record that was never stored. The Guid is assigned before
                // the insert so the row and SelectedCCTV carry the same key.
                bool isNew = string.IsNullOrWhiteSpace(SelectedCCTV._id);
                if (isNew) { SelectedCCTV._id = Guid.NewGuid().ToString(); }
                try
                {
                    // The insert or update and the commit share one transaction; if either throws,
                    // Commit is skipped and the using block disposes the transaction.
                    using (IDbTransaction trans = SQLiteHelper.Instance.GetDBTransaction())
                    {
                        if (isNew)
                            await SQLiteHelper.Instance.AddCCTV(SelectedCCTV, trans);
                        else
                            await SQLiteHelper.Instance.UpdateCCTV(SelectedCCTV, trans);
                        trans.Commit();
                    }
                }
                catch
                {
                    // A new record that was not stored gets its empty _id back, so the next save inserts it.
                    if (isNew) { SelectedCCTV._id = null; }
                    throw;
                }

                // The folder is created only after the row is committed, so a failed save creates
                // no folder.
                if (!Directory.Exists(SelectedCCTV.outputPath)) { Directory.CreateDirectory(SelectedCCTV.outputPath); }

                // Subscribers to CCTVSttingsSentEvent are notified before the dialog closes; the
                // 500 ms delay falls between publishing and closing.
                _ea.GetEvent<CCTVSttingsSentEvent>().Publish();
                await Task.Delay(500);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            catch (Exception ex)
            {
                ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private void OnDelete() { }

        /// <summary>
        /// Lets callers fire an alert without awaiting it. Any error from showing the dialog is
        /// swallowed, so a failed alert never breaks the command that raised it.
        /// </summary>
        private async void ShowAlertMessage(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", CCTV_SETTINGS_DIALOG_HOST, null);
            }
            catch (Exception){ }
        }

        #region Analytics
        static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("CCTVSettingsView", new Dictionary<string, string> { { "EventAction", eventAction } });
        }
        static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("CCTVSettingsView", new Dictionary<string, string> { { "EventAction", "Navigate" } });
        }
        #endregion

        //IDialogAware Members
        public bool CanCloseDialog()
        {
            return true;
        }
        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// OnDialogOpened starts this without awaiting it, so only its own catch handles its
        /// failures; that catch hides the loading state and leaves earlier values in place.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                ShowLoading();
                PackageBalance = Utility.Instance.PackageBalance; //cached from gate check (null if offline)
                await Task.Delay(500);
                var cctvList = await SQLiteHelper.Instance.GetCCTVList();
                CCTVList = new ObservableCollection<CCTVSetting>(cctvList);
                // Only one record type, with value "1", is offered, and it is always the selected
                // one.
                RecordTypeList = new List<StringData> {
                    new StringData {
                        name = "เมื่อสินค้าลงตะกร้าและปิดการขายสำเร็จ",
                        value = "1"
                    }
                };
                SelectedRecordType = RecordTypeList[0];
                // Only the first stored camera is edited. When none is stored, a default is built
                // with no _id, so OnSave will insert it as new.
                if (CCTVList?.Count > 0)
                {
                    SelectedCCTV = CCTVList[0];
                }
                else
                {
                    SelectedCCTV = new CCTVSetting
                    {
                        isEnable = false,
                        mode = "IPCam",
                        name = "CCTV01",
                        username = "",
                        password = ""
                    };
                }
                InitialCameraModeData();
                UpdateUI();
                HideLoading();
            }
            catch (Exception)
            {
                HideLoading();
            }
        }

        public void UpdateUI()
        {
            RaisePropertyChanged("SelectedCCTV");
        }

        /// <summary>
        /// Rebuilds both lists from scratch. WebCamList holds the names of the DirectShow video
        /// input devices attached right now and is empty when there are none.
        /// </summary>
        void InitialCameraModeData()
        {
            CameraModes = new List<string> { "IPCam", "WebCam" };
            var enumerator = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            WebCamList = new List<string>();
            foreach (FilterInfo device in enumerator)
            {
                WebCamList.Add(device.Name);
            }
        }

        /// <summary>
        /// Sets the title with the app version, records whether an update was requested, then
        /// starts LoadData unawaited. This catch sees only errors from these synchronous steps, and
        /// it waits 300 ms before showing the alert.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodInfo.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            try
            {
                Title = "DialogTitleCCTV".Translate() + " v" + Utility.Instance.Version;
                isUpdate = parameters.ContainsKey("isUpdate");
                LoadData();
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                await Task.Delay(300);
                ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }
    }
}
