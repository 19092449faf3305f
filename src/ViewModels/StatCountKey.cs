/*
 * Ten keys valued 0 to 9 in declaration order, so reordering or inserting members shifts the
 * numbers.
 */
namespace solbeto.ViewModels
{
    public enum StatCountKey
    {
        op_kiosk,
        op_queue_display,
        op_custom_res_layout,
        op_oblarex_show,
        op_plu,
        op_offline_mode,
        op_label_printer,
        op_buying_mode,
        op_sub_table,
        fa_printer
    }
}
