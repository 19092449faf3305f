/*
 * Backs a dialog that lists shipping transactions for a date window, with a search term, a page
 * size, paging buttons and previous/next window stepping. Every user change ends in LoadData,
 * which turns the chosen filter or stepped dates into a start/end range. It then writes that range
 * back into StartDate and EndDate, requests one page from the repository, and refreshes
 * Transactions, the totals and the paging commands. The isInitial flag is shared state: while it
 * is true, the Term, filter and page-size setters only store values, and LoadData clears it when a
 * load finishes or fails. Confirming a shipment and viewing a transaction open other dialogs, and
 * failures appear as alerts inside this dialog's host.
 */
using Microsoft.AppCenter.Analytics;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Threading.Tasks;
using ToastNotifications.Position;
using ToastNotifications.Lifetime;
using TimeSpan = System.TimeSpan;
using System.Globalization;

namespace solbeto.ViewModels
{
	public class TransactionOfShippingViewModel : BindableBase, IDialogAware
	{
		/// <summary>
		/// Alerts from ShowAlertMessage are routed to this host name, so they appear inside this
		/// dialog rather than elsewhere.
		/// </summary>
		private const string TRANSACTION_OF_SHIPPING_DIALOG_HOST = "TransactionOfShippingDialogHost";
		private readonly IDialogService _dialogService;
		private readonly IShopsRepository _repository;
		/// <summary>
		/// Success toasts sit at the bottom-left of the main window, offset 10 pixels. Each lasts 3
		/// seconds, at most 5 are shown at once, and they run on the application dispatcher.
		/// </summary>
		private SafeNotifier notifier = new SafeNotifier(cfg =>
		{
			cfg.PositionProvider = new SafeWindowPositionProvider(
				parentWindow: System.Windows.Application.Current.MainWindow,
				corner: Corner.BottomLeft,
				offsetX: 10,
				offsetY: 10);

			cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
				notificationLifetime: TimeSpan.FromSeconds(3),
				maximumNotificationCount: MaximumNotificationCount.FromCount(5)
			);

			cfg.Dispatcher = System.Windows.Application.Current.Dispatcher;
		});

		/// <summary>
		/// Sent with every page request, so results always come back ordered descending by this
		/// key.
		/// </summary>
		private const string SORT_KEY = "timestamp";
		private const string SORT_STATE = "descending";

		private string _title = "Delivery".Translate() ?? "";
		private bool _isLoading;
		/// <summary>
		/// True while state is being reset; the reloading setters check it so that a batch of
		/// resets does not fire one load per property.
		/// </summary>
		private bool _isInitial;

		private DateTime _startDate;
		private DateTime _endDate;

		private Shop _shopSetting;

		private List<StringData> _filterStatusList;
		private StringData _selectedFilterStatus;

		private List<StringData> _limitPerPageList;
		private StringData _selectedLimitPerPage;

		/// <summary>
		/// One-based page index sent to the repository and compared against TotalPages by the
		/// paging commands.
		/// </summary>
		private int _currentPage;

		private int _total;
		private int _totalPages;

		private string _term;

		private List<StringData> _filterTypeList;
		private StringData _selectedFilterType;

		private ObservableCollection<TransactionHistory> _transactions;

		public RealmManager _realmManager { get; set; }

		public string Title
		{
			get { return _title; }
			set { SetProperty(ref _title, value); }
		}

		public bool isLoading
		{
			get { return _isLoading; }
			set { SetProperty(ref _isLoading, value); }
		}

		public bool isInitial
		{
			get { return _isInitial; }
			set { SetProperty(ref _isInitial, value); }
		}

		public DateTime StartDate
		{
			get { return _startDate; }
			set { SetProperty(ref _startDate, value); }
		}

		public DateTime EndDate
		{
			get { return _endDate; }
			set { SetProperty(ref _endDate, value); }
		}

		public Shop ShopSetting
		{
			get { return _shopSetting; }
			set { SetProperty(ref _shopSetting, value); }
		}

		public List<StringData> FilterStatusList
		{
			get { return _filterStatusList; }
			set { SetProperty(ref _filterStatusList, value); }
		}

		public StringData SelectedFilterStatus
		{
			get { return _selectedFilterStatus; }
			set { SetProperty(ref _selectedFilterStatus, value); }
		}

		public List<StringData> LimitPerPageList
		{
			get { return _limitPerPageList; }
			set { SetProperty(ref _limitPerPageList, value); }
		}

