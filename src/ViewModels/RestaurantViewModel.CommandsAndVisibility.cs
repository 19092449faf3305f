/*
 * Exposes the restaurant screen's commands as lazily created Prism DelegateCommands, each cached
 * in its backing field on first read so bindings always get the same instance, and holds the
 * handlers for table hiding, group visibility and layout sheets. Hiding, unhiding and sheet
 * changes follow one sequence: change the TablePositions dictionary, re-announce the hidden count,
 * persist with SaveLayoutSettings(true), then refresh PauseSaleListCollectionView and bump
 * PositionUpdateCounter so the cards redraw. Group filtering and counting read
 * restaurantVisibility from the shared settings object and treat the reserved group ids "all" and
 * "create" specially. Settings edits are written back by reassigning ExtraSettingsObj and awaiting
 * SQLiteHelper.Instance.Update.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Constant;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using solbeto.Converter;

namespace solbeto.ViewModels
{
    public partial class RestaurantViewModel : BindableBase, IDialogAware
    {
        public DelegateCommand CloseDialogCommand => _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(OnCloseDialog));

        /// <summary>
        /// Always reports Cancel to the dialog host; if no handler is attached to RequestClose, the
        /// null-conditional call makes this a no-op.
        /// </summary>
        void OnCloseDialog()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        public DelegateCommand ToggleClientOrderSoundCommand => _toggleClientOrderSoundCommand ?? (_toggleClientOrderSoundCommand = new DelegateCommand(OnToggleClientOrderSound));

        /// <summary>
        /// Being async void, this handler has no caller that could observe a failure, so the whole
        /// body is wrapped and any exception is only logged.
        /// </summary>
        async void OnToggleClientOrderSound()
        {
            try
            {
                // Toggle trạng thái
                IsEnableClientOrderSound = !IsEnableClientOrderSound;

                // Cập nhật settings
                var settings = SolveNorettings.ExtraSettingsObj;
                // If the database update below throws, IsEnableClientOrderSound stays flipped in
                // memory while the stored setting keeps its old value.
                settings.isEnableClientOrderSound = IsEnableClientOrderSound;
                // The edited object is assigned back to ExtraSettingsObj so the change goes
                // through that property's setter before the record is saved.
                SolveNorettings.ExtraSettingsObj = settings;

                // Lưu vào database
                await SQLiteHelper.Instance.Update(SolveNorettings);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Set, increase and decrease all call OnEditTableTimeLimit and differ only in the argument
        /// they pass: 0, 1 or -1.
        /// </summary>
        public DelegateCommand SetTableTimeLimitCommand => _setTableTimeLimitCommand ?? (_setTableTimeLimitCommand = new DelegateCommand(() => OnEditTableTimeLimit(0)));
        public DelegateCommand IncreaseTableTimeLimitCommand => _increaseTableTimeLimitCommand ?? (_increaseTableTimeLimitCommand = new DelegateCommand(() => OnEditTableTimeLimit(1)));
        public DelegateCommand DecreaseTableTimeLimitCommand => _decreaseTableTimeLimitCommand ?? (_decreaseTableTimeLimitCommand = new DelegateCommand(() => OnEditTableTimeLimit(-1)));

        #region Event command PauseSale

        public DelegateCommand<PauseSale> SelectedPauseSaleCommand =>
          _selectedPauseSaleCommand
          ?? (_selectedPauseSaleCommand = new DelegateCommand<PauseSale>(async (pauseSale) =>
          {
              // Any exception from OnSelectedPauseSale is caught and discarded here, so it never
              // reaches the dispatcher and is not logged.
              try
              {
                  await OnSelectedPauseSale(pauseSale);
              }
              catch (Exception)
              {
              }
          }));

        public DelegateCommand<PauseSale> OnLongPressedPauseSaleCommand =>
          _onLongPressedPauseSaleCommand
          ?? (_onLongPressedPauseSaleCommand = new DelegateCommand<PauseSale>(OnLongPressedPauseSale));

        public DelegateCommand<PauseSale> ChooseActionPauseSaleCommand =>
          _chooseActionPauseSaleCommand
          ?? (_chooseActionPauseSaleCommand = new DelegateCommand<PauseSale>(OnChooseActionPauseSale));

        /// <summary>
        /// ObservesProperty re-queries OnCanPayment each time SelectedPauseSale raises
        /// PropertyChanged, so the payment button follows the selection without a manual
        /// RaiseCanExecuteChanged.
        /// </summary>
        public DelegateCommand PaymentCommand
          => _paymentCommand
          ?? (_paymentCommand = new DelegateCommand(OnPayment, OnCanPayment).ObservesProperty(() => SelectedPauseSale));

        public DelegateCommand SplitPaymentNormalCommand =>
            _splitPaymentNormalCommand
            ?? (_splitPaymentNormalCommand = new DelegateCommand(OnSplitPaymentNormal));

        public DelegateCommand SplitPaymentWithSubTableCommand =>
            _splitPaymentWithSubTableCommand
            ?? (_splitPaymentWithSubTableCommand = new DelegateCommand(OnSplitPaymentWithSubTable));

        public DelegateCommand<PauseSale> OpenSubTableSplitPaymentCommand =>
            _openSubTableSplitPaymentCommand
            ?? (_openSubTableSplitPaymentCommand = new DelegateCommand<PauseSale>(OnOpenSubTableSplitPayment));

        public DelegateCommand ManageGroupActionCommand =>
            _manageGroupActionCommand
            ?? (_manageGroupActionCommand = new DelegateCommand(OnManageGroupAction));

        public DelegateCommand OpenVisibilitySettingCommand => _openVisibilitySettingCommand ?? (_openVisibilitySettingCommand = new DelegateCommand(OnOpenVisibilitySetting));

        public DelegateCommand PrintInvoiceCommand =>
          _printInvoiceCommand
          ?? (_printInvoiceCommand = new DelegateCommand(OnPrintInvoice));

        public DelegateCommand PrintInvoiceMutipleActionCommand =>
          _printInvoiceMutipleActionCommand
          ?? (_printInvoiceMutipleActionCommand = new DelegateCommand(OnPrintInvoiceMutipleAction));

        public DelegateCommand EditPauseSaleCommand =>
          _editPauseSaleCommand
          ?? (_editPauseSaleCommand = new DelegateCommand(OnEditPauseSale));

        public DelegateCommand MovePauseSaleCommand =>
          _movePauseSaleCommand
          ?? (_movePauseSaleCommand = new DelegateCommand(OnMovePauseSaleAction));

        public DelegateCommand PrintKitchenCommand =>
          _printKitchenCommand
          ?? (_printKitchenCommand = new DelegateCommand(OnPrintKitchen));

        public DelegateCommand MergePauseSaleCommand =>
          _mergePauseSaleCommand
          ?? (_mergePauseSaleCommand = new DelegateCommand(OnMergePauseSaleAction));

        public DelegateCommand RemovePauseSaleCommand =>
          _removePauseSaleCommand
          ?? (_removePauseSaleCommand = new DelegateCommand(OnRemovePauseSale));

        public DelegateCommand MessageTicketCommand => _messageTicketCommand ?? (_messageTicketCommand = new DelegateCommand(OnMessageTicket));

        /// <summary>
        /// Priority and Issue both go through OnHandleAlertStatusPauseSale, differing only in the
        /// ActionKitchenType value; both pass false as the second argument.
        /// </summary>
        public DelegateCommand PriorityPauseSaleCommand =>
          _priorityPauseSaleCommand
          ?? (_priorityPauseSaleCommand = new DelegateCommand(() => OnHandleAlertStatusPauseSale(ActionKitchenType.Priority.Value, false)));

        public DelegateCommand IncreaseCellWidthCommand => _increaseCellWidthCommand ?? (_increaseCellWidthCommand = new DelegateCommand(OnIncreaseCellWidth));
        public DelegateCommand DecreaseCellWidthCommand => _decreaseCellWidthCommand ?? (_decreaseCellWidthCommand = new DelegateCommand(OnDecreaseCellWidth));
        public DelegateCommand IncreaseCellHeightCommand => _increaseCellHeightCommand ?? (_increaseCellHeightCommand = new DelegateCommand(OnIncreaseCellHeight));
        public DelegateCommand DecreaseCellHeightCommand => _decreaseCellHeightCommand ?? (_decreaseCellHeightCommand = new DelegateCommand(OnDecreaseCellHeight));
        public DelegateCommand SetCustomCellSizeCommand => _setCustomCellSizeCommand ?? (_setCustomCellSizeCommand = new DelegateCommand(OnSetCustomCellSize));

        public DelegateCommand IssuePauseSaleCommand =>
          _issuePauseSaleCommand
          ?? (_issuePauseSaleCommand = new DelegateCommand(() => OnHandleAlertStatusPauseSale(ActionKitchenType.Issue.Value, false)));

        public DelegateCommand ClearPauseSaleStatusCommand => _clearPauseSaleStatusCommand
      ?? (_clearPauseSaleStatusCommand = new DelegateCommand(() => OnHandleClearAlertStatusPauseSale()));

        public DelegateCommand RefreshCommand => _refreshCommand
      ?? (_refreshCommand = new DelegateCommand(OnRefresh));

        public DelegateCommand ResetStatusFilterCommand => _resetStatusFilterCommand ?? (_resetStatusFilterCommand = new DelegateCommand(OnResetStatusFilter));

        /// <summary>
        /// Relies on StatusList[0] being the no-filter entry; with a null or empty list the current
        /// SelectedStatus is left unchanged.
        /// </summary>
        private void OnResetStatusFilter()
        {
            // Reset về "Không lọc" (item đầu tiên trong StatusList)
            if (StatusList != null && StatusList.Count > 0)
            {
                SelectedStatus = StatusList[0];
            }
        }

        public DelegateCommand CopyOrderAllCommand => _copyOrderAllCommand
      ?? (_copyOrderAllCommand = new DelegateCommand(OnCopyOrderAll));

        #endregion

        #region Layout Mode Handler

        public DelegateCommand<string> SwitchLayoutModeCommand => _switchLayoutModeCommand ?? (_switchLayoutModeCommand = new DelegateCommand<string>(OnSwitchLayoutModeAsync));
        public DelegateCommand<string> ResetTableLayoutCommand => _resetTableLayoutCommand ?? (_resetTableLayoutCommand = new DelegateCommand<string>(OnResetTableLayout));

        // Commands for Designer mode
        public DelegateCommand ToggleDesignerEditModeCommand => _toggleDesignerEditModeCommand ?? (_toggleDesignerEditModeCommand = new DelegateCommand(OnToggleDesignerEditMode));
        public DelegateCommand FitTablesToScreenCommand => _fitTablesToScreenCommand ?? (_fitTablesToScreenCommand = new DelegateCommand(OnFitTablesToScreen));
        public DelegateCommand ZoomInCommand => _zoomInCommand ?? (_zoomInCommand = new DelegateCommand(OnZoomIn));
        public DelegateCommand ZoomOutCommand => _zoomOutCommand ?? (_zoomOutCommand = new DelegateCommand(OnZoomOut));

        public DelegateCommand AddDecoratorCommand => _addDecoratorCommand ?? (_addDecoratorCommand = new DelegateCommand(OnAddDecorator));
        public DelegateCommand<TableLayoutDecorator> EditDecoratorCommand => _editDecoratorCommand ?? (_editDecoratorCommand = new DelegateCommand<TableLayoutDecorator>(OnEditDecorator));
        public DelegateCommand<TableLayoutDecorator> DeleteDecoratorCommand => _deleteDecoratorCommand ?? (_deleteDecoratorCommand = new DelegateCommand<TableLayoutDecorator>(OnDeleteDecorator));

        // Table alignment commands
        public DelegateCommand MoveTableLeftCommand => _moveTableLeftCommand ?? (_moveTableLeftCommand = new DelegateCommand(OnMoveTableLeft, CanMoveTable));
        public DelegateCommand MoveTableRightCommand => _moveTableRightCommand ?? (_moveTableRightCommand = new DelegateCommand(OnMoveTableRight, CanMoveTable));
        public DelegateCommand MoveTableUpCommand => _moveTableUpCommand ?? (_moveTableUpCommand = new DelegateCommand(OnMoveTableUp, CanMoveTable));
        public DelegateCommand MoveTableDownCommand => _moveTableDownCommand ?? (_moveTableDownCommand = new DelegateCommand(OnMoveTableDown, CanMoveTable));
        public DelegateCommand ClearTableSelectionCommand => _clearTableSelectionCommand ?? (_clearTableSelectionCommand = new DelegateCommand(OnClearTableSelection));
        public DelegateCommand SelectAllTablesCommand => _selectAllTablesCommand ?? (_selectAllTablesCommand = new DelegateCommand(OnSelectAllTables));

        /// <summary>
        /// Chọn tất cả bàn hiển thị cho sắp xếp thẳng hàng
        /// </summary>
        private void OnSelectAllTables()
        {
            // With no tables, the method returns before clearing anything, so an existing
            // selection survives.
            if (PauseSaleList == null || PauseSaleList.Count == 0)
                return;

            // Clear any existing selection first
            SelectedTableNos.Clear();
            // Both the multi-selection set and the single-table selection are cleared, so the
            // result is exactly the visible tables and nothing left over.
            ClearTableSelection();

            // Select all visible tables only
            foreach (var pauseSale in PauseSaleList)
            {
                int tableNo = pauseSale.table_no;

                // Check visibility
                bool isHidden = false;
                // A table with no entry in TablePositions counts as visible. Example: tables 1, 2
                // and 3 with only table 2 stored as hidden selects 1 and 3.
                if (TablePositions != null && TablePositions.ContainsKey(tableNo))
                {
                    isHidden = TablePositions[tableNo].IsHidden;
                }

                if (!isHidden)
                {
                    SelectedTableNos.Add(tableNo);
                }
            }

            // The count and flag properties derived from SelectedTableNos are announced by hand
            // here, because filling the set does not notify them.
            RaisePropertyChanged(nameof(SelectedTableNos));
            RaisePropertyChanged(nameof(SelectedTablesCount));
            RaisePropertyChanged(nameof(HasMultipleTablesSelected));
            RaisePropertyChanged(nameof(HasTableSelection));

            // Re-evaluating the align and move commands lets their buttons enable now that several
            // tables may be selected.
            RefreshAlignCommands();
            RefreshMoveCommands();
        }

        // Show hidden tables
        public int HiddenTablesCount
        {
            get
            {
                // With no dictionary the count is 0; otherwise every stored entry with IsHidden
                // counts, including entries for tables that are not in PauseSaleList.
                if (TablePositions == null) return 0;
                int count = 0;
                foreach (var kvp in TablePositions)
                {
                    if (kvp.Value.IsHidden)
                        count++;
                }
                // Computed on each read with no backing field, so bindings only see a new value
                // after RefreshHiddenTablesCount raises the notification.
                return count;
            }
        }

        private void RefreshHiddenTablesCount()
        {
            // Besides the count, re-queries the hide and show-hidden commands, whose CanExecute
            // depends on selection and on the hidden count.
            RaisePropertyChanged(nameof(HiddenTablesCount));
            ((DelegateCommand)HideSelectedTablesCommand)?.RaiseCanExecuteChanged();
            ((DelegateCommand)ShowHiddenTablesDialogCommand)?.RaiseCanExecuteChanged();
        }

        // Hide Selected Tables Command
        public DelegateCommand HideSelectedTablesCommand => _hideSelectedTablesCommand
          ?? (_hideSelectedTablesCommand = new DelegateCommand(OnHideSelectedTables, CanHideSelectedTables));

        private bool CanHideSelectedTables()
        {
            // Hiding is allowed only in designer edit mode, and only with a single selected table
            // or at least one multi-selected table.
            if (!IsDesignerEditMode)
                return false;

            return SelectedTableNo.HasValue || (SelectedTableNos != null && SelectedTableNos.Count > 0);
        }

        private void OnHideSelectedTables()
        {
            if (TablePositions == null)
                TablePositions = new Dictionary<int, TablePosition>();

            // Hide selected table(s) by setting IsHidden = true and ensuring position is saved
            if (SelectedTableNo.HasValue)
            {
                int tableNo = SelectedTableNo.Value;
                // An entry is created first so that a table that was never placed can still be
                // flagged as hidden.
                EnsureTablePosition(tableNo);
                TablePositions[tableNo].IsHidden = true;
                // Ensure position is at origin or valid position
                TablePositions[tableNo].X = 0;
                TablePositions[tableNo].Y = 0;
            }

            // Single and multi selections are both processed; a table in both simply gets the same
            // values twice.
            if (SelectedTableNos != null && SelectedTableNos.Count > 0)
            {
                foreach (int tableNo in SelectedTableNos)
                {
                    EnsureTablePosition(tableNo);
                    TablePositions[tableNo].IsHidden = true;
                    TablePositions[tableNo].X = 0;
                    TablePositions[tableNo].Y = 0;
                }
            }

            // Clear selection first
            ClearTableSelection();
            // Selection is cleared before RefreshHiddenTablesCount so that the hide command is
            // re-evaluated with no selection and turns disabled.
            ClearMultiSelection();

            // Update counts
            RefreshHiddenTablesCount();

            // Save layout
            SaveLayoutSettings(true);

            // Force UI refresh to hide the cards
            PauseSaleListCollectionView?.Refresh();
            // Refreshing the collection view reruns its filter, and incrementing
            // PositionUpdateCounter gives position bindings a changed value to react to.
            PositionUpdateCounter++;
        }

        /// <summary>
        /// Adds a default grid position only for a table without one; existing entries, hidden or
        /// not, are left untouched.
        /// </summary>
        private void EnsureTablePosition(int tableNo)
        {
            if (TablePositions == null)
                TablePositions = new Dictionary<int, TablePosition>();

            if (!TablePositions.ContainsKey(tableNo))
            {
                // Calculate default position based on grid layout
                // Assuming 5 columns per row
                int columnsPerRow = 5;
                // Table numbers are treated as 1-based in five columns. Example: table 7 with
                // CellWidth 250 and CellHeight 150 gives row 1, column 1, so x = 1 * 270 + 20 =
                // 290 and y = 1 * 170 + 20 = 190.
                int row = (tableNo - 1) / columnsPerRow;
                int column = (tableNo - 1) % columnsPerRow;

                // Unlike OnAddTableLayoutSheet, no 250/150 fallback is applied here, so a zero
                // CellWidth places every column at x = 20 + 20 * column.
                double x = column * (CellWidth + 20) + 20; // 20px spacing
                double y = row * (CellHeight + 20) + 20;

                TablePositions[tableNo] = new TablePosition
                {
                    X = x,
                    Y = y,
                    Width = CellWidth,
                    Height = CellHeight,
                    IsHidden = false
                };
            }
        }

        // Show Hidden Tables Dialog Command (for unhiding from header)
        public DelegateCommand ShowHiddenTablesDialogCommand => _showHiddenTablesDialogCommand
          ?? (_showHiddenTablesDialogCommand = new DelegateCommand(OnShowHiddenTablesDialog, CanShowHiddenTablesDialog));

        /// <summary>
        /// Enabled only while at least one stored position is hidden; it is re-queried through
        /// RefreshHiddenTablesCount.
        /// </summary>
        private bool CanShowHiddenTablesDialog()
        {
            return HiddenTablesCount > 0;
        }

        private void OnShowHiddenTablesDialog()
        {
            var parameters = new DialogParameters
            {
                { "TablePositions", TablePositions },
                { "PauseSaleList", PauseSaleList }
            };

            // The result callback is empty, so closing this dialog changes nothing in this view
            // model.
            _dialogService.ShowDialogSafe("HiddenTablesDialogView", parameters, result =>
            {
            });
        }

        /// <summary>
        /// ToList hands the dialog a separate list object, so adding or removing items in it does
        /// not change PauseSaleGroups itself.
        /// </summary>
        private void OnOpenVisibilitySetting()
        {
            // Show visibility settings dialog
            var parameters = new DialogParameters
            {
                { "PauseSaleGroups", PauseSaleGroups.ToList() }
            };

            _dialogService.ShowDialogSafe("RestaurantVisibilitySettingView", parameters, result =>
            {
                // Lưu ý: Restore bàn ẩn và thay đổi nhóm sẽ được xử lý qua event
            });
        }

        private void OnRestoreHiddenTables(List<int> tableNos)
        {
            // Null or empty input returns before anything is saved or refreshed.
            if (tableNos == null || tableNos.Count == 0) return;

            // Unhide selected tables
            foreach (int tableNo in tableNos)
            {
                // Table numbers without a stored position are skipped silently, and restored
                // tables keep the 0,0 position they were given when hidden.
                if (TablePositions != null && TablePositions.ContainsKey(tableNo))
                {
                    TablePositions[tableNo].IsHidden = false;
                }
            }

            // Update hidden count
            RefreshHiddenTablesCount();

            // Save layout
            SaveLayoutSettings(true);

            // Force UI refresh to show tables again
            PauseSaleListCollectionView?.Refresh();
            PositionUpdateCounter++;
        }

        /// <summary>
        /// The passed id list is not used; RefreshGroupListFilter re-reads visibility from the
        /// shared settings instead.
        /// </summary>
        private void OnGroupVisibilityChanged(List<string> visibleGroupIds)
        {
            // Refresh groups list filter when group visibility changed
            RefreshGroupListFilter();
        }
        #endregion

        #region Group visibility filtering

        private bool FilterVisibleGroups(object e)
        {
            // The direct cast throws if the collection view holds anything other than
            // PauseSaleGroup items.
            var group = (PauseSaleGroup)e;
            var visibilitySettings = Helper.Utility.Instance.SolveNorettings.ExtraSettingsObj.restaurantVisibility;

            // If visibility feature is disabled, show all groups
            if (!visibilitySettings.isEnabled) return true;

            // Always show Add button and All button
            if (group._id.Equals("create")) return true;
            // When the feature is enabled, "create" is always shown and "all" is always hidden
            // here; when it is disabled, the earlier return shows both.
            if (group._id.Equals("all")) return false; // All button is handled separately

            // Filter based on visibility settings
            var groupVisibility = visibilitySettings.groupVisibility;
            // With the feature on but no per-group entries, every group except "all" passes.
            if (groupVisibility == null || groupVisibility.Count == 0) return true;

            // Find in visibility settings
            var visibilityItem = groupVisibility.FirstOrDefault(x => x.groupId == group._id);
            // A group with no entry stays visible, so only an explicit isVisible = false hides it.
            // Example: entries {A: false} hide A and keep B, which has no entry.
            return visibilityItem == null || visibilityItem.isVisible;
        }

        private int GetVisibleGroupCount()
        {
            var visibilitySettings = Helper.Utility.Instance.SolveNorettings.ExtraSettingsObj.restaurantVisibility;

            // If visibility is disabled, count all groups (excluding "All" and "Create" buttons)
            if (!visibilitySettings.isEnabled)
            {
                // Counts the same groups the filter would pass, but leaves out the reserved "all"
                // and "create" ids in both modes.
                return PauseSaleGroups.Count(g => !g._id.Equals("all") && !g._id.Equals("create"));
            }

            var groupVisibility = visibilitySettings.groupVisibility;
            int count = 0;

            foreach (var group in PauseSaleGroups)
            {
                // Skip "All" and "Create" buttons from count
                if (group._id.Equals("all") || group._id.Equals("create")) continue;

                // If no visibility settings, count all
                if (groupVisibility == null || groupVisibility.Count == 0)
                {
                    count++;
                    continue;
                }

                // Count visible groups
                var visibilityItem = groupVisibility.FirstOrDefault(x => x.groupId == group._id);
                if (visibilityItem == null || visibilityItem.isVisible)
                {
                    count++;
                }
            }

            // Example: groups all, create, A, B, C with only A set invisible give a count of 2.
            return count;
        }

        private void RefreshGroupListFilter()
        {
            if (PauseSaleGroupListCollectionView != null)
            {
                // The filter delegate is reassigned before Refresh, so the view applies it even if
                // it was never set before.
                PauseSaleGroupListCollectionView.Filter = FilterVisibleGroups;
                PauseSaleGroupListCollectionView.Refresh();

                // If current filter is "All" but it's now hidden, switch to first visible group
                var visibilitySettings = Helper.Utility.Instance.SolveNorettings.ExtraSettingsObj.restaurantVisibility;
                // Only switch if visibility feature is enabled AND "All" group is hidden
                if (visibilitySettings.isEnabled && SelectedPauseSaleGroup != null && SelectedPauseSaleGroup._id.Equals("all"))
                {
                    var firstVisibleGroup = PauseSaleGroups.FirstOrDefault(g =>
                        !g._id.Equals("all") && !g._id.Equals("create") && FilterVisibleGroups(g));

                    if (firstVisibleGroup != null)
                    {
                        OnSelectedPauseSaleGroup(firstVisibleGroup, false);
                    }
                }
            }
        }

        private async void SaveLastSelectedGroupId(string groupId)
        {
            // Only save lastSelectedGroupId when remembering is enabled
            var visibilitySettings = Helper.Utility.Instance.SolveNorettings.ExtraSettingsObj.restaurantVisibility;
            // This check runs outside the try block, so it reads the settings chain without the
            // error suppression used for the save.
            if (!visibilitySettings.rememberLastSelectedGroup) return;

            try
            {
                // Uses the settings instance held by Helper.Utility, writes the group id, and
                // reassigns ExtraSettingsObj before saving, the same write-back pattern as the
                // sound toggle.
                var solveNorettings = Helper.Utility.Instance.SolveNorettings;
                var extraSettings = solveNorettings.ExtraSettingsObj;
                extraSettings.restaurantVisibility.lastSelectedGroupId = groupId;
                solveNorettings.ExtraSettingsObj = extraSettings;
                await SQLiteHelper.Instance.Update(solveNorettings);
            }
            catch
            {
                // Ignore save error
            }
        }
        #endregion

        #region Table Layout Sheets

        // Danh sách các sheet layout
        private ObservableCollection<TableLayoutSheet> _layoutSheets;
        /// <summary>
        /// Replacing this collection raises only its own change; HasMultipleTableLayoutSheets is
        /// re-raised when the current sheet changes or when a sheet is added.
        /// </summary>
        public ObservableCollection<TableLayoutSheet> TableLayoutSheets
        {
            get => _layoutSheets;
            set => SetProperty(ref _layoutSheets, value);
        }

        // Sheet hiện tại đang active
        private TableLayoutSheet _currentTableLayoutSheet;
        public TableLayoutSheet CurrentTableLayoutSheet
        {
            get => _currentTableLayoutSheet;
            set
            {
                if (SetProperty(ref _currentTableLayoutSheet, value))
                {
                    // Re-raised here because the tab strip's visibility depends on the sheet
                    // count, which this property's change does not otherwise report.
                    RaisePropertyChanged(nameof(HasMultipleTableLayoutSheets));
                }
            }
        }

        /// <summary>
        /// Có nhiều hơn 1 sheet (hiển thị tab)
        /// </summary>
        public bool HasMultipleTableLayoutSheets => TableLayoutSheets != null && TableLayoutSheets.Count > 1;

        /// <summary>
        /// Chọn sheet khác
        /// </summary>
        public DelegateCommand<TableLayoutSheet> SelectTableLayoutSheetCommand => _selectTableLayoutSheetCommand ?? (_selectTableLayoutSheetCommand = new DelegateCommand<TableLayoutSheet>(OnSelectTableLayoutSheet, CanSelectTableLayoutSheet).ObservesProperty(() => IsDesignerEditMode));

        /// <summary>
        /// The sheet argument is ignored; ObservesProperty on IsDesignerEditMode re-queries this
        /// whenever edit mode changes, so tabs lock while editing.
        /// </summary>
        private bool CanSelectTableLayoutSheet(TableLayoutSheet sheet)
        {
            // Không cho chuyển sheet khi đang edit
            return !IsDesignerEditMode;
        }

        private void OnSelectTableLayoutSheet(TableLayoutSheet sheet)
        {
            // A null sheet or the sheet already shown is ignored, so nothing is saved or reloaded.
            if (sheet == null || CurrentTableLayoutSheet == sheet)
                return;

            // Lưu dữ liệu sheet hiện tại trước khi chuyển
            SaveCurrentSheetData();

            // Chuyển sang sheet mới
            CurrentTableLayoutSheet = sheet;
            // Order matters: SaveCurrentSheetData runs while CurrentTableLayoutSheet still points
            // at the old sheet, so pending edits are stored there before the new sheet's settings
            // are loaded.
            LoadSheetSettings(sheet, true);

            // Force refresh UI to show new sheet's tables
            SaveLayoutSettings(true);
            PauseSaleListCollectionView?.Refresh();
            PositionUpdateCounter++;
            // The new sheet may have a different set of hidden tables, so the count and dependent
            // commands are re-evaluated.
            RefreshHiddenTablesCount();
        }

        /// <summary>
        /// Thêm sheet mới
        /// </summary>
        public DelegateCommand AddTableLayoutSheetCommand => _addTableLayoutSheetCommand ?? (_addTableLayoutSheetCommand = new DelegateCommand(OnAddTableLayoutSheet, CanAddTableLayoutSheet));

        private bool CanAddTableLayoutSheet()
        {
            // Adding is allowed only in edit mode, with an existing collection, and while there
            // are fewer than 10 sheets.
            return IsDesignerEditMode && TableLayoutSheets != null && TableLayoutSheets.Count < 10;
        }

        private void OnAddTableLayoutSheet()
        {
            if (TableLayoutSheets == null)
                TableLayoutSheets = new ObservableCollection<TableLayoutSheet>();

            // Lưu dữ liệu sheet hiện tại trước
            SaveCurrentSheetData();

            // Tạo vị trí mặc định cho các bàn hiện có (5 cột mỗi hàng)
            var newTables = new Dictionary<int, TablePosition>();
            if (PauseSaleList != null && PauseSaleList.Count > 0)
            {
                // Non-positive cell sizes fall back to 250 by 150 for positions. Example: table 12
                // gives column 11 % 5 = 1 and row 11 / 5 = 2, so x = 290 and y = 2 * 170 + 20 =
                // 360.
                int cellWidth = CellWidth > 0 ? CellWidth : 250;
                int cellHeight = CellHeight > 0 ? CellHeight : 150;
                int columnsPerRow = 5;

                foreach (var pauseSale in PauseSaleList)
                {
                    int tableNo = pauseSale.table_no;
                    int column = (tableNo - 1) % columnsPerRow;
                    int row = (tableNo - 1) / columnsPerRow;

                    double x = column * (cellWidth + 20) + 20;
                    double y = row * (cellHeight + 20) + 20;

                    // If two pause sales share a table number, the later one overwrites the
                    // earlier position with the same values.
                    newTables[tableNo] = new TablePosition
                    {
                        X = x,
                        Y = y,
                        Width = cellWidth,
                        Height = cellHeight,
                        IsHidden = false
                    };
                }
            }

            // Tạo sheet mới
            var newSheetOrder = TableLayoutSheets.Count;
            // Order equals the current sheet count and the name is one higher. Example: with 2
            // sheets the new one gets order 2 and the name "Layout 3". tableWidth and tableHeight
            // take CellWidth and CellHeight without the 250/150 fallback.
            var newSheet = new TableLayoutSheet
            {
                id = Guid.NewGuid().ToString(),
                name = $"Layout {newSheetOrder + 1}",
                order = newSheetOrder,
                settings = new TableLayoutSettings
                {
                    scale = 1.0,
                    showGridLines = true,
                    tableWidth = CellWidth,
                    tableHeight = CellHeight,
                    tables = newTables,
                    decorators = new List<TableLayoutDecorator>()
                }
            };

            // The sheet is added before it becomes current, so it is already in the collection
            // when LoadSheetSettings and SaveLayoutSettings run.
            TableLayoutSheets.Add(newSheet);

            // Chuyển sang sheet mới
            CurrentTableLayoutSheet = newSheet;
            // Passes false to LoadSheetSettings, where OnSelectTableLayoutSheet passes true for an
            // existing sheet.
            LoadSheetSettings(newSheet, false);

            // Lưu toàn bộ settings
            SaveLayoutSettings(true);

            // Force refresh UI
            PositionUpdateCounter++;
            // Re-evaluates the hidden count and commands for the new sheet, whose tables all start
            // with IsHidden false.
            RefreshHiddenTablesCount();

            // Thông báo UI cập nhật
            RaisePropertyChanged(nameof(HasMultipleTableLayoutSheets));
            ((DelegateCommand)AddTableLayoutSheetCommand)?.RaiseCanExecuteChanged();
        }

        #endregion
    }
}
