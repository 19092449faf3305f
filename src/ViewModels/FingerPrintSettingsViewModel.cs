/*
 * Drives a ZK fingerprint scanner inside a Prism dialog: it switches the feature on or off in
 * saved settings, enrolls staff fingerprints as template files recorded in SQLite, and lists and
 * deletes them. ConnectDevice opens the device, reads the image size and starts DoCapture on a
 * background task. That loop raises OnFingerprintCaptured with a grayscale image and matches each
 * captured template against every stored file. EnrollPrint saves whatever template the loop last
 * left in CapTmp, so a finger must have been scanned before enrolling. OnDisconnect, also run when
 * the dialog closes, stops the loop before closing the device. FpList, loaded from SQLite on open,
 * is the list both matching paths read.
 */
using libzkfpcsharp;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace solbeto.ViewModels
{
    public class FingerPrintSettingsViewModel : BindableBase, IDialogAware
    {
        #region Fields

        private const string FINGER_PRINT_SETTINGS_DIALOG_HOST = "FingerPrintSettingsDialogHost";
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        /// <summary>
        /// SDK wrapper through which initialize, open, acquire, close and finalize calls all go;
        /// the capture task and the UI thread share it.
        /// </summary>
        private zkfp fpInstance = new zkfp();
        private int iFid = 1;
        /// <summary>
        /// Latest captured template, overwritten by every successful acquire in DoCapture and read
        /// by EnrollPrint.
        /// </summary>
        private byte[] CapTmp = new byte[2048];
        /// <summary>
        /// Passed by ref to AcquireFingerprint: it holds the buffer capacity going in and receives
        /// the template length coming out.
        /// </summary>
        private int cbCapTmp = 2048;
        private bool bIdentify = true;
        /// <summary>
        /// Three 2048-byte buffers, allocated afresh on every ConnectDevice.
        /// </summary>
        private byte[][] RegisterTmps = new byte[REGISTER_FINGER_COUNT][];
        /// <summary>
        /// Folder for template files, one per local database name; each file is named "&lt;staff
        /// code&gt;.fp" and the folder is created on demand before enrolling.
        /// </summary>
        private String filePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\fg\\" + Utility.Instance.SolveNorettings.DBName;

        /// <summary>
        /// Raw 8-bit image of width * height bytes, sized in ConnectDevice before the capture loop
        /// starts.
        /// </summary>
        private byte[] FPBuffer;
        // The number of fingerprints that will be registered when a staff's fingerprints are enrolled.
        private const int REGISTER_FINGER_COUNT = 3;
        // A handle to the fingerprint template database.
        private System.IntPtr _templateDB;

        /// <summary>
        /// The width of the captured fingerprint image.
        /// Determined by the fingerprint scanner device.
        /// </summary>
        private int mfpWidth;

        /// <summary>
        /// The height of the captured fingerprint image.
        /// Determined by the fingerprint scanner device.
        /// </summary>
        private int mfpHeight;

        /// <summary>
        /// A new source is created on every ConnectDevice; OnDisconnect cancels it to stop the
        /// loop.
        /// </summary>
        private System.Threading.CancellationTokenSource _cancellationTokenSource;
        private System.Threading.Tasks.Task _captureTask;

        // An event that fires when a fingerprint is captured on the scanner.
        public event Action<BitmapImage> OnFingerprintCaptured;
        #endregion

        #region Properties

        private bool _isLoading;
        public bool isLoading
        {
            get => _isLoading;
            set
            {
                SetProperty(ref _isLoading, value);
            }
        }

        private List<FingerPrint> _fpList;
        public List<FingerPrint> FpList
        {
            get => _fpList;
            set
            {
                SetProperty(ref _fpList, value);
            }
        }

        /// <summary>
        /// Bound copy of FpList, refilled by Clear followed by AddRange after every change so the
        /// view sees the current rows.
        /// </summary>
        public ObservableCollection<FingerPrint> FpCollection { get; set; } = new ObservableCollection<FingerPrint>();
        public event Action<IDialogResult> RequestClose;

        private string _title = "ตั้งค่าเชิ่อมต่อกล้องวงจรปิด";
        public string Title
        {
            get => _title;
            set
            {
                SetProperty(ref _title, value);
            }
        }
        private bool _showFp;
        public bool ShowFp
        {
            get => _showFp;
            set
            {
                SetProperty(ref _showFp, value);
            }
        }

        private bool _inited;
        public bool Inited
        {
            get => _inited;
            set
            {
                SetProperty(ref _inited, value);
            }
        }

        private bool _isIdentify;
        public bool IsIdentify
        {
            get => _isIdentify;
            set
            {
                SetProperty(ref _isIdentify, value);
            }
        }

        private bool _isOpenEnrollPrintDialog;
        /// <summary>
        /// Shows the enrollment dialog; ShowEnrollDialog sets it, while cancelling or a successful
        /// enroll clears it.
        /// </summary>
        public bool isOpenEnrollPrintDialog
        {
            get => _isOpenEnrollPrintDialog;
            set
            {
                SetProperty(ref _isOpenEnrollPrintDialog, value);
            }
        }

        private int _listLen;
        public int ListLen
        {
            get => _listLen;
            set
            {
                SetProperty(ref _listLen, value);
            }
        }

        private String _nameText;
        public String NameText
        {
            get => _nameText;
            set
            {
                SetProperty(ref _nameText, value);
            }
        }

        private String _encryptionText;
        public String EncryptionText
        {
            get => _encryptionText;
            set
            {
                SetProperty(ref _encryptionText, value);
            }
        }

        private String _pathText;
        public String PathText
        {
            get => _pathText;
            set
            {
                SetProperty(ref _pathText, value);
            }
        }


        private bool _isEnableFingerPrint;
        public bool isEnableFingerPrint
        {
            get => _isEnableFingerPrint;
            set
            {
                SetProperty(ref _isEnableFingerPrint, value);
            }
        }

        private bool _isOpenEnrollPrintErrorDialog;
        /// <summary>
        /// Set by EnrollPrint when it refuses to save; cancelling or a later successful enroll
        /// clears it.
        /// </summary>
        public bool isOpenEnrollPrintErrorDialog
        {
            get => _isOpenEnrollPrintErrorDialog;
            set
            {
                SetProperty(ref _isOpenEnrollPrintErrorDialog, value);
            }
        }

        private String _enrollCallBackDialog;
        /// <summary>
        /// Holds the refusal code, "SFFAE" or "FAE", so the view can show which duplicate was
        /// found.
        /// </summary>
        public String enrollCallBackDialog
        {
            get => _enrollCallBackDialog;
            set
            {
                SetProperty(ref _enrollCallBackDialog, value);
            }
        }
        #endregion

        #region Commands

        public DelegateCommand SaveCommand { get; private set; }
        public DelegateCommand TestCommand { get; private set; }
        public DelegateCommand ToggleEnableCommand { get; private set; }
        public DelegateCommand ToggleShowFpCommand { get; private set; }
        public DelegateCommand DisconnectCommand { get; private set; }
        public DelegateCommand ClearCommand { get; private set; }

        public DelegateCommand EnrollDialogCommand { get; private set; }
        public DelegateCommand EnrollCommand { get; private set; }
        public DelegateCommand EnrollIgnoreAllCommand { get; private set; }
        public DelegateCommand CancelEnrollCommand { get; private set; }

        public DelegateCommand<FingerPrint> DeleteFpCommand { get; private set; }


        private readonly IDialogService _dialogService;

        #endregion
        public FingerPrintSettingsViewModel(IEventAggregator ea, IDialogService dialogService, IShopsRepository repository)
        {

            _ea = ea;
            _repository = repository;

            _dialogService = dialogService;
            Inited = false;
            isOpenEnrollPrintErrorDialog = false;
            isOpenEnrollPrintDialog = false;
            IsIdentify = true;
            SaveCommand = new DelegateCommand(OnSave);
            TestCommand = new DelegateCommand(OnTest);
            ToggleEnableCommand = new DelegateCommand(OnToggleButton);
            ToggleShowFpCommand = new DelegateCommand(OnToggleShowFp);
            DisconnectCommand = new DelegateCommand(OnDisconnect);
            ClearCommand = new DelegateCommand(OnClear);

            EnrollDialogCommand = new DelegateCommand(SelectStaff);
            // An empty ignore list makes EnrollPrint apply both duplicate checks.
            EnrollCommand = new DelegateCommand(() => OnEnrollPrint(new List<String>()));
            // Ignoring both codes makes EnrollPrint save even if the staff code already has a file
            // or the print matches a stored one.
            EnrollIgnoreAllCommand = new DelegateCommand(() => OnEnrollPrint(new List<String>() { "FAE", "SFFAE" }));
            CancelEnrollCommand = new DelegateCommand(OnCancelEnrollPrint);
            DeleteFpCommand = new DelegateCommand<FingerPrint>(OnDeleteFingerPrint);
            // The toggle starts from the saved settings, so the view reflects the persisted state.
            isEnableFingerPrint = Utility.Instance.SolveNorettings.isEnableFingerPrint;
        }

        /// <summary>
        /// Asks for confirmation first; a null fingerprint does nothing after Yes. Otherwise it
        /// deletes the row and file, then reloads the list synchronously through Result and
        /// refreshes the count and collection.
        /// </summary>
        private async void OnDeleteFingerPrint(FingerPrint fp)
        {
            MessageBoxResult result = System.Windows.MessageBox.Show("DialogConfirmDeleteFingerPrintContent".Translate(),
                                          "DialogConfirmBtn".Translate(),
                                          MessageBoxButton.YesNo,
                                          MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    if (fp != null)
                    {
                        await DeleteFingerPrints(fp);

                        FpList = GetFingerPrints().Result;
                        ListLen = FpList.Count;
                        FpCollection.Clear();
                        FpCollection.AddRange(FpList);
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Flips the flag, copies it into the shared settings object and persists it without
        /// waiting for the write.
        /// </summary>
        private void OnToggleButton()
        {
            isEnableFingerPrint = !isEnableFingerPrint;
            Utility.Instance.SolveNorettings.isEnableFingerPrint = isEnableFingerPrint;
            SaveSettings();
        }


        /// <summary>
        /// Acts on EnrollPrint's code. "OK" means a new file was written, so a row is added. "OKO"
        /// means an existing file was overwritten, so no row is added. Any other code returns early
        /// and leaves the dialogs as EnrollPrint set them. Example: code A12, no A12.fp and no
        /// matching print gives "OK" and a row {name, A12, filePath\A12.fp}.
        /// </summary>
        private async void OnEnrollPrint(List<String> ignore)
        {
            try
            {
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }

                String result = EnrollPrint(EncryptionText, ignore);

                if (result != "OK" && result != "OKO")
                {
                    return;
                }

                if (result == "OK")
                {
                    await AddFingerPrints(new FingerPrint() { name = NameText, encryption = EncryptionText, path = filePath + "\\" + EncryptionText + ".fp" });
                }

                FpList = GetFingerPrints().Result;
                ListLen = FpList.Count;
                FpCollection.Clear();
                FpCollection.AddRange(FpList);

                isOpenEnrollPrintErrorDialog = false;
                isOpenEnrollPrintDialog = false;

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error: " + ex.Message);
            }
        }

        private void OnCancelEnrollPrint()
        {
            isOpenEnrollPrintErrorDialog = false;
            isOpenEnrollPrintDialog = false;
        }

        /// <summary>
        /// Does nothing while the feature is off; otherwise flips visibility and refills the
        /// collection from FpList.
        /// </summary>
        private void OnToggleShowFp()
        {
            if (isEnableFingerPrint)
            {
                ShowFp = !ShowFp;
                FpCollection.Clear();
                FpCollection.AddRange(FpList);
                
            }
        }

        /// <summary>
        /// Restarts the scanner: OnDisconnect stops any running loop and closes the device, then
        /// device 0 is opened with a new loop. Inited is set only after ConnectDevice returns. Any
        /// exception, such as a failed OpenDevice, shows the device-not-found message and leaves
        /// the dialog closed.
        /// </summary>
        public void ShowEnrollDialog(Staff staff)
        {
            try
            {
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                OnDisconnect();
                InitDevices();
                ConnectDevice(0);
                Inited = true;
                OnClear();
                isOpenEnrollPrintDialog = true;
                NameText = staff.firstname + " " + staff.lastname;
                // The staff code becomes the template file name and the stored encryption value.
                EncryptionText = staff.code;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("DeviceNotFoundError".Translate());
            }
        }

        /// <summary>
        /// Loads staff, drops those whose code equals an existing fingerprint's encryption, and
        /// shows the "StaffView" dialog with the rest. An OK result with a selected staff opens
        /// enrollment; exceptions are swallowed.
        /// </summary>
        private async void SelectStaff()
        {
            try
            {
                DialogParameters parameters = new DialogParameters();
                List<Staff> staffList;
                List<Staff> staList = await _repository.LoadStaffListAsync(true);
                staffList = staList;

                foreach (FingerPrint fp in FpList)
                {
                    // Removes only the first staff with that code for each fingerprint.
                    var result = staffList.FirstOrDefault(x => x.code == fp.encryption);

                    if (result != null)
                    {
                        staffList.Remove(result);
                    }
                }

                parameters.Add("StaffList", staffList.ToList());

                this._dialogService.ShowDialogSafe("StaffView", parameters, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        Staff staff = r.Parameters.GetValue<Staff>("SelectedStaff");

                        if (staff != null)
                        {
                            ShowEnrollDialog(staff);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Persists settings, then closes the dialog with a Cancel result.
        /// </summary>
        private void OnSave()
        {
            SaveSettings();
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Connects only if not already connected; matches are then reported by the capture loop,
        /// not by this method.
        /// </summary>
        private void OnTest()
        {
            try
            {
                if (!Inited)
                {
                    InitDevices();
                    ConnectDevice(0);
                    Inited = true;
                }

                System.Windows.MessageBox.Show("ลองสแกนนิ้วดู");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Device is not found");
            }
        }

        /// <summary>
        /// Initializes the SDK and reads the device count; errors are swallowed, so a missing
        /// device surfaces later when ConnectDevice calls OpenDevice.
        /// </summary>
        public void InitDevices()
        {
            try
            {
                int ret = fpInstance.Initialize();

                if (zkfp.ZKFP_ERR_OK == ret)
                {
                    int nCount = fpInstance.GetDeviceCount();

                    if (nCount > 0)
                    {
                        for (int i = 1; i <= nCount; i++)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// If the device does not open, the method throws before the image size is read or the
        /// capture loop is started.
        /// </summary>
        public void ConnectDevice(int deviceIndex)
        {
            int ret = fpInstance.OpenDevice(deviceIndex);

            if (zkfp.ZKFP_ERR_OK != ret)
            {
                throw new InvalidOperationException("OpenDevice failed: " + ret);
            }

            int count = 1;

            for (int i = 0; i < REGISTER_FINGER_COUNT; i++)
            {
                RegisterTmps[i] = new byte[2048];
                zkfp2.DBAdd(_templateDB, count, RegisterTmps[i]);
            }

            // Parameters 1 and 2 are read into width and height as 4-byte values. size is reset to
            // 4 between calls because GetParameters takes it by ref. Example: 300 x 400 gives a
            // 120000-byte FPBuffer.
            byte[] paramValue = new byte[4];
            int size = 4;

            fpInstance.GetParameters(1, paramValue, ref size);
            zkfp2.ByteArray2Int(paramValue, ref mfpWidth);
            size = 4;
            fpInstance.GetParameters(2, paramValue, ref size);
            zkfp2.ByteArray2Int(paramValue, ref mfpHeight);
            FPBuffer = new byte[mfpWidth * mfpHeight];
            _cancellationTokenSource = new System.Threading.CancellationTokenSource();
            // The same token goes to Task.Run, so a cancel before the task starts skips the loop
            // entirely.
            _captureTask = System.Threading.Tasks.Task.Run(() => DoCapture(_cancellationTokenSource.Token), _cancellationTokenSource.Token);

            // DoCapture and EnrollPrint pass this handle to DBMatch.
            _templateDB = zkfp2.DBInit();
            String name = fpInstance.devSn;

        }

        /// <summary>
        /// Polls the scanner about every 100 ms until cancelled. On a capture it raises the image
        /// event and compares CapTmp with every stored template file. Any exception ends the loop
        /// silently, including cancellation during the delay or the dispatcher call.
        /// </summary>
        private void DoCapture(System.Threading.CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Restores full capacity, because the previous acquire left the last
                    // template's length here.
                    cbCapTmp = 2048;
                    int ret = fpInstance.AcquireFingerprint(FPBuffer, CapTmp, ref cbCapTmp);

                    if (ret == zkfp.ZKFP_ERR_OK)
                    {
                        BitmapImage bitmapImg = ConvertToBitmapImage(FPBuffer, mfpWidth, mfpHeight);
                        OnFingerprintCaptured?.Invoke(bitmapImg);

                        // Files listed in the database but absent on disk are skipped.
                        foreach (FingerPrint Fp in FpList)
                        {
                            if (!System.IO.File.Exists(Fp.path))
                            {
                                continue;
                            }

                            byte[] filedata = System.IO.File.ReadAllBytes(Fp.path);

                            int match = zkfp2.DBMatch(_templateDB, filedata, CapTmp);

                            // A positive score counts as a match, and each matching file shows its
                            // own message.
                            if (match > 0)
                            {
                                // run dialog on ui thread                
                                System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show("พบลายนิ้วมือในระบบ : " + Fp.name), System.Windows.Threading.DispatcherPriority.Normal, token);
                            }
                        }
                    }

                    Task.Delay(100, token).Wait(); // wait before next capture
                }

            }
            catch (OperationCanceledException)
            {
                // Task cancelled
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Builds an 8-bit indexed bitmap whose palette maps index i to RGB(i, i, i), giving a
        /// grayscale image. It copies the raw bytes into the locked bits, encodes a BMP into memory
        /// and loads it as a WPF image.
        /// </summary>
        private BitmapImage ConvertToBitmapImage(byte[] buffer, int width, int height)
        {
            Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
            System.Drawing.Imaging.ColorPalette cp = bmp.Palette;

            for (int i = 0; i < 256; i++)
            {
                cp.Entries[i] = Color.FromArgb(i, i, i);
            }
            bmp.Palette = cp;

            var bmpData = bmp.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                                        System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                        System.Drawing.Imaging.PixelFormat.Format8bppIndexed);

            System.Runtime.InteropServices.Marshal.Copy(buffer, 0, bmpData.Scan0, buffer.Length);
            bmp.UnlockBits(bmpData);

            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                ms.Seek(0, System.IO.SeekOrigin.Begin);

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays valid after the
                // using block disposes the stream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = ms;
                bitmapImage.EndInit();
                // Freezing lets an image built on the capture task be used by handlers on the UI
                // thread.
                bitmapImage.Freeze();

                return bitmapImage;
            }
        }

        /// <summary>
        /// Releases the SDK; it does not close the device or stop the capture loop.
        /// </summary>
        public void FreeMemory()
        {
            int ret = fpInstance.Finalize();
        }

        /// <summary>
        /// Saves CapTmp as this code's file. It checks in order: an existing file for the code
        /// gives "SFFAE", then a match with any stored template gives "FAE"; each check can be
        /// skipped through ignore. It returns "OKO" if a file was overwritten, "OK" if created and
        /// "E" on any exception. Example: ignore {"FAE","SFFAE"} with an existing file overwrites
        /// it and returns "OKO".
        /// </summary>
        public String EnrollPrint(String fileName, List<String> ignore)
        {

            try
            {
                byte[] fpCapture = CapTmp;
                int fpCapSize = cbCapTmp;

                bool match = false;

                // Every stored file is compared even after a match is found; match only records
                // whether any score was positive.
                foreach (FingerPrint Fp in FpList)
                {
                    if (System.IO.File.Exists(Fp.path))
                    {
                        byte[] filedata = System.IO.File.ReadAllBytes(Fp.path);

                        int result = zkfp2.DBMatch(_templateDB, filedata, fpCapture);

                        if (result > 0)
                        {
                            match = true;
                        }
                    }
                }

                if (System.IO.File.Exists(filePath + "\\" + fileName + ".fp") && !ignore.Contains("SFFAE"))
                {
                    enrollCallBackDialog = "SFFAE";
                    isOpenEnrollPrintErrorDialog = true;

                    return "SFFAE";
                }

                if (match && !ignore.Contains("FAE"))
                {
                    enrollCallBackDialog = "FAE";
                    isOpenEnrollPrintErrorDialog = true;
                    return "FAE";
                }

                // Checked again because the first check is skipped when "SFFAE" is ignored; this
                // tells an overwrite from a new file.
                bool fileExisted = System.IO.File.Exists(filePath + "\\" + fileName + ".fp");

                System.IO.File.WriteAllBytes(filePath + "\\" + fileName + ".fp", fpCapture);

                if (fileExisted)
                {
                    return "OKO";
                }

                return "OK";

            }
            catch (Exception ex)
            {
                return "E";
            }
        }

        /// <summary>
        /// Invoking with null tells listeners to clear the displayed image.
        /// </summary>
        public void OnClear()
        {
            OnFingerprintCaptured?.Invoke(null);
        }

        /// <summary>
        /// Cancels and then waits so the loop is no longer using the device when it is closed. The
        /// device is closed and finalized only if Inited, and Inited is cleared only when both
        /// calls succeed. Exceptions, including ones rethrown by Wait, are swallowed.
        /// </summary>
        public void OnDisconnect()
        {
            try
            {
                _cancellationTokenSource?.Cancel();
                _captureTask?.Wait();

                if (Inited)
                {
                    int ret = fpInstance.CloseDevice();

                    if (ret == zkfp.ZKFP_ERR_OK)
                    {
                        ret = fpInstance.Finalize();

                        if (ret == zkfp.ZKFP_ERR_OK)
                        {
                            Inited = false;
                            ReInitializeInstance();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Resets bIdentify to true after a successful disconnect.
        /// </summary>
        private void ReInitializeInstance()
        {
            bIdentify = true;
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        /// <summary>
        /// Sets the loading flag, loads FpList synchronously, waits 500 ms, then sets the count.
        /// FpCollection is not filled here; OnToggleShowFp fills it.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                ShowLoading();

                FpList = GetFingerPrints().Result;

                await Task.Delay(500);

                ListLen = FpList.Count;

                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
            }
        }


        #region IDialogAware Implementation
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Stops capture and releases the scanner whenever the dialog closes.
        /// </summary>
        public void OnDialogClosed()
        {
            OnDisconnect();
        }

        /// <summary>
        /// Logs the method and type names, then starts loading the fingerprint list without waiting
        /// for it.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Serilog.Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");
            try
            {
                LoadData();
            }
            catch (Exception ex)
            {
                await Task.Delay(300);
            }
        }

        /// <summary>
        /// Save the settings to sqlite
        /// </summary>

        public async void SaveSettings()
        {
            // Writes the shared settings object to SQLite; callers of this async void method do
            // not wait for it.
            await SQLiteHelper.Instance.Update(Utility.Instance.SolveNorettings, null);
        }

        /// <summary>
        /// Nothing is saved if no transaction is available. The transaction is committed only after
        /// the add succeeds, and errors are shown in a message box.
        /// </summary>
        public async Task AddFingerPrints(FingerPrint fp)
        {
            System.Data.IDbTransaction trans = SQLiteHelper.InstanceCustoms.GetDBTransaction();

            try
            {
                if (trans != null)
                {
                    await SQLiteHelper.InstanceCustoms.AddFingerPrints(fp, trans);
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error: " + ex.Message);
            }

        }

        /// <summary>
        /// The row is deleted and committed before the file is removed, so the file stays if the
        /// database delete fails. A null _id throws and is reported like any other error.
        /// </summary>
        public async Task DeleteFingerPrints(FingerPrint fp)
        {
            System.Data.IDbTransaction trans = SQLiteHelper.InstanceCustoms.GetDBTransaction();

            try
            {
                if (trans != null)
                {
                    await SQLiteHelper.InstanceCustoms.DeleteFingerPrints(fp._id.Value, trans);
                    trans.Commit();

                    if (File.Exists(fp.path))
                    {
                        File.Delete(fp.path);
                    }

                }

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error: " + ex.Message);
            }

        }

        /// <summary>
        /// Turns a null result into an empty list and reports errors before returning an empty
        /// list, so callers always receive a non-null list.
        /// </summary>
        public async Task<List<FingerPrint>> GetFingerPrints()
        {

            try
            {
                List<FingerPrint> res = await SQLiteHelper.InstanceCustoms.GetFingerPrintsList();

                if (res != null)
                {
                    return res;
                }
                else
                {

                    return new List<FingerPrint>();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error: " + ex.Message);

                return new List<FingerPrint>();
            }



        }
        #endregion
        #region Tracking

        /// <summary>
        /// Sends an App Center event named "FingerPrintSettingsView" with the given action as its
        /// EventAction property.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("FingerPrintSettingsView", new Dictionary<string, string>
            {
                    { "EventAction", eventAction }
            });
        }

        /// <summary>
        /// Same event name, with EventAction fixed to "Navigate".
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("FingerPrintSettingsView", new Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            });
        }

        #endregion
    }
}