		public StringData SelectedLimitPerPage
		{
			get { return _selectedLimitPerPage; }
			set
			{
				// The new value is stored first, so the LoadData below reads the new page size.
				// Page 1 is reloaded because the old page index may no longer exist at the new
				// size.
				SetProperty(ref _selectedLimitPerPage, value);

				if (!isInitial)
				{
					CurrentPage = 1;
					LoadData();
					SendTrackAnlytics($"LimitPage {value.value}");
				}
			}
		}

		public int CurrentPage
		{
			get { return _currentPage; }
			set { SetProperty(ref _currentPage, value); }
		}

		public int Total
		{
			get { return _total; }
			set { SetProperty(ref _total, value); }
		}

		public int TotalPages
		{
			get { return _totalPages; }
			set { SetProperty(ref _totalPages, value); }
		}

		public string Term
		{
			get { return _term; }
			set
			{
				// Each change, including every keystroke if the view binds per key, resets to page
				// 1 and reloads once setup is over.
				SetProperty(ref _term, value);

				if (!isInitial)
				{
					CurrentPage = 1;
					LoadData();
				}
			}
		}

		public List<StringData> FilterTypeList
		{
			get { return _filterTypeList; }
			set { SetProperty(ref _filterTypeList, value); }
		}

		public StringData SelectedFilterType
		{
			get { return _selectedFilterType; }
			set
			{
				SetProperty(ref _selectedFilterType, value);

				if (!isInitial)
				{
					CurrentPage = 1;

					// Choosing the custom range resets both dates to today's date at midnight,
					// since parsing the yyyy-MM-dd text drops the time.
					if (value.value.Equals("customs"))
					{
						StartDate = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd"));
						EndDate = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd"));
					}

					LoadData();
					SendTrackAnlytics($"FilterType {value.value}");
				}
			}
		}

		public ObservableCollection<TransactionHistory> Transactions
		{
			get { return _transactions; }
			set { SetProperty(ref _transactions, value); }
		}

		public DelegateCommand<TransactionHistory> ConfirmShippingCommand { get; set; }
		public DelegateCommand<TransactionHistory> ViewShippingCommand { get; set; }
		public DelegateCommand ClearSearchCommand { get; set; }
		public DelegateCommand FirstCommand { get; set; }
		public DelegateCommand PreviousCommand { get; set; }
		public DelegateCommand NextCommand { get; set; }
		public DelegateCommand LastCommand { get; set; }

		private DelegateCommand _startDateCommand;
		public DelegateCommand StartDateCommand =>
			_startDateCommand ?? (_startDateCommand = new DelegateCommand(OnStartDate));

		private DelegateCommand _endDateCommand;
		public DelegateCommand EndDateCommand =>
			_endDateCommand ?? (_endDateCommand = new DelegateCommand(OnEndDate));

		private DelegateCommand _previousDateCommand;
		public DelegateCommand PreviousDateCommand =>
			_previousDateCommand ?? (_previousDateCommand = new DelegateCommand(OnPreviousDate));

		private DelegateCommand _nextDateCommand;
		public DelegateCommand NextDateCommand =>
			_nextDateCommand ?? (_nextDateCommand = new DelegateCommand(OnNextDate));

		private bool _canNextDate;
		/// <summary>
		/// Bound state telling the view whether stepping forward is allowed; LoadData recomputes it
		/// after each resolved range.
		/// </summary>
		public bool CanNextDate
		{
			get { return _canNextDate; }
			set { SetProperty(ref _canNextDate, value); }
		}

		public event Action<IDialogResult> RequestClose;

