/*
 * Holds the bindable state of a Prism dialog view model (IDialogAware) for a restaurant screen.
 * The screen covers pause-sale records, printing, QR e-menus, staff and members, and a designer
 * for laying out tables. Almost every property stores its value through BindableBase.SetProperty.
 * Designer state such as table positions, dragging, single and multi selection, and decorators
 * lives here. Its setters and helpers also raise change notifications for computed properties like
 * HasTableSelection and call RefreshMoveCommands, RefreshAlignCommands and
 * RefreshTableLayoutSheetCommands, so command availability follows the selection. The remaining
 * fields hold commands, event-aggregator events with their subscription tokens, dispatcher timers
 * and loggers.
 */
using Microsoft.VisualBasic;
using Microsoft.Win32;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public partial class RestaurantViewModel : BindableBase, IDialogAware
    {
        private const string RESTAURANT_DIALOG_HOST = "RestaurantDialogHost";
        
        public bool isJustPaid { get => _isJustPaid; set => SetProperty(ref _isJustPaid, value); }
        public Popup PauseSaleDetailPopup
        {
            get => _PauseSaleDetailPopup;
            set => SetProperty(ref _PauseSaleDetailPopup, value);
        }
        private const int TIMEOUT_SECONDS = 5;
        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        private readonly IShopsRepository _repository;
        /// <summary>
        /// DispatcherTimer raises Tick on the dispatcher thread it was created on, so tick handlers
        /// on the UI dispatcher can set the bound properties here without marshalling.
        /// </summary>
        private DispatcherTimer timerLastUpdate;
        private DispatcherTimer timeoutMqtt;
        /// <summary>
        /// A plain auto-property rather than a SetProperty-backed one, so changing this countdown
        /// value raises no PropertyChanged and bound controls will not refresh from it.
        /// </summary>
        public int remainingMqttTimeout { get; set; }

        private bool _isJustPaid = false;

        private Popup _PauseSaleDetailPopup;

        /// <summary>
        /// Like most properties in this class, the setter goes through BindableBase.SetProperty.
        /// That call writes the field and raises PropertyChanged only when the new value differs by
        /// Equals, so assigning the same value twice notifies bindings once.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public bool isLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                SetProperty(ref _isLoading, value);
            }
        }

        public bool isKitchenDisplayMode
        {
            get
            {
                return _isKitchenDisplayMode;
            }
            set
            {
                SetProperty(ref _isKitchenDisplayMode, value);
            }
        }
        public bool isOpenPopup
        {
            get
            {
                return _isOpenPopup;
            }
            set
            {
                SetProperty(ref _isOpenPopup, value);
            }
        }

        public string LastTopic
        {
            get
            {
                return _lastTopic;
            }
            set
            {
                SetProperty(ref _lastTopic, value);
            }
        }

        public InfoResponseMQTTList<PauseSaleMQTT> LastDataForMQTT
        {
            get
            {
                return _lastDataForMQTT;
            }
            set
            {
                SetProperty(ref _lastDataForMQTT, value);
            }
        }

        public PauseSale LastDataForPrint
        {
            get
            {
                return _lastDataForPrint;
            }
            set
            {
                SetProperty(ref _lastDataForPrint, value);
            }
        }

        public ActionPauseSaleType ActionType
        {
            get
            {
                return _actionType;
            }
            set
            {
                SetProperty(ref _actionType, value);
            }
        }

        public QRCodeEMenuDynamicTemplateView _QRCodeEMenuDynamicTemplateView
        {
            get
            {
                return _qrCodeEMenuDynamicTemplateView;
            }
            set
            {
                SetProperty(ref _qrCodeEMenuDynamicTemplateView, value);
            }
        }

        public Printer SelectedPrinter
        {
            get
            {
                return _selectedPrinter;
            }
            set
            {
                SetProperty(ref _selectedPrinter, value);
            }
        }
        public int WhiteSpaceFooterReceipt
        {
            get { return _whiteSpaceFooterReceipt; }
            set
            {
                SetProperty(ref _whiteSpaceFooterReceipt, value);
            }
        }
        public int PrinterType
        {
            get { return _printerType; }
            set
            {
                SetProperty(ref _printerType, value);
            }
        }


        public ObservableCollection<QRCodeEMenu> QRCodeEMenuList
        {
            get { return _QRCodeEMenuList; }
            set
            {
                SetProperty(ref _QRCodeEMenuList, value);
            }
        }
        public string EMenuQRCodeType
        {
            get { return _eMenuQRCodeType; }
            set
            {
                SetProperty(ref _eMenuQRCodeType, value);
            }
        }
        public string QRCodeDateTime
        {
            get { return _qrcodeDateTime; }
            set
            {
                SetProperty(ref _qrcodeDateTime, value);
            }
        }

        public string BuffetEndServiceDateTime
        {
            get { return _buffetEndServiceDateTime; }
            set
            {
                SetProperty(ref _buffetEndServiceDateTime, value);
            }
        }

        public DateTime CurrentTime
        {
            get => _currentTime;
            set => SetProperty(ref _currentTime, value);
        }

        public PauseSale PauseSaleAdd
        {
            get => _pauseSaleAdd;
            set => SetProperty(ref _pauseSaleAdd, value);
        }
        public ObservableCollection<PauseSale> PauseSaleList
        {
            get => _pauseSaleList;
            set => SetProperty(ref _pauseSaleList, value);
        }

        public ObservableCollection<PauseSale> ActionPauseSaleList
        {
            get => _actionPauseSaleList;
            set => SetProperty(ref _actionPauseSaleList, value);
        }
        public PauseSale SelectedPauseSale
        {
            get => _selectedPauseSale;
            set => SetProperty(ref _selectedPauseSale, value);
        }

        public PauseSale LastSelectedPauseSale
        {
            get => _lastSelectedPauseSale;
            set => SetProperty(ref _lastSelectedPauseSale, value);
        }
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set
            {
                SetProperty(ref _solveNorettings, value);
            }
        }

        /// <summary>
        /// A hand-written version of SetProperty: it compares, stores and raises the change by a
        /// string name. Renaming the property without updating that string would leave bindings
        /// without notifications.
        /// </summary>
        public bool IsEnableClientOrderSound
        {
            get { return _isEnableClientOrderSound; }
            set
            {
                // Skipping equal values keeps a repeated toggle to the same state from firing a
                // redundant PropertyChanged.
                if (_isEnableClientOrderSound != value)
                {
                    _isEnableClientOrderSound = value;
                    RaisePropertyChanged("IsEnableClientOrderSound");
                }
            }
        }


        /// <summary>
        /// This is a plain List, like StaffList, MemberList and the other List properties. Adding
        /// or removing items raises nothing, and only assigning a new list through the setter
        /// notifies bindings.
        /// </summary>
        public List<KitchenDisplayData> KitchenDisplayList
        {
            get { return _kitchenDisplayList; }
            set
            {
                SetProperty(ref _kitchenDisplayList, value);
            }
        }

        public List<PauseSale> TitleTableList
        {
            get { return _titleTableList; }
            set
            {
                SetProperty(ref _titleTableList, value);
            }
        }

        public List<StringData> StatusList
        {
            get { return _statusList; }
            set
            {
                SetProperty(ref _statusList, value);
            }
        }

        /// <summary>
        /// Changing the selected status re-filters the pause-sale view through its Contains
        /// predicate.
        /// </summary>
        public StringData SelectedStatus
        {
            get { return _selectedStatus; }
            set
            {
                // The result of SetProperty is ignored, so the filter below is re-applied even
                // when the same status is assigned again.
                SetProperty(ref _selectedStatus, value);

                // Assigning Filter on a ListCollectionView makes it re-run the predicate over
                // every source item and refresh, which re-applies filtering for the new status.
                // While the view is still null, nothing is filtered here.
                if (PauseSaleListCollectionView != null)
                    PauseSaleListCollectionView.Filter = new Predicate<object>(Contains);
            }
        }

        public TemplatePauseSale TemplatePauseSale
        {
            get => _templatePauseSale;
            set => SetProperty(ref _templatePauseSale, value);
        }

        public Shop ShopSetting
        {
            get => _shopSetting;
            set => SetProperty(ref _shopSetting, value);
        }

        public string LastUpdateText
        {
            get => _lastUpdateText;
            set => SetProperty(ref _lastUpdateText, value);
        }

        public RawSummaryReceipt RawSummaryReceipt
        {
            get => _rawSummaryReceipt;
            set => SetProperty(ref _rawSummaryReceipt, value);
        }

        public ShopCurrency ShopCurrency
        {
            get => _shopCurrency;
            set => SetProperty(ref _shopCurrency, value);
        }
        public Staff StaffData
        {
            get => _staffData;
            set => SetProperty(ref _staffData, value);
        }

        public Staff SelectedActualStaff
        {
            get => _selectedActualStaff;
            set => SetProperty(ref _selectedActualStaff, value);
        }


        public List<Staff> StaffList
        {
            get => _staffList;
            set => SetProperty(ref _staffList, value);
        }

        public List<Member> MemberList
        {
            get => _memberList;
            set => SetProperty(ref _memberList, value);
        }

        public List<Product> BaseProductList
        {
            get => _baseProductList;
            set => SetProperty(ref _baseProductList, value);
        }

        public List<ProductTopping> ToppingList
        {
            get => _toppingList;
            set => SetProperty(ref _toppingList, value);
        }

        /// <summary>
        /// ListCollectionView wraps a source list with its own filter, sort and grouping. Replacing
        /// the view instance swaps all of that at once for bound controls.
        /// </summary>
        public ListCollectionView PauseSaleGroupListCollectionView
        {
            get => _pauseSaleGroupListCollectionView;
            set => SetProperty(ref _pauseSaleGroupListCollectionView, value);
        }

        public ListCollectionView PauseSaleListCollectionView
        {
            get { return _pauseSaleListCollectionView; }
            set { SetProperty(ref _pauseSaleListCollectionView, value); }
        }

        public ListCollectionView ActionPauseSaleListCollectionView
        {
            get { return _actionPauseSaleListCollectionView; }
            set { SetProperty(ref _actionPauseSaleListCollectionView, value); }
        }
        /// <summary>
        /// A public field rather than a property, so assigning it raises no change notification.
        /// </summary>
        public ICollectionView CollectionView;

        public int PrintInvoiceMultipleMaxCount
        {
            get => _printInvoiceMultipleMaxCount;
            set => SetProperty(ref _printInvoiceMultipleMaxCount, value);
        }
        public int PrintInvoiceMultipleSuccessCount
        {
            get => _printInvoiceMultipleSuccessCount;
            set => SetProperty(ref _printInvoiceMultipleSuccessCount, value);
        }
        public PermissionData Permission
        {
            get => _permission;
            set => SetProperty(ref _permission, value);
        }

        /// <summary>
        /// SelectTableForPositionAdjustment reads this with a null-conditional call, so a null
        /// queue there only suppresses the hint message.
        /// </summary>
        public MaterialDesignThemes.Wpf.SnackbarMessageQueue MyMessageQueue
        {
            get => _myMessageQueue;
            set => SetProperty(ref _myMessageQueue, value);
        }

        // Cell size properties for inline table UI sizing
        public int CellWidth
        {
            get => _cellWidth;
            set => SetProperty(ref _cellWidth, value);
        }

        public int CellHeight
        {
            get => _cellHeight;
            set => SetProperty(ref _cellHeight, value);
        }

        // Grid cell size properties for adjusting spacing between tables
        public int GridCellWidth
        {
            get => _gridCellWidth;
            set => SetProperty(ref _gridCellWidth, value);
        }

        public int GridCellHeight
        {
            get => _gridCellHeight;
            set => SetProperty(ref _gridCellHeight, value);
        }

        private int _tableLayoutMode;
        public int TableLayoutMode
        {
            get => _tableLayoutMode;
            set => SetProperty(ref _tableLayoutMode, value);
        }

        // Designer Edit Mode
        private bool _isDesignerEditMode;
        public bool IsDesignerEditMode
        {
            get => _isDesignerEditMode;
            set
            {
                // SetProperty returns true only when the stored value actually changed, so the
                // sheet commands are re-queried once per real toggle. Assigning the current mode
                // again does nothing further.
                if (SetProperty(ref _isDesignerEditMode, value))
                {
                    // Force command to re-evaluate CanExecute when edit mode changes
                    RefreshTableLayoutSheetCommands();
                }
            }
        }

        /// <summary>
        /// Check if the Enable Custom Table Layout feature is enabled.
        /// </summary>
        public bool IsCustomTableLayoutEnabled
        {
            // Read fresh from the Utility singleton on every get, with no PropertyChanged raised
            // from here. Bindings keep the value they first read until something else raises the
            // change. Requires Utility.Instance.SolveNorettings and its ExtraSettingsObj to be
            // non-null at read time.
            get => Utility.Instance.SolveNorettings.ExtraSettingsObj.isEnableCustomTableLayout;
        }

        // Table Layout Positions - maps TableNo to relative position
        private Dictionary<int, Converter.TablePosition> _tablePositions;
        /// <summary>
        /// Changing entries inside the dictionary raises nothing; only assigning a new dictionary
        /// through this setter notifies bindings.
        /// </summary>
        public Dictionary<int, Converter.TablePosition> TablePositions
        {
            get => _tablePositions;
            set => SetProperty(ref _tablePositions, value);
        }

        // Dragging table state - tracks which table is being dragged and its position
        private int? _draggingTableNo;
        /// <summary>
        /// Null means no table is being dragged, which is the state ClearDraggingPosition restores.
        /// </summary>
        public int? DraggingTableNo
        {
            get => _draggingTableNo;
            set => SetProperty(ref _draggingTableNo, value);
        }

        private double _draggingPositionX;
        public double DraggingPositionX
        {
            get => _draggingPositionX;
            set => SetProperty(ref _draggingPositionX, value);
        }

        private double _draggingPositionY;
        public double DraggingPositionY
        {
            get => _draggingPositionY;
            set => SetProperty(ref _draggingPositionY, value);
        }

        /// <summary>
        /// Updates the dragging table position for visual positioning.
        /// </summary>
        public void UpdateDraggingPosition(int tableNo, double x, double y)
        {
            // The three setters raise PropertyChanged one after another, table number first. A
            // listener reacting to DraggingTableNo alone still sees the previous X and Y. For
            // example, starting a drag of table 3 at (0.4, 0.2) after table 5 was left at (0.9,
            // 0.9) briefly pairs table 3 with (0.9, 0.9) until the next two notifications arrive.
            DraggingTableNo = tableNo;
            DraggingPositionX = x;
            DraggingPositionY = y;
        }

        /// <summary>
        /// Clears the dragging state after a table has been dropped.
        /// </summary>
        public void ClearDraggingPosition()
        {
            // Only the table number is cleared; X and Y keep the last drag values. Readers should
            // treat the coordinates as meaningful only while DraggingTableNo has a value.
            DraggingTableNo = null;
        }

        // Selected table state - tracks which table is selected for position adjustment
        private int? _selectedTableNo;
        public int? SelectedTableNo
        {
            get => _selectedTableNo;
            set
            {
                // HasTableSelection is computed on read, so it gets its own notification here. The
                // move commands are re-queried only when the selection really changes. For
                // example, going from 5 to null with an empty multi-selection set flips
                // HasTableSelection from true to false.
                if (SetProperty(ref _selectedTableNo, value))
                {
                    RefreshMoveCommands();
                    RaisePropertyChanged(nameof(HasTableSelection));
                }
            }
        }

        /// <summary>
        /// Selects a table for position adjustment.
        /// </summary>
        public void SelectTableForPositionAdjustment(int tableNo)
        {
            // Selecting the table that is already selected changes nothing, so no notifications or
            // command refreshes follow.
            SelectedTableNo = tableNo;
            
            // Show hint about multi-select on first table selection
            if (!_hasShownMultiSelectHint && IsDesignerEditMode)
            {
                // The flag is set before enqueueing. If MyMessageQueue is null, the hint is
                // skipped but still counts as shown.
                _hasShownMultiSelectHint = true;
                MyMessageQueue?.Enqueue("Ctrl+Click or Long Press for multiple selections");
            }
        }

        /// <summary>
        /// Clears the table selection.
        /// </summary>
        public void ClearTableSelection()
        {
            // Clears only the single selection; SelectedTableNos is left as it is, so
            // HasTableSelection can stay true until ClearMultiSelection runs.
            SelectedTableNo = null;
        }

        // Multi-selection for tables - allows selecting multiple tables for group operations
        public HashSet<int> SelectedTableNos
        {
            get => _selectedTableNos;
            set => SetProperty(ref _selectedTableNos, value);
        }

        /// <summary>
        /// Gets the count of tables in the multi-selection set.
        /// </summary>
        public int SelectedTablesCount
        {
            get
            {
                // A null set counts as zero selected tables, so the computed properties built on
                // this count never throw for a null set.
                if (SelectedTableNos == null)
                    return 0;
                return SelectedTableNos.Count;
            }
        }

        /// <summary>
        /// Checks if multiple tables are selected for multi-position adjustment.
        /// </summary>
        public bool HasMultipleTablesSelected => SelectedTablesCount > 1;

        /// <summary>
        /// Checks if any tables are currently selected (including single selection).
        /// </summary>
        public bool HasTableSelection => SelectedTableNo.HasValue || (SelectedTableNos != null && SelectedTableNos.Count > 0);

        /// <summary>
        /// Toggles a table in the multi-selection set.
        /// </summary>
        public void ToggleTableInSelection(int tableNo)
        {
            // Requires SelectedTableNos to be non-null. Toggling adds a missing number or removes
            // a present one. For example, {2, 7} toggled with 7 becomes {2}: the count is 1,
            // HasMultipleTablesSelected is false and HasTableSelection is true.
            if (SelectedTableNos.Contains(tableNo))
                SelectedTableNos.Remove(tableNo);
            else
                SelectedTableNos.Add(tableNo);
            // The set was changed in place, so SetProperty never ran. Each dependent property is
            // announced explicitly, and the align and move commands are re-queried so their
            // CanExecute sees the new count.
            RaisePropertyChanged(nameof(SelectedTableNos));
            RaisePropertyChanged(nameof(SelectedTablesCount));
            RaisePropertyChanged(nameof(HasMultipleTablesSelected));
            RaisePropertyChanged(nameof(HasTableSelection));
            RefreshAlignCommands();
            RefreshMoveCommands();
        }

        /// <summary>
        /// Clears all tables from the multi-selection set.
        /// </summary>
        public void ClearMultiSelection()
        {
            // Empties the existing instance instead of replacing it, so it needs a non-null set,
            // and anything holding the same reference sees it emptied. The single SelectedTableNo
            // is not touched.
            SelectedTableNos.Clear();
            // Raised by hand for the same reason as in ToggleTableInSelection: in-place changes to
            // the set produce no PropertyChanged of their own.
            RaisePropertyChanged(nameof(SelectedTableNos));
            RaisePropertyChanged(nameof(SelectedTablesCount));
            RaisePropertyChanged(nameof(HasMultipleTablesSelected));
            RaisePropertyChanged(nameof(HasTableSelection));
            RefreshAlignCommands();
            RefreshMoveCommands();
        }

        // Counter for tracking position changes
        private int _positionUpdateCounter;
        public int PositionUpdateCounter
        {
            get => _positionUpdateCounter;
            set => SetProperty(ref _positionUpdateCounter, value);
        }

        // Table Layout Decorators - non-interactive visual markers
        private ObservableCollection<TableLayoutDecorator> _decorators;
        /// <summary>
        /// An ObservableCollection, so adding or removing decorators raises CollectionChanged for
        /// bound items controls. Assigning a whole new collection goes through SetProperty instead.
        /// </summary>
        public ObservableCollection<TableLayoutDecorator> Decorators
        {
            get => _decorators;
            set => SetProperty(ref _decorators, value);
        }

        // Dragging decorator state
        private string _draggingDecoratorId;
        /// <summary>
        /// Null means no decorator is being dragged, which is the state
        /// ClearDraggingDecoratorPosition restores.
        /// </summary>
        public string DraggingDecoratorId
        {
            get => _draggingDecoratorId;
            set => SetProperty(ref _draggingDecoratorId, value);
        }

        private double _draggingDecoratorX;
        public double DraggingDecoratorX
        {
            get => _draggingDecoratorX;
            set => SetProperty(ref _draggingDecoratorX, value);
        }

        private double _draggingDecoratorY;
        public double DraggingDecoratorY
        {
            get => _draggingDecoratorY;
            set => SetProperty(ref _draggingDecoratorY, value);
        }

        /// <summary>
        /// Updates a specific decorator's position for real-time dragging display.
        /// </summary>
        public void UpdateDraggingDecoratorPosition(string decoratorId, double x, double y)
        {
            // As with tables, the id is published before the coordinates. A listener on
            // DraggingDecoratorId alone still sees the previous X and Y at that moment.
            DraggingDecoratorId = decoratorId;
            DraggingDecoratorX = x;
            DraggingDecoratorY = y;
        }

        /// <summary>
        /// Clears the dragging decorator state.
        /// </summary>
        public void ClearDraggingDecoratorPosition()
        {
            // Only the id is cleared; the last X and Y remain and should be ignored while the id
            // is null.
            DraggingDecoratorId = null;
        }

        /// <summary>
        /// Command instances for the screen's actions. The generic DelegateCommand variants hand
        /// their bound command parameter to the handler already typed, for example as a PauseSale
        /// or a TableLayoutDecorator.
        /// </summary>
        private Prism.Commands.DelegateCommand _closeDialogCommand;
        private Prism.Commands.DelegateCommand _toggleClientOrderSoundCommand;
        private Prism.Commands.DelegateCommand _setTableTimeLimitCommand;
        private Prism.Commands.DelegateCommand _increaseTableTimeLimitCommand;
        private Prism.Commands.DelegateCommand _decreaseTableTimeLimitCommand;
        private Prism.Commands.DelegateCommand<PauseSale> _selectedPauseSaleCommand;
        private Prism.Commands.DelegateCommand<PauseSale> _onLongPressedPauseSaleCommand;
        private Prism.Commands.DelegateCommand<PauseSale> _chooseActionPauseSaleCommand;
        private Prism.Commands.DelegateCommand _paymentCommand;
        private Prism.Commands.DelegateCommand _splitPaymentNormalCommand;
        private Prism.Commands.DelegateCommand _splitPaymentWithSubTableCommand;
        private Prism.Commands.DelegateCommand<PauseSale> _openSubTableSplitPaymentCommand;
        private Prism.Commands.DelegateCommand _manageGroupActionCommand;
        private Prism.Commands.DelegateCommand _openVisibilitySettingCommand;
        private Prism.Commands.DelegateCommand _printInvoiceCommand;
        private Prism.Commands.DelegateCommand _printInvoiceMutipleActionCommand;
        private Prism.Commands.DelegateCommand _editPauseSaleCommand;
        private Prism.Commands.DelegateCommand _movePauseSaleCommand;
        private Prism.Commands.DelegateCommand _printKitchenCommand;
        private Prism.Commands.DelegateCommand _mergePauseSaleCommand;
        private Prism.Commands.DelegateCommand _removePauseSaleCommand;
        private Prism.Commands.DelegateCommand _messageTicketCommand;
        private Prism.Commands.DelegateCommand _priorityPauseSaleCommand;
        private Prism.Commands.DelegateCommand _increaseCellWidthCommand;
        private Prism.Commands.DelegateCommand _decreaseCellWidthCommand;
        private Prism.Commands.DelegateCommand _increaseCellHeightCommand;
        private Prism.Commands.DelegateCommand _decreaseCellHeightCommand;
        private Prism.Commands.DelegateCommand _setCustomCellSizeCommand;
        private Prism.Commands.DelegateCommand _issuePauseSaleCommand;
        private Prism.Commands.DelegateCommand _clearPauseSaleStatusCommand;
        private Prism.Commands.DelegateCommand _refreshCommand;
        private Prism.Commands.DelegateCommand _resetStatusFilterCommand;
        private Prism.Commands.DelegateCommand _copyOrderAllCommand;
        
        // Table Layout Mode Commands
        private Prism.Commands.DelegateCommand<string> _switchLayoutModeCommand;
        private Prism.Commands.DelegateCommand<string> _resetTableLayoutCommand;
        private Prism.Commands.DelegateCommand _toggleDesignerEditModeCommand;
        private Prism.Commands.DelegateCommand _fitTablesToScreenCommand;
        private Prism.Commands.DelegateCommand _zoomInCommand;
        private Prism.Commands.DelegateCommand _zoomOutCommand;
        private Prism.Commands.DelegateCommand _addDecoratorCommand;
        private Prism.Commands.DelegateCommand<TableLayoutDecorator> _editDecoratorCommand;
        private Prism.Commands.DelegateCommand<TableLayoutDecorator> _deleteDecoratorCommand;
        private Prism.Commands.DelegateCommand _moveTableLeftCommand;
        private Prism.Commands.DelegateCommand _moveTableRightCommand;
        private Prism.Commands.DelegateCommand _moveTableUpCommand;
        private Prism.Commands.DelegateCommand _moveTableDownCommand;
        private Prism.Commands.DelegateCommand _clearTableSelectionCommand;
        private Prism.Commands.DelegateCommand _selectAllTablesCommand;
        private Prism.Commands.DelegateCommand _hideSelectedTablesCommand;
        private Prism.Commands.DelegateCommand _showHiddenTablesDialogCommand;
        
        // Table Layout Sheets Commands
        private Prism.Commands.DelegateCommand<TableLayoutSheet> _selectTableLayoutSheetCommand;
        private Prism.Commands.DelegateCommand _addTableLayoutSheetCommand;
        private Prism.Commands.DelegateCommand _manageTableLayoutSheetsCommand;

        // Position adjustment step size for arrow key movements
        private const double POSITION_STEP = 1;

        // Automatic alignment commands
        private Prism.Commands.DelegateCommand _alignLeftCommand;
        private Prism.Commands.DelegateCommand _alignRightCommand;
        private Prism.Commands.DelegateCommand _alignTopCommand;
        private Prism.Commands.DelegateCommand _alignBottomCommand;
        private Prism.Commands.DelegateCommand _toggleDesignerGridLinesCommand;
        /// <summary>
        /// Starts false for each instance and is set by SelectTableForPositionAdjustment the first
        /// time the hint conditions are met.
        /// </summary>
        private bool _hasShownMultiSelectHint;

        private Prism.Commands.DelegateCommand _printInvoiceMutipleCommand;
        private bool _isLoading;
        private bool _isKitchenDisplayMode;
        private bool _isOpenPopup;
        private string _lastTopic;
        private InfoResponseMQTTList<PauseSaleMQTT> _lastDataForMQTT;
        private PauseSale _lastDataForPrint;
        private ActionPauseSaleType _actionType;
        private QRCodeEMenuDynamicTemplateView _qrCodeEMenuDynamicTemplateView;
        private Printer _selectedPrinter;
        private int _whiteSpaceFooterReceipt;
        private int _printerType;
        private ObservableCollection<QRCodeEMenu> _QRCodeEMenuList;
        private string _eMenuQRCodeType;
        private string _qrcodeDateTime;
        private string _buffetEndServiceDateTime;
        private Prism.Commands.DelegateCommand _saveActionCommand;
        private Prism.Commands.DelegateCommand _printImageQRCodeCommand;
        private Prism.Commands.DelegateCommand _copyURLToClipboardCommand;
        private Prism.Commands.DelegateCommand _searchCommand;
        /// <summary>
        /// Event instances fetched from the event aggregator. Each one pairs with the
        /// SubscriptionToken field of matching name below.
        /// </summary>
        private MQTTOrderAllSentEvent _mqttOrderAllEvent;
        private MQTTReceiveOrderAllForChildSentEvent _mqttOrderAllForChildEvent;
        private PrintInvoiceMultipleSuccessSentEvent _printInvoiceMultipleSuccessSentEvent;
        private MQTTGetOrderResponseEvent _getOrderResponseEvent;
        private MQTTSummaryByDeviceResponseEvent _summaryByDeviceResponseEvent;
        private MQTTSummaryRealtimeResponseEvent _summaryRealtimeResponseEvent;
        private MQTTClientRequestDoneEvent _clientRequestDoneEvent;
        private ReloadPromotionListSentEvent _reloadPromotionListSentEvent;
        /// <summary>
        /// Prism returns a SubscriptionToken from Subscribe, and passing it back to Unsubscribe
        /// removes that particular handler. Keeping one token per event lets each subscription be
        /// removed on its own.
        /// </summary>
        private SubscriptionToken _mqttOrderAllToken;
        private SubscriptionToken _mqttReceiveOrderAllForChildToken;
        private SubscriptionToken _printInvoiceMultipleSuccessToken;
        private SubscriptionToken _getOrderResponseToken;
        private SubscriptionToken _summaryByDeviceResponseToken;
        private SubscriptionToken _summaryRealtimeResponseToken;
        private SubscriptionToken _clientRequestDoneToken;
        private SubscriptionToken _reloadPromotionListToken;
        private DateTime _currentTime;
        private PauseSale _pauseSaleAdd;
        private ObservableCollection<PauseSale> _pauseSaleList;
        private ObservableCollection<PauseSale> _actionPauseSaleList;
        private PauseSale _selectedPauseSale;
        private PauseSale _lastSelectedPauseSale;
        private SolveNorettings _solveNorettings;
        private bool _isEnableClientOrderSound;
        private List<KitchenDisplayData> _kitchenDisplayList;
        private List<PauseSale> _titleTableList;
        private List<StringData> _statusList;
        private StringData _selectedStatus;
        private TemplatePauseSale _templatePauseSale;
        private Shop _shopSetting;
        private string _lastUpdateText;
        private RawSummaryReceipt _rawSummaryReceipt;
        private ShopCurrency _shopCurrency;
        private Staff _staffData;
        private Staff _selectedActualStaff;
        private List<Staff> _staffList;
        private List<Member> _memberList;
        private List<ProductTopping> _toppingList;
        private ListCollectionView _pauseSaleGroupListCollectionView;
        private ListCollectionView _pauseSaleListCollectionView;
        private ListCollectionView _actionPauseSaleListCollectionView;
        private int _printInvoiceMultipleMaxCount;
        private int _printInvoiceMultipleSuccessCount;
        private PermissionData _permission;
        private MaterialDesignThemes.Wpf.SnackbarMessageQueue _myMessageQueue;
        private ObservableCollection<PauseSaleGroup> _pauseSaleGroups;
        private PauseSaleGroup _selectedPauseSaleGroups;
        private DelegateCommand<PauseSaleGroup> _selectedPauseSaleGroupCommand;
        private DelegateCommand<PauseSaleGroup> _updatePauseSaleGroupCommand;
        private DelegateCommand _createPauseSaleGroupCommand;
        private DelegateCommand _cancelActionCommand;
        private DelegateCommand _splitSaveActionCommand;
        /// <summary>
        /// Like the MQTT events above, these event fields pair with the token field declared right
        /// after each of them, for unsubscribing that single handler.
        /// </summary>
        private ApplicationIdleEvent _applicationIdleEvent;
        private SubscriptionToken _applicationIdleEventToken;
        private UpdateSubTablePauseSaleSentEvent _updateSubTablePauseSaleSentEvent;
        private SubscriptionToken _updateSubTablePauseSaleToken;
        private UpdateMainTablePauseSaleSentEvent _updateMainTablePauseSaleSentEvent;
        private SubscriptionToken _updateMainTablePauseSaleToken;
        /// <summary>
        /// Two separate Serilog logger instances, so entries written through each can be configured
        /// and routed on their own.
        /// </summary>
        private Serilog.Core.Logger _log;
        private Serilog.Core.Logger _logError;
    }
}
