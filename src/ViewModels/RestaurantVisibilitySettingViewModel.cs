/*
 * Lets the user choose which table groups stay visible in the restaurant view, and set two flags:
 * limit visibility, and remember the last selected group. OnDialogOpened reads the saved
 * restaurantVisibility settings and builds one item per group passed in the "PauseSaleGroups"
 * parameter. Commands then toggle items and flags in memory only. Saving writes everything back
 * into the shared settings, persists it through SQLite, publishes the visible group ids, and
 * closes with OK. Closing without saving discards the edits, because the next open rebuilds the
 * items from the saved settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.DatabaseServices;

namespace solbeto.ViewModels
{
    /// <summary>
    /// One group row. Only IsVisible notifies, so a bound checkbox tracks it, while id, name and
    /// color are set once when the row is built.
    /// </summary>
    public class GroupVisibilityItem : BindableBase
    {
        private bool _isVisible;
        public bool IsVisible
        {
            get { return _isVisible; }
            set { SetProperty(ref _isVisible, value); }
        }
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public string GroupColor { get; set; }
    }

    public class RestaurantVisibilitySettingViewModel : BindableBase, IDialogAware
    {
        private readonly IEventAggregator _ea;

        private string _title = "จำกัดการมองเห็น";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private ObservableCollection<GroupVisibilityItem> _groupVisibilityItems;
        public ObservableCollection<GroupVisibilityItem> GroupVisibilityItems
        {
            get { return _groupVisibilityItems; }
            set { SetProperty(ref _groupVisibilityItems, value); }
        }

        /// <summary>
        /// This count is stored rather than computed. It is refreshed only by
        /// UpdateVisibleGroupsCount, which runs after ToggleVisibilityCommand and on open, so
        /// setting IsVisible another way leaves it stale.
        /// </summary>
        private int _visibleGroupsCount;
        public int VisibleGroupsCount
        {
            get { return _visibleGroupsCount; }
            set { SetProperty(ref _visibleGroupsCount, value); }
        }

        /// <summary>
        /// IsSaving is true for the whole save and is reset in finally, even when saving throws.
        /// </summary>
        private bool _isSaving;
        public bool IsSaving
        {
            get { return _isSaving; }
            set { SetProperty(ref _isSaving, value); }
        }

        private bool _isLimitEnabled;
        public bool IsLimitEnabled
        {
            get { return _isLimitEnabled; }
            set
            {
                // SetProperty returns true only on an actual change. Turning the limit off also
                // clears RememberLastSelectedGroup, while turning it on leaves that flag as it
                // was.
                if (SetProperty(ref _isLimitEnabled, value))
                {
                    if (!value)
                        RememberLastSelectedGroup = false;
                }
            }
        }

        private bool _rememberLastSelectedGroup;
        public bool RememberLastSelectedGroup
        {
            get { return _rememberLastSelectedGroup; }
            set { SetProperty(ref _rememberLastSelectedGroup, value); }
        }

        public event Action<IDialogResult> RequestClose;

        private DelegateCommand _closeCommand;
        /// <summary>
        /// Each command is created lazily on first access and then reused.
        /// </summary>
        public DelegateCommand CloseCommand => _closeCommand ?? (_closeCommand = new DelegateCommand(ExecuteClose));

        private DelegateCommand _saveCommand;
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(async () => await ExecuteSaveAsync()));

        private DelegateCommand<GroupVisibilityItem> _toggleVisibilityCommand;
        public DelegateCommand<GroupVisibilityItem> ToggleVisibilityCommand => _toggleVisibilityCommand ?? (_toggleVisibilityCommand = new DelegateCommand<GroupVisibilityItem>(ExecuteToggleVisibility));

        private DelegateCommand _toggleLimitEnabledCommand;
        public DelegateCommand ToggleLimitEnabledCommand => _toggleLimitEnabledCommand ?? (_toggleLimitEnabledCommand = new DelegateCommand(ExecuteToggleLimitEnabled));

        private DelegateCommand _toggleRememberLastSelectedGroupCommand;
        public DelegateCommand ToggleRememberLastSelectedGroupCommand => _toggleRememberLastSelectedGroupCommand ?? (_toggleRememberLastSelectedGroupCommand = new DelegateCommand(ExecuteToggleRememberLastSelectedGroup));

        public RestaurantVisibilitySettingViewModel(IEventAggregator ea)
        {
            _ea = ea;
            GroupVisibilityItems = new ObservableCollection<GroupVisibilityItem>();
        }

        /// <summary>
        /// A null item is ignored and the count is not touched.
        /// </summary>
        private void ExecuteToggleVisibility(GroupVisibilityItem item)
        {
            if (item != null)
            {
                item.IsVisible = !item.IsVisible;
                UpdateVisibleGroupsCount();
            }
        }

        private void ExecuteToggleLimitEnabled()
        {
            IsLimitEnabled = !IsLimitEnabled;
        }

        private void ExecuteToggleRememberLastSelectedGroup()
        {
            RememberLastSelectedGroup = !RememberLastSelectedGroup;
        }

        private void UpdateVisibleGroupsCount()
        {
            VisibleGroupsCount = GroupVisibilityItems.Count(x => x.IsVisible);
        }

        private void ExecuteClose()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private async Task ExecuteSaveAsync()
        {
            IsSaving = true;

            try
            {
                // Load current OblaRex settings
                var solveNorettings = Utility.Instance.SolveNorettings;
                var extraSettings = solveNorettings.ExtraSettingsObj;

                // Update RestaurantVisibility setting
                extraSettings.restaurantVisibility.isEnabled = IsLimitEnabled;
                extraSettings.restaurantVisibility.rememberLastSelectedGroup = RememberLastSelectedGroup;
                extraSettings.restaurantVisibility.groupVisibility = GroupVisibilityItems.Select(x => new RestGroupVisibilityItem
                {
                    groupId = x.GroupId,
                    isVisible = x.IsVisible
                }).ToList();

                // Save back to SolveNorettings
                solveNorettings.ExtraSettingsObj = extraSettings;
                // If Update throws, no event is published, the dialog stays open, and the
                // exception leaves this method after IsSaving is reset.
                await SQLiteHelper.Instance.Update(solveNorettings);

                var visibleGroupIds = GroupVisibilityItems
                    .Where(x => x.IsVisible)
                    .Select(x => x.GroupId)
                    .ToList();

                _ea.GetEvent<GroupVisibilityChangedEvent>().Publish(visibleGroupIds);

                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            finally
            {
                IsSaving = false;
            }
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Clearing first keeps repeated opens from duplicating rows.
            GroupVisibilityItems.Clear();

            // Load saved settings
            var solveNorettings = Utility.Instance.SolveNorettings;
            var extraSettings = solveNorettings.ExtraSettingsObj;
            var savedSettings = extraSettings.restaurantVisibility;

            // Load the limit enabled flag
            IsLimitEnabled = savedSettings.isEnabled;
            RememberLastSelectedGroup = savedSettings.rememberLastSelectedGroup;

            // Without the parameter, the list stays empty and VisibleGroupsCount is not
            // recalculated.
            if (parameters.ContainsKey("PauseSaleGroups"))
            {
                var pauseSaleGroups = parameters.GetValue<List<PauseSaleGroup>>("PauseSaleGroups");
                var savedGroupVisibility = savedSettings.groupVisibility;

                foreach (var group in pauseSaleGroups)
                {
                    // The "all" and "create" entries are skipped and get no row.
                    if (!group._id.Equals("all") && !group._id.Equals("create"))
                    {
                        var savedItem = savedGroupVisibility?.FirstOrDefault(x => x.groupId == group._id);
                        // A group with no saved entry, or with no saved list at all, defaults to
                        // visible. Only an explicit saved false hides it.
                        bool isVisible = savedItem == null || savedItem.isVisible;

                        GroupVisibilityItems.Add(new GroupVisibilityItem
                        {
                            GroupId = group._id,
                            GroupName = group.name,
                            GroupColor = group.color ?? "#02A3EC",
                            IsVisible = isVisible
                        });
                    }
                }

                UpdateVisibleGroupsCount();
            }
        }
    }
}