		/// <summary>
		/// Builds the fixed filter and page-size lists and the commands. No load happens here:
		/// isInitial is set before the reloading setters run, and SelectedFilterType stays unset
		/// until OnDialogOpened.
		/// </summary>
		public TransactionOfShippingViewModel(IDialogService dialogService, IShopsRepository repository)
		{
			_dialogService = dialogService;
			_realmManager = new RealmManager();
			_repository = repository;

			FilterTypeList = new List<StringData>()
			{
				new StringData(){ name = "Today".Translate() ?? "", value = "today" },
				new StringData(){ name = "Yesterday".Translate() ?? "", value = "yesterday" },
				new StringData(){ name = "7DaysAgo".Translate() ?? "", value = "7_latest" },
				new StringData(){ name = "30DaysAgo".Translate() ?? "", value = "30_latest" },
				new StringData(){ name = "ThisMonth".Translate() ?? "", value = "this_month" },
				new StringData(){ name = "LastMonth".Translate() ?? "", value = "last_month" },
				new StringData(){ name = "Custom".Translate() ?? "", value = "customs" },
			};

			LimitPerPageList = new List<StringData>();
			LimitPerPageList.Add(new StringData() { name = "5", value = "5" });
			LimitPerPageList.Add(new StringData() { name = "8", value = "8" });
			LimitPerPageList.Add(new StringData() { name = "10", value = "10" });
			LimitPerPageList.Add(new StringData() { name = "25", value = "25" });
			LimitPerPageList.Add(new StringData() { name = "50", value = "50" });
			LimitPerPageList.Add(new StringData() { name = "100", value = "100" });

			isInitial = true;
			CurrentPage = 1;
			Total = 0;
			TotalPages = 1;
			// Index 1 makes 8 rows per page the default.
			SelectedLimitPerPage = LimitPerPageList[1];
			Term = "";

			ConfirmShippingCommand = new DelegateCommand<TransactionHistory>(OnConfirmShipping);
			ViewShippingCommand = new DelegateCommand<TransactionHistory>(OnViewShipping);
			ClearSearchCommand = new DelegateCommand(() =>
			{
				Term = "";
			});
			FirstCommand = new DelegateCommand(OnShowFirstPage, OnCanExecuteFirstPage);
			PreviousCommand = new DelegateCommand(OnShowPreviousPage, OnCanExecutePreviousPage);
			NextCommand = new DelegateCommand(OnShowNextPage, OnCanExecuteNextPage);
			LastCommand = new DelegateCommand(OnShowLastPage, OnCanExecuteLastPage);
		}

		/// <summary>
		/// Opens the calendar for the start date. On OK it sets StartDate and reloads from page 1;
		/// unlike OnEndDate, it does no range clamping.
		/// </summary>
		private void OnStartDate()
		{
			var param = new DialogParameters();
			param.Add("CurrentDate", StartDate);
			param.Add("EndDate", EndDate);
			param.Add("Type", "start");

			_dialogService.ShowDialogSafe("CalendarView", param, r =>
			{
				if (r.Result == ButtonResult.OK)
				{
					try
					{
						CurrentPage = 1;
						DateTime date = r.Parameters.GetValue<DateTime>("CurrentDate");
						StartDate = date;
						LoadData();
					}
					catch (Exception ex)
					{
						ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
					}
				}
			});
		}

		/// <summary>
		/// Opens the calendar for the end date, passing EndDate as both the current and the end
		/// value. On OK it keeps the range ordered and at most six months long before reloading.
		/// </summary>
		private void OnEndDate()
		{
			var param = new DialogParameters();
			param.Add("CurrentDate", EndDate);
			param.Add("EndDate", EndDate);
			param.Add("Type", "end");

			_dialogService.ShowDialogSafe("CalendarView", param, r =>
			{
				if (r.Result == ButtonResult.OK)
				{
					try
					{
						CurrentPage = 1;
						DateTime date = r.Parameters.GetValue<DateTime>("CurrentDate");
						EndDate = date;

						if (EndDate < StartDate)
						{
							StartDate = EndDate;
						}

						// Example: if EndDate is picked eight months after StartDate, the span is
						// larger than six months, so StartDate becomes EndDate minus six months.
						var totalRangeDays = (EndDate - EndDate.AddMonths(-6)).TotalDays;
						var totalBetweenDays = (EndDate - StartDate).TotalDays;

						if (totalBetweenDays > totalRangeDays)
						{
							StartDate = EndDate.AddMonths(-6);
						}

						LoadData();
					}
					catch (Exception ex)
					{
						ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
					}
				}
			});
		}

		/// <summary>
		/// Moves the whole window back by its own length and loads it as a custom range from page
		/// 1.
		/// </summary>
		private void OnPreviousDate()
		{
			try
			{
				// After a single-day load StartDate is day D-1 17:00:00 and EndDate is day D
				// 16:59:59. The span is just under one day, so the cast gives 0, plus 1 makes 1.
				// The new window is D-2 to D-1 as dates, which LoadData turns into D-2 17:00:00 to
				// D-1 16:59:59.
				var dateRangeDays = (int)(EndDate - StartDate).TotalDays + 1;
				var _tmpStartDate = StartDate.AddDays(-dateRangeDays).ToString("yyyy-MM-dd");
				var _tmpEndDate = EndDate.AddDays(-dateRangeDays).ToString("yyyy-MM-dd");
				CurrentPage = 1;
				LoadData(_tmpStartDate, _tmpEndDate);
			}
			catch (Exception ex)
			{
				ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
			}
		}

