using Prism.Ioc;
using solbeto.ViewModels;
using solbeto.Views;

namespace solbeto
{
    public partial class App
    {
        /// <summary>
        /// Every screen that the code navigates to in the ContentRegion (RequestNavigate,
        /// Utility.NavigateToView) or opens as a dialog (ShowDialog, ShowDialogSafe, Show), under the
        /// name the code uses, with its view model. View models are found by name (XView ->
        /// XViewModel) except where a pair says otherwise.
        /// </summary>
        partial void RegisterViews(IContainerRegistry containerRegistry)
        {
            // Screens of the ContentRegion: the splash screen first, then login, branch choice,
            // cash register opening, the dashboard, time stamping and the shop (sale) tabs.
            containerRegistry.RegisterForNavigation<SplashScreenView, SplashScreenViewModel>("SplashScreenView");
            containerRegistry.RegisterForNavigation<LoginView, LoginViewModel>("LoginView");
            containerRegistry.RegisterForNavigation<BranchView, BranchViewModel>("BranchView");
            containerRegistry.RegisterForNavigation<CashRegisterView, CashRegisterViewModel>("CashRegisterView");
            containerRegistry.RegisterForNavigation<DashboardView, DashboardViewModel>("DashboardView");
            containerRegistry.RegisterForNavigation<TimeStampingView, TimeStampingViewModel>("TimeStampingView");
            containerRegistry.RegisterForNavigation<ShopTabsView, ShopTabsViewModel>("ShopTabsView");

            // Dialogs.
            containerRegistry.RegisterDialog<AboutView, AboutViewModel>("AboutView");
            containerRegistry.RegisterDialog<AddDecoratorDialogView, AddDecoratorDialogViewModel>("AddDecoratorDialogView");
            containerRegistry.RegisterDialog<BannerSettingsView, BannerSettingsViewModel>("BannerSettingsView");
            containerRegistry.RegisterDialog<CCTVHistoryView, CCTVHistoryViewModel>("CCTVHistoryView");
            containerRegistry.RegisterDialog<CCTVSettingsView, CCTVSettingsViewModel>("CCTVSettingsView");
            containerRegistry.RegisterDialog<CalendarView, CalendarViewModel>("CalendarView");
            containerRegistry.RegisterDialog<CancelBillDialogView, CancelBillDialogViewModel>("CancelBillDialogView");
            containerRegistry.RegisterDialog<CashCountDialogView, CashCountDialogViewModel>("CashCountDialogView");
            containerRegistry.RegisterDialog<CashDrawerSettingsView, CashDrawerSettingsViewModel>("CashDrawerSettingsView");
            containerRegistry.RegisterDialog<CashDrawerView, CashDrawerViewModel>("CashDrawerView");
            // Opened from the menu as "WebHookSettings"; its view model is named in the plural.
            containerRegistry.RegisterDialog<CashMachineSettingView, CashMachineSettingsViewModel>("CashMachineSettingView");
            containerRegistry.RegisterDialog<CashMachineView, CashMachineViewModel>("CashMachineView");
            containerRegistry.RegisterDialog<CheckCreateMemberView, CheckCreateMemberViewModel>("CheckCreateMemberView");
            containerRegistry.RegisterDialog<CheckVersionUpdateView, CheckVersionUpdateViewModel>("CheckVersionUpdateView");
            containerRegistry.RegisterDialog<CloseTimeStampingView, CloseTimeStampingViewModel>("CloseTimeStampingView");
            containerRegistry.RegisterDialog<ConfirmShippingView, ConfirmShippingViewModel>("ConfirmShippingView");
            containerRegistry.RegisterDialog<ConnectionModeHelpDialogView, ConnectionModeHelpDialogViewModel>("ConnectionModeHelpDialogView");
            containerRegistry.RegisterDialog<CreateGroupOrderView, CreateGroupOrderViewModel>("CreateGroupOrderView");
            containerRegistry.RegisterDialog<CreatePauseSaleView, CreatePauseSaleViewModel>("CreatePauseSaleView");
            containerRegistry.RegisterDialog<CreateProductFormView, CreateProductFormViewModel>("CreateProductFormView");
            containerRegistry.RegisterDialog<CurrencyExchangeConverterView, CurrencyExchangeConverterViewModel>("CurrencyExchangeConverterView");
            containerRegistry.RegisterDialog<CustomerDisplayFullView, CustomerDisplayFullViewModel>("CustomerDisplayFullView");
            containerRegistry.RegisterDialog<CustomerDisplaySettingsView, CustomerDisplaySettingsViewModel>("CustomerDisplaySettingsView");
            containerRegistry.RegisterDialog<CustomsFontSizeReceiptView, CustomsFontSizeReceiptViewModel>("CustomsFontSizeReceiptView");
            containerRegistry.RegisterDialog<DeliveryView, DeliveryViewModel>("DeliveryView");
            containerRegistry.RegisterDialog<DigitalScaleSettingsView, DigitalScaleSettingsViewModel>("DigitalScaleSettingsView");
            containerRegistry.RegisterDialog<DigitalScaleTruckView, DigitalScaleTruckViewModel>("DigitalScaleTruckView");
            containerRegistry.RegisterDialog<DigitalScaleView, DigitalScaleViewModel>("DigitalScaleView");
            containerRegistry.RegisterDialog<EDCSettingsView, EDCSettingsViewModel>("EDCSettingsView");
            containerRegistry.RegisterDialog<EnterIPAdressView, EnterIPAdressViewModel>("EnterIPAdressView");
            containerRegistry.RegisterDialog<ExchangeRateView, ExchangeRateViewModel>("ExchangeRateView");
            containerRegistry.RegisterDialog<FingerPrintSettingsView, FingerPrintSettingsViewModel>("FingerPrintSettingsView");
            containerRegistry.RegisterDialog<HiddenTablesDialogView, HiddenTablesDialogViewModel>("HiddenTablesDialogView");
            containerRegistry.RegisterDialog<KioskOrderReceivingDialogView, KioskOrderReceivingDialogViewModel>("KioskOrderReceivingDialogView");
            containerRegistry.RegisterDialog<KioskPaymentOptionView, KioskPaymentOptionViewModel>("KioskPaymentOptionView");
            containerRegistry.RegisterDialog<KioskSettingsView, KioskSettingsViewModel>("KioskSettingsView");
            containerRegistry.RegisterDialog<KitchenDisplayListView, KitchenDisplayListViewModel>("KitchenDisplayListView");
            containerRegistry.RegisterDialog<LanguageSettingsView, LanguageSettingsViewModel>("LanguageSettingsView");
            containerRegistry.RegisterDialog<LayoutSheetDialogView, LayoutSheetDialogViewModel>("LayoutSheetDialogView");
            containerRegistry.RegisterDialog<LocalWebServerSettingView, LocalWebServerSettingViewModel>("LocalWebServerSettingView");
            containerRegistry.RegisterDialog<LockScreenSettingsDialogView, LockScreenSettingsDialogViewModel>("LockScreenSettingsDialogView");
            containerRegistry.RegisterDialog<LockScreenView, LockScreenViewModel>("LockScreenView");
            containerRegistry.RegisterDialog<MQTTClientConnectedListView, MQTTClientConnectedListViewModel>("MQTTClientConnectedListView");
            containerRegistry.RegisterDialog<MQTTPingMessageView, MQTTPingMessageViewModel>("MQTTPingMessageView");
            containerRegistry.RegisterDialog<MQTTServerSettingsView, MQTTServerSettingsViewModel>("MQTTServerSettingsView");
            containerRegistry.RegisterDialog<ManageMAView, ManageMAViewModel>("ManageMAView");
            containerRegistry.RegisterDialog<ManagePauseSaleGroupView, ManagePauseSaleGroupViewModel>("ManagePauseSaleGroupView");
            containerRegistry.RegisterDialog<MemberView, MemberViewModel>("MemberView");
            containerRegistry.RegisterDialog<MenuForAdminView, MenuForAdminViewModel>("MenuForAdminView");
            containerRegistry.RegisterDialog<MerchantFeeView, MerchantFeeViewModel>("MerchantFeeView");
            containerRegistry.RegisterDialog<NoteInOrderView, NoteInOrderViewModel>("NoteInOrderView");
            containerRegistry.RegisterDialog<NoteReceiptView, NoteReceiptViewModel>("NoteReceiptView");
            containerRegistry.RegisterDialog<NoticeView, NoticeViewModel>("NoticeView");
            containerRegistry.RegisterDialog<NumpadForCreditSaleView, NumpadForCreditSaleViewModel>("NumpadForCreditSaleView");
            containerRegistry.RegisterDialog<NumpadForQuickSaleView, NumpadForQuickSaleViewModel>("NumpadForQuickSaleView");
            containerRegistry.RegisterDialog<NumpadForSaleView, NumpadForSaleViewModel>("NumpadForSaleView");
            containerRegistry.RegisterDialog<NumpadView, NumpadViewModel>("NumpadView");
            containerRegistry.RegisterDialog<OnlinePaymentSegmentDialogView, OnlinePaymentSegmentDialogViewModel>("OnlinePaymentSegmentDialogView");
            containerRegistry.RegisterDialog<OrderItemEditView, OrderItemEditViewModel>("OrderItemEditView");
            containerRegistry.RegisterDialog<OrderStickerSettingsView, OrderStickerSettingsViewModel>("OrderStickerSettingsView");
            // The PLU pad is the numpad in text mode: its callers pass NumpadType, IsObfuscated and
            // IsTextMode, which NumpadViewModel reads.
            containerRegistry.RegisterDialog<PLUPadView, NumpadViewModel>("PLUPadView");
            containerRegistry.RegisterDialog<PauseSaleView, PauseSaleViewModel>("PauseSaleView");
            containerRegistry.RegisterDialog<PaymentHistorySellOnCreditView, PaymentHistorySellOnCreditViewModel>("PaymentHistorySellOnCreditView");
            containerRegistry.RegisterDialog<PhonePadView, PhonePadViewModel>("PhonePadView");
            containerRegistry.RegisterDialog<PopupCheckEcommerceView, PopupCheckEcommerceViewModel>("PopupCheckEcommerceView");
            containerRegistry.RegisterDialog<PreviewPageSellOnCreditView, PreviewPageSellOnCreditViewModel>("PreviewPageSellOnCreditView");
            containerRegistry.RegisterDialog<PreviewPageView, PreviewPageViewModel>("PreviewPageView");
            containerRegistry.RegisterDialog<PreviewShoppingCartDetailView, PreviewShoppingCartDetailViewModel>("PreviewShoppingCartDetailView");
            containerRegistry.RegisterDialog<PreviewTransactionDetailView, PreviewTransactionDetailViewModel>("PreviewTransactionDetailView");
            containerRegistry.RegisterDialog<PrintJobHistoryView, PrintJobHistoryViewModel>("PrintJobHistoryView");
            containerRegistry.RegisterDialog<PrintPauseSaleView, PrintPauseSaleViewModel>("PrintPauseSaleView");
            containerRegistry.RegisterDialog<PrinterListView, PrinterListViewModel>("PrinterListView");
            containerRegistry.RegisterDialog<PrinterSettingsView, PrinterSettingsViewModel>("PrinterSettingsView");
            containerRegistry.RegisterDialog<PrismAlertDialogView, PrismAlertDialogViewModel>("PrismAlertDialogView");
            containerRegistry.RegisterDialog<PrismConfirmDialogView, PrismConfirmDialogViewModel>("PrismConfirmDialogView");
            containerRegistry.RegisterDialog<PrismConfirmFullScreenDialogView, PrismConfirmFullScreenDialogViewModel>("PrismConfirmFullScreenDialogView");
            containerRegistry.RegisterDialog<ProductDetailView, ProductDetailViewModel>("ProductDetailView");
            // The small SKU and topping dialogs (ToppingDisplayLayout other than "FullScreen") share the
            // view models of the full-screen ones; their code-behinds cast to them.
            containerRegistry.RegisterDialog<ProductSKUSmallView, ProductSKUViewModel>("ProductSKUSmallView");
            containerRegistry.RegisterDialog<ProductSKUView, ProductSKUViewModel>("ProductSKUView");
            containerRegistry.RegisterDialog<ProductToppingSmallView, ProductToppingViewModel>("ProductToppingSmallView");
            containerRegistry.RegisterDialog<ProductToppingView, ProductToppingViewModel>("ProductToppingView");
            containerRegistry.RegisterDialog<PromotionDetailView, PromotionDetailViewModel>("PromotionDetailView");
            containerRegistry.RegisterDialog<QueueDisplaySettingsView, QueueDisplaySettingsViewModel>("QueueDisplaySettingsView");
            containerRegistry.RegisterDialog<QueueDisplayView, QueueDisplayViewModel>("QueueDisplayView");
            containerRegistry.RegisterDialog<QueueNumPadView, QueueNumPadViewModel>("QueueNumPadView");
            containerRegistry.RegisterDialog<ReceiptFullView, ReceiptFullViewModel>("ReceiptFullView");
            containerRegistry.RegisterDialog<RefundAddChannelDialogView, RefundAddChannelDialogViewModel>("RefundAddChannelDialogView");
            containerRegistry.RegisterDialog<RefundBillDialogView, RefundBillDialogViewModel>("RefundBillDialogView");
            containerRegistry.RegisterDialog<ReportSaleProductDailyView, ReportSaleProductDailyViewModel>("ReportSaleProductDailyView");
            containerRegistry.RegisterDialog<RestaurantDisplayView, RestaurantDisplayViewModel>("RestaurantDisplayView");
            containerRegistry.RegisterDialog<RestaurantView, RestaurantViewModel>("RestaurantView");
            containerRegistry.RegisterDialog<RestaurantVisibilitySettingView, RestaurantVisibilitySettingViewModel>("RestaurantVisibilitySettingView");
            containerRegistry.RegisterDialog<SOLVENORhowView, SOLVENORhowViewModel>("SOLVENORhowView");
            containerRegistry.RegisterDialog<ScanBarcodetSettingsView, ScanBarcodetSettingsViewModel>("ScanBarcodetSettingsView");
            containerRegistry.RegisterDialog<SearchOrderInTablesView, SearchOrderInTablesViewModel>("SearchOrderInTablesView");
            containerRegistry.RegisterDialog<SellOnCreditView, SellOnCreditViewModel>("SellOnCreditView");
            containerRegistry.RegisterDialog<SerialView, SerialViewModel>("SerialView");
            containerRegistry.RegisterDialog<SettingNameRestaurantTableView, SettingNameRestaurantTableViewModel>("SettingNameRestaurantTableView");
            containerRegistry.RegisterDialog<ShopCategoryDialogView, ShopCategoryDialogViewModel>("ShopCategoryDialogView");
            containerRegistry.RegisterDialog<ShopDisplayStyleView, ShopDisplayStyleViewModel>("ShopDisplayStyleView");
            containerRegistry.RegisterDialog<ShopSettingView, ShopSettingViewModel>("ShopSettingView");
            containerRegistry.RegisterDialog<ShoppingCartErrorView, ShoppingCartErrorViewModel>("ShoppingCartErrorView");
            containerRegistry.RegisterDialog<ShoppingCartView, ShoppingCartViewModel>("ShoppingCartView");
            containerRegistry.RegisterDialog<SimpleTextInputDialogView, SimpleTextInputDialogViewModel>("SimpleTextInputDialogView");
            containerRegistry.RegisterDialog<SpecificPrintingCategoryView, SpecificPrintingCategoryViewModel>("SpecificPrintingCategoryView");
            containerRegistry.RegisterDialog<SplitOrderView, SplitOrderViewModel>("SplitOrderView");
            containerRegistry.RegisterDialog<SplitPaymentSettingsView, SplitPaymentSettingsViewModel>("SplitPaymentSettingsView");
            containerRegistry.RegisterDialog<SplitSubTablesView, SplitSubTablesViewModel>("SplitSubTablesView");
            containerRegistry.RegisterDialog<StaffInOrderView, StaffInOrderViewModel>("StaffInOrderView");
            containerRegistry.RegisterDialog<StaffPadView, StaffPadViewModel>("StaffPadView");
            containerRegistry.RegisterDialog<StaffView, StaffViewModel>("StaffView");
            containerRegistry.RegisterDialog<SummaryTimeStampingView, SummaryTimeStampingViewModel>("SummaryTimeStampingView");
            containerRegistry.RegisterDialog<TableLongPressOptionsView, TableLongPressOptionsViewModel>("TableLongPressOptionsView");
            containerRegistry.RegisterDialog<TaxpayerSummaryDialogView, TaxpayerSummaryDialogViewModel>("TaxpayerSummaryDialogView");
            containerRegistry.RegisterDialog<TemplateReceiptAbbreviateView, TemplateReceiptAbbreviateViewModel>("TemplateReceiptAbbreviateView");
            containerRegistry.RegisterDialog<TransactionHistoryView, TransactionHistoryViewModel>("TransactionHistoryView");
            containerRegistry.RegisterDialog<TransactionOfShippingView, TransactionOfShippingViewModel>("TransactionOfShippingView");
            containerRegistry.RegisterDialog<TransactionSuccessSellOnCreditView, TransactionSuccessSellOnCreditViewModel>("TransactionSuccessSellOnCreditView");
            containerRegistry.RegisterDialog<TransactionSuccessView, TransactionSuccessViewModel>("TransactionSuccessView");
            containerRegistry.RegisterDialog<TransactionView, TransactionViewModel>("TransactionView");
            containerRegistry.RegisterDialog<TruckWeightHistoryView, TruckWeightHistoryViewModel>("TruckWeightHistoryView");
            containerRegistry.RegisterDialog<VerifyPinCodeView, VerifyPinCodeViewModel>("VerifyPinCodeView");
            containerRegistry.RegisterDialog<WeightDeductionDialogView, WeightDeductionDialogViewModel>("WeightDeductionDialogView");

            // No view model of these exists in any file; the dialog service finds one by name
            // (ImageClassifierSettingsViewModel, TempPauseSaleProductSettingViewModel) once it is written.
            containerRegistry.RegisterDialog<ImageClassifierSettingsView>("ImageClassifierSettingsView");
            containerRegistry.RegisterDialog<TempPauseSaleProductSettingView>("TempPauseSaleProductSettingView");
        }
    }
}
