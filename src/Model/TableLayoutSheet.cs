using Prism.Mvvm;
using System;
using System.Linq;

namespace solbeto.Model
{
    /// <summary>
    /// Represents a single table layout sheet with its name, order, and layout settings.
    /// </summary>
    public class TableLayoutSheet : BindableBase
    {
        public string id { get; set; }
        private string _name;
        /// <summary>
        /// Only name raises PropertyChanged through SetProperty; bindings to id, order or settings
        /// won't refresh when those change.
        /// </summary>
        public string name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
        public int order { get; set; }
        public TableLayoutSettings settings { get; set; }

        /// <summary>Number of visible (not hidden) tables in this sheet</summary>
        public int VisibleTableCount => settings?.tables?.Count(t => !t.Value.IsHidden) ?? 0;

        /// <summary>Total number of tables including hidden ones</summary>
        public int TotalTableCount => settings?.tables?.Count ?? 0;

        /// <summary>
        /// Every construction yields a fresh GUID, so two newly created sheets never share an id.
        /// </summary>
        public TableLayoutSheet()
        {
            id = Guid.NewGuid().ToString();
            name = "New Layout";
            order = 0;
            settings = new TableLayoutSettings();
        }
    }
}
