/*
 * Holds one selectable table row: a table number and name, plus an IsSelected flag that raises a
 * change notification whenever it flips.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace solbeto.ViewModels
{
    public class HiddenTableItem : BindableBase
    {
        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }
        public int TableNo { get; set; }
        public string TableName { get; set; }
    }
}
