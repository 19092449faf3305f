/*
 * Backs a dialog that shows and extends the MA expiry date stored in application settings. The
 * constructor loads the stored date, and every change to the date recomputes BalanceDate as whole
 * days from now until expiry. OnLoginAdmin sets isAdmin by checking the typed password against a
 * BCrypt hash, and the flag is exposed for binding. Changes are kept in memory until SaveCommand
 * writes the date back to settings.
 */
using BCrypt.Net;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using solbeto.Helper;
using solbeto.Model;
using System.Windows.Controls;
using solbeto.Extensions;

namespace solbeto.ViewModels
{
    public class ManageMAViewModel : BindableBase, IDialogAware
    {
        #region Proterties

        private string _title= "ต่ออายุ MA";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private readonly IDialogService _dialogService;

        private string _password;
        public string Password
        {
            get { return _password; }
            set { SetProperty(ref _password, value); }
        }

        private bool  _isAdmin;
        public bool isAdmin
        {
            get { return _isAdmin; }
            set { SetProperty(ref _isAdmin, value); }
        }

        private DateTime _maExpireDate;
        public DateTime MAExpireDate
        {
            get { return _maExpireDate; }
            set { SetProperty(ref _maExpireDate, value); }
        }

        /// <summary>
        /// Whole days until MAExpireDate, truncated toward zero by the int cast: 2.9 days left
        /// gives 2, and a date 1.5 days past gives -1.
        /// </summary>
        private int _balanceDate;
        public int BalanceDate
        {
            get { return _balanceDate; }
            set { SetProperty(ref _balanceDate, value); }
        }

        DelegateCommand _setMAExpireDateCommand;   
        public DelegateCommand SetMAExpireDateCommand =>
                _setMAExpireDateCommand ?? (_setMAExpireDateCommand = new DelegateCommand(OnSetMAExpireDate));

        /// <summary>
        /// Opens CalendarView with the current expiry, type "limit" and an end date five years from
        /// now; on OK it reads back "CurrentDate" and recomputes BalanceDate. Cancel changes
        /// nothing.
        /// </summary>
        private void OnSetMAExpireDate()
        {
            var p = new DialogParameters();
            p.Add("CurrentDate", MAExpireDate);
            p.Add("Type", "limit");
            p.Add("EndDate", DateTime.Now.AddYears(5));
            _dialogService.ShowDialogSafe("CalendarView", p, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    try
                    {
                    DateTime currentDate = r.Parameters.GetValue<DateTime>("CurrentDate");
                    MAExpireDate = currentDate;
                    BalanceDate = (int)(MAExpireDate - DateTime.Now).TotalDays;
                    }
                    catch (Exception e)
                    {
                    }
                }
            });
        }

        DelegateCommand _loginAdminCommand;
        public DelegateCommand LoginAdminCommand =>
                _loginAdminCommand ?? (_loginAdminCommand = new DelegateCommand(OnLoginAdmin));
        /// <summary>
        /// An empty or whitespace password returns at once without touching isAdmin, so an earlier
        /// successful login stays in effect.
        /// </summary>
        private void OnLoginAdmin()
        {
            if (String.IsNullOrWhiteSpace(Password))
            {
                return;
            }

            string hash_password = "$2a$11$5RUmfk1Ozb44YD9ja//NA.SLt2H2Ysny4fGnZ5/c0UzR8aWoZY9tu";
            try
            {
                // EnhancedVerify pre-hashes the password with SHA384 before the bcrypt comparison,
                // so it matches only hashes made in that same mode; a wrong password yields false.
                isAdmin = BCrypt.Net.BCrypt.EnhancedVerify(Password, hash_password, HashType.SHA384);
            }
            catch (System.IO.FileLoadException)
            {
                Serilog.Log.Warning("BCrypt.Net-Next library blocked by Application Control policy.");
                isAdmin = false;
            }
        }

        DelegateCommand _addOneYearCommand;   
        public DelegateCommand AddOneYearCommand =>
                _addOneYearCommand ?? (_addOneYearCommand = new DelegateCommand(OnAddOneYear));

        /// <summary>
        /// Adds 360 days to the current expiry, whatever it is, and each press adds another 360.
        /// </summary>
        private void OnAddOneYear()
        {
            MAExpireDate = MAExpireDate.AddDays(360);
            BalanceDate = (int)(MAExpireDate - DateTime.Now).TotalDays;
        }

        DelegateCommand _saveCommand;   
        public DelegateCommand SaveCommand =>
                _saveCommand ?? (_saveCommand = new DelegateCommand(ExecuteSaveCommand));

        /// <summary>
        /// DateTime.ToString uses the current culture, and inititalData reads the value back with
        /// DateTime.Parse under the current culture, so both must run under the same culture for
        /// the date to round-trip.
        /// </summary>
        private void ExecuteSaveCommand()
        {
            Properties.Settings.Default["MAExpireDate"] = MAExpireDate.ToString();
            Properties.Settings.Default.Save(); // Saves settings in application configuration file
        }

        #endregion

        #region Constructor

        public ManageMAViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;

            inititalData();
        }

        #endregion

        #region New Methods

        /// <summary>
        /// If the setting is missing or cannot be parsed, the exception is caught, MAExpireDate
        /// stays default(DateTime) and BalanceDate stays 0.
        /// </summary>
        private void inititalData()
        {
            try
            {
                string date_str = Properties.Settings.Default["MAExpireDate"].ToString();
                MAExpireDate = DateTime.Parse(date_str);
                BalanceDate = (int)(MAExpireDate - DateTime.Now).TotalDays;
            }

            catch (Exception e)
            {
            }
        }

        #endregion

        #region Dialog Window

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }


        public void OnDialogClosed()
        {

        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
        }

        #endregion
    }
}
