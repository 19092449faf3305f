/*
 * Backs a Prism dialog that lists hidden tables and lets the user restore one table, the selected
 * tables, or all of them. OnDialogOpened builds the list from the "TablePositions" parameter and
 * subscribes to each item's PropertyChanged, so that selection changes re-evaluate
 * RestoreSelectedCommand. Each restore path unhooks and removes its items, records their numbers
 * in _restoredTableNos, and publishes RestoreHiddenTableSentEvent with those numbers. The dialog
 * closes once the list is empty, and CloseWithResult always reports ButtonResult.OK with the
 * accumulated numbers under "RestoreTableNos".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using solbeto.Converter;
using solbeto.Events;
using solbeto.Model;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace solbeto.ViewModels
{
    public class HiddenTablesDialogViewModel : BindableBase, IDialogAware
    {
        private string _title = "Hidden Tables";
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private int _hiddenTablesCount;
        public int HiddenTablesCount
        {
            get => _hiddenTablesCount;
            set => SetProperty(ref _hiddenTablesCount, value);
        }

        private ObservableCollection<HiddenTableItem> _hiddenTableItems;
        public ObservableCollection<HiddenTableItem> HiddenTableItems
        {
            get => _hiddenTableItems;
            set => SetProperty(ref _hiddenTableItems, value);
        }

        private Dictionary<int, TablePosition> _tablePositions;
        private readonly IEventAggregator _ea;
        /// <summary>
        /// Accumulates every table number restored while the dialog is open, across several restore
        /// actions, and is handed back to the caller by CloseWithResult; OnDialogOpened empties it.
        /// </summary>
        private List<int> _restoredTableNos = new List<int>();

        private DelegateCommand<object> _restoreSingleCommand;
        private DelegateCommand _restoreSelectedCommand;
        private DelegateCommand _restoreAllCommand;
        private DelegateCommand _closeCommand;

        public event Action<IDialogResult> RequestClose;

        public DelegateCommand<object> RestoreSingleCommand => _restoreSingleCommand ?? (_restoreSingleCommand = new DelegateCommand<object>(ExecuteRestoreSingle));
        /// <summary>
        /// Only this command has a can-execute predicate, so RefreshCommands raises
        /// CanExecuteChanged for it alone.
        /// </summary>
        public DelegateCommand RestoreSelectedCommand => _restoreSelectedCommand ?? (_restoreSelectedCommand = new DelegateCommand(ExecuteRestoreSelected, CanRestoreSelected));
        public DelegateCommand RestoreAllCommand => _restoreAllCommand ?? (_restoreAllCommand = new DelegateCommand(ExecuteRestoreAll));
        public DelegateCommand CloseCommand => _closeCommand ?? (_closeCommand = new DelegateCommand(ExecuteClose));

        public HiddenTablesDialogViewModel(IEventAggregator ea)
        {
            _ea = ea;
            HiddenTableItems = new ObservableCollection<HiddenTableItem>();
        }

        private void ExecuteRestoreSingle(object parameter)
        {
            // Accepts the table number as an int or as a numeric string
            int tableNo = 0;
            if (parameter is int)
            {
                tableNo = (int)parameter;
            }
            else if (parameter is string str && int.TryParse(str, out int parsed))
            {
                tableNo = parsed;
            }

            // A parameter that is neither an int nor a parsable string, or any value up to 0,
            // leaves tableNo at 0, and nothing happens. A positive number is recorded and
            // published even when no matching item is in the list.
            if (tableNo > 0)
            {
                _restoredTableNos.Add(tableNo);

                var itemToRemove = HiddenTableItems.FirstOrDefault(x => x.TableNo == tableNo);
                if (itemToRemove != null)
                {
                    itemToRemove.PropertyChanged -= HiddenTableItem_PropertyChanged;
                    HiddenTableItems.Remove(itemToRemove);
                    HiddenTablesCount = HiddenTableItems.Count;
                }

                // The single number is wrapped in a list so that subscribers receive the same
                // payload shape as for batch restores.
                _ea.GetEvent<RestoreHiddenTableSentEvent>().Publish(new List<int> { tableNo });

                RefreshCommands();

                if (HiddenTableItems.Count == 0)
                {
                    CloseWithResult();
                }
            }
        }

        private bool CanRestoreSelected()
        {
            // The comparison with true turns the null produced by a null collection into false.
            return HiddenTableItems?.Any(x => x.IsSelected) == true;
        }

        private void ExecuteRestoreSelected()
        {
            // Both lists are materialized before the loop because the loop removes items from
            // HiddenTableItems, and enumerating the live query while removing would throw.
            var itemsToRestore = HiddenTableItems.Where(x => x.IsSelected).ToList();
            var tableNosToRestore = itemsToRestore.Select(x => x.TableNo).ToList();
            foreach (var item in itemsToRestore)
            {
                _restoredTableNos.Add(item.TableNo);
                item.PropertyChanged -= HiddenTableItem_PropertyChanged;
                HiddenTableItems.Remove(item);
            }

            HiddenTablesCount = HiddenTableItems.Count;

            // The button can only run while at least one item is selected, so this list normally
            // holds one or more numbers.
            _ea.GetEvent<RestoreHiddenTableSentEvent>().Publish(tableNosToRestore);

            RefreshCommands();

            if (HiddenTableItems.Count == 0)
            {
                CloseWithResult();
            }
        }

        private void ExecuteRestoreAll()
        {
            var tableNosToRestore = HiddenTableItems.Select(x => x.TableNo).ToList();

            // The loop only unhooks the handlers; the collection is cleared after publishing, so
            // subscribers run while the items are still listed.
            foreach (var item in HiddenTableItems)
            {
                _restoredTableNos.Add(item.TableNo);
                item.PropertyChanged -= HiddenTableItem_PropertyChanged;
            }

            _ea.GetEvent<RestoreHiddenTableSentEvent>().Publish(tableNosToRestore);

            HiddenTableItems.Clear();
            HiddenTablesCount = 0;

            // Closes unconditionally, including when the list was already empty.
            CloseWithResult();
        }

        private void ExecuteClose()
        {
            CloseWithResult();
        }

        private void CloseWithResult()
        {
            var p = new DialogParameters();
            p.Add("RestoreTableNos", _restoredTableNos);
            // If no handler is attached to RequestClose, nothing closes and the parameters are
            // discarded.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
        }

        private void RefreshCommands()
        {
            RestoreSelectedCommand?.RaiseCanExecuteChanged();
        }

        private void HiddenTableItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HiddenTableItem.IsSelected))
            {
                RefreshCommands();
            }
        }

        #region IDialogAware Members

        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Detaches the handler from the items still listed so they no longer call into this view
        /// model after closing.
        /// </summary>
        public void OnDialogClosed()
        {
            if (HiddenTableItems != null)
            {
                foreach (var item in HiddenTableItems)
                {
                    item.PropertyChanged -= HiddenTableItem_PropertyChanged;
                }
            }
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            _tablePositions = parameters.GetValue<Dictionary<int, TablePosition>>("TablePositions");
            var pauseSaleList = parameters.GetValue<ObservableCollection<PauseSale>>("PauseSaleList");

            // Clearing both collections lets a reused instance start fresh instead of carrying
            // over items or numbers from an earlier opening.
            HiddenTableItems.Clear();
            _restoredTableNos.Clear();

            if (_tablePositions != null)
            {
                foreach (var kvp in _tablePositions)
                {
                    if (kvp.Value.IsHidden)
                    {
                        // For key 5 the name defaults to "Table 5". It is replaced only when a
                        // PauseSale whose table_no is 5 has a non-empty name.
                        string tableName = "Table " + kvp.Key;
                        if (pauseSaleList != null)
                        {
                            var pauseSale = pauseSaleList.FirstOrDefault(p => p.table_no == kvp.Key);
                            if (pauseSale != null && !string.IsNullOrEmpty(pauseSale.name))
                            {
                                tableName = pauseSale.name;
                            }
                        }

                        var item = new HiddenTableItem
                        {
                            TableNo = kvp.Key,
                            TableName = tableName,
                            IsSelected = false
                        };

                        // The handler is attached after IsSelected is initialized, so building the
                        // item triggers no command refresh.
                        item.PropertyChanged += HiddenTableItem_PropertyChanged;
                        HiddenTableItems.Add(item);
                    }
                }
            }

            // With three positions of which two are hidden, the count becomes 2.
            HiddenTablesCount = HiddenTableItems.Count;
        }

        #endregion
    }

    }
