using Accord.Video.DirectShow;
using PelteVo.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Dialog for the AI camera classifier settings: the camera, the start and auto-add switches
    /// and the suggestion panel. Training and the detection boundaries open their own dialogs;
    /// these use the shared recognition engine, so it is created first, as the sale screen does.
    /// Saving writes the edited fields onto the file as it is stored then, so the boundaries, zoom
    /// and counts those dialogs saved meanwhile are kept.
    /// </summary>
    public class ImageClassifierSettingsViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Alerts from this dialog open in the DialogHost with this identifier in the view.
        /// </summary>
        private const string IMAGE_CLASSIFIER_SETTINGS_DIALOG_HOST = "ImageClassifierSettingsDialogHost";

        private readonly IDialogService _dialogService;
        private readonly IEventAggregator _ea;

        private string _title = "ตั้งค่ากล้อง AI";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private ImageClassifierSetting _setting;
        public ImageClassifierSetting Setting
        {
            get { return _setting; }
            set { SetProperty(ref _setting, value); }
        }

        private List<string> _cameraModes;
        public List<string> CameraModes
        {
            get { return _cameraModes; }
            set { SetProperty(ref _cameraModes, value); }
        }

        private List<string> _webCamList;
        public List<string> WebCamList
        {
            get { return _webCamList; }
            set { SetProperty(ref _webCamList, value); }
        }

        /// <summary>The values AICameraSuggestionViewModel maps to an image stretch.</summary>
        public List<string> SuggestionImageAspectList { get; } = new List<string> { "Uniform", "CropCenter", "Fill" };

        public DelegateCommand SaveCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand TrainCommand { get; private set; }
        public DelegateCommand SetBoundriesCommand { get; private set; }

        public event Action<IDialogResult> RequestClose;

        public ImageClassifierSettingsViewModel(IDialogService dialogService, IEventAggregator ea)
        {
            _dialogService = dialogService;
            _ea = ea;
            SaveCommand = new DelegateCommand(OnSave);
            CancelCommand = new DelegateCommand(OnCancel);
            TrainCommand = new DelegateCommand(OnTrain);
            SetBoundriesCommand = new DelegateCommand(OnSetBoundries);
        }

        private async void OnTrain()
        {
            await Task.Run(() => PelteVo.ImageRecognitionEngine.Initialize(_ea));
            _dialogService.ShowDialog("ImageClassifierTrainingView", new DialogParameters(), r => { });
        }

        private async void OnSetBoundries()
        {
            await Task.Run(() => PelteVo.ImageRecognitionEngine.Initialize(_ea));
            _dialogService.ShowDialog("ImageClassifierTestingView", new DialogParameters(), r => { });
        }

        private void OnSave()
        {
            try
            {
                // An enabled camera needs what the camera code opens it by: the device name of a
                // WebCam, the URL of an IPCam.
                if (Setting.isEnable && Setting.mode == "WebCam" && string.IsNullOrWhiteSpace(Setting.name))
                { ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), "กรุณาระบุชื่อกล้อง"); return; }
                if (Setting.isEnable && Setting.mode == "IPCam" && string.IsNullOrWhiteSpace(Setting.address))
                { ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), "กรุณาระบุ URL กล้อง"); return; }

                var stored = ImageClassifierConfigPersistence.Load() ?? new ImageClassifierSetting();
                stored.isEnable = Setting.isEnable;
                stored.mode = Setting.mode;
                stored.name = Setting.name;
                stored.address = Setting.address;
                stored.autoInit = Setting.autoInit;
                stored.autoAddDetectedProduct = Setting.autoAddDetectedProduct;
                stored.autoAddSkipIfAlreadyInOrder = Setting.autoAddSkipIfAlreadyInOrder;
                stored.previewRotate180 = Setting.previewRotate180;
                stored.suggestionImageAspect = Setting.suggestionImageAspect;
                stored.suggestionPanelHeightFull = Setting.suggestionPanelHeightFull;
                stored.suggestionPanelHeightCompact = Setting.suggestionPanelHeightCompact;
                stored.previewIntervalMs = Setting.previewIntervalMs;
                stored.enableDiagnostics = Setting.enableDiagnostics;

                // Save also hands the values to a running recognition engine.
                if (!ImageClassifierConfigPersistence.Save(stored))
                {
                    ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), "Save failed");
                    return;
                }
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ImageClassifierSettings save failed");
                ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private async void ShowAlertMessage(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", IMAGE_CLASSIFIER_SETTINGS_DIALOG_HOST);
            }
            catch (Exception) { }
        }

        #region IDialogAware
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            try
            {
                Setting = ImageClassifierConfigPersistence.Load() ?? new ImageClassifierSetting();
                // The video input devices are listed each time the dialog opens, so a camera
                // plugged in later appears on the next opening.
                CameraModes = new List<string> { "IPCam", "WebCam" };
                var webCams = new List<string>();
                foreach (FilterInfo device in new FilterInfoCollection(FilterCategory.VideoInputDevice))
                {
                    webCams.Add(device.Name);
                }
                WebCamList = webCams;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ImageClassifierSettings load failed");
                ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }
        #endregion
    }
}
