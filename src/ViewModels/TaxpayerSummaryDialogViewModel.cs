/*
 * Backs a Prism dialog in which the user confirms a taxpayer's company and chooses one of its
 * branches. OnDialogOpened reads the labels, values, button texts, branch list and initial
 * selection from the parameters. Changing SelectedBranch refreshes the derived branch text and
 * address and re-evaluates the Yes command. Yes is enabled only with a branch selected and returns
 * that branch under "branch". No closes with ButtonResult.No and no parameters.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Model;
using System;
using System.Collections.Generic;
using System.Windows;

namespace solbeto.ViewModels
{
    /// <summary>
    /// ViewModel for TaxpayerSummaryDialog - the multi-branch taxpayer confirmation dialog.
    /// </summary>
    public class TaxpayerSummaryDialogViewModel : BindableBase, IDialogAware
    {
        private string _headerText;
        public string HeaderText
        {
            get { return _headerText; }
            set { SetProperty(ref _headerText, value); }
        }

        private string _companyNameLabel;
        public string CompanyNameLabel
        {
            get { return _companyNameLabel; }
            set { SetProperty(ref _companyNameLabel, value); }
        }

        private string _taxIdLabel;
        public string TaxIdLabel
        {
            get { return _taxIdLabel; }
            set { SetProperty(ref _taxIdLabel, value); }
        }

        private string _branchLabel;
        public string BranchLabel
        {
            get { return _branchLabel; }
            set { SetProperty(ref _branchLabel, value); }
        }

        private string _addressLabel;
        public string AddressLabel
        {
            get { return _addressLabel; }
            set { SetProperty(ref _addressLabel, value); }
        }

        private string _companyName;
        public string CompanyName
        {
            get { return _companyName; }
            set { SetProperty(ref _companyName, value); }
        }

        private string _taxId;
        public string TaxId
        {
            get { return _taxId; }
            set { SetProperty(ref _taxId, value); }
        }

        private string _warningText;
        public string WarningText
        {
            get { return _warningText; }
            set { SetProperty(ref _warningText, value); }
        }

        private string _yesTextButton;
        public string YesTextButton
        {
            get { return _yesTextButton; }
            set { SetProperty(ref _yesTextButton, value); }
        }

        private string _noTextButton;
        public string NoTextButton
        {
            get { return _noTextButton; }
            set { SetProperty(ref _noTextButton, value); }
        }

        private List<TaxpayerBranchItem> _branches = new List<TaxpayerBranchItem>();
        public List<TaxpayerBranchItem> Branches
        {
            get { return _branches; }
            set
            {
                SetProperty(ref _branches, value);
                // Both flags derive from Branches, so they are raised whenever the list is
                // replaced; adding to or removing from the same list raises nothing.
                RaisePropertyChanged(nameof(HasMultipleBranches));
                RaisePropertyChanged(nameof(HasSingleBranch));
            }
        }

        /// <summary>
        /// A null list or one with 0 or 1 entries counts as single; e.g. 2 branches makes
        /// HasMultipleBranches true and HasSingleBranch false.
        /// </summary>
        public bool HasMultipleBranches => Branches != null && Branches.Count > 1;
        public bool HasSingleBranch => !HasMultipleBranches;

        private TaxpayerBranchItem _selectedBranch;
        public TaxpayerBranchItem SelectedBranch
        {
            get { return _selectedBranch; }
            set
            {
                // Dependents are notified only on a real change, since SetProperty returns false
                // when the same value is assigned.
                if (SetProperty(ref _selectedBranch, value))
                {
                    RaisePropertyChanged(nameof(BranchText));
                    RaisePropertyChanged(nameof(Address));
                    // Needed because Yes's canExecute requires a non-null selection.
                    YesCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Empty strings rather than null are returned while nothing is selected.
        /// </summary>
        public string BranchText => SelectedBranch != null ? SelectedBranch.DisplayText : "";
        public string Address => SelectedBranch != null ? SelectedBranch.Address : "";

        public event Action<IDialogResult> RequestClose;

        private DelegateCommand _yesCommand;
        private DelegateCommand _noCommand;

        public DelegateCommand YesCommand
        {
            get
            {
                return _yesCommand ?? (_yesCommand = new DelegateCommand(() =>
                {
                    var parameters = new DialogParameters();
                    // The selected item itself is handed back, under the "branch" key.
                    parameters.Add("branch", SelectedBranch);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, parameters));
                }, () => SelectedBranch != null));
            }
        }

        public DelegateCommand NoCommand
        {
            get
            {
                return _noCommand ?? (_noCommand = new DelegateCommand(() =>
                {
                    // No carries no parameters, so the caller receives no branch.
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }));
            }
        }

        // IDialogAware
        public string Title => HeaderText;

        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// No timers or callbacks to release.
        /// </summary>
        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Every key is read without a ContainsKey check, unlike the optional reads in the
            // other dialogs.
            HeaderText = parameters.GetValue<string>("header");
            CompanyNameLabel = parameters.GetValue<string>("companyNameLabel");
            TaxIdLabel = parameters.GetValue<string>("taxIdLabel");
            BranchLabel = parameters.GetValue<string>("branchLabel");
            AddressLabel = parameters.GetValue<string>("addressLabel");
            CompanyName = parameters.GetValue<string>("companyName");
            TaxId = parameters.GetValue<string>("taxId");
            WarningText = parameters.GetValue<string>("warning");
            YesTextButton = parameters.GetValue<string>("yesButton");
            NoTextButton = parameters.GetValue<string>("noButton");
            // Assigned before SelectedBranch so the list and its flags are in place when the
            // selection's notifications fire.
            Branches = parameters.GetValue<List<TaxpayerBranchItem>>("branches");
            // Read from its own key rather than picked from the list; if it is null, Yes stays
            // disabled until the user chooses a branch.
            SelectedBranch = parameters.GetValue<TaxpayerBranchItem>("selectedBranch");
        }
    }
}
