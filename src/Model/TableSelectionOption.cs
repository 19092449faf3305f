namespace solbeto.Model
{
    /// <summary>
    /// One choice in the add-to-table dialog: the main table, an existing sub-table or a new
    /// sub-table. Value is what the dialog returns: "0" for the main table, else the sub-table number.
    /// </summary>
    public class TableSelectionOption
    {
        public TableSelectionOption(string displayText, bool isMainTable, int subTableNo = 0, SubTableData subTable = null, bool isNewSubTable = false)
        {
            DisplayText = displayText;
            IsMainTable = isMainTable;
            SubTableNo = subTableNo;
            SubTable = subTable;
            IsNewSubTable = isNewSubTable;
        }

        public string DisplayText { get; set; }
        public bool IsMainTable { get; set; }
        public int SubTableNo { get; set; }
        public SubTableData SubTable { get; set; }
        public bool IsNewSubTable { get; set; }
        public string Value => IsMainTable ? "0" : SubTableNo.ToString();
    }
}
