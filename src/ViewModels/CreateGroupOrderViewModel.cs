/*
 * Backs a Prism dialog that creates, edits or deletes a product group. OnDialogOpened picks the
 * mode: a "ProductGroup" parameter switches to update mode and preloads the name and colour from
 * it; otherwise the dialog creates a new group. Save and delete each run one SQLite transaction,
 * commit, then close the dialog with OK. On failure they roll back and leave the dialog open with
 * no message. A save result carries the written ProductGroup and an "action" of "update" or
 * "create" for the caller.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using System.Windows.Controls;
using Serilog;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using solbeto.Model;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace solbeto.ViewModels
{
    public class CreateGroupOrderViewModel : BindableBase, IDialogAware
    {
        private readonly IEventAggregator _ea;

        private string _title;
        private string _saveButtonText;
        private string _groupName;
        private ObservableCollection<string> _colorGroupList;
        private string _selectedColorGroup;
        private bool _isUpdate;
        /// <summary>
        /// OnSave sets this true when no colour is chosen and false otherwise; it is the only
        /// feedback for a missing colour.
        /// </summary>
        private bool _isColorRequire;

        private ProductGroup _selectedProductGroup;
        private DelegateCommand _deleteCommand;
        private DelegateCommand _cancelCommand;
        private DelegateCommand _saveCommand;

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                SetProperty(ref this._title, value);
            }
        }
        public string SaveButtonText
        {
            get
            {
                return _saveButtonText;
            }
            set
            {
                SetProperty(ref this._saveButtonText, value);
            }
        }
        public string GroupName
        {
            get
            {
                return _groupName;
            }
            set
            {
                SetProperty(ref this._groupName, value);
                // Reading SaveCommand here creates it on first use and re-evaluates OnCanSave, so
                // Save is enabled only while the name holds non-blank text.
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
        public ObservableCollection<string> ColorGroupList
        {
            get
            {
                return _colorGroupList;
            }
            set
            {
                SetProperty(ref this._colorGroupList, value);
            }
        }
        public string SelectedColorGroup
        {
            get
            {
                return _selectedColorGroup;
            }
            set
            {
                SetProperty(ref this._selectedColorGroup, value);
            }
        }
        public bool isUpdate
        {
            get
            {
                return _isUpdate;
            }
            set
            {
                SetProperty(ref this._isUpdate, value);
            }
        }
        public bool isColorRequire
        {
            get
            {
                return _isColorRequire;
            }
            set
            {
                SetProperty(ref this._isColorRequire, value);
            }
        }
        public ProductGroup SelectedProductGroup
        {
            get
            {
                return _selectedProductGroup;
            }
            set
            {
                SetProperty(ref this._selectedProductGroup, value);
            }
        }

        #region DialogClose event
        public event Action<IDialogResult> RequestClose;

        #endregion

        /// <summary>
        /// Each command is built on first access and then reused; SaveCommand pairs OnSave with
        /// OnCanSave.
        /// </summary>
        public DelegateCommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new DelegateCommand(OnDelete));
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave, OnCanSave));

        public CreateGroupOrderViewModel(IEventAggregator ea)
        {
            this._ea = ea;
        }

        /// <summary>
        /// Deletes by SelectedProductGroup._id, which only OnDialogOpened sets, in update mode. The
        /// OK result carries no parameters, and a failure rolls back and keeps the dialog open.
        /// </summary>
        private async void OnDelete()
        {
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                await SQLiteHelper.Instance.DeleteProductGroupByID(SelectedProductGroup._id, trans);
                trans.Commit();

                var data = new DialogParameters();
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, data));
            }
            catch (Exception)
            {
                trans.TryRollback();
            }
        }
        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
        private bool OnCanSave()
        {
            return !string.IsNullOrWhiteSpace(GroupName);
        }
        private async void OnSave()
        {
            // A missing colour blocks the save even when the name is valid, because OnCanSave
            // checks only the name.
            isColorRequire = string.IsNullOrWhiteSpace(SelectedColorGroup) ? true : false;
            if (string.IsNullOrWhiteSpace(SelectedColorGroup))
            {
                return;
            }

            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                ProductGroup productGroup;
                // Update reuses the existing _id so the repository rewrites that row. Both
                // branches build an object holding only _id, name and color, and that object is
                // what the caller receives.
                if (!isUpdate)
                {
                    productGroup = new ProductGroup()
                    {
                        name = GroupName,
                        color = SelectedColorGroup,
                    };
                }
                else
                {
                    productGroup = new ProductGroup()
                    {
                        _id = SelectedProductGroup._id,
                        name = GroupName,
                        color = SelectedColorGroup,
                    };
                }

                if (isUpdate)
                {
                    await SQLiteHelper.Instance.UpdateProductGroup(productGroup, trans);
                }
                else
                {
                    await SQLiteHelper.Instance.AddProductGroup(productGroup, trans);
                }

                // The commit comes before closing, so the caller only ever receives a group that
                // has been stored.
                trans.Commit();

                var data = new DialogParameters();
                data.Add("ProductGroup", productGroup);
                data.Add("action", isUpdate ? "update" : "create");
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, data));
            }
            catch (Exception)
            {
                trans.TryRollback();
            }
        }

        #region Analytics
        static void SendTrackNavigateAnlytics()
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("CreateGroupOrderView", new Dictionary<string, string> { { "EventAction", "Navigate" } });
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
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodInfo.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            try
            {
                // Nine fixed colours are offered. An existing group's colour is preselected only
                // on an exact, case-sensitive string match: "#EE504A" matches, but "#ee504a" does
                // not and leaves no colour selected.
                var cList = new List<string> { "#fd9d09", "#1392d1", "#36a886", "#a0772d", "#613cea", "#EE504A", "#d74993", "#5f77f1", "#fe4a4b"};

                ColorGroupList = new ObservableCollection<string>(cList);
                // Update mode is chosen by the presence of the key; the group's name and colour
                // then fill the editable fields.
                if (parameters.ContainsKey("ProductGroup"))
                {
                    Title = "แก้ไขชื่อกลุ่ม";
                    SaveButtonText = "แก้ไข";
                    isUpdate = true;
                    SelectedProductGroup = parameters.GetValue<ProductGroup>("ProductGroup");
                    GroupName = SelectedProductGroup.name;
                    var selectIndex = ColorGroupList.ToList().FindIndex(color => color.Equals(SelectedProductGroup.color));
                    if (selectIndex > -1)
                    {
                        SelectedColorGroup = ColorGroupList[selectIndex];
                    }
                }
                else
                {
                    // Create mode leaves isUpdate false and no colour selected, so the user must
                    // pick a colour before a save goes through.
                    Title = "สร้างชื่อกลุ่ม";
                    SaveButtonText = "สร้าง";
                }
                SendTrackNavigateAnlytics();
            }
            catch (Exception)
            {
            }
        }
    }
}
