/*
 * Backs a Prism dialog whose only bound state is a title. It keeps the injected event aggregator
 * and shop repository. It implements IDialogAware, so the dialog service can open it and can
 * always close it.
 */
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Windows;

namespace solbeto.ViewModels
{
    public class CCTVTestingViewModel : BindableBase, IDialogAware
    {

        #region Constants

        private const string CCTV_SETTINGS_DIALOG_HOST = "CCTVSettingsDialogHost";
        private const int PACKAGE_SMART = 4;

        #endregion

        #region Fields

        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        #endregion

        #region Properties

        private string _title = "ตั้งค่าเชิ่อมต่อกล้องวงจรปิด";
        /// <summary>
        /// SetProperty raises PropertyChanged only when the new title differs from the stored one.
        /// </summary>
        public string Title
        {
            get => _title;
            set
            {
                SetProperty(ref _title, value);
            }
        }

        /// <summary>
        /// The Prism dialog service subscribes to this event, and invoking it with a result closes
        /// the dialog; no member of this class invokes it.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        #endregion

        #region CommandName

        #endregion



        #region Constructor

        public CCTVTestingViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;


        }

        #endregion

        #region Overridden Methods

        public void OnDialogOpened(IDialogParameters parameters)
        {


        }

        /// <summary>
        /// Returning true lets the dialog close whenever the user or the service asks.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }


        #endregion



        #region Navigation
        #endregion

    }
}