		/// <summary>
		/// Moves the window forward by its own length, like OnPreviousDate, but never lets the end
		/// date go past today.
		/// </summary>
		private void OnNextDate()
		{
			try
			{
				var dateRangeDays = (int)(EndDate - StartDate).TotalDays + 1;
				var _tmpStartDate = StartDate.AddDays(dateRangeDays).ToString("yyyy-MM-dd");
				var _tmpEndDate = EndDate.AddDays(dateRangeDays).ToString("yyyy-MM-dd");

				DateTime currentDate = DateTime.Now;
				DateTime dialogEndDate = EndDate.AddDays(dateRangeDays);
				var diffCurrentDate = (int)(currentDate - dialogEndDate).TotalDays;

				// A negative difference means the shifted end date lies in the future, so the end
				// date is cut back to today's date.
				if (diffCurrentDate < 0)
				{
					_tmpEndDate = DateTime.Now.ToString("yyyy-MM-dd");
				}

				CurrentPage = 1;
				LoadData(_tmpStartDate, _tmpEndDate);
			}
			catch (Exception ex)
			{
				ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
			}
		}

		/// <summary>
		/// Returns midnight of the first and last calendar day of the current month, using
		/// DaysInMonth to find the length, such as 28 to 31.
		/// </summary>
		private (DateTime firstDay, DateTime lastDay) GetStartEndDateOfThisMonth()
		{
			var year = DateTime.Today.Year;
			var month = DateTime.Today.Month;
			var firstDayOfMonth = new DateTime(year, month, 1);
			var numberOfDay = DateTime.DaysInMonth(year, month);
			var lastDayOfMonth = new DateTime(year, month, numberOfDay);

			return (firstDayOfMonth, lastDayOfMonth);
		}

		private (DateTime pastFirstDayOfMonth, DateTime pastLastDayOfMonth) GetStartEndDateOfPastMonth()
		{
			// AddMonths(-1) crosses the year boundary, so in January this gives December of the
			// previous year.
			var year = DateTime.Today.AddMonths(-1).Year;
			var month = DateTime.Today.AddMonths(-1).Month;
			var firstDayOfMonth = new DateTime(year, month, 1);
			var numberOfDay = DateTime.DaysInMonth(year, month);
			var lastDayOfMonth = new DateTime(year, month, numberOfDay);

			return (firstDayOfMonth, lastDayOfMonth);
		}

		/// <summary>
		/// Loads the full record for the clicked row by its id before opening the preview dialog.
		/// The loading flag is cleared on both success and failure.
		/// </summary>
		private async void OnViewShipping(TransactionHistory transaction)
		{
			try
			{
				ShowLoading();
				var result = await _repository.LoadTransactionHistoryByIDAsync(transaction._id);
				var transactionHistory = result;
				HideLoading();

				var param = new DialogParameters();
				param.Add("TransactionHistory", transactionHistory);

				_dialogService.ShowDialogSafe("PreviewTransactionDetailView", param, r => { });
			}
			catch (Exception ex)
			{
				HideLoading();
				ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
			}
		}

