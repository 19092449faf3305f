/*
 * Copies the table designer's state into and out of layout sheets, moves and aligns the selected
 * tables, and provides the commands for pause-sale groups, pause-sale actions, QR code printing
 * and search. Save and load go through a sheet's settings object: SaveCurrentSheetData writes
 * scale, grid lines, cell size, per-table positions and decorators into the current sheet, and
 * LoadSheetSettings rebuilds TablePositions and Decorators from new objects. Every nudge and
 * alignment edits TablePositions entries, raises TablePositionChanged for each table, calls
 * SaveTablePosition once and increments PositionUpdateCounter so the view can redraw. QR printing
 * builds an e-menu link from the selected pause sale and renders it into a template view. It then
 * sends the result either as a raw bitmap to thermal printers over USB or network, or through a
 * WPF PrintDialog.
 */
using solbeto.Converter;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using QRCoder;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Printing;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public partial class RestaurantViewModel : BindableBase, IDialogAware
    {
        #region Visual Table Designer

        #region Properties

        /// <summary>
        /// Command to handle management of layout sheets
        /// </summary>
        public DelegateCommand ManageTableLayoutSheetsCommand => _manageTableLayoutSheetsCommand ?? (_manageTableLayoutSheetsCommand = new DelegateCommand(OnManageTableLayoutSheets, CanManageTableLayoutSheets));

        /// <summary>
        /// The manage command is enabled only in edit mode with at least one sheet, so the dialog
        /// never gets a null or empty list. The command does not observe these properties, so
        /// RefreshTableLayoutSheetCommands must run after either one changes.
        /// </summary>
        private bool CanManageTableLayoutSheets()
        {
            return IsDesignerEditMode && TableLayoutSheets != null && TableLayoutSheets.Count > 0;
        }

        private void OnManageTableLayoutSheets()
        {
            // The designer's state is flushed into the current sheet first. Without this, the
            // dialog would see each sheet's positions and decorators as they were when it was last
            // loaded.
            SaveCurrentSheetData();
            var parameters = new DialogParameters();
            parameters.Add("LayoutSheets", this.TableLayoutSheets);
            // With no current sheet, the id parameter is an empty string rather than null.
            parameters.Add("CurrentLayoutId", this.CurrentTableLayoutSheet?.id ?? "");

            // OnDialogClosed handles whatever the dialog returns.
            _dialogService.ShowDialogSafe("LayoutSheetDialogView", parameters, OnDialogClosed);
        }

        private void SaveCurrentSheetData()
        {
            // With no current sheet, or a sheet without a settings object, nothing is saved and no
            // settings object is created.
            if (CurrentTableLayoutSheet == null || CurrentTableLayoutSheet.settings == null) return;
            
            // Save global designer settings to current sheet object
            CurrentTableLayoutSheet.settings.scale = this.DesignerCanvasScale;
            CurrentTableLayoutSheet.settings.showGridLines = this.IsShowDesignerGridLines;
            // LoadSheetSettings reads this cell size back and falls back to 250 by 150 when a
            // stored value is zero or negative.
            CurrentTableLayoutSheet.settings.tableWidth = this.CellWidth;
            CurrentTableLayoutSheet.settings.tableHeight = this.CellHeight;
            
            // Save tables dictionary
            CurrentTableLayoutSheet.settings.tables = new Dictionary<int, TablePosition>();
            // The sheet's tables dictionary was replaced just above, not merged, so a table absent
            // from TablePositions also drops out of the sheet.
            if (this.TablePositions != null)
            {
                // Each position is copied into a new TablePosition. Moves and alignments change
                // TablePositions entries in place (OnAlignLeft sets X directly), so sharing the
                // instances would alter the sheet's saved copy before the next save.
                foreach(var kvp in this.TablePositions)
                {
                    // Important: Clone data structure!
                     CurrentTableLayoutSheet.settings.tables[kvp.Key] = new TablePosition 
                     { 
                         X = kvp.Value.X, 
                         Y = kvp.Value.Y, 
                         Width = kvp.Value.Width, 
                         Height = kvp.Value.Height, 
                         IsHidden = kvp.Value.IsHidden 
                     };
                }
            }
           
            // A null Decorators collection is saved as an empty list, so the sheet's decorators
            // are never null after a save.
            CurrentTableLayoutSheet.settings.decorators = (Decorators?.ToList()) ?? new List<TableLayoutDecorator>();
        }

        /// <summary>
        /// Loads the saved table layout from the given sheet's settings
        /// </summary>
        private void LoadSheetSettings(TableLayoutSheet sheet, bool skipModeLoading = false)
        {
            // A null sheet or null settings leaves every designer property as it was, including
            // the current TablePositions and Decorators.
            if (sheet == null || sheet.settings == null) return;

            var settings = sheet.settings;
            
            // Sync global designer properties
            this.DesignerCanvasScale = settings.scale > 0 ? settings.scale : 1.0;
            // A stored scale of zero or less loads as 1.0. For example, a sheet saved before a
            // scale was set, with scale 0, opens at scale 1.0.
            this.IsShowDesignerGridLines = settings.showGridLines;
            // Zero or negative sizes fall back to 250 wide and 150 high. For example, tableWidth 0
            // with tableHeight 180 gives CellWidth 250 and CellHeight 180.
            this.CellWidth = settings.tableWidth > 0 ? settings.tableWidth : 250;
            this.CellHeight = settings.tableHeight > 0 ? settings.tableHeight : 150;
            
            // Load Table Positions
            this.TablePositions = new Dictionary<int, TablePosition>();
            // With no saved tables dictionary, TablePositions stays the empty dictionary created
            // just above, and every table has no position.
            if (settings.tables != null)
            {
                // Ensure all tables currently in PauseSaleList have a position
                if (settings.tables.Count < PauseSaleList.Count)
                {
                    // The fill-in runs only when there are fewer saved positions than
                    // PauseSaleList entries. Equal or larger counts skip it, even if the table
                    // numbers differ.
                    _log.Information("Table count mismatch when loading layout sheet '{SheetName}': expected {Expected}, found {Found}. Adding missing table positions.", sheet.name, PauseSaleList.Count, settings.tables.Count);
                    // Each PauseSaleList table without a saved entry gets a hidden 250 by 150
                    // position at the origin. After that, the method calls itself again on
                    // CurrentTableLayoutSheet.
                    foreach(var ps in PauseSaleList)
                    {
                        int tableNo = ps.table_no;
                        if (!settings.tables.ContainsKey(tableNo))
                        {
                            // This entry goes into CurrentTableLayoutSheet's settings, not into
                            // the settings of the sheet parameter. The two are the same dictionary
                            // only when the sheet being loaded is the current one.
                            CurrentTableLayoutSheet.settings.tables[tableNo] = new TablePosition 
                            { 
                                X = 0, 
                                Y = 0, 
                                Width = 250, 
                                Height = 150, 
                                IsHidden = true  // Hide new tables by default
                            };
                        }
                    }
                    
                    // Re-enter load to refresh Dictionary
                    LoadSheetSettings(CurrentTableLayoutSheet, skipModeLoading);
                }

                // Saved positions are copied into new TablePosition objects. Designer edits then
                // change only TablePositions, and the sheet is updated only when
                // SaveCurrentSheetData runs.
                foreach(var kvp in settings.tables)
                {
                    var tp = kvp.Value;
                    this.TablePositions[kvp.Key] = new TablePosition 
                    { 
                        X = tp.X, 
                        Y = tp.Y, 
                        Width = tp.Width, 
                        Height = tp.Height, 
                        IsHidden = tp.IsHidden 
                    };
                }
            }
            
            // Load Decorators
            this.Decorators = new ObservableCollection<TableLayoutDecorator>(settings.decorators ?? new List<TableLayoutDecorator>());
        }
        
        /// <summary>
        /// Re-queries can-execute for the add and manage sheet commands so that bound buttons
        /// enable or disable after the sheet list or edit mode changes.
        /// </summary>
        private void RefreshTableLayoutSheetCommands()
        {
            AddTableLayoutSheetCommand?.RaiseCanExecuteChanged();
            ManageTableLayoutSheetsCommand?.RaiseCanExecuteChanged();
        }

        #endregion

        #region Commands

        /// <summary>
        /// Check if a table/object can be moved (has selection and in edit mode)
        /// </summary>
        private bool CanMoveTable()
        {
            // Outside edit mode no table can be nudged, whatever is selected. In edit mode, a
            // single selection or a non-empty multi-selection is enough.
            if (!IsDesignerEditMode) return false;
            // Check if table or decorator is selected
            return SelectedTableNo.HasValue || (SelectedTableNos != null && SelectedTableNos.Count > 0);
        }

        /// <summary>
        /// Move selected table(s) left by one pixel
        /// </summary>
        private void OnMoveTableLeft()
        {
            // A step of -1 on X. MoveTableByDelta clamps at zero, so a table already at X 0 stays
            // there.
            MoveSelectedTable(-1, 0);
        }

        /// <summary>
        /// Move selected table(s) right by one pixel
        /// </summary>
        private void OnMoveTableRight()
        {
            // A step of +1 on X. No upper bound is applied on this path.
            MoveSelectedTable(1, 0);
        }

        /// <summary>
        /// Move selected table(s) up by one pixel
        /// </summary>
        private void OnMoveTableUp()
        {
            // A step of -1 on Y, clamped at zero like X.
            MoveSelectedTable(0, -1);
        }

        /// <summary>
        /// Move selected table(s) down by one pixel
        /// </summary>
        private void OnMoveTableDown()
        {
            // A step of +1 on Y.
            MoveSelectedTable(0, 1);
        }

        /// <summary>
        /// Move all selected tables by delta and save
        /// </summary>
        private void MoveSelectedTable(double deltaX, double deltaY)
        {
            // Handle multiple table selection
            if (SelectedTableNos != null && SelectedTableNos.Count > 0)
            {
                // A multi-selection takes priority: when SelectedTableNos has entries,
                // SelectedTableNo is not used even if it is set.
                foreach (var tableNo in SelectedTableNos)
                {
                    MoveTableByDelta(tableNo, deltaX, deltaY);
                }
                // Positions are saved once after every selected table has moved, not once per
                // table.
                SaveTablePosition();
                // Trigger UI update for focus border position
                PositionUpdateCounter++;
                // Returning here stops the single-selection path below from moving a table a
                // second time.
                return;
            }

            // Single table selection
            if (!SelectedTableNo.HasValue) return;
            // With neither kind of selection, the guard above returns without saving or bumping
            // the counter.
            MoveTableByDelta(SelectedTableNo.Value, deltaX, deltaY);
            SaveTablePosition();
            // Trigger UI update for focus border position
            PositionUpdateCounter++;
        }

        private void MoveTableByDelta(int tableNo, double deltaX, double deltaY)
        {
            // A table with no entry in TablePositions is treated as being at (0, 0). Its first
            // nudge right places it at (1, 0).
            double currentX = 0;
            double currentY = 0;

            if (TablePositions != null && TablePositions.ContainsKey(tableNo))
            {
                currentX = TablePositions[tableNo].X;
                currentY = TablePositions[tableNo].Y;
            }

            // Coordinates are clamped at zero. For example, X 0.5 moved left by 1 gives -0.5,
            // which is stored as 0.
            double newX = Math.Max(0, currentX + deltaX);
            double newY = Math.Max(0, currentY + deltaY);

            // UpdateTablePosition and the event both receive the clamped values, so the view and
            // the stored data agree.
            UpdateTablePosition(tableNo, newX, newY);

            // Raise position changed event for UI sync
            RaiseTablePositionChanged(tableNo, newX, newY);
        }

        /// <summary>
        /// Clear table selection in designer
        /// </summary>
        private void OnClearTableSelection()
        {
            // Does the same as ClearTableSelection; this handler is the target for a command
            // binding.
            ClearTableSelection();
        }

        /// <summary>
        /// Event raised when table position changes
        /// </summary>
        public event Action<int, double, double> TablePositionChanged;

        /// <summary>
        /// Raise table position changed event
        /// </summary>
        private void RaiseTablePositionChanged(int tableNo, double x, double y)
        {
            // Subscribers receive the table number and its new X and Y. With no subscribers
            // nothing happens.
            TablePositionChanged?.Invoke(tableNo, x, y);
        }

        /// <summary>
        /// Refresh canExecute state of move commands
        /// </summary>
        private void RefreshMoveCommands()
        {
            // The checks use the backing fields with null-conditional calls, so commands whose
            // getters have not yet run are not created here.
            _moveTableLeftCommand?.RaiseCanExecuteChanged();
            _moveTableRightCommand?.RaiseCanExecuteChanged();
            _moveTableUpCommand?.RaiseCanExecuteChanged();
            _moveTableDownCommand?.RaiseCanExecuteChanged();
            _hideSelectedTablesCommand?.RaiseCanExecuteChanged();
        }


        #endregion

        #region Alignment Commands


        /// <summary>
        /// Command to align selected tables to left
        /// </summary>
        public DelegateCommand AlignLeftCommand
        {
            get
            {
                // Created on first access. All four alignment commands share CanAlignTables, so a
                // single RefreshAlignCommands updates them together.
                if (_alignLeftCommand == null)
                    _alignLeftCommand = new DelegateCommand(OnAlignLeft, CanAlignTables);
                return _alignLeftCommand;
            }
        }

        /// <summary>
        /// Command to align selected tables to right
        /// </summary>
        public DelegateCommand AlignRightCommand
        {
            get
            {
                if (_alignRightCommand == null)
                    _alignRightCommand = new DelegateCommand(OnAlignRight, CanAlignTables);
                return _alignRightCommand;
            }
        }

        /// <summary>
        /// Command to align selected tables to top
        /// </summary>
        public DelegateCommand AlignTopCommand
        {
            get
            {
                if (_alignTopCommand == null)
                    _alignTopCommand = new DelegateCommand(OnAlignTop, CanAlignTables);
                return _alignTopCommand;
            }
        }

        /// <summary>
        /// Command to align selected tables to bottom
        /// </summary>
        public DelegateCommand AlignBottomCommand
        {
            get
            {
                if (_alignBottomCommand == null)
                    _alignBottomCommand = new DelegateCommand(OnAlignBottom, CanAlignTables);
                return _alignBottomCommand;
            }
        }

        /// <summary>
        /// Check if alignment can be performed (multiple tables selected and in edit mode)
        /// </summary>
        private bool CanAlignTables()
        {
            // Enabled only in edit mode with HasMultipleTablesSelected. Each handler also checks
            // for at least two entries in SelectedTableNos itself.
            return IsDesignerEditMode && HasMultipleTablesSelected;
        }

        /// <summary>
        /// Refresh alignment commands
        /// </summary>
        private void RefreshAlignCommands()
        {
            // The alignment commands do not observe any property, so call this after the selection
            // or edit mode changes.
            _alignLeftCommand?.RaiseCanExecuteChanged();
            _alignRightCommand?.RaiseCanExecuteChanged();
            _alignTopCommand?.RaiseCanExecuteChanged();
            _alignBottomCommand?.RaiseCanExecuteChanged();
        }


        /// <summary>
        /// Align all selected tables to the left-most X position
        /// </summary>
        private void OnAlignLeft()
        {
            // Fewer than two selected tables means nothing to align against, so nothing changes
            // and nothing is saved.
            if (SelectedTableNos == null || SelectedTableNos.Count < 2) return;

            // Starting at double.MaxValue lets the first found X win. Selected tables without a
            // position are skipped in both loops.
            double minX = double.MaxValue;
            foreach (var tableNo in SelectedTableNos)
            {
                if (TablePositions != null && TablePositions.ContainsKey(tableNo))
                {
                    // For example, selected tables at X 40, 10 and 25 give minX 10.
                    minX = Math.Min(minX, TablePositions[tableNo].X);
                }
            }

            foreach (var tableNo in SelectedTableNos)
            {
                if (TablePositions != null && TablePositions.ContainsKey(tableNo))
                {
                    // Only X changes; each table keeps its Y. With minX 10, the tables at 40 and
                    // 25 move to 10.
                    TablePositions[tableNo].X = minX;
                    RaiseTablePositionChanged(tableNo, TablePositions[tableNo].X, TablePositions[tableNo].Y);
                }
            }

            // One save and one counter bump cover every table that moved.
            SaveTablePosition();
            // Trigger UI refresh
            PositionUpdateCounter++;
        }

        /// <summary>
        /// Align all selected tables to the right-most X position
        /// </summary>
        private void OnAlignRight()
        {
            if (SelectedTableNos == null || SelectedTableNos.Count < 2) return;

            // Right edges are X plus Width, so tables of different widths line up on their right
            // side rather than on X.
            double maxRight = double.MinValue;
            foreach (var tableNo in SelectedTableNos)
            {
                if (TablePositions != null && TablePositions.ContainsKey(tableNo))
                {
                    double right = TablePositions[tableNo].X + TablePositions[tableNo].Width;
                    // For example, X 10 with width 100 gives right edge 110, and X 50 with width
                    // 80 gives 130, so maxRight is 130.
                    maxRight = Math.Max(maxRight, right);
                }
            }

            foreach (var tableNo in SelectedTableNos)
            {
                if (TablePositions != null && TablePositions.ContainsKey(tableNo))
                {
                    // Continuing the example, the first table moves to X 30 and the second stays
                    // at 50. No table moves left, because maxRight is at least its own right edge.
                    TablePositions[tableNo].X = maxRight - TablePositions[tableNo].Width;
                    RaiseTablePositionChanged(tableNo, TablePositions[tableNo].X, TablePositions[tableNo].Y);
                }
            }

            SaveTablePosition();
            PositionUpdateCounter++;
        }

        /// <summary>
        /// Align all selected tables to the top-most Y position
        /// </summary>
        private void OnAlignTop()
        {
            // Same guard as the other alignments: at least two selected tables are needed.
            if (SelectedTableNos == null || SelectedTableNos.Count < 2) return;

            double minY = double.MaxValue;
            foreach (var tableNo in SelectedTableNos)
            {
                if (TablePositions != null && TablePositions.ContainsKey(tableNo))
                {
                    // For example, tables at Y 60 and 20 give minY 20. Only Y changes afterwards.
                    minY = Math.Min(minY, TablePositions[tableNo].Y);
                }
            }

            foreach (var tableNo in SelectedTableNos)
            {
                if (TablePositions != null && TablePositions.ContainsKey(tableNo))
                {
                    TablePositions[tableNo].Y = minY;
                    RaiseTablePositionChanged(tableNo, TablePositions[tableNo].X, TablePositions[tableNo].Y);
                }
            }

            SaveTablePosition();
            PositionUpdateCounter++;
        }

        /// <summary>
        /// Align all selected tables to the bottom-most Y position
        /// </summary>
        private void OnAlignBottom()
        {
            if (SelectedTableNos == null || SelectedTableNos.Count < 2) return;

            // Bottom edges are Y plus Height, so tables of different heights line up on their
            // lower side.
            double maxBottom = double.MinValue;
            foreach (var tableNo in SelectedTableNos)
            {
                if (TablePositions != null && TablePositions.ContainsKey(tableNo))
                {
                    double bottom = TablePositions[tableNo].Y + TablePositions[tableNo].Height;
                    // For example, Y 0 with height 150 gives bottom 150, and Y 30 with height 100
                    // gives 130, so maxBottom is 150.
                    maxBottom = Math.Max(maxBottom, bottom);
                }
            }

            foreach (var tableNo in SelectedTableNos)
            {
                if (TablePositions != null && TablePositions.ContainsKey(tableNo))
                {
                    // Continuing the example, the second table moves to Y 50 and the first stays
                    // at 0. No table moves up, because maxBottom is at least its own bottom.
                    TablePositions[tableNo].Y = maxBottom - TablePositions[tableNo].Height;
                    RaiseTablePositionChanged(tableNo, TablePositions[tableNo].X, TablePositions[tableNo].Y);
                }
            }

            SaveTablePosition();
            PositionUpdateCounter++;
        }

        #endregion

        #endregion

        #region Designer Canvas Settings

        /// <summary>
        /// The canvas width and height only raise change notifications. SaveCurrentSheetData stores
        /// scale and grid lines per sheet, but not the canvas size.
        /// </summary>
        public double DesignerCanvasWidth
        {
            get { return _designerCanvasWidth; }
            set { SetProperty(ref _designerCanvasWidth, value); }
        }

        public double DesignerCanvasHeight
        {
            get { return _designerCanvasHeight; }
            set { SetProperty(ref _designerCanvasHeight, value); }
        }

        /// <summary>
        /// Persisted per sheet. LoadSheetSettings replaces a stored value of zero or less with 1.0.
        /// </summary>
        public double DesignerCanvasScale
        {
            get { return _designerCanvasScale; }
            set { SetProperty(ref _designerCanvasScale, value); }
        }

        /// <summary>
        /// Saved into the current sheet's settings and restored when a sheet is loaded.
        /// </summary>
        public bool IsShowDesignerGridLines
        {
            get { return _isShowDesignerGridLines; }
            set { SetProperty(ref _isShowDesignerGridLines, value); }
        }

        public DelegateCommand ToggleDesignerGridLinesCommand
        {
            get
            {
                if (_toggleDesignerGridLinesCommand == null)
                    _toggleDesignerGridLinesCommand = new DelegateCommand(OnToggleDesignerGridLines);
                return _toggleDesignerGridLinesCommand;
            }
        }

        /// <summary>
        /// Toggles grid lines visibility
        /// </summary>
        private void OnToggleDesignerGridLines()
        {
            // The new value goes through the setter, so bindings update at once. It reaches the
            // sheet only on the next SaveCurrentSheetData.
            IsShowDesignerGridLines = !IsShowDesignerGridLines;
        }

        #endregion

        #region PauseSaleGroups

        /// <summary>
        /// Replacing the collection raises change notification. Adding or removing items is
        /// reported by the ObservableCollection itself.
        /// </summary>
        public ObservableCollection<PauseSaleGroup> PauseSaleGroups
        {
            get { return _pauseSaleGroups; }
            set { SetProperty(ref _pauseSaleGroups, value); }
        }

        public PauseSaleGroup SelectedPauseSaleGroup
        {
            get { return _selectedPauseSaleGroups; }
            set { SetProperty(ref _selectedPauseSaleGroups, value); }
        }

        public DelegateCommand<PauseSaleGroup> SelectedPauseSaleGroupCommand
        {
            get
            {
                if (_selectedPauseSaleGroupCommand == null)
                    _selectedPauseSaleGroupCommand = new DelegateCommand<PauseSaleGroup>((data) =>
                    {
                        // Selecting a group through this command always passes false as the second
                        // argument of OnSelectedPauseSaleGroup.
                        OnSelectedPauseSaleGroup(data, false);
                    });
                return _selectedPauseSaleGroupCommand;
            }
        }

        public DelegateCommand<PauseSaleGroup> UpdatePauseSaleGroupCommand
        {
            get
            {
                if (_updatePauseSaleGroupCommand == null)
                    _updatePauseSaleGroupCommand = new DelegateCommand<PauseSaleGroup>(OnUpdatePauseSaleGroup);
                return _updatePauseSaleGroupCommand;
            }
        }

        public DelegateCommand CreatePauseSaleGroupCommand
        {
            get
            {
                if (_createPauseSaleGroupCommand == null)
                    _createPauseSaleGroupCommand = new DelegateCommand(OnCreatePauseSaleGroup);
                return _createPauseSaleGroupCommand;
            }
        }

        #endregion

        #region PauseSale Settings

        public DelegateCommand CancelActionCommand
        {
            get
            {
                if (_cancelActionCommand == null)
                {
                    _cancelActionCommand = new DelegateCommand(() =>
                        {
                            // The cancel command always calls OnCancelAction with false.
                            OnCancelAction(false);
                        });
                }
                return _cancelActionCommand;
            }
        }

        public DelegateCommand SplitSaveActionCommand
        {
            get
            {
                // ObservesProperty re-evaluates OnCanSplitSaveAction whenever SelectedPauseSale
                // raises change notification. The print and save commands below have no such
                // observation.
                if (_splitSaveActionCommand == null)
                    _splitSaveActionCommand = new DelegateCommand(OnSplitSaveAction, OnCanSplitSaveAction).ObservesProperty(() => SelectedPauseSale);
                return _splitSaveActionCommand;
            }
        }

        public DelegateCommand PrintInvoiceMultipleCommand
        {
            get
            {
                // Created with its can-execute delegate only, so its enabled state changes only
                // when RaiseCanExecuteChanged is called on it.
                if (_printInvoiceMutipleCommand == null)
                    _printInvoiceMutipleCommand = new DelegateCommand(OnPrintInvoiceMutiple, OnCanPrintInvoiceMutiple);
                return _printInvoiceMutipleCommand;
            }
        }

        public DelegateCommand SaveActionCommand
        {
            get
            {
                // Like the print command, this one refreshes its enabled state only through an
                // explicit RaiseCanExecuteChanged.
                if (_saveActionCommand == null)
                    _saveActionCommand = new DelegateCommand(OnSaveAction, OnCanSaveAction);
                return _saveActionCommand;
            }
        }

        #endregion

        #region QRCode Settings

        public DelegateCommand PrintImageQRCodeCommand
        {
            get
            {
                // The async void handler is wrapped in a plain DelegateCommand. Execute returns at
                // the handler's first await, and the handler's catch block deals with errors.
                if (_printImageQRCodeCommand == null)
                    _printImageQRCodeCommand = new DelegateCommand(OnPrintImageQRCodeAsync);
                return _printImageQRCodeCommand;
            }
        }

        public DelegateCommand CopyURLToClipboardCommand
        {
            get
            {
                if (_copyURLToClipboardCommand == null)
                    _copyURLToClipboardCommand = new DelegateCommand(OnCopyURLToClipboard);
                return _copyURLToClipboardCommand;
            }
        }

        /// <summary>
        /// Print image qr code async
        /// </summary>
        private async void OnPrintImageQRCodeAsync()
        {
            // Defensive programming: Force UI thread at the start
            // This ensures even if the command binding is weird, we run on UI thread
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // Off the UI thread, the whole method runs again on the dispatcher and this call
                // returns. The await ends once the re-entered async void call reaches its first
                // await, not when printing is done.
                await Application.Current.Dispatcher.InvokeAsync(() => OnPrintImageQRCodeAsync());
                return;
            }

            // With no selected pause sale, no loading indicator appears and nothing is printed.
            if (SelectedPauseSale != null)
            {
                try
                {
                    ShowLoading();

                    // Give time for Loading UI to render
                    await Task.Delay(200);

                    // The Static QR type encodes the table number. Any other value encodes the
                    // pause sale's _id.
                    string tableNoCode = this.EMenuQRCodeType.Equals("Static") ? this.SelectedPauseSale.table_no.ToString() : this.SelectedPauseSale._id;
                    // OnCopyURLToClipboard builds the same link format, so the two must be changed
                    // together.
                    string encodedData = $"https://emenu.shop.example/branch/{this.ShopSetting.dbname}/table/{tableNoCode}/home";

                    var qrCodeImage = Utility.Instance.GenerateQRcodeURL(encodedData, true);

                    // The template view binds to this single-item list. Replacing the list is what
                    // puts the new QR code and title into the element that gets captured.
                    QRCodeEMenuList = new ObservableCollection<QRCodeEMenu>()
                    {
                        new QRCodeEMenu()
                        {
                            title = this.SelectedPauseSale.title,
                            tableNo = this.SelectedPauseSale.table_no,
                            QRCodeImage = qrCodeImage,
                            url = encodedData,
                            isShowLogoFull = false,
                            isShowDateTime = true
                        }
                    };

                    // The pause gives the template time to apply the new bindings before
                    // RootReceipt is captured or measured.
                    await Task.Delay(300);
                    // The named element RootReceipt in the template view is what both print paths
                    // output.
                    var findRootReceiptElement = this._QRCodeEMenuDynamicTemplateView.FindName("RootReceipt") as DependencyObject;
                    var element = findRootReceiptElement as FrameworkElement;

                    // SelectedPrinter is read once here. Types 0 and 3 take the raw bitmap path
                    // and every other type takes the PrintDialog path.
                    var selectedPrinter = this.SelectedPrinter;
                    var printerType = selectedPrinter.PrinterType;
                    var printerInterface = selectedPrinter.PrinterInterface;
                    var printerName = selectedPrinter.PrinterName;

                    // Pre-capture bitmap for ESC/POS path ensuring UI thread safety
                    if (printerType == 0 || printerType == 3)
                    {
                         // The captured bitmap is disposed when this block ends, after the USB or
                         // network send below.
                         using (var rawImageBitmap = Utility.Instance.CaptureElementToBitmap(element))
                         {
                             int printWidth = selectedPrinter.PrintWidth;
                             // Inside this branch the type is always 0 or 3, so the thermal scale
                             // is the one read. int.Parse throws on a non-numeric scale or network port,
                             // and that lands in the catch below like a connection failure.
                             int printScale = (selectedPrinter.PrinterType == 0 || selectedPrinter.PrinterType == 3) ? int.Parse(selectedPrinter.PrintScaleThermal) : int.Parse(selectedPrinter.PrintScaleAllDevice);
                             string ipAddress = selectedPrinter.IpAddress;
                             // The port is parsed only for interface 1 and is 0 otherwise. The IP
                             // address is only used on that interface.
                             int port = printerInterface == 1 ? int.Parse(selectedPrinter.Port) : 0;
                             // Type 0 prints with image mode 0; type 3, the only other type in
                             // this branch, uses mode 1.
                             int printImageMode = printerType == 0 ? 0 : 1;
                             // The footer feed is at least 200. Dividing by 100 and rounding up
                             // gives lines: a footer of 150 becomes 200 and 2 lines, and 350 gives
                             // 4 lines.
                             int feedBeforeCut = selectedPrinter.WhiteSpaceFooterReceipt > 200 ? selectedPrinter.WhiteSpaceFooterReceipt : 200;
                             int feedBeforeCutLine = Math.Ceiling(feedBeforeCut / 100.0).ToInt();

                             // Interface 0 needs a non-blank printer name and interface 1 a
                             // non-blank IP. Any other combination prints nothing and still hides
                             // the loading indicator.
                             if (printerInterface == 0 && !string.IsNullOrWhiteSpace(printerName))
                             {
                                  // The USB send runs on the UI thread and blocks it until the
                                  // helper returns.
                                  RawPrinterHelper.PrinterReceiptUSB(rawImageBitmap, printWidth, printScale, printerName, true, 24, printImageMode, feedBeforeCutLine);
                             }
                             else if (printerInterface == 1 && !string.IsNullOrWhiteSpace(ipAddress))
                             {
                                // Clone bitmap for async operation to avoid disposal issues
                                using (var bitmapClone = (System.Drawing.Bitmap)rawImageBitmap.Clone())
                                {
                                    // The network send runs on the thread pool, with 5000 passed
                                    // as the last argument. Awaiting inside the using block keeps
                                    // the clone alive until the send finishes.
                                    await Task.Run(() => RawPrinterHelper.PrinterReceiptNetwork(bitmapClone, printWidth, printScale, ipAddress, port, true, false, 24, printImageMode, feedBeforeCutLine, 5000));
                                }
                             }
                         }
                    }
                    else
                    {
                         // WPF Path (PrintDialog)
                         // MUST BE ON UI THREAD
                         var elementForPrinter = await Application.Current.Dispatcher.InvokeAsync(() => element, System.Windows.Threading.DispatcherPriority.Render);

                         // On this path only interface 0 with a printer name prints. A network
                         // printer of another type gets no output.
                         if (printerInterface == 0 && !string.IsNullOrWhiteSpace(printerName))
                         {
                             var printDialog = new PrintDialog();
                             // Only types 1 and 2 build and send a document; any other type ends
                             // without printing.
                             if (printerType == 1 ||
                                 printerType == 2)
                             {
                                 // The page size comes from the element's laid-out ActualWidth and
                                 // ActualHeight, so the element must already be rendered.
                                 var pageSize = new PageMediaSize(elementForPrinter.ActualWidth, elementForPrinter.ActualHeight);
                                 printDialog.PrintTicket.PageMediaSize = pageSize;

                                 PrintQueueCollection queues;
                                 // The PrintServer is disposed once the queue collection has been
                                 // read. The lookup below runs on that collection.
                                 using (PrintServer printServer = new PrintServer())
                                 {
                                     queues = printServer.GetPrintQueues();
                                 }
                                 // The queue name must match exactly, using case-sensitive Equals.
                                 // When no queue matches, pQueue is null and is still assigned to
                                 // the dialog.
                                 var pQueue = queues.Where(item => item.Name.Equals(printerName)).FirstOrDefault();

                                 printDialog.PrintQueue = pQueue;

                                 // A further pause before GetFixedDocumentForTermal builds the
                                 // document from the element.
                                 await Task.Delay(300);
                                 var fixedDocumentSequence = PrinterHelper.GetFixedDocumentForTermal(elementForPrinter, printDialog);

                                 printDialog.PrintDocument(fixedDocumentSequence.DocumentPaginator, "OBLAREX Receipt");
                             }
                         }
                    }

                    // The success path hides the loading indicator here. The catch block hides it
                    // separately before reporting the error.
                    HideLoading();
                }
                catch (Exception ex)
                {
                    // The full exception is logged before the printer error handler runs.
                    this._logError.Error(ex, ex.Message);
                    HideLoading();
                    // The handler receives the printer's IP and name, a retry callback, a tag and
                    // the event aggregator. The retry runs the whole method again from the start.
                    await Utility.Instance.HandleGlobalPrinterConnectionErrorAsync(
                        SelectedPrinter.IpAddress, 
                        SelectedPrinter.PrinterName,
                        async () => 
                        {
                            // The retry is async void, so the callback finishes once the new
                            // attempt reaches its first await, not when that attempt's printing is
                            // done.
                            OnPrintImageQRCodeAsync();
                            await Task.CompletedTask;
                        },
                        "PrintImageQRCode",
                        _ea);
                }
            }
        }

        /// <summary>
        /// Copy URL to clipboard
        /// </summary>
        private void OnCopyURLToClipboard()
        {
            // With no selected pause sale, nothing is copied.
            if (SelectedPauseSale != null)
            {
                try
                {
                    // The table code uses the same Static or _id rule as the QR print, so the
                    // copied link matches the printed code.
                    string tableNoCode = this.EMenuQRCodeType.Equals("Static") ? this.SelectedPauseSale.table_no.ToString() : this.SelectedPauseSale._id;
                    string encodedData = $"https://emenu.shop.example/branch/{this.ShopSetting.dbname}/table/{tableNoCode}/home";
                    
                    // Any failure while building the link or writing to the clipboard is only
                    // logged; no message reaches the user here.
                    Clipboard.SetText(encodedData);
                }
                catch (Exception ex)
                {
                    this._logError.Error(ex, ex.Message);
                }
            }
        }

        /// <summary>
        /// Search by table no or table name
        /// </summary>
        public DelegateCommand SearchCommand
        {
            get
            {
                if (_searchCommand == null)
                    _searchCommand = new DelegateCommand(OnSearch);
                return _searchCommand;
            }
        }

        /// <summary>
        /// Search by table no or table name
        /// </summary>
        private void OnSearch()
        {
             // ToList passes a snapshot, so the dialog works on its own list and cannot add or
             // remove entries in PauseSaleList itself.
             var parameters = new DialogParameters();
            parameters.Add("PauseSaleList", this.PauseSaleList.ToList());
            // The close callback is empty, so the dialog's result has no effect here.
            _dialogService.ShowDialogSafe("SearchOrderInTablesView", parameters, (result) =>
            {
            });
        }

        #endregion

        private bool isSkipAction { get; set; }
    }
}
