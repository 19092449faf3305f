/*
 * Manages the restaurant screen's table layout and a few related screen utilities. Table positions
 * live in TablePositions, keyed by table number, and decorators live in Decorators. Both are kept
 * alongside TableLayoutSheets and CurrentTableLayoutSheet, serialized as one
 * TableLayoutSheetCollection into SolveNorettings.restLayoutSetting, and written to SQLite through
 * SQLiteHelper.UpdateField. Drag and resize callbacks change only memory; SaveTablePosition, the
 * decorator commands, zoom and the reset flow save straight away, and leaving designer edit mode
 * runs a save that also fills missing positions and stamps the sheet. LoadLayoutSettings reads the
 * JSON back. It falls back to a single all-hidden default sheet when the feature is off, the JSON
 * is empty or unreadable, or it has no sheets.
 */
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using solbeto.Extensions;
using Prism.Services.Dialogs;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using System.Windows.Media.Media3D;

namespace solbeto.ViewModels
{
    public partial class RestaurantViewModel : BindableBase, IDialogAware
    {
        #region Methods

        /// <summary>
        /// Builds one plain-text listing of every held sale returned by PauseSaleHelper and puts it
        /// on the clipboard. Each sale gets a header line with the translated table label and its
        /// title. Its products follow as numbered lines with name, quantity, unit and paid total,
        /// plus optional topping and note lines, and a blank gap ends each table.
        /// </summary>
        private async void OnCopyOrderAll()
        {
            var text = "";
            var index = 1;
            var list = await PauseSaleHelper.Instance.GetAll();
            foreach (var pauseSale in list)
            {
                // product_list is stored as a JSON string on each held sale, so it is deserialized
                // afresh for every sale.
                var product = Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list);
                text += StringExtenstions.Translate("RestaurantTable") + " " + pauseSale.title + "\n";
                product.ForEach(order =>
                {
                    // Post-increment numbers the first product 1 and the next 2, and the count
                    // continues across all products of the same table.
                    text += $"{index++}. {order.name}   x{order.stock} {order.unit.name}   {Utility.Instance.DisplayCurrencyType(order.total_paid, DisplayCurrencyType.symbol)}" + "\n";
                    // The null-conditional makes a null topping list compare as not greater than
                    // zero, so it is skipped just like an empty one.
                    if (order.topping_in_order?.Count > 0)
                    {
                        text += $"{StringExtenstions.Translate("Topping")} : {order.topping_display}" + "\n";
                    }

                    if (order.note_in_order?.Count > 0)
                    {
                        text += $"{StringExtenstions.Translate("Note")} : {order.note_display}" + "\n";
                    }
                });

                text += "\n\n";
                // Numbering restarts for the next table, so every table's list begins at 1.
                index = 1;
            }


            // The clipboard is written once, after all tables are appended; with no held sales an
            // empty string is passed.
            OnCopyText(text);
        }

