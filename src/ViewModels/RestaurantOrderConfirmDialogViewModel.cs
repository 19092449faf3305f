/*
 * Holds the texts, the table choices and the chosen table of an order confirmation dialog as
 * bindable properties, with no commands or logic. A caller fills TableOptions and the flags, and
 * the view writes SelectedTableOption back through its binding.
 */
using Prism.Mvvm;
using solbeto.Model;
using System.Collections.ObjectModel;

namespace solbeto.ViewModels
{
    public class RestaurantOrderConfirmDialogViewModel : BindableBase
    {
        private string _headerText;
        private string _contentText;
        private string _yesTextButton;
        private string _noTextButton;
        /// <summary>
        /// Replacing the whole collection raises a change notification; adding to it is reported by
        /// the collection itself.
        /// </summary>
        private ObservableCollection<TableSelectionOption> _tableOptions;
        private TableSelectionOption _selectedTableOption;
        /// <summary>
        /// Set by the caller, not computed from TableOptions, so it can disagree with the list's
        /// contents.
        /// </summary>
        private bool _hasSubTables;

        public string HeaderText
        {
            get { return _headerText; }
            set { SetProperty(ref _headerText, value); }
        }

        public string ContentText
        {
            get { return _contentText; }
            set { SetProperty(ref _contentText, value); }
        }

        public string YesTextButton
        {
            get { return _yesTextButton; }
            set { SetProperty(ref _yesTextButton, value); }
        }

        public string NoTextButton
        {
            get { return _noTextButton; }
            set { SetProperty(ref _noTextButton, value); }
        }

        public ObservableCollection<TableSelectionOption> TableOptions
        {
            get { return _tableOptions; }
            set { SetProperty(ref _tableOptions, value); }
        }

        public TableSelectionOption SelectedTableOption
        {
            get { return _selectedTableOption; }
            set { SetProperty(ref _selectedTableOption, value); }
        }

        public bool HasSubTables
        {
            get { return _hasSubTables; }
            set { SetProperty(ref _hasSubTables, value); }
        }

        public RestaurantOrderConfirmDialogViewModel()
        {
            // Starts with an empty collection, so bindings and callers adding items never see
            // null, while SelectedTableOption stays null until a choice is made.
            TableOptions = new ObservableCollection<TableSelectionOption>();
        }
    }
}
