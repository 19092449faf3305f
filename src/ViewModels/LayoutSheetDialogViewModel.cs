/*
 * Backs a Prism dialog that edits an ordered list of layout sheets: adding, deleting after a
 * confirmation step, renaming with a duplicate-name check, reordering, and exporting or importing
 * the list as JSON. OnDialogOpened fills LayoutSheets with fresh sheet objects built from the
 * caller's collection and selects the sheet matching CurrentLayoutId. Rename and delete are
 * two-step: the first command stores its target in a private field and raises IsRenaming or
 * IsDeleting, and the confirm or cancel command clears that state. Each add, delete, move and
 * import ends with UpdateOrders, so every sheet's order equals its list index.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using solbeto.Model;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Serilog;

namespace solbeto.ViewModels
{
    public class LayoutSheetDialogViewModel : BindableBase, IDialogAware
    {
        private string _title = "Manage Layout Sheets";

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }



        private ObservableCollection<TableLayoutSheet> _layoutSheets;
        private TableLayoutSheet _selectedSheet;
        /// <summary>
        /// Id of the sheet the caller treats as current; it comes from the CurrentLayoutId
        /// parameter or from the first sheet after a replacing import, and is written into exported
        /// files and used to pick the initial selection.
        /// </summary>
        private string _currentLayoutId;
        private bool _isRenaming;
        private string _renameText;
        private string _renameErrorMessage;
        private bool _isDeleting;
        private string _deletingSheetName;

        public LayoutSheetDialogViewModel()
        {
            LayoutSheets = new ObservableCollection<TableLayoutSheet>();
        }

        public event Action<IDialogResult> RequestClose;



        public ObservableCollection<TableLayoutSheet> LayoutSheets
        {
            get { return _layoutSheets; }
            set { SetProperty(ref _layoutSheets, value); }
        }

        public TableLayoutSheet SelectedSheet
        {
            get { return _selectedSheet; }
            set
            {
                // Only on a real change are the four sheet commands re-queried so bound controls
                // refresh, since their Can methods receive the sheet as a command parameter rather
                // than reading this property.
                if (SetProperty(ref _selectedSheet, value))
                {
                    DeleteSheetCommand?.RaiseCanExecuteChanged();
                    RenameSheetCommand?.RaiseCanExecuteChanged();
                    MoveUpCommand?.RaiseCanExecuteChanged();
                    MoveDownCommand?.RaiseCanExecuteChanged();
                }

            }
        }

        public bool IsRenaming
        {
            get { return _isRenaming; }
            set { SetProperty(ref _isRenaming, value); }
        }

        public string RenameText
        {
            get { return _renameText; }
            set 
            { 
                // Validates on every edit; blank text never shows an error because IsDuplicateName
                // returns false for it.
                if (SetProperty(ref _renameText, value))
                {
                    // Check for duplicate name when text changes
                    if (IsDuplicateName(value))
                    {
                        RenameErrorMessage = "A sheet with this name already exists";
                    }
                    else
                    {
                        RenameErrorMessage = "";
                    }
                }
            }
        }

        public string RenameErrorMessage
        {
            get { return _renameErrorMessage; }
            set { SetProperty(ref _renameErrorMessage, value); }
        }

        public bool IsDeleting
        {
            get { return _isDeleting; }
            set { SetProperty(ref _isDeleting, value); }
        }

        public string DeletingSheetName
        {
            get { return _deletingSheetName; }
            set { SetProperty(ref _deletingSheetName, value); }
        }

        // Commands
        private DelegateCommand _addSheetCommand;
        public DelegateCommand AddSheetCommand => _addSheetCommand ?? (_addSheetCommand = new DelegateCommand(OnAddSheet));

        private DelegateCommand<TableLayoutSheet> _deleteSheetCommand;
        public DelegateCommand<TableLayoutSheet> DeleteSheetCommand => _deleteSheetCommand ?? (_deleteSheetCommand = new DelegateCommand<TableLayoutSheet>(OnDeleteSheet, CanDeleteSheet));

        private DelegateCommand<TableLayoutSheet> _renameSheetCommand;
        public DelegateCommand<TableLayoutSheet> RenameSheetCommand => _renameSheetCommand ?? (_renameSheetCommand = new DelegateCommand<TableLayoutSheet>(OnRenameSheet, CanRenameSheet));

        private DelegateCommand _confirmRenameCommand;
        public DelegateCommand ConfirmRenameCommand => _confirmRenameCommand ?? (_confirmRenameCommand = new DelegateCommand(OnConfirmRename));

        private DelegateCommand _cancelRenameCommand;
        public DelegateCommand CancelRenameCommand => _cancelRenameCommand ?? (_cancelRenameCommand = new DelegateCommand(OnCancelRename));

        private DelegateCommand _confirmDeleteCommand;
        public DelegateCommand ConfirmDeleteCommand => _confirmDeleteCommand ?? (_confirmDeleteCommand = new DelegateCommand(OnConfirmDelete));

        private DelegateCommand _cancelDeleteCommand;
        public DelegateCommand CancelDeleteCommand => _cancelDeleteCommand ?? (_cancelDeleteCommand = new DelegateCommand(OnCancelDelete));

        private DelegateCommand<TableLayoutSheet> _moveUpCommand;
        public DelegateCommand<TableLayoutSheet> MoveUpCommand => _moveUpCommand ?? (_moveUpCommand = new DelegateCommand<TableLayoutSheet>(OnMoveUp, CanMoveUp));

        private DelegateCommand<TableLayoutSheet> _moveDownCommand;
        public DelegateCommand<TableLayoutSheet> MoveDownCommand => _moveDownCommand ?? (_moveDownCommand = new DelegateCommand<TableLayoutSheet>(OnMoveDown, CanMoveDown));

        private DelegateCommand _closeCommand;
        public DelegateCommand CloseCommand => _closeCommand ?? (_closeCommand = new DelegateCommand(OnClose));

        private DelegateCommand _exportCommand;
        public DelegateCommand ExportCommand => _exportCommand ?? (_exportCommand = new DelegateCommand(OnExport));

        private DelegateCommand _importCommand;
        public DelegateCommand ImportCommand => _importCommand ?? (_importCommand = new DelegateCommand(OnImport));

        private DialogResult _latestDialogResult;
        public DialogResult LatestDialogResult
        {
            get { return _latestDialogResult; }
            set { SetProperty(ref _latestDialogResult, value); }
        }

        // Helper method to check for duplicate names
        private bool IsDuplicateName(string name)
        {
            // Blank names are never duplicates. The candidate is trimmed and compared
            // case-insensitively, so " layout 1 " matches an existing "Layout 1". The sheet being
            // renamed is skipped so its own current name passes; with no rename in progress
            // _renamingSheet is null and every sheet is compared.
            if (string.IsNullOrWhiteSpace(name)) return false;

            var trimmedName = name.Trim();
            return LayoutSheets.Any(s => s != _renamingSheet &&
                              string.Equals(s.name, trimmedName, StringComparison.OrdinalIgnoreCase));
        }

        private void OnAddSheet()
        {
            // The new sheet goes at the end, so its order is the current count. The name starts at
            // "Layout {count+1}" and counts up until no sheet uses it, ignoring case: with sheets
            // "Layout 1" and "Layout 3" the first try is "Layout 3", so the result is "Layout 4".
            var newOrder = LayoutSheets.Count;

            // Ensure unique name
            string newName = $"Layout {newOrder + 1}";
            int counter = newOrder + 1;
            while (LayoutSheets.Any(s => string.Equals(s.name, newName, StringComparison.OrdinalIgnoreCase)))
            {
                counter++;
                newName = $"Layout {counter}";
            }

            // Take the table size from the first sheet if available, otherwise use defaults
            var firstSheet = LayoutSheets.FirstOrDefault();
            // A missing first sheet, missing settings or a size of zero or less falls back to 250
            // by 150, because the lifted comparison with null is false.
            int tableWidth = firstSheet?.settings?.tableWidth > 0 ? firstSheet.settings.tableWidth : 250;
            int tableHeight = firstSheet?.settings?.tableHeight > 0 ? firstSheet.settings.tableHeight : 150;

            // Create table positions for new sheet from the first sheet's tables
            var tablePositions = new Dictionary<int, Converter.TablePosition>();
            if (firstSheet?.settings?.tables != null)
            {
                // Lay out the first sheet's tables in a grid
                int gridColumns = 5;
                // Table keys are treated as 1-based numbers and laid out five per row with a
                // 20-unit margin and gap. Example with 250 by 150 tables: key 7 gives index 6,
                // column 1, row 1, so X = 1*270+20 = 290 and Y = 1*170+20 = 190.
                foreach (var key in firstSheet.settings.tables.Keys)
                {
                    int index = (key - 1);
                    int col = index % gridColumns;
                    int row = index / gridColumns;
                    double x = col * (tableWidth + 20) + 20;
                    double y = row * (tableHeight + 20) + 20;

                    tablePositions[key] = new Converter.TablePosition
                    {
                        X = x,
                        Y = y,
                        Width = tableWidth,
                        Height = tableHeight,
                        IsHidden = true  // Start hidden, user can unhide as needed
                    };
                }
            }

            // Only the table keys come from the first sheet; positions, scale and grid lines are
            // fresh, and the decorator list starts empty.
            var newSheet = new TableLayoutSheet
            {
                id = Guid.NewGuid().ToString(),
                name = newName,
                order = newOrder,
                settings = new TableLayoutSettings
                {
                    scale = 1.0,
                    showGridLines = true,
                    tableWidth = tableWidth,
                    tableHeight = tableHeight,
                    tables = tablePositions,
                    decorators = new List<TableLayoutDecorator>()
                }
            };

            LayoutSheets.Add(newSheet);
            // Selecting the new sheet also refreshes every command state, which is how delete
            // becomes available once a second sheet exists.
            SelectedSheet = newSheet;
            UpdateOrders();
        }

        private bool CanDeleteSheet(TableLayoutSheet sheet)
        {
            // Delete needs more than one sheet and no pending confirmation, so this command cannot
            // empty the list.
            return sheet != null && LayoutSheets.Count > 1 && !IsDeleting;
        }

        private TableLayoutSheet _deletingSheet;

        private void OnDeleteSheet(TableLayoutSheet sheet)
        {
            if (sheet == null || LayoutSheets.Count <= 1) return;

            // Nothing is removed yet; the sheet is parked in _deletingSheet and IsDeleting asks
            // for confirmation, which OnConfirmDelete or OnCancelDelete resolves.
            _deletingSheet = sheet;
            DeletingSheetName = sheet.name;
            IsDeleting = true;
        }

        private void OnConfirmDelete()
        {
            // Confirming with no pending sheet just closes the confirmation state.
            if (_deletingSheet == null)
            {
                IsDeleting = false;
                return;
            }

            // The index is read before removal so the selection moves to the sheet that slides
            // into that slot; removing the last of three sheets leaves count 2, so index 2 is
            // clamped to 1.
            var index = LayoutSheets.IndexOf(_deletingSheet);
            LayoutSheets.Remove(_deletingSheet);

            // Select next sheet
            if (LayoutSheets.Count > 0)
            {
                if (index >= LayoutSheets.Count)
                    index = LayoutSheets.Count - 1;
                SelectedSheet = LayoutSheets[index];
            }

            UpdateOrders();

            // Clear delete state
            IsDeleting = false;
            _deletingSheet = null;
            DeletingSheetName = "";

            // The count may have dropped to one, which disables delete.
            DeleteSheetCommand?.RaiseCanExecuteChanged();
        }

        private void OnCancelDelete()
        {
            IsDeleting = false;
            _deletingSheet = null;
            DeletingSheetName = "";
        }

        private bool CanRenameSheet(TableLayoutSheet sheet)
        {
            return sheet != null && !IsRenaming;
        }

        private TableLayoutSheet _renamingSheet;

        private void OnRenameSheet(TableLayoutSheet sheet)
        {
            if (sheet == null) return;

            // The target must be stored before RenameText is set, since the RenameText setter's
            // duplicate check skips _renamingSheet; in the other order the sheet's own name would
            // be reported as a duplicate.
            _renamingSheet = sheet;
            RenameText = sheet.name;
            IsRenaming = true;
        }

        private void OnConfirmRename()
        {
            // No target or blank text ends the rename without changing anything. A duplicate keeps
            // the rename open with the error shown; otherwise the trimmed text becomes the name.
            if (_renamingSheet != null && !string.IsNullOrWhiteSpace(RenameText))
            {
                // Check for duplicate name
                if (IsDuplicateName(RenameText))
                {
                    RenameErrorMessage = "A sheet with this name already exists";
                    return;
                }

                _renamingSheet.name = RenameText.Trim();
            }
            // All rename state is reset together so the next OnRenameSheet starts clean.
            IsRenaming = false;
            RenameText = "";
            RenameErrorMessage = "";
            _renamingSheet = null;
        }

        private void OnCancelRename()
        {
            IsRenaming = false;
            RenameText = "";
            RenameErrorMessage = "";
            _renamingSheet = null;
        }

        private bool CanMoveUp(TableLayoutSheet sheet)
        {
            // False for the first sheet and for a sheet not in the list, whose IndexOf is -1.
            if (sheet == null || LayoutSheets.Count <= 1) return false;
            int index = LayoutSheets.IndexOf(sheet);
            return index > 0;
        }

        private void OnMoveUp(TableLayoutSheet sheet)
        {
            if (sheet == null) return;

            int index = LayoutSheets.IndexOf(sheet);
            if (index > 0)
            {
                // SelectedSheet does not change on a move, so its setter will not refresh the
                // commands; the sheet's new position can enable or disable both directions, hence
                // the explicit refresh below.
                LayoutSheets.Move(index, index - 1);
                UpdateOrders();

                // Update command states
                MoveUpCommand?.RaiseCanExecuteChanged();
                MoveDownCommand?.RaiseCanExecuteChanged();
            }
        }

        private bool CanMoveDown(TableLayoutSheet sheet)
        {
            if (sheet == null || LayoutSheets.Count <= 1) return false;
            int index = LayoutSheets.IndexOf(sheet);
            // The last sheet cannot move down; OnMoveDown then renumbers orders the same way
            // OnMoveUp does.
            return index < LayoutSheets.Count - 1;
        }

        private void OnMoveDown(TableLayoutSheet sheet)
        {
            if (sheet == null) return;

            int index = LayoutSheets.IndexOf(sheet);
            if (index < LayoutSheets.Count - 1)
            {
                LayoutSheets.Move(index, index + 1);
                UpdateOrders();

                // Update command states
                MoveUpCommand?.RaiseCanExecuteChanged();
                MoveDownCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Renumbers from zero in list order; Add and Move on the collection do not touch the order
        /// property, so this is what keeps order and index in step.
        /// </summary>
        private void UpdateOrders()
        {
            for (int i = 0; i < LayoutSheets.Count; i++)
            {
                LayoutSheets[i].order = i;
            }
        }

        private void OnClose()
        {
            // Closes with OK and no result parameters; the edited sheets stay in LayoutSheets.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        private void OnExport()
        {
            // Any failure in showing the dialog, serializing or writing the file is reported in an
            // error box instead of propagating; a cancelled save dialog does nothing.
            try
            {
                // Show save dialog
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                    DefaultExt = "json",
                    FileName = $"layout_settings_{DateTime.Now:yyyyMMdd_HHmmss}.json",
                    Title = "Export Layout Settings"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    // The current id falls back to the first sheet's id, or to an empty string
                    // when there are no sheets. ToList copies the list but not the sheet objects.
                    var collection = new TableLayoutSheetCollection
                    {
                        currentLayoutId = _currentLayoutId ?? (LayoutSheets.Count > 0 ? LayoutSheets[0].id : ""),
                        mode = 1, // SHEET mode
                        sheets = LayoutSheets.ToList()
                    };

                    // Null properties are left out of the file, and indentation keeps it readable.
                    var settings = new JsonSerializerSettings
                    {
                        Formatting = Formatting.Indented,
                        NullValueHandling = NullValueHandling.Ignore
                    };

                    string json = JsonConvert.SerializeObject(collection, settings);
                    // WriteAllText creates or overwrites the chosen file.
                    File.WriteAllText(saveFileDialog.FileName, json);

                    // Show success message
                    MessageBox.Show("Layout settings exported successfully!", "Export Complete",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to export layout settings: {ex.Message}", "Export Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnImport()
        {
            // Errors from the file dialog, reading the file or adding sheets end in an error box;
            // parse errors are handled inside and lead to the format message instead.
            try
            {
                var openFileDialog = new OpenFileDialog
                {
                    Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                    DefaultExt = "json",
                    Title = "Import Layout Settings"
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    string json = File.ReadAllText(openFileDialog.FileName);

                    // Try to parse as collection first
                    TableLayoutSheetCollection collection = null;

                    try
                    {
                        // The single-settings fallback runs when this throws or when the parsed
                        // collection holds no sheets.
                        collection = JsonConvert.DeserializeObject<TableLayoutSheetCollection>(json);
                        if (collection?.sheets == null || collection.sheets.Count == 0)
                            throw new JsonException("No sheets in collection.");
                    }
                    catch
                    {
                        // If collection parsing fails, try to parse as single settings
                        try
                        {
                            // Fallback for a file holding one settings object: it is wrapped as a
                            // single sheet named "Imported Layout". Any exception here is
                            // swallowed, so the check after this block decides whether the import
                            // goes on.
                            var singleSettings = JsonConvert.DeserializeObject<TableLayoutSettings>(json);
                            if (singleSettings != null)
                            {
                                // Convert single settings to a sheet collection
                                collection = new TableLayoutSheetCollection
                                {
                                    currentLayoutId = Guid.NewGuid().ToString(),
                                    mode = 1, // SHEET mode
                                    sheets = new List<TableLayoutSheet>
                                    {
                                        new TableLayoutSheet
                                        {
                                            id = Guid.NewGuid().ToString(),
                                            name = "Imported Layout",
                                            order = 0,
                                            settings = singleSettings
                                        }
                                    }
                                };
                                // Points the current id at the wrapped sheet, replacing the
                                // placeholder id set above.
                                collection.currentLayoutId = collection.sheets[0].id;
                            }
                        }
                        catch { }
                    }

                    // collection can still hold the first attempt's result with no sheets when the
                    // fallback also failed, so the sheet count is checked as well.
                    if (collection == null || collection.sheets == null || collection.sheets.Count == 0)
                    {
                        MessageBox.Show("Invalid layout settings file. The file format is not recognized.", 
                            "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Ask user if they want to replace or append
                    var result = MessageBox.Show(
                        "Do you want to replace all existing layouts with the imported ones?\n\n" +
                        "Yes - Replace all existing layouts\n" +
                        "No - Add imported layouts to existing ones\n" +
                        "Cancel - Cancel import",
                        "Import Layout Settings",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                    // Cancel leaves the existing sheets untouched.
                    if (result == MessageBoxResult.Cancel)
                    {
                        return;
                    }

                    // Yes replaces: existing sheets are removed and imported ids are kept. No
                    // appends, and each imported sheet gets a new id.
                    if (result == MessageBoxResult.Yes)
                    {
                        // Clear existing sheets
                        LayoutSheets.Clear();
                    }

                    // Add imported sheets
                    int startOrder = LayoutSheets.Count;
                    // Imported sheets are added in their stored order. A name already in use,
                    // including by a sheet added earlier in this loop, gets the next free suffix:
                    // importing "Layout 1" when "Layout 1" and "Layout 1 (1)" exist gives "Layout
                    // 1 (2)". The settings object is placed in the new sheet as is, not copied.
                    foreach (var sheet in collection.sheets.OrderBy(s => s.order))
                    {
                        // Generate new ID if appending to avoid conflicts
                        string newId = result == MessageBoxResult.No
                            ? Guid.NewGuid().ToString()
                            : sheet.id;

                        // Ensure unique name
                        string newName = sheet.name;
                        int suffix = 1;
                        while (LayoutSheets.Any(s => string.Equals(s.name, newName, StringComparison.OrdinalIgnoreCase)))
                        {
                            newName = $"{sheet.name} ({suffix})";
                            suffix++;
                        }

                        LayoutSheets.Add(new TableLayoutSheet
                        {
                            id = newId,
                            name = newName,
                            order = startOrder++,
                            settings = sheet.settings
                        });
                    }

                    // Normalizes order to index for the whole list, existing sheets included.
                    UpdateOrders();

                    // Select appropriate sheet
                    if (result == MessageBoxResult.Yes && LayoutSheets.Count > 0)
                    {
                        // After a replace, the first sheet becomes both the current layout and the
                        // selection.
                        _currentLayoutId = LayoutSheets[0].id;
                        SelectedSheet = LayoutSheets[0];
                    }
                    else if (collection.sheets.Count > 0)
                    {
                        // After an append the last added sheet is selected and the current id is
                        // left unchanged.
                        SelectedSheet = LayoutSheets.LastOrDefault();
                    }

                    // The sheet count changed, which can enable delete even when the selection did
                    // not change.
                    DeleteSheetCommand?.RaiseCanExecuteChanged();

                    // The count reported is the number of sheets in the file, renamed duplicates
                    // included.
                    MessageBox.Show($"Layout settings imported successfully!\n\n" +
                        $"Imported {collection.sheets.Count} layout(s).",
                        "Import Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to import layout settings: {ex.Message}", "Import Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // IDialogAware implementation
        public bool CanCloseDialog()
        {
            // Closing is never blocked.
            return true;
        }

        /// <summary>
        /// Asks a yes/no question and returns true only for Yes; it saves nothing by itself.
        /// </summary>
        public bool EnsureDialogResult()
        {
            // Prompt user whether to save
            var result = MessageBox.Show("Do you want to save your changes before closing?", "Save Changes", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                return true; // User chose to save
            }
            else
            {
                return false; // User chose not to save
            }
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            
            // A missing parameter or a null value leaves LayoutSheets as it is, which is empty
            // after construction.
            if (parameters.ContainsKey("LayoutSheets"))
            {
                var sheets = parameters.GetValue<ObservableCollection<TableLayoutSheet>>("LayoutSheets");
                if (sheets != null)
                {
                    // Copy the sheets to avoid modifying the original collection
                    LayoutSheets = new ObservableCollection<TableLayoutSheet>();
                    foreach (var sheet in sheets.OrderBy(s => s.order))
                    {
                        // Each sheet is a new object, so renames and reordering stay local, but
                        // the settings object is the caller's own and is shared, not copied.
                        LayoutSheets.Add(new TableLayoutSheet
                        {
                            id = sheet.id,
                            name = sheet.name,
                            order = sheet.order,
                            settings = sheet.settings
                        });
                    }
                }
            }

            if (parameters.ContainsKey("CurrentLayoutId"))
            {
                _currentLayoutId = parameters.GetValue<string>("CurrentLayoutId");
            }

            // Set the selected sheet to current layout or first one
            if (LayoutSheets.Count > 0)
            {
                // Selection prefers the sheet whose id matches CurrentLayoutId and otherwise takes
                // the first; with no sheets nothing is selected here.
                SelectedSheet = LayoutSheets.FirstOrDefault(s => s.id == _currentLayoutId) ?? LayoutSheets.FirstOrDefault();
            }
        }
    }
}