        /// <summary>
        /// Any exception from the clipboard write is logged rather than shown, and in that case the
        /// confirmation message is not queued.
        /// </summary>
        private void OnCopyText(string text)
        {
            try
            {
                Clipboard.SetText(text);
                // The snackbar message is enqueued from a thread-pool task rather than on the
                // calling thread.
                Task.Factory.StartNew(() =>
                {
                    MyMessageQueue.Enqueue(StringExtenstions.Translate("DialogConfirmShareReceiptToLineTitle"));
                });
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// mode arrives as a string command parameter; "1" selects the custom layout, and
        /// TableLayoutMode 0 is the grid, which LoadLayoutSettings also forces when custom layout
        /// is not allowed.
        /// </summary>
        private async void OnSwitchLayoutModeAsync(string mode)
        {
            // Custom mode is silently ignored when the extra setting for custom table layouts is
            // off.
            if (mode == "1" && !SolveNorettings.ExtraSettingsObj.isEnableCustomTableLayout)
            {
                return;
            }

            // The package alert does not return afterwards, so once the dialog is awaited the mode
            // switch below still runs.
            if (mode == "1" && !Utility.Instance.ShopPackageInfo.e_menu_enable)
            {
                await Helper.Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("UpgradePackage") ?? "", StringExtenstions.Translate("DialogPleaseUpdatePackage") ?? "", "", RESTAURANT_DIALOG_HOST);
            }


            // A non-numeric mode changes nothing; a numeric one is applied, stored in settings and
            // saved with the current sheet (the default argument of SaveLayoutSettings).
            if (int.TryParse(mode, out int intMode))
            {
                this.TableLayoutMode = intMode;

                // Save to SolveNorettings
                this.SolveNorettings.restTableLayoutMode = intMode;
                SaveLayoutSettings();

                // Refresh the ItemSource to update the view
                this.PauseSaleListCollectionView?.Refresh();
            }
        }

        /// <summary>
        /// Only the "Grid" reset asks for a column count; every other reset type goes straight to
        /// confirmation with 5, which only the grid reset uses. Cancelling the input dialog aborts
        /// the reset.
        /// </summary>
        private void OnResetTableLayout(string resetType)
        {
            // For Grid layout, ask for number of columns
            if (resetType == "Grid")
            {
                // Ask user for number of cells per row (columns)
                var param = new DialogParameters
                {
                    { "Title", StringExtenstions.Translate("GridColumns") },
                    { "InputText", "5" },
                    { "OKButtonText", StringExtenstions.Translate("DialogOkBtn") },
                    { "CancelButtonText", StringExtenstions.Translate("DialogCancelBtn") }
                };

                _dialogService.ShowDialogSafe(nameof(Views.SimpleTextInputDialogView), param, result =>
                {
                    // Input outside 1–20 or not numeric falls back to 5: "8" gives 8, while "0",
                    // "25" or "abc" give 5. This keeps the modulo and division in
                    // ResetToGridLayout away from zero.
                    if (result.Result == ButtonResult.OK)
                    {
                        var inputValue = result.Parameters.GetValue<string>("InputText");
                        int cellsPerRow = 5;
                        if (int.TryParse(inputValue, out int value))
                        {
                            if (value >= 1 && value <= 20)
                            {
                                cellsPerRow = value;
                            }
                        }

                        ExecuteResetLayout(resetType, cellsPerRow);
                    }
                });
            }
            else
            {
                ExecuteResetLayout(resetType, 5);
            }
        }

        /// <summary>
        /// After the user confirms, it rebuilds TablePositions for the chosen reset type, clears
        /// all decorators, resets zoom to 1.0, saves, and then leaves edit mode. Declining the
        /// dialog changes nothing.
        /// </summary>
        private void ExecuteResetLayout(string resetType, int gridColumns)
        {
            var message = StringExtenstions.Translate("ResetLayoutConfirmMessage");

            Utility.Instance.ShowConfirmDialog(
                header: StringExtenstions.Translate("ResetLayoutConfirmTitle"),
                content: message,
                yesButton: StringExtenstions.Translate("DialogConfirmBtn"),
                noButton: StringExtenstions.Translate("DialogCancelBtn"),
                identifier: RESTAURANT_DIALOG_HOST,
                callback: result =>
                {
                    if (result)
                    {
                        // An unrecognised resetType is treated as a grid reset.
                        switch (resetType)
                        {
                            case "Grid":
                                ResetToGridLayout(gridColumns);
                                break;
                            case "Center":
                                ResetToCenterLayout();
                                break;
                            case "HideAll":
                                ResetToHideAllTables();
                                break;
                            default:
                                ResetToGridLayout(gridColumns);
                                break;
                        }

                        // Clear all decorators
                        Decorators = new ObservableCollection<TableLayoutDecorator>();
                        // Emptying the stored decorator string together with the in-memory
                        // collection means the reset also drops decorators from settings.
                        SolveNorettings.restTableLayoutDecorators = "";
                        // Reset canvas scale to default
                        DesignerCanvasScale = 1.0;


                        // The save runs only after the new positions, the empty decorator list and
                        // the default scale are in place, so it serializes the reset state.
                        SaveLayoutSettings(true);
                        PositionUpdateCounter++; // Increment counter to force updates (if needed early)
                        PauseSaleListCollectionView?.Refresh();

                        // Exit edit mode to see default state/badges
                        IsDesignerEditMode = false;
                        ClearTableSelection();
                    }
                });
        }

        /// <summary>
        /// Snapshots each table's IsHidden flag by table number so that a reset which replaces the
        /// TablePositions dictionary can carry hidden tables over. It returns an empty dictionary
        /// when there are no positions.
        /// </summary>
        private Dictionary<int, bool> BackupOldHiddenStates()
        {
            Dictionary<int, bool> oldHiddenStates = new Dictionary<int, bool>();
            if (TablePositions != null)
            {
                foreach (var kvp in TablePositions)
                {
                    oldHiddenStates[kvp.Key] = kvp.Value.IsHidden;
                }
            }
            return oldHiddenStates;
        }

        /// <summary>
        /// Lays out tables row by row in PauseSaleList order, not by table number, with a 20-unit
        /// gap and margin. Hidden tables stay hidden at the origin and take no grid slot. Tables
        /// missing from the snapshot come back visible. For example, with CellWidth 250, CellHeight
        /// 150 and 5 per row, the eighth visible table (index 7) lands in column 2, row 1, at x =
        /// 2*270+20 = 560 and y = 1*170+20 = 190.
        /// </summary>
        private void ResetToGridLayout(int cellsPerRow = 5)
        {
            // Backup old hidden states before clearing
            var oldHiddenStates = BackupOldHiddenStates();

            // Clear positions and rebuild with grid layout (DON'T use stored positions)
            TablePositions = new Dictionary<int, Converter.TablePosition>();

            if (PauseSaleList != null && PauseSaleList.Count > 0)
            {
                int index = 0;
                foreach (var sale in PauseSaleList)
                {
                    // If PauseSaleList holds the same table_no twice, the later entry overwrites
                    // the earlier position.
                    int tableNo = sale.table_no;

                    // Restore old hidden state
                    bool isHidden = oldHiddenStates.ContainsKey(tableNo) && oldHiddenStates[tableNo];

                    // Set position - use (0,0) for hidden, calculate grid for visible
                    double x, y;
                    // Hidden tables get (0,0) and do not advance index, so the visible tables pack
                    // together without gaps.
                    if (isHidden)
                    {
                        x = 0;
                        y = 0;
                    }
                    else
                    {
                        // Calculate position in grid layout (for visible tables)
                        int column = index % cellsPerRow;
                        int row = index / cellsPerRow;
                        x = column * (CellWidth + 20) + 20;
                        y = row * (CellHeight + 20) + 20;
                        index++;
                    }

                    TablePositions[tableNo] = new Converter.TablePosition
                    {
                        X = x,
                        Y = y,
                        Width = CellWidth,
                        Height = CellHeight,
                        IsHidden = isHidden
                    };
                }
            }

            // Also reset the stored positions
            SolveNorettings.restTableLayoutPositions = "";
        }

        /// <summary>
        /// Places every table on the same fixed point (400, 300), whatever the canvas size, so they
        /// stack on top of each other. Each table keeps its previous hidden flag.
        /// </summary>
        private void ResetToCenterLayout()
        {
            // Backup old hidden states before clearing
            var oldHiddenStates = BackupOldHiddenStates();

            // Clear positions and rebuild with center layout (DON'T use stored positions)
            TablePositions = new Dictionary<int, Converter.TablePosition>();

            if (PauseSaleList != null && PauseSaleList.Count > 0)
            {
                // Position all tables at center (400, 300)
                double centerX = 400;
                double centerY = 300;

                foreach (var sale in PauseSaleList)
                {
                    int tableNo = sale.table_no;

                    // Restore old hidden state
                    bool isHidden = oldHiddenStates.ContainsKey(tableNo) && oldHiddenStates[tableNo];

                    TablePositions[tableNo] = new Converter.TablePosition
                    {
                        X = centerX,
                        Y = centerY,
                        Width = CellWidth,
                        Height = CellHeight,
                        IsHidden = isHidden
                    };
                }
            }

            // Also reset the stored positions
            SolveNorettings.restTableLayoutPositions = "";
        }

        /// <summary>
        /// Gives every table in PauseSaleList an entry hidden at the origin at the current cell
        /// size. Of the three reset methods, only this one refreshes the hidden-table count itself.
        /// </summary>
        private void ResetToHideAllTables()
        {
            // For HideAll, we don't need to backup states - we're explicitly hiding ALL tables

            // Clear positions and rebuild with all tables hidden
            TablePositions = new Dictionary<int, Converter.TablePosition>();

            if (PauseSaleList != null && PauseSaleList.Count > 0)
            {
                foreach (var sale in PauseSaleList)
                {
                    int tableNo = sale.table_no;

                    TablePositions[tableNo] = new Converter.TablePosition
                    {
                        X = 0,
                        Y = 0,
                        Width = CellWidth,
                        Height = CellHeight,
                        IsHidden = true // ALL tables hidden
                    };
                }
            }

            // Also reset the stored positions
            SolveNorettings.restTableLayoutPositions = "";

            // Update hidden tables count
            RefreshHiddenTablesCount();
        }

        /// <summary>
        /// Entering edit mode only sets the flag and re-arms the multi-select hint. Leaving it
        /// clears table, decorator and multi-selections, saves with a fresh timestamp, publishes
        /// MQTTSettingsUpdateEvent for other screens, and refreshes the card view.
        /// </summary>
        private void OnToggleDesignerEditMode()
        {
            if (IsDesignerEditMode)
            {
                // Exiting edit mode - ensure everything is cleared
                this.IsDesignerEditMode = false;

                // Clear all selections (both table and decorator)
                ClearTableSelection();

                // Clear multiple table selections
                ClearMultiSelection();

                // Perform an immediate save whenever we exit EditMode to capture toggling a table's 'IsHidden' state
                SaveLayoutSettingsWithTimestamp();

                // Publish event so other screens (like Checkout) can update their layout
                _ea.GetEvent<Events.MQTTSettingsUpdateEvent>().Publish();

                // Refresh the collection view to update card visuals
                this.PauseSaleListCollectionView.Refresh();
            }
            else
            {
                this.IsDesignerEditMode = true;
                // Reset hint flag when entering edit mode
                _hasShownMultiSelectHint = false;
            }
        }


        /// <summary>
        /// Save layout with updated timestamp (used when user explicitly saves in designer)
        /// </summary>
        private async void SaveLayoutSettingsWithTimestamp()
        {
            // Before serializing, this gives every table in PauseSaleList a usable position. A
            // missing entry gets a grid slot derived from its table number rather than its list
            // order: table 7 with 5 per row becomes column 1, row 1, at (290, 190) for 250x150
            // cells. An existing entry with zero or negative size, such as one created by
            // UpdateTablePosition, takes the current cell size.
            try
            {
                // Ensure all pause sales have TablePositions entries before serializing
                if (PauseSaleList != null && PauseSaleList.Count > 0)
                {
                    if (TablePositions == null)
                    {
                        TablePositions = new Dictionary<int, Converter.TablePosition>();
                    }

                    int cellsPerRow = 5;
                    foreach (var sale in PauseSaleList)
                    {
                        int tableNo = sale.table_no;

                        if (!TablePositions.ContainsKey(tableNo))
                        {
                            int column = (tableNo - 1) % cellsPerRow;
                            int row = (tableNo - 1) / cellsPerRow;
                            double x = column * (CellWidth + 20) + 20;
                            double y = row * (CellHeight + 20) + 20;

                            TablePositions[tableNo] = new Converter.TablePosition
                            {
                                X = x,
                                Y = y,
                                Width = CellWidth,
                                Height = CellHeight
                            };
                        }
                        else
                        {
                            var pos = TablePositions[tableNo];
                            // The fix-up mutates the stored TablePosition object in place, so it
                            // changes the entry inside the dictionary.
                            if (pos.Width <= 0) pos.Width = CellWidth;
                            if (pos.Height <= 0) pos.Height = CellHeight;
                        }
                    }
                }

                // Save current sheet data first
                SaveCurrentSheetData();

                // Update settings timestamp
                if (CurrentTableLayoutSheet?.settings != null)
                {
                    // The timestamp is UTC shifted forward seven hours and written with
                    // millisecond precision in the invariant culture.
                    CurrentTableLayoutSheet.settings.updated = DateTime.UtcNow.AddHours(7).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
                }

                // Ensure we have at least one layout sheet
                if (TableLayoutSheets == null || TableLayoutSheets.Count == 0)
                {
                    // When no sheets exist, the default sheet is created after
                    // SaveCurrentSheetData has already run. That call also replaces TablePositions
                    // with all-hidden entries and sets the mode back to grid.
                    InitializeDefaultTableLayoutSheet();
                }

                // Create collection with sheets
                var collection = new TableLayoutSheetCollection()
                {
                    currentLayoutId = CurrentTableLayoutSheet?.id ?? "",
                    mode = TableLayoutMode,
                    sheets = TableLayoutSheets.ToList()
                };

                // Save optimized payload for all sheets (1-3) with no indentation
                SolveNorettings.restLayoutSetting = JsonConvert.SerializeObject(collection);

                // The shared Utility instance is pointed at this same settings object, so other
                // code reading it sees the new JSON.
                Utility.Instance.SolveNorettings = SolveNorettings;

                // Only the restLayoutSetting column is updated here, whereas
                // SaveCurrentSolveNorettingsInDatabase writes the whole settings object.
                await SQLiteHelper.Instance.UpdateField(
                    nameof(SolveNorettings.restLayoutSetting),
                    SolveNorettings.restLayoutSetting,
                    null
                );

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Writes the same sheet collection that the saves store, but indented and with null values
        /// omitted, to a file the user picks. The default name carries the local date and time.
        /// Cancelling the dialog does nothing. It serializes TableLayoutSheets as they stand,
        /// without running SaveCurrentSheetData first. Write or serialization errors are logged and
        /// shown in an error box.
        /// </summary>
        private void ExportLayoutSettings()
        {
            try
            {
                // Open save file dialog
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                    DefaultExt = "json",
                    FileName = $"layout_backup_{DateTime.Now:yyyyMMdd_HHmmss}.json",
                    Title = StringExtenstions.Translate("BackupLayoutTitle")
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    // Create collection with sheets
                    var collection = new TableLayoutSheetCollection()
                    {
                        currentLayoutId = CurrentTableLayoutSheet?.id ?? "",
                        mode = TableLayoutMode,
                        sheets = TableLayoutSheets.ToList()
                    };

                    // Serialize to JSON with indentation
                    var jsonSettings = new JsonSerializerSettings
                    {
                        Formatting = Formatting.Indented,
                        NullValueHandling = NullValueHandling.Ignore
                    };
                    string json = JsonConvert.SerializeObject(collection, jsonSettings);

                    // Write to selected file
                    System.IO.File.WriteAllText(saveFileDialog.FileName, json);

                    System.Windows.MessageBox.Show(
                        StringExtenstions.Translate("ExportSuccessMessage"),
                        StringExtenstions.Translate("ExportSuccessTitle"),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                System.Windows.MessageBox.Show(
                    $"{StringExtenstions.Translate("ExportFailedMessage")}: {ex.Message}",
                    StringExtenstions.Translate("ExportFailedTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Picks a zoom at which the farthest table edge fits the designer canvas. The extent is
        /// measured from the origin using CellWidth and CellHeight for every table. A table without
        /// a stored position falls back to its table-number grid slot. It returns without change
        /// when there are no tables or the canvas has no size, and it sets the scale without saving
        /// it.
        /// </summary>
        private void OnFitTablesToScreen()
        {
            // Calculate bounding box of all visible tables
            if (PauseSaleList == null || PauseSaleList.Count == 0)
                return;

            double canvasWidth = DesignerCanvasWidth;
            double canvasHeight = DesignerCanvasHeight;

            // Ensure we have valid canvas dimensions
            if (canvasWidth <= 0 || canvasHeight <= 0)
                return;

            double maxX = 0, maxY = 0;
            double tableWidth = CellWidth, tableHeight = CellHeight;

            // Find bounding box of all visible tables
            foreach (var sale in PauseSaleList)
            {
                double x = 0, y = 0;

                // Hidden tables are included as well; at (0,0) they reach only one cell from the
                // origin.
                if (TablePositions != null && TablePositions.ContainsKey(sale.table_no))
                {
                    x = TablePositions[sale.table_no].X;
                    y = TablePositions[sale.table_no].Y;
                }
                else
                {
                    // Grid layout position
                    int cellsPerRow = 5;
                    int column = (sale.table_no - 1) % cellsPerRow;
                    int row = (sale.table_no - 1) / cellsPerRow;
                    x = column * (tableWidth + 20) + 20;
                    y = row * (tableHeight + 20) + 20;
                }

                // maxX and maxY start at 0, so the box always includes the origin, and only the
                // far edges are tracked.
                if (x + tableWidth > maxX) maxX = x + tableWidth;
                if (y + tableHeight > maxY) maxY = y + tableHeight;
            }

            // Add padding
            maxX += 20;
            maxY += 20;

            // Calculate required scale to fit
            double scaleX = canvasWidth / maxX;
            double scaleY = canvasHeight / maxY;
            // Example: a 1200x800 canvas with a padded extent of 1400x540 gives scaleX ≈ 0.857 and
            // scaleY ≈ 1.48. The smaller value, 0.857, keeps both axes inside the canvas.
            double fitScale = Math.Min(scaleX, scaleY);

            // Apply reasonable limits
            fitScale = Math.Max(0.25, Math.Min(2.0, fitScale));

            // Apply the scale
            DesignerCanvasScale = fitScale;
        }

        /// <summary>
        /// Steps the zoom by 0.1, capped at 2.0 (the same upper bound as fit-to-screen), and saves
        /// straight away.
        /// </summary>
        private void OnZoomIn()
        {
            double newScale = DesignerCanvasScale + 0.1;
            DesignerCanvasScale = Math.Min(2.0, newScale);
            SaveLayoutSettings(true);
        }

        /// <summary>
        /// Steps the zoom down by 0.1, floored at 0.25, and saves straight away.
        /// </summary>
        private void OnZoomOut()
        {
            double newScale = DesignerCanvasScale - 0.1;
            DesignerCanvasScale = Math.Max(0.25, newScale);
            SaveLayoutSettings(true);
        }

        /// <summary>
        /// Save layout settings (auto-save without changing timestamp)
        /// </summary>
        private async void SaveLayoutSettings(bool saveCurrentSheet = true)
        {
            // This auto-save leaves the sheet's updated timestamp alone except when custom layout
            // is disabled. It is the save behind SaveTablePosition, the decorator commands, the
            // zoom buttons and the layout mode switch.
            try
            {
                // Save current sheet data first
                if (saveCurrentSheet)
                {
                    SaveCurrentSheetData();
                }

                // Ensure we have at least one layout sheet
                if (TableLayoutSheets == null || TableLayoutSheets.Count == 0)
                {
                    InitializeDefaultTableLayoutSheet();
                }

                // Create collection with sheets
                var collection = new TableLayoutSheetCollection()
                {
                    currentLayoutId = CurrentTableLayoutSheet?.id ?? "",
                    mode = TableLayoutMode,
                    sheets = TableLayoutSheets.ToList()
                };

                // Clear native tables if not entitled to custom layout mode (to avoid saving position references)
                if (!SolveNorettings.ExtraSettingsObj.isEnableCustomTableLayout)
                {
                    // collection.sheets is a new list holding the same sheet objects, so clearing
                    // their tables here also empties them in TableLayoutSheets in memory. The same
                    // holds for the timestamps set on this path.
                    foreach (var sheet in collection.sheets)
                    {
                        if (sheet.settings != null)
                        {
                            sheet.settings.tables = new Dictionary<int, Converter.TablePosition>();
                            sheet.settings.updated = CurrentTableLayoutSheet.settings.updated = DateTime.UtcNow.AddHours(7).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                }

                // The serializer runs with default settings, so the stored JSON is compact and
                // keeps null values, unlike the export file.
                SolveNorettings.restLayoutSetting = JsonConvert.SerializeObject(collection);

                Utility.Instance.SolveNorettings = SolveNorettings;

                await SQLiteHelper.Instance.UpdateField(
                    nameof(SolveNorettings.restLayoutSetting),
                    SolveNorettings.restLayoutSetting,
                    null
                );

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Writes the entire settings object rather than one field; as an async void method,
        /// callers cannot await it.
        /// </summary>
        public async void SaveCurrentSolveNorettingsInDatabase()
        {
            await SQLiteHelper.Instance.Update(SolveNorettings);
        }


        /// <summary>
        /// Reads a "WIDTHxHEIGHT" string and clamps the width to 50–400 and the height to 50–250,
        /// so "500x30" becomes 400x50. Any other shape falls to the defaults, for example an extra
        /// "x" part, an uppercase separator or non-numeric text. A successful parse writes
        /// GridCellWidth and GridCellHeight, while the fallback writes CellWidth and CellHeight.
        /// </summary>
        private void LoadGridCellSizeFromSettings()
        {
            // Load grid card size from restDisplayTableCellSize
            // Format: "WIDTHxHEIGHT" e.g., "250x150"
            try
            {
                var cellSize = SolveNorettings?.restDisplayTableCellSize;
                if (!string.IsNullOrEmpty(cellSize) && cellSize.Contains("x"))
                {
                    var parts = cellSize.Split('x');
                    if (parts.Length == 2)
                    {
                        if (int.TryParse(parts[0], out int width) && int.TryParse(parts[1], out int height))
                        {
                            // Constrain to valid range (50-400 width, 50-250 height)
                            GridCellWidth = Math.Max(50, Math.Min(400, width));
                            GridCellHeight = Math.Max(50, Math.Min(250, height));
                            // Returning here skips the default assignment below, so only a parsed,
                            // clamped size takes that path.
                            return;
                        }
                    }
                }

            }
            catch
            {
                // If parsing fails, use defaults
            }

            // Default values
            CellWidth = 250;
            CellHeight = 150;
        }

        /// <summary>
        /// Loads in a fixed order: first the cell size, then the feature gate, then the stored
        /// sheet collection, then that sheet's settings. When custom layout is disabled, the mode
        /// is forced to grid and nothing else is loaded, and TableLayoutSheets is left as it was.
        /// </summary>
        private void LoadLayoutSettings()
        {
            // Load grid layout cell size setting
            LoadGridCellSizeFromSettings();

            if (!SolveNorettings.ExtraSettingsObj.isEnableCustomTableLayout)
            {
                TableLayoutMode = 0;
                return;
            }

            // An empty setting, JSON that fails to parse, a null collection or an empty sheet list
            // all drop through to building the default sheet. So does any exception thrown while
            // applying the loaded sheet.
            if (!string.IsNullOrWhiteSpace(SolveNorettings.restLayoutSetting))
            {
                try
                {
                    // Try to deserialize as collection first
                    var collection = JsonConvert.DeserializeObject<TableLayoutSheetCollection>(SolveNorettings.restLayoutSetting);
                    if (collection != null && collection.sheets != null && collection.sheets.Count > 0)
                    {
                        // Sheets are ordered by their order field, so the display order does not
                        // depend on their position in the JSON.
                        TableLayoutSheets = new ObservableCollection<TableLayoutSheet>(collection.sheets.OrderBy(s => s.order));

                        // Find layout: currentLayoutId → first sheet
                        CurrentTableLayoutSheet =
                            TableLayoutSheets.FirstOrDefault(s => s.id == collection.currentLayoutId)
                            ?? TableLayoutSheets.FirstOrDefault();

                        // Load mode — force Grid (0) when plan doesn't allow custom layout
                        TableLayoutMode = Utility.Instance.ShopPackageInfo.e_menu_enable
                            && SolveNorettings.ExtraSettingsObj.isEnableCustomTableLayout
                            ? collection.mode
                            : 0;

                        // The chosen sheet's settings are applied through LoadSheetSettings.
                        // Otherwise a fresh default replaces the loaded sheets.
                        if (CurrentTableLayoutSheet != null)
                        {
                            LoadSheetSettings(CurrentTableLayoutSheet);
                        }
                        else
                        {
                            InitializeDefaultTableLayoutSheet();
                        }
                        RefreshHiddenTablesCount();
                        RaisePropertyChanged(nameof(HasMultipleTableLayoutSheets));

                        RefreshTableLayoutSheetCommands();

                        // Track usage if user actually has the feature enabled
                        if (TableLayoutMode == 1)
                        {
                            // The usage counter is bumped on each successful load that ends in
                            // custom mode.
                            Utility.Instance.IncreaseStatCount(StatCountKey.op_custom_res_layout);
                        }

                        return;
                    }
                }
                catch
                {
                    // If deserialization fails, fall through to create default
                }
            }

            // Fallback path: a single all-hidden default sheet, with the same follow-up refreshes
            // as a successful load.
            InitializeDefaultTableLayoutSheet();
            RefreshHiddenTablesCount();
            RaisePropertyChanged(nameof(HasMultipleTableLayoutSheets));
            RefreshTableLayoutSheetCommands();
        }

        /// <summary>
        /// Replaces all sheets with one new sheet named "Default" that has a new GUID and order 0.
        /// Every table in PauseSaleList is hidden at the origin at 250x150, with grid lines on,
        /// scale 1.0, no decorators and grid mode. The designer state is then set from these
        /// values. With no held sales, the sheet has no tables.
        /// </summary>
        private void InitializeDefaultTableLayoutSheet()
        {
            // Initialize with the default cell size (250x150)
            int defaultWidth = 250;
            int defaultHeight = 150;

            // Hide all tables on fresh install - user must place them
            Dictionary<int, Converter.TablePosition> tablePositions = new Dictionary<int, Converter.TablePosition>();
            if (PauseSaleList != null && PauseSaleList.Count > 0)
            {
                foreach (var sale in PauseSaleList)
                {
                    int tableNo = sale.table_no;
                    tablePositions[tableNo] = new Converter.TablePosition
                    {
                        X = 0,
                        Y = 0,
                        Width = defaultWidth,
                        Height = defaultHeight,
                        IsHidden = true
                    };
                }
            }

            var defaultSettings = new TableLayoutSettings
            {
                scale = 1.0,
                showGridLines = true,
                tableWidth = defaultWidth,
                tableHeight = defaultHeight,
                tables = tablePositions,
                decorators = new List<TableLayoutDecorator>()
            };

            // Create default sheet
            var defaultSheet = new TableLayoutSheet
            {
                id = Guid.NewGuid().ToString(),
                name = "Default",
                order = 0,
                settings = defaultSettings
            };

            TableLayoutSheets = new ObservableCollection<TableLayoutSheet> { defaultSheet };
            CurrentTableLayoutSheet = defaultSheet;

            // Force Grid mode for fresh install - user must actively enable custom layout
            TableLayoutMode = 0;

            // Load Designer State
            DesignerCanvasScale = defaultSettings.scale;
            IsShowDesignerGridLines = defaultSettings.showGridLines;
            CellWidth = defaultWidth;
            CellHeight = defaultHeight;

            // Load Table Positions
            TablePositions = new Dictionary<int, Converter.TablePosition>();
            // The live TablePositions entries are new objects copied field by field, so later
            // drags and resizes do not change the TablePosition objects held by the sheet's own
            // dictionary.
            foreach (var kvp in tablePositions)
            {
                TablePositions[kvp.Key] = new Converter.TablePosition
                {
                    X = kvp.Value.X,
                    Y = kvp.Value.Y,
                    Width = kvp.Value.Width,
                    Height = kvp.Value.Height,
                    IsHidden = kvp.Value.IsHidden
                };
            }


            // Load Decorators
            Decorators = new ObservableCollection<TableLayoutDecorator>();

        }

        /// <summary>
        /// Drag callback: it moves an existing entry in place or creates one with only X and Y set.
        /// Nothing is saved here; SaveTablePosition or leaving edit mode persists it.
        /// </summary>
        public void UpdateTablePosition(int tableNo, double x, double y)
        {
            if (TablePositions == null)
                TablePositions = new Dictionary<int, Converter.TablePosition>();


            if (TablePositions.ContainsKey(tableNo))
            {
                TablePositions[tableNo].X = x;
                TablePositions[tableNo].Y = y;
            }
            else
            {
                // Width and Height are not set for a new entry. SaveLayoutSettingsWithTimestamp
                // later replaces a zero or negative size with the current cell size.
                TablePositions[tableNo] = new Converter.TablePosition { X = x, Y = y };
            }

            // Position updated in memory, will be saved when user exits edit mode or explicitly saves
        }


        /// <summary>
        /// Resize callback: it changes an existing entry's size in place or creates one with only
        /// Width and Height set, which leaves the position unset.
        /// </summary>
        public void UpdateTableSize(int tableNo, double width, double height)
        {
            if (TablePositions == null)
                TablePositions = new Dictionary<int, Converter.TablePosition>();

            if (TablePositions.ContainsKey(tableNo))
            {
                TablePositions[tableNo].Width = width;
                TablePositions[tableNo].Height = height;
            }
            else
            {
                TablePositions[tableNo] = new Converter.TablePosition { Width = width, Height = height };
            }
        }

        /// <summary>
        /// This saves through the auto-save path, so the sheet timestamp does not change.
        /// </summary>
        public void SaveTablePosition()
        {
            // Called when user finishes dragging/resizing
            SaveLayoutSettings();
        }

        /// <summary>
        /// Moves the first decorator whose id matches; an unknown id is ignored. The change stays
        /// in memory.
        /// </summary>
        public void UpdateDecoratorPosition(string decoratorId, double x, double y)
        {
            if (Decorators == null) return;

            foreach (var decorator in Decorators)
            {
                if (decorator.id == decoratorId)
                {
                    decorator.x = x;
                    decorator.y = y;
                    // Will be saved when exiting edit mode
                    break;
                }
            }
        }

        /// <summary>
        /// Resizes the first decorator whose id matches, in memory only; an unknown id is ignored.
        /// </summary>
        public void UpdateDecoratorSize(string decoratorId, double width, double height)
        {
            if (Decorators == null) return;

            foreach (var decorator in Decorators)
            {
                if (decorator.id == decoratorId)
                {
                    decorator.width = width;
                    decorator.height = height;
                    break;
                }
            }
        }

        /// <summary>
        /// Adds the decorator returned by the dialog under the "Decorator" key. It always starts at
        /// (100,100), overriding any position the dialog set, and is saved straight away. A
        /// cancelled dialog or a null result adds nothing.
        /// </summary>
        private void OnAddDecorator()
        {
            var param = new DialogParameters();

            _dialogService.ShowDialogSafe(nameof(Views.AddDecoratorDialogView), param, result =>
            {
                if (result.Result == ButtonResult.OK)
                {
                    var newDecorator = result.Parameters.GetValue<TableLayoutDecorator>("Decorator");
                    if (newDecorator != null)
                    {
                        // Default position; user can drag it
                        newDecorator.x = 100;
                        newDecorator.y = 100;

                        if (Decorators == null)
                            Decorators = new ObservableCollection<TableLayoutDecorator>();

                        Decorators.Add(newDecorator);
                        SaveLayoutSettings();
                    }
                }
            });
        }

        /// <summary>
        /// Opens the decorator dialog with the existing item. If the dialog reports IsEditMode, the
        /// result replaces the entry with the same id, and nothing changes when no id matches.
        /// Otherwise the result is added as a copy offset 20 from the original, so one at (100,100)
        /// appears at (120,120). Either way the layout is saved.
        /// </summary>
        private void OnEditDecorator(TableLayoutDecorator decorator)
        {
            if (decorator == null) return;

            var param = new DialogParameters();
            param.Add("Decorator", decorator); // Pass existing decorator for edit

            _dialogService.ShowDialogSafe(nameof(Views.AddDecoratorDialogView), param, result =>
            {
                if (result.Result == ButtonResult.OK)
                {
                    var editedDecorator = result.Parameters.GetValue<TableLayoutDecorator>("Decorator");
                    var isEditMode = result.Parameters.GetValue<bool>("IsEditMode");

                    if (editedDecorator != null)
                    {
                        if (isEditMode)
                        {
                            // Update existing decorator
                            int index = -1;
                            for (int i = 0; i < Decorators.Count; i++)
                            {
                                if (Decorators[i].id == editedDecorator.id)
                                {
                                    index = i;
                                    break;
                                }
                            }
                            if (index >= 0)
                            {
                                Decorators[index] = editedDecorator;
                            }
                        }
                        else
                        {
                            // Add as new decorator (duplicate)
                            // Offset position slightly so it's not exactly on top
                            editedDecorator.x = decorator.x + 20;
                            editedDecorator.y = decorator.y + 20;

                            if (Decorators == null)
                                Decorators = new ObservableCollection<TableLayoutDecorator>();

                            Decorators.Add(editedDecorator);
                        }

                        SaveLayoutSettings();
                    }
                }
            });
        }

        private void OnDeleteDecorator(TableLayoutDecorator decorator)
        {
            if (decorator == null || Decorators == null) return;

            // Remove matches the given instance, so a decorator not in the collection leaves it
            // unchanged but still triggers a save.
            Decorators.Remove(decorator);
            SaveLayoutSettings();
        }

        /// <summary>
        /// Creates a one-second, background-priority timer on the current thread's dispatcher and
        /// enables it at once.
        /// </summary>
        private void DispatcherTimerLastUpdate()
        {
            timerLastUpdate = new DispatcherTimer(new TimeSpan(0, 0, 0, 1), DispatcherPriority.Background, LastUpdate_Tick, Dispatcher.CurrentDispatcher);
            timerLastUpdate.IsEnabled = true;
        }

        private void LastUpdate_Tick(object sender, EventArgs e)
        {
            LastUpdateText = System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            // The QR and buffet timestamps use the en-US culture, so their format does not follow
            // the current UI culture, unlike LastUpdateText.
            QRCodeDateTime = System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"));

            // The buffet end time is now plus the default limit in minutes. When the limit is zero
            // or less, the previous value stays.
            if (SolveNorettings.DefaultBuffetTimeLimit > 0)
                BuffetEndServiceDateTime = System.DateTime.Now.AddMinutes(SolveNorettings.DefaultBuffetTimeLimit).ToString("dd/MM/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"));

            CurrentTime = System.DateTime.Now;

            // Trigger refresh of the PauseSaleList collection view every minute to update the ETA display
            // The ETA display is now calculated dynamically using currentTime property
            if (CurrentTime.Second == 0 && PauseSaleListCollectionView != null)
            {
                PauseSaleListCollectionView.Refresh();
            }
        }

        /// <summary>
        /// Sets the countdown to the given number of seconds (5 by default) and starts the timer.
        /// DispatcherTimeoutMqtt must have created timeoutMqtt first.
        /// </summary>
        public void StartMQttimeout(int seconds = 5)
        {
            remainingMqttTimeout = seconds;
            timeoutMqtt.Start();
        }

        /// <summary>
        /// Stops the timer before zeroing the countdown.
        /// </summary>
        public void StopMqttTimeout()
        {
            timeoutMqtt.Stop();
            remainingMqttTimeout = 0;
        }

        /// <summary>
        /// Creates the MQTT timeout timer with a one-second interval and leaves it disabled until
        /// StartMQttimeout runs.
        /// </summary>
        private void DispatcherTimeoutMqtt()
        {
            timeoutMqtt = new DispatcherTimer(new TimeSpan(0, 0, 0, 1), DispatcherPriority.Background, TimeoutMqtt_Tick, Dispatcher.CurrentDispatcher);
            timeoutMqtt.IsEnabled = false;
        }

        #endregion
    }
}
