/*
 * Groups a table name, note, staff name and remarks with the printer they are meant for.
 */
namespace solbeto.Model
{
    public class TicketMessage
    {
        public string tableName { get; set; }
        public string note { get; set; }
        public string staffName { get; set; }
        public string remarks { get; set; }

        public Printer printer { get; set; }
    }
}
