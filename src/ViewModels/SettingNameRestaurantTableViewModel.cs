/*
 * Runs a dialog for renaming restaurant tables and producing an e-menu QR code for each table.
 * OnDialogOpened loads the stored table rows, resized to the configured table count, along with
 * the shop setting and the default printer. Save deletes every stored row and writes
 * TitleTableList back inside one transaction. Each QR command replaces QRCodeEMenuList, waits for
 * the template to redraw, then captures the template's "RootReceipt" element to a JPG or sends it
 * to a printer. Both template view properties must be set before a QR command runs, because they
 * are dereferenced without a null check.
 */
using solbeto.Constants;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public class SettingNameRestaurantTableViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Passed as the dialog-host identifier, so error alerts open inside this dialog rather
        /// than in another host.
        /// </summary>
        const String SETTING_NAME_RESTAURANT_TABLE_DIALOG_HOST = "SettingNameRestaurantTableDialogHost";
        /// <summary>
        /// Created only when the EMenuQRCodeType parameter is supplied; it then refreshes
        /// QRCodeDateTime once a second.
        /// </summary>
        DispatcherTimer timer;
        /// <summary>
        /// Falls back to an empty string when the translation lookup returns null.
        /// </summary>
        string _title = StringExtenstions.Translate("TitleSetTableName") ?? "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

		bool _isLoading;
		/// <summary>
		/// Set by ShowLoading and HideLoading around each QR command; every command clears it on
		/// both the success path and the catch path.
		/// </summary>
		public bool isLoading
		{
			get { return _isLoading; }
			set { SetProperty(ref _isLoading, value); }
		}

		QRCodeEMenuStaticTemplateView _qrCodeEMenuStaticTemplateView;
		/// <summary>
		/// Template for the save-all command, which captures up to 8 tables per page.
		/// </summary>
		public QRCodeEMenuStaticTemplateView _QRCodeEMenuStaticTemplateView
		{
			get { return _qrCodeEMenuStaticTemplateView; }
			set { SetProperty(ref _qrCodeEMenuStaticTemplateView, value); }
		}

		QRCodeEMenuDynamicTemplateView _qrCodeEMenuDynamicTemplateView;
		/// <summary>
		/// Template for the single-table save and print commands.
		/// </summary>
		public QRCodeEMenuDynamicTemplateView _QRCodeEMenuDynamicTemplateView
		{
			get { return _qrCodeEMenuDynamicTemplateView; }
			set { SetProperty(ref _qrCodeEMenuDynamicTemplateView, value); }
		}

		string _eMenuQRCodeType;
		public string EMenuQRCodeType
		{
			get { return _eMenuQRCodeType; }
			set { SetProperty(ref _eMenuQRCodeType, value); }
		}

		int _whiteSpaceFooterReceipt;

		/// <summary>
		/// Copied from the selected printer when the dialog opens; printing reads the printer's own
		/// value, not this property.
		/// </summary>
		public int WhiteSpaceFooterReceipt
		{
			get { return _whiteSpaceFooterReceipt; }
			set { SetProperty(ref _whiteSpaceFooterReceipt, value); }
		}

		int _printerType;

		public int PrinterType
		{
			get { return _printerType; }
			set { SetProperty(ref _printerType, value); }
		}

		/// <summary>
		/// The table rows edited in the dialog; OnSave persists exactly this list.
		/// </summary>
		ObservableCollection<PauseSale> _titleTableList;
		public ObservableCollection<PauseSale> TitleTableList {
			get => _titleTableList;
			set => SetProperty(ref _titleTableList, value);
		}

		ObservableCollection<QRCodeEMenu> _QRCodeEMenuList;
		/// <summary>
		/// Replaced with a new collection before every capture instead of being changed in place.
		/// </summary>
		public ObservableCollection<QRCodeEMenu> QRCodeEMenuList
		{
			get => _QRCodeEMenuList;
			set => SetProperty(ref _QRCodeEMenuList, value);
		}

		string _qrcodeDateTime;
		public string QRCodeDateTime
		{
			get { return _qrcodeDateTime; }
			set {
				SetProperty(ref _qrcodeDateTime, value);
			}
		}
		Printer _selectedPrinter;
		public Printer SelectedPrinter
		{
			get { return _selectedPrinter; }
			set { SetProperty(ref _selectedPrinter, value); }
		}
		Shop _shopSetting;
		public Shop ShopSetting
		{
			get { return _shopSetting; }
			set { SetProperty(ref _shopSetting, value); }
		}
		SolveNorettings _solveNorettings;
		public SolveNorettings SolveNorettings
		{
			get { return _solveNorettings; }
			set { SetProperty(ref _solveNorettings, value); }
		}

		DelegateCommand<PauseSale> _saveImageQRCodeCommand;
		public DelegateCommand<PauseSale> SaveImageQRCodeCommand
		{
			// Created on first access and then cached. The async lambda makes the command
			// fire-and-forget, so OnSaveImageQRCodeAsync has to catch its own errors.
			get => _saveImageQRCodeCommand ?? (_saveImageQRCodeCommand = new DelegateCommand<PauseSale>(async (PauseSale parameter) =>
			{
				await OnSaveImageQRCodeAsync(parameter);
			}));
		}

		DelegateCommand<PauseSale> _printImageQRCodeCommand;
		public DelegateCommand<PauseSale> PrintImageQRCodeCommand
		{
			get => _printImageQRCodeCommand ?? (_printImageQRCodeCommand = new DelegateCommand<PauseSale>(async (PauseSale parameter) =>
			{
				await OnPrintImageQRCodeAsync(parameter);
			}));
		}

		DelegateCommand _saveImageQRCodeAllCommand;
		public DelegateCommand SaveImageQRCodeAllCommand
		{
			get => _saveImageQRCodeAllCommand ?? (_saveImageQRCodeAllCommand = new DelegateCommand(OnSaveImageQRCodeAll));
		}

		public DelegateCommand ResetCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand SaveCommand { get; private set; }

        /// <summary>
        /// Starts both collections empty so bindings have a value before OnDialogOpened loads the
        /// data.
        /// </summary>
        public SettingNameRestaurantTableViewModel()
        {
			ResetCommand = new DelegateCommand(OnReset);
			CancelCommand = new DelegateCommand(OnClose);
            SaveCommand = new DelegateCommand(OnSave);

			TitleTableList = new ObservableCollection<PauseSale>();
			QRCodeEMenuList = new ObservableCollection<QRCodeEMenu>();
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
		/// Builds the table's e-menu URL from ShopSetting.dbname and table_no, turns it into a QR
		/// image, and shows it as a single item in the dynamic template. It then captures that
		/// template to a JPG; for example, table_no 5 produces "E-Menu_QR-Code_Table_5".
		/// </summary>
		async Task OnSaveImageQRCodeAsync(PauseSale parameter)
		{
			try
			{
				ShowLoading();

				// The short pause lets the loading state reach the screen before the QR work
				// starts.
				await Task.Delay(200);

				string url = string.Format("https://emenu.tablemenu.example/branch/{0}/table/{1}/home", ShopSetting.dbname, parameter.table_no);
				BitmapImage qrcodeImage = Utility.Instance.GenerateQRcodeURL(url);
				QRCodeEMenuList = new ObservableCollection<QRCodeEMenu>()
				{
					new QRCodeEMenu {
						title = parameter.name,
						tableNo = parameter.table_no,
						QRCodeImage = qrcodeImage,
						url = url,
						isShowLogoFull = false,
						isShowDateTime = true
					}
				};

				// Gives the template time to re-render with the new list; without it the capture
				// could show the previous content.
				await Task.Delay(300);

				var rootGrid = _QRCodeEMenuDynamicTemplateView.FindName("RootReceipt") as DependencyObject;
				FrameworkElement element = rootGrid as FrameworkElement;
				long unixtime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				string filename = $"E-Menu_QR-Code_Table_{parameter.table_no}";


				await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
				{
					Utility.Instance.CaptureElementToJpgFile(element, filename);
				});

				HideLoading();
			}
			catch (Exception)
			{
				HideLoading();
			}
		}

		/// <summary>
		/// Renders the same single-table QR layout as OnSaveImageQRCodeAsync but sends it to
		/// SelectedPrinter. After OnDialogOpened, SelectedPrinter is at least an empty Printer.
		/// </summary>
		async Task OnPrintImageQRCodeAsync(PauseSale parameter)
		{
			try
			{
				ShowLoading();

				await Task.Delay(200);

				string url = string.Format("https://emenu.tablemenu.example/branch/{0}/table/{1}/home", ShopSetting.dbname, parameter.table_no);
				BitmapImage qrcodeImage = Utility.Instance.GenerateQRcodeURL(url);
				QRCodeEMenuList = new ObservableCollection<QRCodeEMenu>()
				{
					new QRCodeEMenu {
						title = parameter.name,
						tableNo = parameter.table_no,
						QRCodeImage = qrcodeImage,
						url = url,
						isShowLogoFull = false,
						isShowDateTime = true
					}
				};

				await Task.Delay(300);

				var rootGrid = _QRCodeEMenuDynamicTemplateView.FindName("RootReceipt") as DependencyObject;
				FrameworkElement element = rootGrid as FrameworkElement;
				Printer printerConfigWarning = SelectedPrinter;
				int printerType = printerConfigWarning.PrinterType;
				int printerInterface = printerConfigWarning.PrinterInterface;
				string printerName = printerConfigWarning.PrinterName;

				// ✅ ใบเสร็จ Thermal
				if (printerType == (int)Model.Enum.PrinterType.Thermal || printerType == (int)Model.Enum.PrinterType.GSv0)
				{
					Bitmap rawImageBitmap = null;
					try
					{
						rawImageBitmap = Utility.Instance.CaptureElementToBitmap(element);

						int printWidth = printerConfigWarning.PrintWidth;
						// Inside this branch the type is always thermal, so PrintScaleThermal is
						// what gets parsed. A non-numeric scale or network port throws and ends the
						// print.
						int printScale = printerConfigWarning.PrinterType == (int)Model.Enum.PrinterType.Thermal || printerConfigWarning.PrinterType == (int)Model.Enum.PrinterType.GSv0 ? int.Parse(printerConfigWarning.PrintScaleThermal) : int.Parse(printerConfigWarning.PrintScaleAllDevice);
						string ipAddress = printerConfigWarning.IpAddress;
						int port = printerInterface == (int)Model.Enum.PrinterInterface.IP ? int.Parse(printerConfigWarning.Port) : 0;
						// Thermal printers use image mode 0 and GSv0 printers use mode 1.
						int printImageMode = printerType == (int)Model.Enum.PrinterType.Thermal ? 0 : 1;

						// The footer white space has a floor of 200. For example, 150 becomes 200,
						// giving feedBeforeCut = ceil(2.0) = 2, while 350 gives ceil(3.5) = 4.
						int WhiteSpaceFooterReceipt = printerConfigWarning.WhiteSpaceFooterReceipt > 200 ? printerConfigWarning.WhiteSpaceFooterReceipt : 200;
						int feedBeforeCut = Math.Ceiling(WhiteSpaceFooterReceipt / 100d).ToInt();

						// USB output needs a printer name and IP output needs an address. If
						// neither condition holds, nothing is printed and the loading state is
						// still cleared.
						if (printerInterface == (int)Model.Enum.PrinterInterface.USB && !string.IsNullOrWhiteSpace(printerName))
						{
							RawPrinterHelper.PrinterReceiptUSB(rawImageBitmap, printWidth, printScale, printerName, isCutPaper: true, lineSpacing: 24, printImageMode: printImageMode, feedBeforeCut: feedBeforeCut);
						}
						else if (printerInterface == (int)Model.Enum.PrinterInterface.IP && !string.IsNullOrWhiteSpace(ipAddress))
						{
							// The background task gets its own copy of the bitmap. The copy is
							// disposed by the using block and the original by the finally block.
							using (System.Drawing.Bitmap cloned = (System.Drawing.Bitmap)rawImageBitmap.Clone())
							{
								await Task.Run(() =>
									RawPrinterHelper.PrinterReceiptNetwork(
										cloned, printWidth, printScale,
										ipAddress, port,
										isCutPaper: true, isBeepSound: false,
										lineSpacing: 24, printImageMode: printImageMode, feedBeforeCut: feedBeforeCut
									)
								);
							}
						}
					}
					finally
					{
						// Releases the captured bitmap even when printing throws.
						if (rawImageBitmap != null) { rawImageBitmap.Dispose(); rawImageBitmap = null; }
					}
				}
				else
				{
					// Dispatcher ให้รันบน UI Thread
					FrameworkElement elementForPrinter = await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
					{
						return element;
					}, DispatcherPriority.Render);

					// Non-thermal printers print only over USB with a name; with the IP interface
					// nothing is sent.
					if (printerInterface == (int)Model.Enum.PrinterInterface.USB && !string.IsNullOrWhiteSpace(printerName))
					{
						PrintDialog printDialog = new PrintDialog();

						// ตั้งขนาดกระดาษ
						var pageMediaSize = new PageMediaSize(elementForPrinter.ActualWidth, elementForPrinter.ActualHeight);
						printDialog.PrintTicket.PageMediaSize = pageMediaSize;

						PrintQueueCollection printQueueCollection;
						using (PrintServer printServer = new PrintServer())
						{
							printQueueCollection = printServer.GetPrintQueues();
						}
						// The queue is matched by exact name; if no queue matches, printQueue is
						// null.
						PrintQueue printQueue = printQueueCollection
							.Where(item => item.Name.Equals(printerName))
							.FirstOrDefault();

						printDialog.PrintQueue = printQueue;

						// ✅ รอให้ Visual tree render เสร็จก่อน
						await Task.Delay(300);

						// ✅ แปลง Visual เป็น FixedDocument
						var fixedDoc = PrinterHelper.GetFixedDocumentForTermal(elementForPrinter, printDialog);
						printDialog.PrintDocument(fixedDoc.DocumentPaginator, "OBLAREX Receipt");

					}

				}

				HideLoading();
			}
			catch (Exception)
			{
				HideLoading();
			}
		}

		/// <summary>
		/// Splits TitleTableList into pages of 8 using index / 8. For example, 20 tables give pages
		/// of 8, 8 and 4, saved as "E-Menu_QR-Code_1_Page" through "E-Menu_QR-Code_3_Page". Each
		/// page shows the full logo without the date and time, and is captured from the static
		/// template.
		/// </summary>
		private async void OnSaveImageQRCodeAll()
		{
			try
			{
				ShowLoading();

				var groups = TitleTableList
							.Select((item, index) => new { item, index })
							.GroupBy(x => x.index / 8)
							.Select(g => g.Select(x => x.item).ToList())
							.ToList();

				for(int i = 0; i < groups.Count; i++)
                {
					List<PauseSale> group = groups[i];

					IEnumerable<QRCodeEMenu> qrttems = group.Select(item =>
					{
						string url = $"https://emenu.tablemenu.example/branch/{ShopSetting.dbname}/table/{item.table_no}/home";

						// Passes false as the second argument, which the single-table commands
						// leave at its default.
						BitmapImage qrcodeImage = Utility.Instance.GenerateQRcodeURL(url, false);

						return new QRCodeEMenu
						{
							title = item.name,
							tableNo = item.table_no,
							QRCodeImage = qrcodeImage,
							url = url,
							isShowLogoFull = true,
							isShowDateTime = false
						};
					});

					List<QRCodeEMenu> listQRCodeEMenu = qrttems.ToList();
					QRCodeEMenuList = new ObservableCollection<QRCodeEMenu>(listQRCodeEMenu);

					await Task.Delay(300);

					var rootGrid = _QRCodeEMenuStaticTemplateView.FindName("RootReceipt") as DependencyObject;
					FrameworkElement element = rootGrid as FrameworkElement;
					string filename = $"E-Menu_QR-Code_{i + 1}_Page";

					await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
					{
						// i is read inside the lambda, but the call is awaited before the loop
						// advances, so each page gets its own index. true is passed only for the
						// last page.
						Utility.Instance.CaptureElementToJpgFile(element, filename, i == (groups.Count - 1));
					});
				}

				HideLoading();
			}
			catch (Exception)
			{
				HideLoading();
			}
		}

		private void DispatcherTimerQRCodeDateTime()
		{
			// The timer ticks every second at Background priority on the current dispatcher.
			timer = new DispatcherTimer(new TimeSpan(0, 0, 0, 1), DispatcherPriority.Background, QRCodeDateTime_Tick, Dispatcher.CurrentDispatcher);
			timer.IsEnabled = true;
		}

		void QRCodeDateTime_Tick(object sender, EventArgs e)
		{
			// The en-US culture keeps the year Gregorian even when the system culture uses another
			// calendar.
			QRCodeDateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"));
		}

		/// <summary>
		/// Renames the first AmountTable entries to "1", "2", …. Only as many entries as
		/// TitleTableList holds are renamed. Changes stay in memory until Save.
		/// </summary>
		void OnReset()
        {
			int amountTable = SolveNorettings.AmountTable;
			for (var index = 0; index < amountTable && index < TitleTableList.Count; index++)
			{
				string name = $"{index + 1}";
				// The length is recomputed for the new name so name_length stays consistent with
				// name and title.
				int nameLength = Utility.Instance.GetTitleTableNameLength(name);
				TitleTableList[index].title = name;
				TitleTableList[index].name = name;
				TitleTableList[index].name_length = nameLength;
			}
		}

		/// <summary>
		/// Replaces all stored table rows with the current list inside one transaction, then closes
		/// with OK after a short pause. On failure it rolls back, shows an alert, and the dialog
		/// stays open.
		/// </summary>
		async void OnSave()
        {
			// Obtained before the try block so the catch can roll it back.
			var trans = PauseSaleHelper.InstanceOBLAREX.GetDBTransaction();

			try
			{
				await PauseSaleHelper.InstanceOBLAREX.DeleteAll(trans);

				await PauseSaleHelper.InstanceOBLAREX.AddList(TitleTableList.ToList(), trans);

				trans.Commit();

				await Task.Delay(500);

				RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
			}
			catch (Exception ex)
			{
				trans.TryRollback();

				ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
			}
		}

		void OnClose()
        {
			RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
		}

		/// <summary>
		/// Errors raised while showing the alert are swallowed so they cannot escape an async void
		/// method.
		/// </summary>
		async void ShowAlertDialog(string title, string content)
		{
			try
			{
				await Utility.Instance.ShowAlertDialogAsync(title, content, "", identifier: SETTING_NAME_RESTAURANT_TABLE_DIALOG_HOST);
			}
			catch (Exception)
			{
			}
		}

		public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Loads the data the dialog needs. If any step throws, the remaining steps are skipped and
        /// an alert is shown.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
			Log.Information(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

			try
			{
				SolveNorettings = Utility.Instance.SolveNorettings;

				int amountTable = SolveNorettings.AmountTable;

				List<PauseSale> titleTables = await PauseSaleHelper.InstanceOBLAREX.GetAll();

				if (titleTables != null)
				{
					// The stored rows are adjusted to AmountTable entries; if GetAll returns null,
					// the empty list from the constructor remains.
					List<PauseSale> list = Utility.Instance.GetNewTitleTableList(titleTables, amountTable);
					TitleTableList = new ObservableCollection<PauseSale>(list);
				}

				if (parameters.ContainsKey("ShopSetting"))
				{
					ShopSetting = parameters.GetValue<Shop>("ShopSetting");
				}

				// เลือกเครื่องพิมพ์ใบเสร็จ
				List<Printer> printers = await SQLiteHelper.Instance.GetPrinterAllAsync();
				// Only an enabled printer marked as default qualifies; if none does, an empty
				// Printer is used.
				var printerFiltered = printers.Where(printer => printer.isEnablePrinter && printer.isDefault == true);
				SelectedPrinter = printerFiltered.FirstOrDefault() ?? new Printer();
				WhiteSpaceFooterReceipt = SelectedPrinter.WhiteSpaceFooterReceipt;
				PrinterType = SelectedPrinter.PrinterType;

				if (parameters.ContainsKey("EMenuQRCodeType"))
				{
					EMenuQRCodeType = parameters.GetValue<string>("EMenuQRCodeType");
					DispatcherTimerQRCodeDateTime();
				}

			}
			catch (Exception ex)
			{
				// The alert targets this dialog's host, so the short wait gives the dialog time to
				// appear first.
				await Task.Delay(300);
				ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
			}
		}
    }
}
