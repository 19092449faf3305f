namespace solbeto.Model
{
    public class MqttPauseSale
    {
        /// <summary>
        /// A new instance has every flag false and every number 0, including the service charge
        /// rate, table count and buffet times. A missing setting therefore means off or zero.
        /// </summary>
        public bool isEnableRestaurant { get; set; }
        public string DeviceName { get; set; }
        public string ModeType { get; set; }
        public int NoteDefaultValue { get; set; }
        public string EMenuQRCodeType { get; set; }
        public bool isEnableMQTTPrivate { get; set; }
        public bool isEnableMQTTPOSPOS { get; set; }
        public bool isMQTTPOSPOSParentMode { get; set; }
        public bool isMQTTPOSPOSChildMode { get; set; }
        public bool isMQTTPrivateParentMode { get; set; }
        public bool isMQTTPrivateChildMode { get; set; }
        public bool isExceptAtStore { get; set; }
        public bool isExceptTakeAway { get; set; }
        public bool isShowTableNameHistoryBill { get; set; }
        public bool isEnableCashier { get; set; }
        public string HostMQTT { get; set; }
        public string BusinessType { get; set; }
        public int BuffetWarningTimeEnd { get; set; }
        public int DefaultBuffetTimeLimit { get; set; }
        public int DefaultCustomerAmountPerTable { get; set; }
        public bool isAllowOpenTableFromEMenu { get; set; }
        public bool isRequiredAtLeastOrderOneItemBeforeTableSelection { get; set; }
        public bool allowDynamicBuffetTime { get; set; }
        public bool payBeforeTableSelection { get; set; }
        public bool isShowResetAlertStatusButton { get; set; }
        public bool isShowOrderStaffInPaper { get; set; }
        public bool isAllowMoveOrderToOpenedTable { get; set; }
        public double ServiceChargeRate { get; set; }
        public int AmountTable { get; set; }
        public string restTableCellSize { get; set; }
        public int restTableTimeWatchStyle { get; set; }
    }
}