		/// <summary>
		/// Resolves the date window, requests the current page, and publishes the results. Explicit
		/// dates from window stepping take priority; otherwise SelectedFilterType chooses the
		/// range. The result is written back to StartDate and EndDate, so later stepping and custom
		/// loads start from the stored range.
		/// </summary>
		private async void LoadData(string _tmpStartDate = null, string _tmpEndDate = null)
		{
			try
			{
				ShowLoading();

				// These defaults cover "today" and any filter value not matched below: from
				// yesterday's date to today's date.
				var startDate = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
				var endDate = DateTime.Now.ToString("yyyy-MM-dd");

				// Dates passed from date stepping win only when both are non-blank. They are used
				// as given, without the one-day shift the filter branches apply, and they switch
				// SelectedFilterType to the custom range so later reloads keep the same window.
				if (!string.IsNullOrWhiteSpace(_tmpStartDate) && !string.IsNullOrWhiteSpace(_tmpEndDate))
				{
					startDate = _tmpStartDate;
					endDate = _tmpEndDate;
					SetProperty(ref _selectedFilterType, FilterTypeList.Find(f => f.value == "customs"), nameof(SelectedFilterType));
				}
				else if (SelectedFilterType.value.Equals("yesterday"))
				{
					startDate = DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd");
					endDate = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
				}
				else if (SelectedFilterType.value.Equals("7_latest"))
				{
					startDate = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
				}
				else if (SelectedFilterType.value.Equals("30_latest"))
				{
					startDate = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd");
				}
				else if (SelectedFilterType.value.Equals("this_month"))
				{
					DateTime firstDate;
					DateTime lastDate;
					(firstDate, lastDate) = GetStartEndDateOfThisMonth();
					// The first day is moved back one day because the start time becomes 17:00 of
					// that earlier date below.
					startDate = firstDate.AddDays(-1).ToString("yyyy-MM-dd");
					endDate = lastDate.ToString("yyyy-MM-dd");
				}
				else if (SelectedFilterType.value.Equals("last_month"))
				{
					DateTime pastFirstDate;
					DateTime pastLastDate;
					(pastFirstDate, pastLastDate) = GetStartEndDateOfPastMonth();
					startDate = pastFirstDate.AddDays(-1).ToString("yyyy-MM-dd");
					endDate = pastLastDate.ToString("yyyy-MM-dd");
				}
				else if (SelectedFilterType.value.Equals("customs"))
				{
					// Adding 7 hours before stepping back a day means a StartDate stored at 17:00
					// rolls into the next date. That cancels the earlier shift, so reloading a
					// custom range keeps the same window.
					startDate = StartDate.AddHours(7).AddDays(-1).ToString("yyyy-MM-dd");
					endDate = EndDate.ToString("yyyy-MM-dd");
				}

				// Each date string becomes a range from 17:00:00 on the start date to 16:59:59 on
				// the end date. Example: with "7_latest", start is today minus 7 at 17:00:00 and
				// end is today at 16:59:59.
				var tmpstartDate = DateTime.Parse(startDate).AddHours(17).AddMinutes(0).AddSeconds(0);
				string _startDate = tmpstartDate.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
				var tmpendDate = DateTime.Parse(endDate).AddHours(16).AddMinutes(59).AddSeconds(59);
				string _endDate = tmpendDate.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));

				var request = new PaginationConfig()
				{
					type = "custom",
					page = CurrentPage,
					limit = int.Parse(SelectedLimitPerPage.value),
					term = (Term == null) ? "" : Term,
					start_date = _startDate,
					end_date = _endDate,
					sort_key = SORT_KEY,
					sort_state = SORT_STATE,
				};

				// The formatted strings are parsed back with the same pattern and culture, so
				// StartDate and EndDate hold exactly the times that were sent.
				StartDate = DateTime.ParseExact(_startDate, "yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
				EndDate = DateTime.ParseExact(_endDate, "yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));

				var dateRangeDays = (int)(EndDate - StartDate).TotalDays + 1;
				DateTime currentDate = DateTime.Now;
				// Forward stepping is allowed only when the next window's start is not later than
				// now. Example: for yesterday 17:00 to today 16:59:59, the range is 1 day and the
				// next start is today 17:00. The button is enabled only after that time.
				CanNextDate = (currentDate - StartDate.AddDays(dateRangeDays)).TotalDays >= 0;

				var result = await _repository.LoadTransactionOfShippingWithPaginationAsync(request);
				var infoResponse = result;

				Transactions = new ObservableCollection<TransactionHistory>(infoResponse.data);
				Total = infoResponse.total;
				// A reported total_page of zero or less is treated as 1, so the paging bounds stay
				// valid even when there are no results.
				TotalPages = ((infoResponse.total_page > 0) ? infoResponse.total_page : 1);

				UpdateCanExecuteButton();
				isInitial = false;
				HideLoading();
			}
			catch (Exception ex)
			{
				// Clearing isInitial here too means a failed first load does not leave the setters
				// disabled.
				isInitial = false;
				HideLoading();
				// The short delay lets the loading state clear before the alert dialog opens.
				await Task.Delay(300);
				ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
			}
		}

		/// <summary>
		/// Prism DelegateCommands do not re-check CanExecute on their own, so the paging buttons
		/// are refreshed after CurrentPage and TotalPages change.
		/// </summary>
		private void UpdateCanExecuteButton()
		{
			FirstCommand.RaiseCanExecuteChanged();
			PreviousCommand.RaiseCanExecuteChanged();
			NextCommand.RaiseCanExecuteChanged();
			LastCommand.RaiseCanExecuteChanged();
		}

		private void OnShowFirstPage()
		{
			CurrentPage = 1;
			LoadData();
			SendTrackAnlytics("ShowFirstPage");
		}

