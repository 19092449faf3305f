using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// Wrapper around a list to store multiple layout sheets.
    /// </summary>
    public class TableLayoutSheetCollection
    {
        public string currentLayoutId { get; set; }
        public int mode { get; set; }
        public List<TableLayoutSheet> sheets { get; set; }

        /// <summary>
        /// Starts with an empty id and no sheets, so currentLayoutId may match none of the sheets.
        /// </summary>
        public TableLayoutSheetCollection()
        {
            currentLayoutId = "";
            mode = 0;
            sheets = new List<TableLayoutSheet>();
        }
    }
}
