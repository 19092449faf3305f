/*
 * A plain data holder with ten integer counters, one for each named option.
 */
namespace solbeto.ViewModels
{
    public class StatCountModel
    {
        public int op_kiosk { get; set; }
        public int op_queue_display { get; set; }
        public int op_custom_res_layout { get; set; }
        public int op_oblarex_show { get; set; }
        public int op_plu { get; set; }
        public int op_offline_mode { get; set; }
        public int op_label_printer { get; set; }
        public int op_buying_mode { get; set; }
        public int op_sub_table { get; set; }
        public int fa_printer { get; set; }

        /// <summary>
        /// Sets every counter to zero; an int property already starts at zero without this.
        /// </summary>
        public StatCountModel()
        {
            op_kiosk = 0;
            op_queue_display = 0;
            op_custom_res_layout = 0;
            op_oblarex_show = 0;
            op_plu = 0;
            op_offline_mode = 0;
            op_label_printer = 0;
            op_buying_mode = 0;
            op_sub_table = 0;
            fa_printer = 0;
        }
    }
}