		private void OnShowPreviousPage()
		{
			CurrentPage = CurrentPage - 1;
			LoadData();
			SendTrackAnlytics("ShowPreviousPage");
		}

		private void OnShowNextPage()
		{
			CurrentPage = CurrentPage + 1;
			LoadData();
			SendTrackAnlytics("ShowNextPage");
		}

		private void OnShowLastPage()
		{
			// Jumps to the last page reported by the latest load.
			CurrentPage = TotalPages;
			LoadData();
			SendTrackAnlytics("ShowLastPage");
		}

		/// <summary>
		/// Opens the confirm dialog for one row. On OK it sets the shipment status of a cloned
		/// copy's shipping information to "shipped", sends that update, reloads the current page
		/// and shows a success toast.
		/// </summary>
		private void OnConfirmShipping(TransactionHistory transaction)
		{
			var param = new DialogParameters();
			param.Add("Transaction", transaction);

			_dialogService.ShowDialogSafe("ConfirmShippingView", param, async r =>
			{
				if (r.Result == ButtonResult.OK)
				{
					try
					{
						ShowLoading();
						var tmpTransaction = transaction.Clone();
						var request = tmpTransaction.shipping_information;
						request.shipment_status = "shipped";

						await _repository.UpdateShippingInfoStatusAsync(request);

						// LoadData is async void, so it is not awaited here; the toast and
						// analytics run while the reload is still in progress.
						LoadData();
						HideLoading();
						notifier.ShowSuccess("ยืนยันการจัดส่งสำเร็จ");
						SendTrackAnlytics("ConfirmShipping");
					}
					catch (Exception ex)
					{
						HideLoading();
						ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
					}
				}
			});
		}

		private void ShowLoading()
		{
			isLoading = true;
		}

		private void HideLoading()
		{
			isLoading = false;
		}

		/// <summary>
		/// The empty third argument and the host name are passed unchanged to
		/// Utility.ShowAlertDialogAsync; its returned task is not awaited.
		/// </summary>
		private void ShowAlertMessage(string message, string title)
		{
			Utility.Instance.ShowAlertDialogAsync(title, message, "", TRANSACTION_OF_SHIPPING_DIALOG_HOST);
		}

		/// <summary>
		/// First and Previous are enabled only from page 2 onward.
		/// </summary>
		private bool OnCanExecuteFirstPage()
		{
			return (CurrentPage > 1);
		}

		private bool OnCanExecutePreviousPage()
		{
			return (CurrentPage > 1);
		}

		/// <summary>
		/// Next is enabled only while a later page exists.
		/// </summary>
		private bool OnCanExecuteNextPage()
		{
			return (TotalPages > CurrentPage);
		}

		/// <summary>
		/// Last is enabled on any page other than the last one.
		/// </summary>
		private bool OnCanExecuteLastPage()
		{
			return (CurrentPage != TotalPages);
		}

		/// <summary>
		/// Logs one analytics event under the view's name, with the user action in the EventAction
		/// property.
		/// </summary>
		private static void SendTrackAnlytics(string eventAction)
		{
			var dictProperties = new Dictionary<string, string>
			{
				{ "EventAction", eventAction },
			};

			Analytics.TrackEvent($"TransactionOfShippingView", dictProperties);
		}

		private static void SendTrackNavigateAnlytics()
		{
			var dictProperties = new Dictionary<string, string>
			{
				{ "EventAction", "Navigate" },
			};

			Analytics.TrackEvent($"TransactionOfShippingView", dictProperties);
		}

		public bool CanCloseDialog()
		{
			return true;
		}

		public void OnDialogClosed()
		{
		}

		/// <summary>
		/// Runs each time the dialog opens. It applies an optional Title, resets paging, search,
		/// filter and page size, and loads the shop setting. It then does one load for today's
		/// range, 8 per page.
		/// </summary>
		public void OnDialogOpened(IDialogParameters parameters)
		{
			Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");

			if (parameters.ContainsKey("Title"))
			{
				Title = parameters.GetValue<string>("Title");
			}

			// isInitial is raised again before the resets, so Term, SelectedFilterType and
			// SelectedLimitPerPage store values without each starting a load. The single LoadData
			// below then clears it.
			isInitial = true;
			CurrentPage = 1;
			Total = 0;
			TotalPages = 1;
			Term = "";
			SelectedFilterType = FilterTypeList[0];
			SelectedLimitPerPage = LimitPerPageList[1];
			ShopSetting = _realmManager.GetShopSetting();

			LoadData();
			SendTrackNavigateAnlytics();
		}
	}
}
