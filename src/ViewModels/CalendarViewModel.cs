/*
 * Dialog view model for picking a date. OnDialogOpened copies Title, CurrentDate, EndDate and Type
 * from the dialog parameters. After that, setting CurrentDate or EndDate closes the dialog with OK
 * and returns only CurrentDate.
 */
using LibVLCSharp.Shared;
using Microsoft.AppCenter.Analytics;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace solbeto.ViewModels
{
    public class CalendarViewModel : BindableBase, IDialogAware
    {
        #region Constructor and Variable
        /// <summary>
        /// While true, OnSave returns early, so changing a date does not close the dialog. Nothing
        /// in this class sets it.
        /// </summary>
        internal bool IsInitializing;

        private string _title = "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private string _type;
        public string Type
        {
            get { return _type; }
            set { SetProperty(ref _type, value); }
        }

        private DateTime _currentDate;
        public DateTime CurrentDate
        {
            get { return _currentDate; }
            // OnSave runs on every set, even when the value is unchanged.
            set { SetProperty(ref _currentDate, value); OnSave(); }
        }

        private DateTime _endDate = DateTime.Now;
        public DateTime EndDate
        {
            get { return _endDate; }
            // Changing EndDate also closes the dialog, but the result carries CurrentDate, not
            // EndDate.
            set { SetProperty(ref _endDate, value); OnSave(); }
        }


        public CalendarViewModel()
        {

        }
        #endregion

        private void OnSave()
        {
            if (this.IsInitializing)
            {
                return;
            }

            DialogParameters parameters = new DialogParameters();
            parameters.Add("CurrentDate", CurrentDate);
            // The null-conditional call skips the close when nothing has subscribed to
            // RequestClose.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
        }

        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("CalendarView", new Dictionary<string, string> {
                { "EventAction", "Navigate" }
            });
        }

        #region IDialogAware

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
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}" + "\n");
            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }
            if (parameters.ContainsKey("CurrentDate"))
            {
                // This setter runs OnSave, so the dialog closes here with the passed date unless
                // IsInitializing is true.
                CurrentDate = parameters.GetValue<DateTime>("CurrentDate");
            }
            if (parameters.ContainsKey("EndDate"))
            {
                EndDate = parameters.GetValue<DateTime>("EndDate");
            }
            if (parameters.ContainsKey("Type"))
            {
                Type = parameters.GetValue<string>("Type");
            }
            SendTrackNavigateAnlytics();
        }
        #endregion
    }
}
