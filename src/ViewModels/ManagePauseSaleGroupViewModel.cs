/*
 * Backs a dialog that creates or edits a pause-sale group, which has a name and one color from a
 * fixed palette. OnDialogOpened enters edit mode when a "PauseSaleGroup" parameter is passed and
 * prefills the name and color; otherwise it sets up creation. OnSave writes the group inside a
 * database transaction, commits, publishes ManagePauseSaleGroupSettingsSentEvent and closes,
 * returning the group and an action of "create" or "update". OnDelete does no database work; it
 * only closes with action "delete" for the caller to handle.
 */
using Microsoft.AppCenter.Analytics;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using solbeto.Extensions;

namespace solbeto.ViewModels
{
    public class ManagePauseSaleGroupViewModel : BindableBase, IDialogAware
    {
        private readonly IEventAggregator _ea;
        #region Properties

        private string _title;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private string _saveButtonText;
        public string SaveButtonText
        {
            get { return _saveButtonText; }
            set { SetProperty(ref _saveButtonText, value); }
        }

        /// <summary>
        /// Setting the name re-evaluates SaveCommand, so Save is enabled only while the name holds
        /// non-whitespace text.
        /// </summary>
        private string _groupName;
        public string GroupName
        {
            get { return _groupName; }
            set
            {
                SetProperty(ref _groupName, value);
                SaveCommand.RaiseCanExecuteChanged();
            }
        }

        private ObservableCollection<string> _colorGroupList;
        public ObservableCollection<string> ColorGroupList
        {
            get { return _colorGroupList; }
            set { SetProperty(ref _colorGroupList, value); }
        }

        private string _selectedColorGroup;

        public string SelectedColorGroup
        {
            get { return _selectedColorGroup; }
            set { SetProperty(ref _selectedColorGroup, value); }
        }

        private bool  _isUpdate;
        public bool isUpdate
        {
            get { return _isUpdate; }
            set { SetProperty(ref _isUpdate, value); }
        }

        /// <summary>
        /// Set on every save attempt: true when no color is chosen, false once one is.
        /// </summary>
        private bool  _isColorRequire;
        public bool isColorRequire
        {
            get { return _isColorRequire; }
            set { SetProperty(ref _isColorRequire, value); }
        }

        /// <summary>
        /// Group passed in for editing; OnSave copies its _id into the updated group.
        /// </summary>
        private PauseSaleGroup selectedPauseSaleGroup;

        public PauseSaleGroup SelectedPauseSaleGroup
        {
            get { return selectedPauseSaleGroup; }
            set { SetProperty(ref selectedPauseSaleGroup, value); }
        }



        #endregion
        #region Commands
        DelegateCommand _deleteCommand;
        public DelegateCommand DeleteCommand =>
            _deleteCommand ?? (_deleteCommand = new DelegateCommand(OnDelete));

        DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        DelegateCommand _saveCommand;
        public DelegateCommand SaveCommand =>
        _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave, OnCanSave));

        #endregion
        #region Constructor
        public ManagePauseSaleGroupViewModel( IEventAggregator ea)
        {
            _ea = ea;
        }

      

        #endregion

        #region Commands Methods
        private void OnDelete()
        {
            DialogParameters outPar = new DialogParameters();
            outPar.Add("action", "delete");
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, outPar));
        }

        private void OnCancel()
        {
            // Closes with Cancel and no parameters, so the caller receives no group or action.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private bool OnCanSave()
        {
            return !string.IsNullOrWhiteSpace(GroupName);
        }

        /// <summary>
        /// A missing color stops the save before any transaction is opened.
        /// </summary>
        private async void OnSave()
        {
            isColorRequire = string.IsNullOrWhiteSpace(SelectedColorGroup);
            if(string.IsNullOrWhiteSpace(SelectedColorGroup))
            {
                return;
            }

            IDbTransaction trans = PauseSaleHelper.InstanceOBLAREX.GetDBTransaction();
            try
            {
                PauseSaleGroup pauseSaleGroup;
                // Edit mode builds a new object that carries the existing _id; create mode builds
                // one without it.
                if (isUpdate)
                {
                    pauseSaleGroup = new PauseSaleGroup()
                    {
                        _id = SelectedPauseSaleGroup._id,
                        name = GroupName,
                        color = SelectedColorGroup
                    };
                }
                else
                {
                    pauseSaleGroup = new PauseSaleGroup()
                    {
                        name = GroupName,
                        color = SelectedColorGroup
                    };
                }


                //save pause sale
                if (isUpdate)
                {
                    await PauseSaleHelper.InstanceOBLAREX.UpdatePauseSaleGroup(pauseSaleGroup, trans);
                }
                else
                {
                    await PauseSaleHelper.InstanceOBLAREX.AddPauseSaleGroup(pauseSaleGroup, trans);
                }

                // Commit runs only after the add or update call has completed.
                trans.Commit();

                //trigger reload data
                await Task.Delay(500);
                // After a 500 ms wait, subscribers are told to reload, and then the dialog closes
                // with its result.
                _ea.GetEvent<ManagePauseSaleGroupSettingsSentEvent>().Publish();

                DialogParameters outPar = new DialogParameters();
                outPar.Add("PauseSaleGroup", pauseSaleGroup);
                outPar.Add("action", isUpdate ? "update" : "create");
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, outPar));
            }
            catch (Exception e)
            {
                // On any failure the transaction is rolled back and the dialog stays open, with no
                // message shown.
                trans.TryRollback(null);
            }
        }
        #endregion

        #region New Methods

        /// <summary>
        /// Sends one App Center "Navigate" event for this view; called on each open.
        /// </summary>
        static private void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("ManagePauseSaleGroupView", new Dictionary<string, string> {
                { "EventAction", "Navigate" }
            });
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

        /// <summary>
        /// The palette is rebuilt on every open. In edit mode the stored color is matched with a
        /// case-sensitive Equals, so a stored "#ee504a" matches nothing in a palette holding
        /// "#EE504A"; no color is then preselected, and Save asks for one.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {

            Log.Information(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            
            try
            {
                List<string> colorList = new List<string>() { "#fd9d09", "#1392d1", "#36a886", "#a0772d", "#613cea", "#EE504A", "#d74993", "#5f77f1", "#fe4a4b" };
                ColorGroupList = new ObservableCollection<string>(colorList);

                if (parameters.ContainsKey("PauseSaleGroup"))
                {
                    Title = "แก้ไขชื่อกลุ่ม";
                    SaveButtonText = "แก้ไข";
                    isUpdate = true;
                    SelectedPauseSaleGroup = parameters.GetValue<PauseSaleGroup>("PauseSaleGroup");
                    GroupName = SelectedPauseSaleGroup.name;

                    int index = ColorGroupList.ToList().FindIndex(color =>
                        color.Equals(SelectedPauseSaleGroup.color)
                    );

                    if(index > -1)
                    {
                        SelectedColorGroup = ColorGroupList[index];
                    }
                    

                }
                else
                {
                    Title = "สร้างชื่อกลุ่ม";
                    SaveButtonText = "สร้าง";
                }

                SendTrackNavigateAnlytics();
            }
            catch (Exception e)
            {
            }

        }
        #endregion
    }
}
