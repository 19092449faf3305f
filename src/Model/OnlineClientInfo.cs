/*
 * Plain data bag describing a connected client terminal: software version, device maker, OS,
 * platform, and the shop, staff, terminal, pos and client it belongs to.
 */
using PropertyChanged;

namespace solbeto.Model
{
    public class OnlineClientInfo
    {
        public string _id { get; set; }

        public string client_sw_version { get; set; }


        public string manufacture { get; set; }


        public string optional_info { get; set; }


        public string os_version { get; set; }


        public string platform { get; set; }


        public string shop_id { get; set; }

        public string staff_name { get; set; }

        public string terminal_name { get; set; }

        public string pos_id { get; set; }

        public string client_id { get; set; }
        /// <summary>
        /// The only numeric member here; it stays 0 when the value is absent.
        /// </summary>
        public int pending_sale_offline { get; set; }
    }
}
