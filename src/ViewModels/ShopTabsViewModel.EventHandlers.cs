/*
 * Handles the shop view model's reactions to events and its command wiring. Queue display history
 * is saved to SQLite, and older history is dropped. Idle and scheduled-lock requests either reset
 * the kiosk or lock the POS screen. Ticket prints from both table changes and ticket messages
 * share one semaphore, so only one ticket at a time is set into MessageTicket and printed. A
 * language switch refreshes the product and category views and clears the order.
 * InitialDelegateCommand binds every command property to its handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace solbeto.ViewModels
{
	public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
	{
		/// <summary>
		/// Stale history is ignored. With a stored counter of 12, an incoming 10 returns early,
		/// while 13 is saved. A counter of 0 or below is always accepted and overwrites the stored
		/// history. Errors are logged and not rethrown, so none escape this async void handler.
		/// </summary>
		private async void ReceiveQueueDisplayAll(QueueDisplayData data)
		{
			try
			{
				// With no settings loaded yet, a new ExtraSettings is used and then stored as the
				// settings object.
				ExtraSettings extraSettings = SolveNorettings.ExtraSettingsObj ?? new ExtraSettings();
				if (data.queueCounter < extraSettings.queueDisplayHistory.queueCounter && data.queueCounter > 0)
				{
					return;
				}
				extraSettings.queueDisplayHistory = data;
				// The settings object is replaced before the save, which reads
				// SolveNorettings.extraSettings afterwards.
				SolveNorettings.ExtraSettingsObj = extraSettings;
				// The extraSettings column is written from SolveNorettings.extraSettings, after
				// the history has been put into the settings object above.
				await global::solbeto.DatabaseServices.SQLiteHelper.Instance.UpdateField("extraSettings", SolveNorettings.extraSettings, null);
				// The saved history is copied onto Utility.Instance's settings. If the save above
				// throws, neither this copy nor the stat count runs.
				Utility.Instance.SolveNorettings.ExtraSettingsObj.queueDisplayHistory = SolveNorettings?.ExtraSettingsObj?.queueDisplayHistory;
				Utility.Instance.IncreaseStatCount(StatCountKey.op_queue_display);
			}
			catch (Exception ex)
			{
				_logError.Error(ex, "Error saving queue display data: " + ex.Message);
			}
		}

		private void OnUpdateMemoryUsageSettingChanged()
		{
			// Any null in the chain gives a null bool, which the next line turns into false.
			bool? memoryUsageSetting = Utility.Instance.SolveNorettings?.ExtraSettingsObj?.showMemoryUsage;
			showMemoryUsage = memoryUsageSetting.GetValueOrDefault();
		}

		/// <summary>
		/// Forces the tabs to rebuild their content. The selection is cleared to -1, every binding
		/// is told to refresh, and the old tab is restored later. The empty Render-priority Invoke
		/// blocks until the dispatcher has handled pending work at Render priority. The
		/// ApplicationIdle restore is lower priority, so it runs after that render pass.
		/// </summary>
		private void ReRenderView()
		{
			int currentTab = SelectedTabIndex;
			SelectedTabIndex = -1;
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)delegate
			{
				SelectedTabIndex = currentTab;
			});
			// In WPF, an empty property name tells bindings that every property on this view model
			// has changed.
			RaisePropertyChanged(string.Empty);
			Application.Current.Dispatcher.Invoke(DispatcherPriority.Render, (Action)delegate
			{
			});
		}

		private void OnPrintNormalLabelEvent()
		{
			// Prints a normal label from the current TransactionReceipt and QueueNumber.
			PrintLabelStickerNormal(TransactionReceipt, QueueNumber);
		}

		private void OnPrintWeightLabelEvent(LabelSticker model)
		{
			PrintLabelStickerWeight(model);
		}

		/// <summary>
		/// A buffet is selected only when none is active, meaning the joining dictionary is null.
		/// Otherwise the call does nothing.
		/// </summary>
		private void OnSelectBuffet(global::solbeto.Model.Promotion promotion)
		{
			if (global::solbeto.Helper.Utility.Instance.JoiningBuffetProductsDict == null)
			{
				showOnlyBuffet = true;
				SelectedBuffetPromotionId = promotion._id;
				SelectedBuffetPromotionTitle = promotion.title;
				// Maps each buffet product _id to its code. A repeated _id in buffetProducts makes
				// ToDictionary throw.
				global::solbeto.Helper.Utility.Instance.JoiningBuffetProductsDict = promotion.buffetProducts.ToDictionary((ProductBuffet item) => item._id, (ProductBuffet item) => item.code);
				// Picks the first category, or null when the list is empty, before the order view
				// totals are recalculated.
				SelectedCategory = CategoryList.FirstOrDefault();
				UpdateTotalPaidAllToOrderView(true);
			}
		}

		private void CloseAllDialogs()
		{
			// Every visible window except the main window is closed, and each close is logged.
			foreach (Window window in Application.Current.Windows)
			{
				if (window != Application.Current.MainWindow && window.IsVisible)
				{
					_log.Information("[Close-Audit] CloseAllDialogs => closing window programmatically: '" + window.Title + "' (" + window.GetType().Name + ")");
					window.Close();
				}
			}
		}

		private void OnScheduledLockScreenRequest()
		{
			// Locks only when payment is enabled and a passcode is set. Dispatcher.Invoke runs
			// OnLockScreen on the UI thread and waits for it.
			if (isEnablePayment && !string.IsNullOrWhiteSpace(SolveNorettings.PassCode))
			{
				Application.Current.Dispatcher.Invoke(delegate
				{
					OnLockScreen();
				});
			}
		}

		private void OnApplicationIdleEvent()
		{
			_log.Information($"[Close-Audit] IDLE fired (ApplicationIdleEvent) => isKiosk: {isKioskMode}, will CloseAllDialogs + clear order (kiosk) / lock screen (pos)");
			// In kiosk mode, dialogs are closed before the order is cleared. The sale is then
			// marked not ready, and a toast shows the idle setting.
			if (isKioskMode)
			{
				CloseAllDialogs();
				OnClearOrderAllInKioskMode();
				UpdateSaleReadyForKioskStatus(value: false);
				int idleCountDownMinutesLockScreen = Utility.Instance.SolveNorettings.idleCountDownMinutesLockScreen;
				// A setting at or above 15 is labelled in seconds, and below it in
				// minutes. The number shown is the same either way.
				string text = ((idleCountDownMinutesLockScreen >= 15) ? $"{idleCountDownMinutesLockScreen} {"Seconds".Translate()}" : $"{idleCountDownMinutesLockScreen} {"Minutes".Translate()}");
				Utility.Instance.ShowToast(string.Format("KioskIdleResetNotice".Translate(), text), ToastMessageType.Success);
			}
			else if (isEnablePayment && !string.IsNullOrWhiteSpace(SolveNorettings.PassCode))
			{
				// The POS lock waits one second. ContinueWith runs on a thread-pool thread, so the
				// lock has to be sent back through the dispatcher.
				Task.Delay(TimeSpan.FromSeconds(1.0)).ContinueWith(delegate
				{
					Application.Current.Dispatcher.Invoke(delegate
					{
						OnLockScreen();
					});
				});
			}
		}

		// The printed ticket view shows MessageTicket, so tickets print one at a time: the next
		// ticket is set only after the printers have taken the current one.
		private readonly System.Threading.SemaphoreSlim _ticketPrintLock = new System.Threading.SemaphoreSlim(1, 1);

		/// <summary>
		/// Table-change tickets wait on the same lock as ticket messages. Because the release sits
		/// in finally, the early return when no printer matches also frees the lock.
		/// </summary>
		private async void TableChangeToPrintReceived(TicketMessage messageTicket)
		{
			await _ticketPrintLock.WaitAsync();
			try
			{
				MessageTicket = messageTicket;
				// Waits 300 ms after MessageTicket is set, before printers are chosen and the
				// content is prepared.
				await Task.Delay(300);
				// A ticket that names a printer goes only to that printer, and only if it is
				// enabled with pause sale on. Example: with printers A, B and C and a ticket for
				// B, only B can print. A ticket with no printer goes to every enabled pause-sale
				// printer that has table-event printing on.
				List<global::solbeto.Model.Printer> printerTickets = (from printer in PrinterList
					where (messageTicket.printer != null) ? (printer.isEnablePrinter && printer.isEnablePauseSale && messageTicket.printer._id.Equals(printer._id)) : (printer.isEnablePrinter && printer.isEnablePauseSale && printer.isEnablePrintTableEvent)
					select printer).ToList();
				if (printerTickets.Count == 0)
				{
					return;
				}
				SetupTicketContentsForPrint();
				// The debounce value from the technical printer configuration is read as seconds.
				await Task.Delay(TimeSpan.FromSeconds(_technicalPrinterConfiguration.debounce));
				List<Task> tasks = new List<Task>();
				// All matching printers print in parallel, and the lock is held until every print
				// task finishes.
				printerTickets.ForEach(delegate(global::solbeto.Model.Printer printer)
				{
					tasks.Add(OnPrintTicketAsync(printer));
				});
				await Task.WhenAll(tasks);
			}
			finally
			{
				_ticketPrintLock.Release();
			}
		}

		private async void MessageTicketReceived(TicketMessage messageTicket)
		{
			// The ticket is awaited so the print runs under the shared lock. Any exception ends
			// here in an async void method.
			await PrintTicketMessageAsync(messageTicket);
		}

		/// <summary>
		/// Holds the ticket lock until the printers have printed this ticket.
		/// </summary>
		private async Task PrintTicketMessageAsync(TicketMessage messageTicket)
		{
			await _ticketPrintLock.WaitAsync();
			try
			{
				// This shares MessageTicket with table-change prints. Holding the lock keeps the
				// two from overwriting each other's ticket.
				MessageTicket = messageTicket;
				await Task.Delay(300);
				await OnPrintTicketList(messageTicket);
			}
			finally
			{
				_ticketPrintLock.Release();
			}
		}

		private void ChangeLanguageToFrontEnd(string lang)
		{
			// The language code is set in both places before the indexes are updated. Sound and
			// product views are reloaded next, and the current order is cleared last, so switching
			// language discards it.
			CurrentLanguage = lang;
			Utility.Instance.CurrentLanguageCode = lang;
			UpdateLanguageIndexes(lang);
			LoadPaymentSuccessSound();
			ReloadProductListCollectionView();
			OnClearOrderAll("normal");
		}

		private void UpdateLanguageIndexes(string lang)
		{
			// Updates the display, kitchen order and receipt language indexes from the new
			// language.
			Utility.Instance.UpdateUserDisplayLanguageIndex(lang);
			Utility.Instance.UpdateKitchenOrderLanguageIndex();
			Utility.Instance.UpdateReceiptLanguageIndex();
		}

		private void ReloadProductListCollectionView()
		{
			// With no template set, neither the product views nor the categories are refreshed.
			if (ShopDisplayTemplate != null)
			{
				// Templates whose name contains "Clean" use the lite product view, and all others
				// use the full product view.
				if (ShopDisplayTemplate.Contains("Clean"))
				{
					ProductLiteListCollectionView?.Refresh();
				}
				else
				{
					ProductListCollectionView?.Refresh();
				}
				RefreshCategoryList();
			}
		}

		private void RefreshCategoryList()
		{
			// An empty or null category list is left as is.
			if (CategoryList != null && CategoryList.Count != 0)
			{
				string selectedCategoryId = SelectedCategory?._id;
				// Each category is rebuilt as a new object holding only the listed fields. Any
				// other field returns to its default, and the new collection replaces the old one
				// so bindings see new items.
				List<global::solbeto.Model.Category> list = CategoryList.Select((global::solbeto.Model.Category c) => new global::solbeto.Model.Category
				{
					_id = c._id,
					name = c.name,
					parent_id = c.parent_id,
					required_select_topping = c.required_select_topping,
					select_multiple_topping = c.select_multiple_topping,
					minimum_topping = c.minimum_topping,
					maximum_topping = c.maximum_topping,
					type = c.type,
					is_exempt_from_weighting = c.is_exempt_from_weighting
				}).ToList();
				CategoryList = new ObservableCollection<global::solbeto.Model.Category>(list);
				// The selection is restored by _id. If the id is gone, SelectedCategory becomes
				// null. If no id was selected, SelectedCategory is not reassigned.
				if (!string.IsNullOrEmpty(selectedCategoryId))
				{
					SelectedCategory = CategoryList.FirstOrDefault((global::solbeto.Model.Category c) => c._id == selectedCategoryId);
				}
			}
		}

		private async void LoadNotices()
		{
			// This flag stops a second load from starting while one is awaiting. The finally
			// clears it even when loading fails.
			if (_isLoadingNotices)
			{
				return;
			}
			_isLoadingNotices = true;
			try
			{
				List<Notice> notices = await _repository.LoadNoticeShop();
				// The dialog opens only when staff data is present and at least one notice is
				// important. It then receives every loaded notice, not just the important ones.
				if (notices.Count > 0 && StaffData != null && notices.Any((Notice item) => item.is_important))
				{
					IDialogParameters dialogParameters = new DialogParameters();
					dialogParameters.Add("Notices", notices);
					dialogParameters.Add("isOwner", isOwner);
					_dialogService.ShowDialogSafe("NoticeView", dialogParameters, delegate
					{
					});
				}
			}
			catch (Exception ex)
			{
				_logError.Error(ex, ex.Message);
			}
			finally
			{
				_isLoadingNotices = false;
			}
		}

		/// <summary>
		/// Binds each command property to its handler. Several commands wrap their handler in a
		/// lambda so they can await it, add a check or send analytics.
		/// </summary>
		private void InitialDelegateCommand()
		{
			SelectedTabsCommand = new DelegateCommand<string>(OnSelectedTabs);
			SelectedCategoryCommand = new DelegateCommand<global::solbeto.Model.Category>(OnSelectedCategoryHorizontal);
			BackToParentCategoryCommand = new DelegateCommand(OnBackToParentCategory);
			SelectedCategoryVerticalCommand = new DelegateCommand<global::solbeto.Model.Category>(OnSelectedCategoryVertical);
			OpenCheckVersionUpdateCommand = new DelegateCommand(OnOpenCheckVersionUpdate);
			CloseTimeStampingCommand = new DelegateCommand(OnCloseTimeStamp);
			ToggleViewStaffProfileCommand = new DelegateCommand(OnToggleViewStaffProfile);
			ChangeBranchCommand = new DelegateCommand(OnConfirmChangeBranch);
			LogoutCommand = new DelegateCommand(async delegate
			{
				await OnCheckBeforeLogoutAsync();
			});
			GotoDashboardCommand = new DelegateCommand(delegate
			{
				OnExitToDashboard();
			});
			GotoPackagePageCommand = new DelegateCommand(OnGotoPackagePage);
			GotoContactAdminCommand = new DelegateCommand(OnGotoContactAdmin);
			RefreshDataCommand = new DelegateCommand(OnRefreshData);
			RedownloadWebBundleCommand = new DelegateCommand(OnRedownloadWebBundle);
			ToggleNavBarMenuWebviewCommand = new DelegateCommand(OnToggleNavBarMenuWebview);
			// Prism checks these canExecute lambdas again only when RaiseCanExecuteChanged is
			// called on the command.
			NavigateBackWebviewCommand = new DelegateCommand(OnNavigateBackWebview, () => _canWebviewGoBack);
			NavigateForwardWebviewCommand = new DelegateCommand(OnNavigateForwardWebview, () => _canWebviewGoForward);
			OpenLocalWebServerSettingCommand = new DelegateCommand(OnOpenLocalWebServerSetting);
			PromotionFilterCommand = new DelegateCommand<string>(OnPromotionFilter);
			FocusSearchTextBoxCommand = new DelegateCommand(OnFocusSearchTextBox);
			LostFocusSearchTextBoxCommand = new DelegateCommand(OnLostFocusSearchTextBox);
			ClearFilterProductCommand = new DelegateCommand(OnClearFilterProduct);
			ShowFontSizeListCommand = new DelegateCommand(OnShowFontSizeList);
			FontScaleChangeCommand = new DelegateCommand(OnFontScaleChange);
			OpenShopDisplayStyleCommand = new DelegateCommand(OnOpenShopDisplayStyle);
			AddDiscountToOrderAllCommand = new DelegateCommand(OnAddDiscountToOrderAll);
			AddDiscountBahtToCartCommand = new DelegateCommand(OnAddDiscountBahtToCart);
			AddDiscountPercentToCartCommand = new DelegateCommand(AddDiscountPercentToCart);
			StopRecordCameraCommand = new DelegateCommand(OnCancelRecordCamera);
			ClearDiscountAllCommand = new DelegateCommand(OnClearDiscountAll);
			OpenNumpadForSaleCommand = new DelegateCommand(delegate
			{
				OnOpenNumpadForSale();
			}).ObservesCanExecute(() => isEnablePayment);
			OpenNumpadMultiplePayForSaleCommand = new DelegateCommand(delegate
			{
				OpenNumpadMultiplePayForSale();
			});
			OpenNoteReceiptCommand = new DelegateCommand(delegate
			{
				OnOpenNoteReceipt();
			});
			OpenMerchantFeeCommand = new DelegateCommand(OnOpenMerchantFee);
			ExchangePointCommand = new DelegateCommand(OnExchangePoint);
			CheckExchangePointCommand = new DelegateCommand(OnCheckExchangePoint);
			ClearReceiptNoteCommand = new DelegateCommand(OnClearReceiptNote);
			// Changes the discount type and then reapplies the order discount. Any error from
			// either step is logged and shown in an alert on the shop dialog host.
			ChangeTypeDiscountAllCommand = new DelegateCommand<string>(delegate(string type)
			{
				try
				{
					OnChangeTypeDiscountAll(type);
					OnAddDiscountToOrderAll();
				}
				catch (Exception ex2)
				{
					_logError.Error(ex2, ex2.Message);
					Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex2.Message, "", SHOP_DIALOG_HOST);
				}
			});
			ToggleTypeDiscountAllCommand = new DelegateCommand(OnToggleTypeDiscountAll);
			ToggleUseServiceChargeCommand = new DelegateCommand(OnToggleUseServiceCharge);
			CalculateTotalWeightCommand = new DelegateCommand(OnCalculateTotalWeight);
			CloseGuidelinePickUpOrderAtCounterCommand = new DelegateCommand(OnCloseGuidelinePickUpOrderAtCounter);
			ToggleOrderViewCommand = new DelegateCommand(delegate
			{
				isMaximizeOrderView = !isMaximizeOrderView;
				SendTrackAnlytics("MaximizeOrderView", "OrderView");
			});
			ToggleRightOrderPannelViewCommand = new DelegateCommand(delegate
			{
				isShowRightOrderPannelForPortrait = !isShowRightOrderPannelForPortrait;
			});
			AddProductToOrderCommand = new DelegateCommand<global::solbeto.Model.Product>(delegate(global::solbeto.Model.Product data)
			{
				OnCheckBeforeAddProductToOrderLine(data);
			});
			AddProductLiteToOrderCommand = new DelegateCommand<ProductLite>(delegate(ProductLite data)
			{
				OnAddProductLiteMode(data);
			});
			// Takes object so the list template can pass anything. Values that are not a Product
			// are ignored, and a Product is added with isGridTemplate false.
			AddProductToOrderForListTemplateCommand = new DelegateCommand<object>(delegate(object data)
			{
				if (data is global::solbeto.Model.Product data2)
				{
					OnCheckBeforeAddProductToOrderLine(data2, isGridTemplate: false);
				}
			});
			ShowCategoryDialogCommand = new DelegateCommand(OnShowCategoryDialog);
			ViewDetailProductCommand = new DelegateCommand<global::solbeto.Model.Product>(OnViewProductDetail);
			CloseViewDetailProductCommand = new DelegateCommand(delegate
			{
				OnCloseViewProductDetail();
				SendTrackAnlytics("CloseViewProductDetail", "OrderItemView");
			});
			MinusOrderQtyCommand = new DelegateCommand<global::solbeto.Model.Product>(OnMinusOrderQty);
			PlusOrderQtyCommand = new DelegateCommand<global::solbeto.Model.Product>(OnPlusOrderQty);
			AddOrderQtyByNumpadCommand = new DelegateCommand<global::solbeto.Model.Product>(OnAddOrderQtyByNumpad);
			AddOrderQtyFromProductLiteListByNumpadCommand = new DelegateCommand<ProductLite>(delegate(ProductLite productLite)
			{
				// A ProductLite holds no full product, so its _id is looked up in BaseProductList.
				// When no product matches, the command does nothing.
				global::solbeto.Model.Product product = BaseProductList.FirstOrDefault((global::solbeto.Model.Product item) => item._id.Equals(productLite._id));
				if (product != null)
				{
					OnCheckBeforeAddOrderQtyByNumpad(product);
				}
			});
			AddOrderQtyFromProductListByNumpadCommand = new DelegateCommand<global::solbeto.Model.Product>(delegate(global::solbeto.Model.Product product)
			{
				OnCheckBeforeAddOrderQtyByNumpad(product);
			});
			DeleteOrderByOrderCommand = new DelegateCommand<global::solbeto.Model.Product>(OnDeleteOrderByOrder);
			DeleteOrderByOrderListCommand = new DelegateCommand<global::solbeto.Model.Product>(OnDeleteOrderByOrderList);
			DeleteOrderByProductCommand = new DelegateCommand<global::solbeto.Model.Product>(OnDeleteOrderByProduct);
			DeleteOrderByProductLiteCommand = new DelegateCommand<ProductLite>(delegate(ProductLite productLite)
			{
				// Deleting by ProductLite uses the same _id lookup and does nothing when there is
				// no match.
				global::solbeto.Model.Product product = BaseProductList.FirstOrDefault((global::solbeto.Model.Product item) => item._id.Equals(productLite._id));
				if (product != null)
				{
					OnDeleteOrderByProduct(product);
				}
			});
			AddDiscountToProductCommand = new DelegateCommand<global::solbeto.Model.Product>(OnAddDiscountToProduct);
			ChangeTypeDiscountToBahtCommand = new DelegateCommand<global::solbeto.Model.Product>(OnChangeTypeDiscountToBaht);
			ChangeTypeDiscountToPercentCommand = new DelegateCommand<global::solbeto.Model.Product>(OnChangeTypeDiscountToPercent);
			ChangeValueUpdatePriceProductCommand = new DelegateCommand<global::solbeto.Model.Product>(OnChangeValueUpdatePriceProduct);
			ChangeTypeNoteRestaurantCommand = new DelegateCommand<string>(OnChangeTypeNoteRestaurant);
			CancelChangeAllCommand = new DelegateCommand<global::solbeto.Model.Product>(OnCancelChangeAll);
			UndoProductPriceCommand = new DelegateCommand<global::solbeto.Model.Product>(OnUndoProductPrice);
			NoteInOrderCommand = new DelegateCommand<global::solbeto.Model.Product>(OnNoteInOrder);
			OrderItemEditCommand = new DelegateCommand<global::solbeto.Model.Product>(OnOrderItemEdit);
			AITrainingCommand = new DelegateCommand<global::solbeto.Model.Product>(OnAITrainingFromOrderLine);
			CopyTextCommand = new DelegateCommand<string>(OnCopyText);
			OpenECommerceCommand = new DelegateCommand(OnOpenECommerce);
			AddMemberToOrderCommand = new DelegateCommand(delegate
			{
				OnAddMemberToOrder();
			});
			AddActualStaffCommand = new DelegateCommand(OnAddActualStaff);
			ClearMemberCommand = new DelegateCommand(delegate
			{
				ClearMember();
			});
			ClearOrderAllCommand = new DelegateCommand(OnClearOrderAllCommand);
			ChangeCustomerAmountCommand = new DelegateCommand(OnChangeCustomerAmount);
			ClearOrderAllInKioskCommand = new DelegateCommand(OnClearOrderAllInKioskMode);
			ToggleEatAtOrTakeAwayCommand = new DelegateCommand(OnToggleEatAtOrTakeAway);
			FullScreenCommand = new DelegateCommand(delegate
			{
				HideFooterMenuPopup();
				HidePopup();
				// After the popups are hidden, full screen is requested by publishing a message
				// rather than by a direct call.
				_ea.GetEvent<MessageSentEvent>().Publish("ToggleFullScreen");
			});
			UpdateKioskStatusCommand = new DelegateCommand(OnUpdateKioskStatus);
			ExitKioskModeCommand = new DelegateCommand(OnExitKioskMode);
			ShareOrderInClipboardCommand = new DelegateCommand(OnShareOrderInClipboard);
			ShowTransactionCommand = new DelegateCommand(OnShowTransaction);
			ShowDailySaleSummaryCommand = new DelegateCommand(OnShowDailySaleSummary);
			LockScreenCommand = new DelegateCommand(OnLockScreen);
			CreateQuotationCommand = new DelegateCommand(OnCreateQuotation);
			ShowCustomerDisplayFullCommand = new DelegateCommand(delegate
			{
				// Only one second-screen customer display may run. A second request shows an alert
				// instead.
				if (Utility.Instance.isCustomerDisplayLCDStarted)
				{
					Utility.Instance.ShowAlertDialogAsync("", "CustomerDisplaySecondScreenAlreadyRunning".Translate(), "", SHOP_DIALOG_HOST);
				}
				else
				{
					OnShowCustomerDisplayFull();
				}
			});
			PauseSaleCommand = new DelegateCommand(delegate
			{
				// This branch applies when payment is required before choosing a table, in
				// restaurant mode, with items in the order. If a held sale already has products,
				// the user is alerted and the order is cleared. Otherwise the payment numpad
				// opens.
				if (SolveNorettings.payBeforeTableSelection && SolveNorettings.isEnableRestaurant && OrderProductList.Count > 0)
				{
					if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
					{
						Utility.Instance.ShowAlertDialogAsync("ไม่สามารถแก้ไขได้", "เนื่องจากเปิดโหมดต้องชำระก่อนเลือกโต๊ะ", "", SHOP_DIALOG_HOST);
						OnClearOrderAllCommand();
					}
					else
					{
						OnOpenNumpadForSale();
					}
				}
				else if (IsEditingSplitPaymentPausesale)
				{
					OnClearOrderAll("normal");
					Utility.Instance.ShowAlertDialogAsync("ไม่สามารถแก้ไขได้", "เนื่องจากกำลังแก้ไขโต๊ะย่อยจากการเรียกพักขาย", "", SHOP_DIALOG_HOST);
				}
				else
				{
					OnPauseSaleAsync();
				}
			});
			OpenRestaurantDisplayCommand = new DelegateCommand(OnOpenRestaurantDisplay);
			OpenQueueDisplayCommand = new DelegateCommand(OnOpenQueueDisplay);
			KioskModeCommand = new DelegateCommand(OnKioskMode);
			SellOnCreditCommand = new DelegateCommand(delegate
			{
				ShowSellOnCredit();
			});
			ToggleToolsMenuCommand = new DelegateCommand(OnToggleToolsMenu);
			OpenCashDrawerCommand = new DelegateCommand(OnOpenCashDrawer);
			TransactionShippingCommand = new DelegateCommand(OnTransactionShipping);
		}

		private void OnOpenRestaurantDisplay()
		{
			// isShowRestaurantDisplay stops a second table screen from opening and shows a toast
			// instead.
			if (isShowRestaurantDisplay)
			{
				ToastMessage("เปิดค้างอยู่", allowDuplicate: true, "success");
				return;
			}
			// After the user confirms, the table screen opens without blocking, with staff,
			// member, product, topping and setting data and the Add action. Its close callback
			// clears the flag so the screen can be opened again.
			Utility.Instance.ShowConfirmDialog("", "ต้องการเปิดหน้าจอโต๊ะหรือไม่?", "Yes".Translate(), "No".Translate(), SHOP_DIALOG_HOST, delegate(bool result)
			{
				if (result)
				{
					isShowRestaurantDisplay = true;
					IDialogParameters dialogParameters = new DialogParameters();
					dialogParameters.Add("Title", "TitleChooseTable".Translate() ?? "");
					dialogParameters.Add("Staff", StaffData);
					dialogParameters.Add("SelectedActualStaff", SelectedActualStaff);
					dialogParameters.Add("StaffList", StaffList);
					dialogParameters.Add("MemberList", MemberList);
					dialogParameters.Add("BaseProductList", BaseProductList);
					dialogParameters.Add("ToppingList", ToppingList);
					dialogParameters.Add("ShopSetting", ShopSetting);
					dialogParameters.Add("ActionType", ActionPauseSaleType.Add);
					_dialogService.Show("RestaurantDisplayView", dialogParameters, delegate
					{
						isShowRestaurantDisplay = false;
					});
				}
			});
		}
	}
}
