/*
 * Declares the data-access contract for shops, staff, products, payments, members, invoices,
 * shifts, pause sales and cash registers. Any implementer must provide these members plus
 * everything inherited from IBeamQrApi. Every operation returns a Task, mostly wrapping a list, a
 * single model or an InfoResponse or InfoResponseList envelope; the one exception is
 * RemoveMemoryCache, which is synchronous. Many loaders end with optional bool flags whose
 * defaults are fixed here. A call made through this interface uses these defaults, whatever
 * defaults the implementing class declares.
 */
using solbeto.Helper;
using solbeto.Model;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace solbeto.Services
{
    public interface IShopsRepository:IBeamQrApi
    {
        /// <summary>
        /// ลบ cache ออก
        /// </summary>
        void RemoveMemoryCache(string uri);
        /// <summary>
        /// ดึงค่าของ POS show มาใช้งานโดยใช้ param
        /// </summary>
        Task<WifiAccessToSOLVENORhow> LoadSolveNorhowInfoAsync(string url);
        /// <summary>
        /// The bool has no default here, unlike most loaders, so every caller must choose a value
        /// explicitly.
        /// </summary>
        Task<InfoResponseList<Shop>> LoadShopListAsync(bool isFetchDataFromServer);
        /// <summary>
        /// Both arguments default to null. A caller that sets only status must name it, because the
        /// first position belongs to testBaseURL.
        /// </summary>
        Task<InfoResponseList<VersionProgram>> LoadVersionProgramAsync(string testBaseURL =null,string status = null);

        /// <summary>
        /// The three cache members share one string key and each returns a
        /// List&lt;MQTTNotification&gt;. SetCachesAsync takes the whole list, not a single
        /// notification.
        /// </summary>
        Task<List<MQTTNotification>> LoadCachesAsync(string key);

        Task<List<MQTTNotification>> SetCachesAsync(string key, List<MQTTNotification> notifications);

        Task<List<MQTTNotification>> DeleteCachesAsync(string key);

        Task<InfoResponse<Staff>> LoginAsync(string email, string password);

        /// <summary>
        /// Takes the target user's email together with the admin's own email and password. Like
        /// LoginAsync, it returns an InfoResponse&lt;Staff&gt;.
        /// </summary>
        Task<InfoResponse<Staff>> LoginForAdminAsync(string emailUser, string emailAdmin, string passwordAdmin);
        /// <summary>
        /// Has no parameters and no result, so a failure can only reach the caller as an exception
        /// when the Task is awaited.
        /// </summary>
        Task Logout();

        Task SendDataOnlineClientInfoAsync(OnlineClientInfo onlineClientInfo);

        /// <summary>
        /// All three parameters are strings, so swapping staff_id and shop_id still compiles. Named
        /// arguments prevent that mix-up.
        /// </summary>
        Task SetSelectBranchAsync(string staff_id, string shop_id, string tokenLogin);
        Task<InfoResponseSwitchShop> SwitchShopSessionAsync(string shop_id);
        Task<InfoResponseSwitchShop> SwitchShopTemporarySessionAsync(string shop_id);
        /// <summary>
        /// The three flags default to (true, true, false). A positional call
        /// LoadBankAccountListAsync(false) changes only isFetchDataFromServer, giving (false, true,
        /// false).
        /// </summary>
        Task<List<BankAccount>> LoadBankAccountListAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false);

        Task<List<OnlinePayment>> LoadOnlinePaymentListAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false);

        /// <summary>
        /// There is no isFetchDataFromServer here, so the first positional bool is cachingEnable.
        /// Copying a call such as (false, true) from LoadBankAccountListAsync would therefore
        /// change its meaning.
        /// </summary>
        Task<List<EDCPayment>> LoadEDCPaymentListAsync(bool cachingEnable = true, bool forceSaveCache = false);

        /// <summary>
        /// provider is required and comes first. The two flags follow it, with defaults true and
        /// false.
        /// </summary>
        Task<InfoResponse<PaymentGatewaySetting>> LoadPaymentGateWaySettingAsync(string provider, bool cachingEnable = true, bool forceSaveCache = false);

        /// <summary>
        /// ดึงข้อมูล บัตรเครดิต
        /// </summary>
        Task<List<CreditCard>> LoadCreditCardTypeListAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false);
        Task<List<Bank>> LoadBankListAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false);

        /// <summary>
        /// Like LoadEDCPaymentListAsync, the parameter list starts directly with cachingEnable.
        /// </summary>
        Task<InfoResponseList<MerchantFeeData>> LoadMerchantFeesAsync(bool cachingEnable = true, bool forceSaveCache = false);

        /// <summary>
        /// ดึงข้อมูลช่องทาง food delivery
        /// </summary>
        Task<List<FoodDelivery>> LoadFoodDeliveryListAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false);
        /// <summary>
        /// size defaults to 100 and sits after three bools, so a positional call must repeat them,
        /// e.g. LoadProductWithTotalSize(true, true, false, 500). forceSaveCache stays last.
        /// </summary>
        Task<InfoResponseList<Product>> LoadProductWithTotalSize(bool isFetchDataFromServer = true, bool cachingEnable = true, bool ignoreRealm = false, int size = 100, bool forceSaveCache = false);

        /// <summary>
        /// totalPage is a double and limit an int defaulting to 5000. The cancellation argument is
        /// a CancellationTokenSource that defaults to null, so an implementation can receive null
        /// there.
        /// </summary>
        Task<InfoResponseList<Product>> LoadProductsInParallel(bool isFetchDataFromServer = true, bool cachingEnable = true,
            bool ignoreRealm = false, double totalPage = 1, int limit = 5000,
            CancellationTokenSource cancellationToken = null,
            bool forceSaveCache = false);
        /// <summary>
        /// Fetches the shop's product list again and stores it in the memory cache in place of the
        /// cached pages, so later cached loads show the current stock.
        /// </summary>
        Task ReloadProductCachedListAsync();
        /// <summary>
        /// Seven optional parameters of mixed types, with term and type defaulting to empty strings
        /// and showOutOfStock to false. Named arguments keep calls unambiguous.
        /// </summary>
        Task<InfoResponseList<Product>> LoadProductsWithPaginationAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, string term = "", bool ignoreRealm = false, string type = "", bool showOutOfStock = false, bool forceSaveCache = false);

        /// <summary>
        /// Follows the same flag pattern as the product loaders, including ignoreRealm before
        /// forceSaveCache.
        /// </summary>
        Task<InfoResponseList<ProductSKUList>> LoadSkusWithPaginationAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool ignoreRealm = false, bool forceSaveCache = false);
        Task<List<RelationPrice>> LoadProductRelationPriceAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false);
        Task<List<ProductTopping>> LoadProductToppingsAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false);
        /// <summary>
        /// Returns InfoResponseList&lt;object&gt;, so callers must cast or convert each item
        /// themselves.
        /// </summary>
        Task<InfoResponseList<object>> LoadProductAttributeAsync(string productId);

        /// <summary>
        /// ดาวน์โหลดหมวดหมู่ สิ้นค้า
        /// </summary>
        Task<List<Category>> LoadCategoriesAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false);
        Task<List<Member>> LoadMembersAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false);
        /// <summary>
        /// Returns a bare Member rather than an envelope, so no response status comes with it.
        /// </summary>
        Task<Member> LoadMemberByIdAsync(string id);
        Task<InfoResponseList<Shop>> LoadBranchForSwitchBranchAsync();

        Task<Shop> LoadShopAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false);
        /// <summary>
        /// Needs the login token passed in explicitly, as SetSelectBranchAsync does.
        /// </summary>
        Task<List<CashRegister>> LoadCashRegisterAsync(string tokenLogin);
        Task<InfoResponse<UserPackageBalancesData>> LoadUserPackageBalancesAsync();
        /// <summary>
        /// ดึงข้อมูลของ staff ด้วย
        /// </summary>
        Task<InfoResponse<Staff>> LoadStaffAsync(bool isFetchDataFromServer);
        /// <summary>
        /// ดึงข้อมูลของ staff ด้วย
        /// </summary>
        Task<List<Staff>> LoadStaffListAsync(bool isFetchDataFromServer);

        /// <summary>
        /// Looks up a single staffId but returns a list envelope of StaffForChangeBranch.
        /// </summary>
        Task<InfoResponseList<StaffForChangeBranch>> LoadStaffByIdAsync(string staffId);

        /// <summary>
        /// ดึงข้อมูล promotion ในร้าน
        /// </summary>
        Task<List<Promotion>> LoadPromotionsForShopAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false);
        /// <summary>
        /// ดึงข้อมูล ลูกค้าแต่ละราย โดยใช้ member ไอดี
        /// </summary>
        Task<InfoResponseList<TaxInvoice>> LoadDataMemberByIdAsync(string memberId);


        /// <summary>
        /// ดึงข้อมูล Data ทั้งหมดที่ server สั่งให้ ดึงมา
        /// </summary>
        Task<CreateMember> LoadDataForCreateMemberAsync();
        /// <summary>
        /// ดึงข้อมูล member tags ในแต่ละ ร้าน
        /// </summary>
        Task<List<MemberTag>> LoadMemberTagListAsync();

        /// <summary>
        /// ดึงข้อมูล ประเทศ ทั้งหมด
        /// </summary>
        Task<List<Country>> LoadCountryAllAsync();
        /// <summary>
        /// These lookups form a chain: country id gives provinces, then province id gives
        /// districts, then district id gives sub-districts. Each takes the id chosen at the level
        /// above.
        /// </summary>
        Task<List<Province>> LoadProvinceByIdAsync(string idCountry);
        Task<List<District>> LoadDistrictListAsync(string _provinceId);
        Task<List<SubDistrict>> LoadSubDistrictByDistrictIdAsync(string idDistrict);

        /// <summary>
        /// Creates one Member but returns a list envelope of Member.
        /// </summary>
        Task<InfoResponseList<Member>> PostCreateMemberAsync(Member member);

        /// <summary>
        /// days is an int and paymentLimit a double.
        /// </summary>
        Task<InfoResponse<EnableMemberCreditData>> EnableMemberCreditAsync(string memberId, int days, double paymentLimit);

        /// <summary>
        /// Returns only a bool, so callers get no detail beyond true or false.
        /// </summary>
        Task<bool> CheckMemberPhoneNumberAsync(string phonenumber);

        /// <summary>
        /// Dates are passed as strings. isSaleRevenue defaults to true here.
        /// </summary>
        Task<InfoResponseList<ReportSaleProduct>> LoadReportSaleProductDailyListAsync(string startDate, string endDate, string cashRegister, bool isSaleRevenue = true);

        /// <summary>
        /// None of the four parameters is optional. Paging is described by the PaginationConfig.
        /// </summary>
        Task<InfoResponseList<TransactionHistory>> LoadTransactionHistoryListAsync(string termstring, string startDate, string endDate, PaginationConfig config);

        Task<List<TaxInvoiceAbbreviateData>> LoadTaxAbbreviateByIdAsync(string _id);

        /// <summary>
        /// Returns the same List&lt;TaxInvoiceAbbreviateData&gt; type as
        /// LoadTaxAbbreviateByIdAsync.
        /// </summary>
        Task<List<TaxInvoiceAbbreviateData>> CancelTaxinvoiceAbbreviate(string taxInvoiceAbbId, CancelBillRequest request);

        Task<InfoResponseList<ClockSchedule>> LoadRoundClockScheduleAsync(ClockSchedule clockSchedule);

        /// <summary>
        /// Creating a shift needs a cash register id in addition to the ClockSchedule.
        /// UpdateClockScheduleAsync takes only the schedule.
        /// </summary>
        Task<InfoResponseList<ClockSchedule>> CreateClockScheduleAsync(ClockSchedule clockSchedule, string cashRegisterID);

        Task<InfoResponseList<ClockSchedule>> UpdateClockScheduleAsync(ClockSchedule clockSchedule);

        /// <summary>
        /// isSaleRevenue is required here, unlike the report loader where it defaults to true.
        /// </summary>
        Task<InfoResponse<SummaryClockSchedule>> LoadSummaryClockScheduleAsync(string id, bool isSaleRevenue);

        /// <summary>
        /// Has the same shape as CancelDeliveryInvoiceAsync: an id, a SegmentDetail and a note
        /// string. Both return InfoResponseList&lt;object&gt;.
        /// </summary>
        Task<InfoResponseList<object>> CancelTaxInvoiceAsync(string taxInvoiceId, SegmentDetail retureSegment, string note);

        Task<InfoResponseList<object>> CancelDeliveryInvoiceAsync(string deliveryId, SegmentDetail retureSegment, string note);

        /// <summary>
        /// ส่ง แจ้งเตือน การแก้ไขของ ลิ้นชัก ไปให้ server
        /// </summary>
        Task<InfoResponseList<CashDrawerHistoryForServer>> SendCashDrawerHistoryAsync(CashDrawerHistory cashDrawerHistory);

        /// <summary>
        /// The list form of SendCashDrawerHistoryAsync, with the same return type.
        /// </summary>
        Task<InfoResponseList<CashDrawerHistoryForServer>> SendCashDrawerHistoriesAsync(List<CashDrawerHistory> cashDrawerHistories);
        Task<InfoResponseList<InstallmentData>> LoadInstallmentsByTransactionIdAsync(string id);

       


        Task<InfoResponseList<ReceiptHistoryItem>> LoadReceiptsByTransactionIdAsync(string transactionId);

        Task<InfoResponseList<ReceiptInvoiceExcludeTransaction>> GetReceiptInvoiceByID(string id);

        Task<InfoResponseList<Model.TaxInvoice>> GetTaxInvoiceByID(string id);

        /// <summary>
        /// ดึง transaction ด้วย id
        /// </summary>
        Task<TransactionData> LoadTransactionByIDAsync(string id);

        /// <summary>
        /// Returns a bare TransactionHistory, not an envelope.
        /// </summary>
        Task<TransactionHistory> LoadTransactionHistoryByIDAsync(string id);
        /// <summary>
        /// แจ้ง tax invoice ขอรับใบกำกับภาษี
        /// </summary>
        Task<TaxInvoice> CreateTaxInvoiceAsync(string taxInvoiceAbbId, string memberId, int memberCreditType);

        /// <summary>
        /// timeout is a nullable TimeSpan and requestId a string, both defaulting to null. A caller
        /// that sets only a timeout can pass it positionally, e.g. (tx, TimeSpan.FromSeconds(30)).
        /// The same requestId string type is what GetRequestIdStatusAsync&lt;T&gt; accepts.
        /// </summary>
        Task<InfoResponseList<TransactionData>> SendTransactionForCashAsync(TransactionData transaction,TimeSpan? timeout = null, string requestId = null);
        /// <summary>
        /// Shares the optional timeout and requestId parameters of SendTransactionForCashAsync but
        /// returns a single-item envelope.
        /// </summary>
        Task<InfoResponse<SellOnCreditData>> SendTransactionForSellOnCreditAsync(TransactionData transaction,TimeSpan? timeout = null, string requestId = null);

        /// <summary>
        /// ดึง status ของ id นั้น ๆ
        /// </summary>
        Task<RequestIdStatusAttempt<T>> GetRequestIdStatusAsync<T>(string requestId);
        /// <summary>
        /// ส่งข้อมูลของการจ่ายเงินในแบบ contact เสร็จ
        /// </summary>
        Task<InfoResponse<PaymentSellOnCreditData>> SendPaymentSellOnCreditAsync(string deliveryId, List<SegmentDetail> segments, string requestId = null);
        /// <summary>
        /// Returns no result value.
        /// </summary>
        Task SendLogTransactionOfflineAsync(TransactionData transaction);

        Task<DeliveryInvoice> LoadDeliveryTaxInvoiceByIDAsync(string id);

        Task<InfoResponseList<TaxInvoiceUsingTransactionHistory>> LoadSellOnCreditListAsync(PaginationConfig config);

        /// <summary>
        /// The batch form for sending transactions; it returns a list envelope of TransactionData.
        /// </summary>
        Task<InfoResponseList<TransactionData>> SendTransactionListAsync(List<TransactionData> transactions);
        /// <summary>
        /// update การตั้งค่า shop ต่าง ๆ
        /// </summary>
        Task<InfoResponseList<object>> UpdateShopSettingAsync(Shop shop);
        /// <summary>
        /// update การตั้งค่า สลีป
        /// </summary>
        Task<InfoResponseList<object>> UpdatePrintingTemplateAsync(Shop shop);

        Task<List<Courier>> LoadCourierListAsync();

        /// <summary>
        /// Accepts any object. UpdateShippingInfoStatusAsync, by contrast, requires a
        /// ShippingInfomationData.
        /// </summary>
        Task UpdateShippingInfoOfTransactionAsync(object shippingInfomationData);

        Task UpdateShippingInfoStatusAsync(ShippingInfomationData shippingInfomation);
        Task<InfoResponseList<ShoppingCart>> LoadShoppingCartWithPaginationAsync(QueryShoppingCartPagination config);
        /// <summary>
        /// The date is passed as a string.
        /// </summary>
        Task<InfoResponse<ShoppingCartTotalSales>> LoadTotalSalesShoppingCardPerDayAsync(string date);

        /// <summary>
        /// orderCode and status are both strings, so their order matters and the compiler cannot
        /// catch a swap.
        /// </summary>
        Task<InfoResponseList<ShoppingCart>> UpdateStatusShoppingCartByOrderCodeAsync(string orderCode, string status);

        Task<InfoResponseList<TransactionHistory>> LoadTransactionOfShippingWithPaginationAsync(PaginationConfig config);
        Task<List<ExchangeRateData>> LoadExchangeRateAsync(bool isFetchDataFromServer);
        /// <summary>
        /// Both parameters are required. dbname is passed alongside the fetch flag.
        /// </summary>
        Task<ShopCurrency> LoadShopCurrencyAsync(bool isFetchDataFromServer, string dbname);

        Task<InfoResponse<object>> VerifyPinCodeAsync(string staffId, string pinCode);
        /// <summary>
        /// Keyed by staff code, while VerifyPinCodeAsync is keyed by staff id. Both return
        /// InfoResponse&lt;object&gt;.
        /// </summary>
        Task<InfoResponse<object>> VerifyStaffCodeAndPinCodeAsync(string staffCode, string pinCode);
        /// <summary>
        /// The three pause-sale members each take a PauseSale and return a PauseSale, with
        /// isRestaurantMode defaulting to false. This one adds ignoreCheckTopText, also defaulting
        /// to false.
        /// </summary>
        Task<PauseSale> DeleteSomeOrderInPauseSaleAsync(PauseSale pauseSale, bool isRestaurantMode = false, bool ignoreCheckTopText = false);
        Task<PauseSale> DeletePauseSaleAsync(PauseSale pauseSale, bool isRestaurantMode = false);
        /// <summary>
        /// The destination is given as a table name string.
        /// </summary>
        Task<PauseSale> MovePauseSaleAsync(PauseSale pauseSale, string toTableName, bool isRestaurantMode = false);
        Task<CashRegister> LoadCashRegisterByIDAsync(string id);
        /// <summary>
        /// แยกข้อความที่เป็น address มาเป็น name จังหวัด ตำบล อำเภอ
        /// </summary>
        Task<AutoFillAddress> UtilityAddressParserAsync(string address);


        Task<TaxpayerData> GetTaxpayerByTaxIdAsync(string taxId);

        /// <summary>
        /// ขอ QR code ของ kbank
        /// </summary>
        Task<QRCodeKbankData> LoadQRCodeKbank(string amount);

        /// <summary>
        /// ตรวจสอบว่าจ่ายแล้วหรือยัง
        /// </summary>
        Task<InquiryQRCodeKbankData> InquiryQRCodeKbank(string partnerTxnUid);

        /// <summary>
        /// ยกเลิกการชำระเงิน QR CODE
        /// </summary>
        Task<InquiryQRCodeKbankData> CancelQRCodeKbank(string partnerTxnUid);
        /// <summary>
        /// ขอข่าว ของร้าน ต่าง ๆ 
        /// </summary>
        Task<List<Notice>> LoadNoticeShop();

        /// <summary>
        /// อัพเดท ว่าให้ไม่ต้องแสดงแจ้งเตือน ข่าว ตัวนี้แล้ว
        /// </summary>
        Task UpdateNoticeDontShowAgain(string noticeId);
        /// <summary>
        /// ยิงบาร์โค้ดแล้วได้สินค้าที่ตรงกับบาร์โค้ดมา
        /// </summary>
        Task<GlobalLookupProduct> LoadGlobalLookupProduct(string barcode);

        /// <summary>
        /// ขอข้อมูลที่ใช้ สร้าง สินค้า ด้วย category,unit,labels,tax,brands,types
        /// </summary>
        Task<RawProductForCreate> LoadRawProductForCreate();

        /// <summary>
        /// สร้างสินค้า
        /// </summary>
        Task<InfoResponseList<Product>> CreateProduct(CreateProductForm productForm);
        /// <summary>
        /// Takes an untyped object, so any argument compiles.
        /// </summary>
        Task UpdateMonitorRestaurant(object info);

    }
}
