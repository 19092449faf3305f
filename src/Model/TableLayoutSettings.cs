/*
 * Holds the settings for one table layout: a view scale, a grid-line flag, two width and height
 * pairs, an update string, a public flag, table positions keyed by int, and decorators. The
 * constructor fills in defaults.
 */
using solbeto.Converter;
using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// Typed model for table layout settings.
    /// </summary>
    public class TableLayoutSettings
    {
        public double scale { get; set; }
        public bool showGridLines { get; set; }
        public int tableWidth { get; set; }
        public int tableHeight { get; set; }
        public int custTableWidth { get; set; }
        public int custTableHeight { get; set; }
        public string updated { get; set; }
        public bool isPublic { get; set; }
        /// <summary>
        /// Each int key maps to exactly one TablePosition, so setting a key that already exists
        /// replaces its entry.
        /// </summary>
        public Dictionary<int, TablePosition> tables { get; set; }
        public List<TableLayoutDecorator> decorators { get; set; }

        public TableLayoutSettings()
        {
            scale = 1.0;
            showGridLines = true;
            tableWidth = 250;
            tableHeight = 150;
            custTableWidth = 120;
            custTableHeight = 120;
            // Starts as an empty string rather than null.
            updated = "";
            isPublic = false;
            // Both collections start empty rather than null, so a new instance can be iterated at
            // once.
            tables = new Dictionary<int, TablePosition>();
            decorators = new List<TableLayoutDecorator>();
        }
    }
}
