using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// Settings for the cash machine: host, plus a *_path for each call it makes.
    /// </summary>
    public class CashMachineConfiguration
    {
        public string vendor_id { get; set; }
        public string machine_model { get; set; }
        public int timeout { get; set; }
        public List<Header> header { get; set; }
        public string host { get; set; }
        public string post_order_path { get; set; }
        public string version { get; set; }
        public string tiger_pay_username { get; set; }
        public string tiger_pay_mobile { get; set; }
        /// <summary>
        /// tiger_pay_password and client_secret are credentials; keep them out of logs.
        /// </summary>
        public string tiger_pay_password { get; set; }
        public int wait_success_status_duration { get; set; }
        public string post_dispense_path { get; set; }
        public string get_dispense_status_path { get; set; }
        public int get_status_interval { get; set; }
        /// <summary>
        /// The change_status query is built from this path.
        /// </summary>
        public string get_status_path { get; set; }
        /// <summary>
        /// allow_timeout_payment and pay_with_machine_only are independent flags.
        /// </summary>
        public bool allow_timeout_payment { get; set; }
        public string cancel_order_path { get; set; }
        public string machine_id { get; set; }
        public string get_balances_path { get; set; }
        public string client_id { get; set; }
        public string client_secret { get; set; }
        public bool pay_with_machine_only { get; set; }
        public bool allow_payment_only_webhook_success { get; set; }
        public string pos_id { get; set; }
        public string machine_status_path { get; set; }
    }
}
