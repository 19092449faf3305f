using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Collections.ObjectModel;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Two-step dialog for one deduction. New deductions open on the reason step and existing ones
    /// on the amount step. On confirm it returns Value, Unit (1 = percent, 0 = kg), ReasonCode and
    /// Note. Remove returns only a Remove flag.
    /// </summary>
    public class WeightDeductionDialogViewModel : BindableBase, IDialogAware
    {
        // Step one: amount entry with a "Subtract weight" (kg, default) / "Subtract percentage" (%) switch.
        // Step two: reason tile grid, where reasons can also be managed.
        public string Title => "WDeductTitle".Translate();

        // Built-in deduction reasons, as machine IDs passed back in the dialog parameters
        #region Built-in reasons
        /// <summary>
        /// Impurity, debris, rock/foreign material etc. in the sold goods.
        /// </summary>
        public const string ReasonImpurity = "impurity";
        /// <summary>
        /// Moisture deduct (water content, loss on drying etc.).
        /// </summary>
        public const string ReasonMoisture = "moisture";
        /// <summary>
        /// Dirt, soil, sand and similar non-foreign-matter dirt.
        /// </summary>
        public const string ReasonDirt = "dirt";
        /// <summary>
        /// Other, captured by the reason text.
        /// </summary>
        public const string ReasonOther = "other";
        #endregion

        private double _grossWeight;
        private string _unitName = "";
        private string _deductText = "0";
        private bool _isReasonStep = false;
        private bool _isPercent = false;

        public event Action<IDialogResult> RequestClose;

        public double GrossWeight
        {
            get => _grossWeight;
            set => SetProperty(ref _grossWeight, value);
        }

        /// <summary>
        /// Weighing unit label the dialog displays its values in.
        /// </summary>
        public string UnitName
        {
            get => _unitName;
            set => SetProperty(ref _unitName, value);
        }

        /// <summary>
        /// Deduction value as typed (kg or %, depending on <see cref="IsPercent"/>).
        /// </summary>
        public string DeductText
        {
            get => _deductText;
            set
            {
                // Null or empty input is stored as "0", so the backspace key can never leave the
                // field blank.
                SetProperty(ref _deductText, string.IsNullOrEmpty(value) ? "0" : value);
                RefreshComputed();
            }
        }

        /// <summary>
        /// Parsed deduction value, treating an invalid input as zero.
        /// </summary>
        public double DeductValue
        {
            get
            {
                double v;
                // Parsed with the invariant culture to match the "." the numpad inserts.
                // Unparsable text counts as 0, which also disables both confirm commands.
                return double.TryParse(_deductText, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
            }
        }

        /// <summary>
        /// True while the reason grid step is shown, false for the amount step.
        /// </summary>
        public bool IsReasonStep
        {
            get => _isReasonStep;
            set
            {
                SetProperty(ref _isReasonStep, value);
                RaisePropertyChanged(nameof(IsAmountStep));
                // ShowRemove depends on the step, so it must be re-raised here as well.
                RaisePropertyChanged(nameof(ShowRemove));
            }
        }

        /// <summary>
        /// Inverse of <see cref="IsReasonStep"/>, for dialog visibility bindings.
        /// </summary>
        public bool IsAmountStep => !_isReasonStep;

        /// <summary>
        /// True when the deduction value is a percentage of the gross weight, false when it is kg.
        /// </summary>
        public bool IsPercent
        {
            get => _isPercent;
            set
            {
                // Selecting the unit already active must not wipe the typed amount, because the
                // line below resets it.
                if (_isPercent == value) return;
                SetProperty(ref _isPercent, value);
                RaisePropertyChanged(nameof(IsKg));
                // A kg figure means nothing as a percentage, so switching units starts the amount
                // over.
                DeductText = "0";
            }
        }

        /// <summary>
        /// Inverse of <see cref="IsPercent"/>, for the "Subtract weight" switch.
        /// </summary>
        public bool IsKg => !_isPercent;

        private string _reasonCode = "";

        /// <summary>
        /// Selected reason's machine ID ("" when no reason is picked yet).
        /// </summary>
        public string ReasonCode
        {
            get => _reasonCode;
            set
            {
                SetProperty(ref _reasonCode, value);
                RaisePropertyChanged(nameof(ReasonButtonText));
                // Updates the existing tiles in place instead of rebuilding them.
                MarkSelectedReason();
                RefreshComputed();
            }
        }

        /// <summary>
        /// Visible reason tiles, the built-in ones plus whatever the operator added.
        /// </summary>
        public ObservableCollection<ReasonItem> Reasons { get; } = new ObservableCollection<ReasonItem>();

        /// <summary>
        /// Only used until OnDialogOpened replaces it with the stored list.
        /// </summary>
        private List<string> _reasonCodes = WeightDeductionReasons.Defaults();

        private bool _isEditingReasons = false;

        /// <summary>
        /// True while the wizard is in management mode: tapping a tile opens it for edit/delete instead of selecting.
        /// </summary>
        public bool IsEditingReasons
        {
            get => _isEditingReasons;
            set
            {
                SetProperty(ref _isEditingReasons, value);
                RaisePropertyChanged(nameof(IsNotEditingReasons));
                // Leaving management mode always returns the form to add mode with empty fields.
                if (!value)
                {
                    ClearReasonInput();
                }
            }
        }

        /// <summary>
        /// Inverse of <see cref="IsEditingReasons"/>, for visibility bindings.
        /// </summary>
        public bool IsNotEditingReasons => !_isEditingReasons;

        private string _reasonInput = "";

        /// <summary>
        /// Reason label typed while adding or renaming a reason.
        /// </summary>
        public string ReasonInput
        {
            get => _reasonInput;
            // Null is coerced to "" so the save path can trim without a null check.
            set => SetProperty(ref _reasonInput, value ?? "");
        }

        private Dictionary<string, WeightDeductionReasons.ReasonDefault> _reasonDefaults = new Dictionary<string, WeightDeductionReasons.ReasonDefault>();

        private string _reasonAmountInput = "";

        /// <summary>
        /// Default deduction amount for the reason being added or renamed, empty for none.
        /// </summary>
        public string ReasonAmountInput
        {
            get => _reasonAmountInput;
            set => SetProperty(ref _reasonAmountInput, value ?? "");
        }

        private bool _reasonAmountIsPercent = false;

        /// <summary>
        /// True when the reason's default amount is a percentage, false when kg.
        /// </summary>
        public bool ReasonAmountIsPercent
        {
            get => _reasonAmountIsPercent;
            set
            {
                SetProperty(ref _reasonAmountIsPercent, value);
                RaisePropertyChanged(nameof(ReasonAmountIsKg));
            }
        }

        /// <summary>
        /// Inverse of <see cref="ReasonAmountIsPercent"/>.
        /// </summary>
        public bool ReasonAmountIsKg => !_reasonAmountIsPercent;

        private DelegateCommand _selectReasonAmountKgCommand;
        /// <summary>
        /// Taps the form's kg amount switch.
        /// </summary>
        public DelegateCommand SelectReasonAmountKgCommand =>
            _selectReasonAmountKgCommand ?? (_selectReasonAmountKgCommand = new DelegateCommand(() =>
            {
                ReasonAmountIsPercent = false;
            }));

        private DelegateCommand _selectReasonAmountPercentCommand;
        /// <summary>
        /// Taps the form's % amount switch.
        /// </summary>
        public DelegateCommand SelectReasonAmountPercentCommand =>
            _selectReasonAmountPercentCommand ?? (_selectReasonAmountPercentCommand = new DelegateCommand(() =>
            {
                ReasonAmountIsPercent = true;
            }));

        /// <summary>
        /// Null means the form adds a new reason. Set it through EditingCode so the form title and
        /// tile highlight follow.
        /// </summary>
        private string _editingCode = null;

        /// <summary>
        /// Machine ID of the reason being renamed, null while adding a new one.
        /// </summary>
        private string EditingCode
        {
            get => _editingCode;
            set
            {
                _editingCode = value;
                RaisePropertyChanged(nameof(ReasonFormTitle));
                foreach (var item in Reasons)
                {
                    // At most one tile is flagged, and none while adding.
                    item.IsBeingEdited = value != null && item.Code == value;
                }
            }
        }

        /// <summary>
        /// Heading shown above the reason form, matching whether it is open to add or to rename.
        /// </summary>
        public string ReasonFormTitle => (_editingCode == null ? "WDeductReasonAddTitle" : "WDeductReasonEditTitle").Translate();

        /// <summary>
        /// Display label for a built-in machine ID, falling back to the raw code for operator-added reasons.
        /// </summary>
        public static string LabelOf(string code)
        {
            switch (code)
            {
                case ReasonImpurity: return "WDeductReasonImpurity".Translate();
                case ReasonMoisture: return "WDeductReasonMoisture".Translate();
                case ReasonDirt: return "WDeductReasonDirt".Translate();
                case ReasonOther: return "WDeductReasonOther".Translate();
                // Operator-added reasons are their own label. Null becomes "".
                default: return code ?? "";
            }
        }

        /// <summary>
        /// Replaces every tile, because the move flags and labels on ReasonItem do not notify. Call
        /// it after any change to _reasonCodes or _reasonDefaults. Selection and edit state are
        /// taken from the fields, since the items are new.
        /// </summary>
        private void RebuildReasons()
        {
            Reasons.Clear();
            for (int i = 0; i < _reasonCodes.Count; i++)
            {
                string code = _reasonCodes[i];
                WeightDeductionReasons.ReasonDefault amount = null;
                // amount stays null when the reason has no default, and DescribeDefault then
                // receives null.
                _reasonDefaults.TryGetValue(code, out amount);
                Reasons.Add(new ReasonItem
                {
                    CanMoveEarlier = i > 0,
                    CanMoveLater = i < _reasonCodes.Count - 1,
                    Code = code,
                    Label = LabelOf(code),
                    DefaultText = WeightDeductionReasons.DescribeDefault(amount, UnitName),
                    IsSelected = code == _reasonCode,
                    IsBeingEdited = _editingCode != null && code == _editingCode
                });
            }
            // A renamed reason may be the selected one, so the amount step caption must be
            // refreshed.
            RaisePropertyChanged(nameof(ReasonButtonText));
        }

        /// <summary>
        /// Caption for the reason button on the amount step, selected reason or generic prompt when none.
        /// </summary>
        public string ReasonButtonText => string.IsNullOrEmpty(_reasonCode)
            ? "WDeductReasonPick".Translate()
            : LabelOf(_reasonCode);

        private void MarkSelectedReason()
        {
            foreach (var item in Reasons)
            {
                item.IsSelected = item.Code == _reasonCode;
            }
        }

        /// <summary>
        /// Resets the reason form to add mode with empty inputs.
        /// </summary>
        private void ClearReasonInput()
        {
            EditingCode = null;
            ReasonInput = "";
            ReasonAmountInput = "";
            ReasonAmountIsPercent = false;
        }

        private string _note = "";

        /// <summary>
        /// Operator's free-text note carried with the saved deduction.
        /// </summary>
        public string Note
        {
            get => _note;
            set => SetProperty(ref _note, value);
        }

        private bool _rememberLast;

        /// <summary>
        /// Save this deduction into ExtraSettings.weightDeduction and pre-fill it next time the dialog opens.
        /// </summary>
        public bool RememberLast
        {
            get => _rememberLast;
            set => SetProperty(ref _rememberLast, value);
        }

        private bool _hasExisting;

        /// <summary>
        /// True when re-opening an already-saved deduction, enabling the remove button.
        /// </summary>
        public bool HasExisting
        {
            get => _hasExisting;
            set
            {
                SetProperty(ref _hasExisting, value);
                RaisePropertyChanged(nameof(ShowRemove));
            }
        }

        /// <summary>
        /// Remove button only shows on the amount step for an already-saved deduction.
        /// </summary>
        public bool ShowRemove => _hasExisting && !_isReasonStep;

        /// <summary>
        /// Single-entry array holding the amount currently being entered, for the calculator.
        /// </summary>
        private WeightDeductionEntry[] CurrentEntries() => new WeightDeductionEntry[]
        {
            new WeightDeductionEntry(DeductValue, IsPercent ? 1 : 0, "", "")
        };

        /// <summary>
        /// Whether the amount currently being entered is a deduction the gross weight can cover.
        /// </summary>
        public bool IsDeductionValid => WeightDeductionCalculator.IsValid(GrossWeight, CurrentEntries());

        /// <summary>
        /// Reports 0 when the deduction is invalid. NetWeightText shows "-" instead.
        /// </summary>
        public double NetWeight => IsDeductionValid ? WeightDeductionCalculator.Net(GrossWeight, CurrentEntries()) : 0;

        /// <summary>
        /// Up to three decimals in the current culture, e.g. 12.3456 with unit "kg" gives "12.346
        /// kg".
        /// </summary>
        public string NetWeightText => IsDeductionValid
            ? NetWeight.ToString("0.###") + " " + UnitName
            : "-";

        /// <summary>
        /// Neither GrossWeight nor UnitName raises this, so it is raised once in OnDialogOpened.
        /// </summary>
        public string GrossWeightText => GrossWeight.ToString("0.###") + " " + UnitName;

        private string _errorMessage = "";

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// Runs on every amount or reason change. It clears any shown error and re-evaluates both
        /// confirm commands, whose CanExecute reads DeductValue. The commands are created lazily,
        /// hence the null checks.
        /// </summary>
        private void RefreshComputed()
        {
            ErrorMessage = "";
            RaisePropertyChanged(nameof(IsDeductionValid));
            RaisePropertyChanged(nameof(NetWeight));
            RaisePropertyChanged(nameof(NetWeightText));
            _confirmCommand?.RaiseCanExecuteChanged();
            _confirmAndAddCommand?.RaiseCanExecuteChanged();
        }

        private DelegateCommand _selectKgCommand;

        /// <summary>
        /// Taps the "Subtract weight" (kg) row of the amount form.
        /// </summary>
        public DelegateCommand SelectKgCommand =>
            _selectKgCommand ?? (_selectKgCommand = new DelegateCommand(() =>
            {
                IsPercent = false;
            }));

        private DelegateCommand _selectPercentCommand;

        /// <summary>
        /// Taps the "Subtract percentage" (%) row of the amount form.
        /// </summary>
        public DelegateCommand SelectPercentCommand =>
            _selectPercentCommand ?? (_selectPercentCommand = new DelegateCommand(() =>
            {
                IsPercent = true;
            }));

        private DelegateCommand<string> _selectReasonCommand;

        /// <summary>
        /// Taps a reason tile by its machine ID, selects it and goes back to the wizard, or opens it for edit/delete while managing.
        /// </summary>
        public DelegateCommand<string> SelectReasonCommand =>
            _selectReasonCommand ?? (_selectReasonCommand = new DelegateCommand<string>(OnSelectReason));

        private DelegateCommand _toggleEditReasonsCommand;

        /// <summary>
        /// Switches the reason step between pick mode and manage (edit/add/delete) mode.
        /// </summary>
        public DelegateCommand ToggleEditReasonsCommand =>
            _toggleEditReasonsCommand ?? (_toggleEditReasonsCommand = new DelegateCommand(() =>
            {
                ErrorMessage = "";
                IsEditingReasons = !IsEditingReasons;
            }));

        private DelegateCommand _openReasonCommand;

        /// <summary>
        /// Goes into the reason step of the wizard.
        /// </summary>
        public DelegateCommand OpenReasonCommand =>
            _openReasonCommand ?? (_openReasonCommand = new DelegateCommand(OnOpenReason));

        private DelegateCommand _saveReasonCommand;

        /// <summary>
        /// Saves the reason form, adding a new reason or renaming the one being edited.
        /// </summary>
        public DelegateCommand SaveReasonCommand =>
            _saveReasonCommand ?? (_saveReasonCommand = new DelegateCommand(OnSaveReason));

        private DelegateCommand<string> _moveReasonEarlierCommand;

        /// <summary>
        /// Moves a reason one slot earlier in the wizard's reason grid.
        /// </summary>
        public DelegateCommand<string> MoveReasonEarlierCommand =>
            _moveReasonEarlierCommand ?? (_moveReasonEarlierCommand = new DelegateCommand<string>(code => OnMoveReason(code, -1)));

        private DelegateCommand<string> _moveReasonLaterCommand;

        /// <summary>
        /// Moves a reason one slot later in the wizard's reason grid.
        /// </summary>
        public DelegateCommand<string> MoveReasonLaterCommand =>
            _moveReasonLaterCommand ?? (_moveReasonLaterCommand = new DelegateCommand<string>(code => OnMoveReason(code, 1)));

        private DelegateCommand<string> _deleteReasonCommand;

        /// <summary>
        /// Deletes a reason from the wizard's reason grid.
        /// </summary>
        public DelegateCommand<string> DeleteReasonCommand =>
            _deleteReasonCommand ?? (_deleteReasonCommand = new DelegateCommand<string>(OnDeleteReason));

        private DelegateCommand<string> _keyCommand;

        /// <summary>
        /// Taps a numpad key ("0"-"9", ".", or the back-space) onto the deduction input.
        /// </summary>
        public DelegateCommand<string> KeyCommand =>
            _keyCommand ?? (_keyCommand = new DelegateCommand<string>(OnKey));

        private bool _replaceOnNextKey;

        private void OnKey(string key)
        {
            string currentInput = DeductText;
            // After a reason default is filled in, the first digit replaces it instead of
            // appending to it. Back and clear still act on the filled value.
            if (_replaceOnNextKey && key != "back" && key != "clear")
            {
                currentInput = "0";
            }
            // The flag covers only the first key pressed after the fill.
            _replaceOnNextKey = false;
            DeductText = WeightKeyEntry.Apply(currentInput, key);
        }

        private DelegateCommand _clearCommand;

        /// <summary>
        /// Resets the deduction input back to zero.
        /// </summary>
        public DelegateCommand ClearCommand =>
            _clearCommand ?? (_clearCommand = new DelegateCommand(() =>
            {
                // Clearing also cancels a pending replace, so the next digit appends to "0".
                _replaceOnNextKey = false;
                DeductText = "0";
            }));

        private DelegateCommand _backCommand;

        /// <summary>
        /// Goes back one step (step 2 to step 1), or closes the dialog from step 1.
        /// </summary>
        public DelegateCommand BackCommand =>
            _backCommand ?? (_backCommand = new DelegateCommand(OnBack));

        private DelegateCommand _confirmCommand;

        /// <summary>
        /// Step logic: step 1's "ตกลง" validates, then opens step 2, or (already answered) submits the whole dialog.
        /// </summary>
        public DelegateCommand ConfirmCommand =>
            _confirmCommand ?? (_confirmCommand = new DelegateCommand(OnConfirm, () => DeductValue > 0));

        /// <summary>
        /// Set only by ConfirmAndAddCommand. Every path that does not submit resets it, so a later
        /// plain confirm never adds to the cart.
        /// </summary>
        private bool _addToCartAfter;

        private DelegateCommand _confirmAndAddCommand;

        /// <summary>
        /// From step 1, confirms the deduction and asks the caller to add the item to the cart, reason still required.
        /// </summary>
        public DelegateCommand ConfirmAndAddCommand =>
            _confirmAndAddCommand ?? (_confirmAndAddCommand = new DelegateCommand(OnConfirmAndAdd, () => DeductValue > 0));

        private void OnConfirmAndAdd()
        {
            _addToCartAfter = true;
            // Shares the confirm flow. If no reason is picked yet, the flag stays set through the
            // reason step and is sent if picking the reason submits.
            OnConfirm();
        }

        private DelegateCommand _removeCommand;

        /// <summary>
        /// Closes the dialog with a remove signal.
        /// </summary>
        public DelegateCommand RemoveCommand =>
            _removeCommand ?? (_removeCommand = new DelegateCommand(OnRemove));

        private DelegateCommand _cancelCommand;

        /// <summary>
        /// Closes the dialog without a result.
        /// </summary>
        public DelegateCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand(() =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }));

        private void OnBack()
        {
            // Any back navigation abandons a pending add-to-cart.
            _addToCartAfter = false;
            if (IsReasonStep)
            {
                // Leaving the reason step also leaves management mode, which resets the reason
                // form.
                IsEditingReasons = false;
                IsReasonStep = false;
            }
            else
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
        }

        private void OnConfirm()
        {
            // The flow decides from validity and whether a reason is chosen. Any outcome other
            // than error or submit moves to the reason step.
            switch (WeightDeductionFlow.OnConfirm(IsDeductionValid, !string.IsNullOrEmpty(ReasonCode)))
            {
                case WeightDeductionFlow.ConfirmAction.ShowError:
                    _addToCartAfter = false;
                    ErrorMessage = "WDeductInvalid".Translate();
                    break;
                case WeightDeductionFlow.ConfirmAction.Submit:
                    ErrorMessage = "";
                    Submit();
                    break;
                default:
                    ErrorMessage = "";
                    IsReasonStep = true;
                    break;
            }
        }

        private void OnOpenReason()
        {
            _addToCartAfter = false;
            ErrorMessage = "";
            IsReasonStep = true;
        }

        private void OnSelectReason(string code)
        {
            WeightDeductionReasons.ReasonDefault amount;
            // Looked up before branching, because both the edit form and the pick flow use the
            // default.
            bool hasAmount = _reasonDefaults.TryGetValue(code, out amount);
            if (IsEditingReasons)
            {
                EditingCode = code;
                ReasonInput = LabelOf(code);
                // Formatted with the invariant culture so it parses back unchanged on save, e.g.
                // 2.5 gives "2.5".
                ReasonAmountInput = hasAmount ? amount.value.ToString("0.###", CultureInfo.InvariantCulture) : "";
                ReasonAmountIsPercent = hasAmount && amount.unit == 1;
                ErrorMessage = "";
                return;
            }
            // Set before the flow runs so that Submit sends the newly picked code.
            ReasonCode = code;
            switch (WeightDeductionFlow.OnPickReason(IsDeductionValid, hasAmount))
            {
                case WeightDeductionFlow.PickAction.Submit:
                    Submit();
                    break;
                case WeightDeductionFlow.PickAction.FillAndBackToAmount:
                    _addToCartAfter = false;
                    ApplyReasonDefault(amount);
                    IsReasonStep = false;
                    break;
                default:
                    _addToCartAfter = false;
                    IsReasonStep = false;
                    break;
            }
        }

        /// <summary>
        /// Zero and negatives become "0". Others keep up to three decimals, e.g. 1.23456 gives
        /// "1.235".
        /// </summary>
        private static string FormatValue(double value) =>
            value > 0 ? value.ToString("0.###", CultureInfo.InvariantCulture) : "0";

        private void ApplyReasonDefault(WeightDeductionReasons.ReasonDefault amount)
        {
            // Writes the field directly because the IsPercent setter would reset DeductText to
            // "0". The change is raised by hand. OnDialogOpened does the same.
            _isPercent = amount.unit == 1;
            RaisePropertyChanged(nameof(IsPercent));
            RaisePropertyChanged(nameof(IsKg));
            DeductText = FormatValue(amount.value);
            // Typing a digit next overwrites the default instead of extending it.
            _replaceOnNextKey = true;
        }

        private void OnSaveReason()
        {
            WeightDeductionReasons.ReasonDefault amount = null;
            // A comma is accepted as the decimal separator, e.g. "2,5" becomes 2.5. An empty field
            // means no default, leaving amount null.
            string amountText = (ReasonAmountInput ?? "").Trim().Replace(',', '.');
            if (amountText.Length > 0)
            {
                double parsed;
                if (!double.TryParse(amountText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                {
                    ErrorMessage = "WDeductReasonAmountInvalid".Translate();
                    return;
                }
                amount = new WeightDeductionReasons.ReasonDefault(parsed, ReasonAmountIsPercent ? 1 : 0);
            }
            // Taken before Rename, which can replace the code at this index. The new code is read
            // back from the same slot below.
            int editIndex = _editingCode == null ? -1 : _reasonCodes.IndexOf(_editingCode);
            var result = _editingCode == null
                ? WeightDeductionReasons.Add(_reasonCodes, ReasonInput, LabelOf, _reasonDefaults, amount)
                : WeightDeductionReasons.Rename(_reasonCodes, _editingCode, ReasonInput, LabelOf, _reasonDefaults, amount);
            if (result != WeightDeductionReasons.Result.Ok)
            {
                ErrorMessage = ReasonErrorMessage(result);
                return;
            }
            // _editingCode still holds the old code here. The selection moves only when the
            // renamed reason was the selected one.
            if (editIndex >= 0 && _editingCode == _reasonCode)
            {
                ReasonCode = _reasonCodes[editIndex];
            }
            // Cleared before rebuilding so that no new tile is created in the edited state.
            ClearReasonInput();
            ErrorMessage = "";
            RebuildReasons();
            SaveReasons();
        }

        private void OnMoveReason(string code, int offset)
        {
            // A refused move, e.g. past either end of the list, is ignored without a message.
            if (WeightDeductionReasons.Move(_reasonCodes, code, offset) != WeightDeductionReasons.Result.Ok)
            {
                return;
            }
            RebuildReasons();
            SaveReasons();
        }

        private void OnDeleteReason(string code)
        {
            // Remove can refuse with LastReason, so at least one reason remains.
            var result = WeightDeductionReasons.Remove(_reasonCodes, code, _reasonDefaults);
            if (result != WeightDeductionReasons.Result.Ok)
            {
                ErrorMessage = ReasonErrorMessage(result);
                return;
            }
            // A deleted reason cannot stay selected.
            if (code == _reasonCode)
            {
                ReasonCode = "";
            }
            if (code == _editingCode)
            {
                ClearReasonInput();
            }
            ErrorMessage = "";
            RebuildReasons();
            SaveReasons();
        }

        private static string ReasonErrorMessage(WeightDeductionReasons.Result result)
        {
            switch (result)
            {
                case WeightDeductionReasons.Result.Empty: return "WDeductReasonEmpty".Translate();
                case WeightDeductionReasons.Result.TooLong: return "WDeductReasonTooLong".Translate();
                case WeightDeductionReasons.Result.Duplicate: return "WDeductReasonDuplicate".Translate();
                case WeightDeductionReasons.Result.LastReason: return "WDeductReasonLast".Translate();
                case WeightDeductionReasons.Result.InvalidAmount: return "WDeductReasonAmountInvalid".Translate();
                // Ok and any unlisted result map to no message.
                default: return "";
            }
        }

        private void SaveReasons()
        {
            // With no settings loaded, list changes live only for this dialog.
            SolveNorettings restaurantSettings = Utility.Instance.SolveNorettings;
            if (restaurantSettings == null)
            {
                return;
            }
            ExtraSettings extra = restaurantSettings.ExtraSettingsObj;
            // Reuses the existing settings object, so the remembered-deduction fields survive a
            // reason edit.
            if (extra.weightDeduction == null)
            {
                extra.weightDeduction = new WeightDeductionSettings();
            }
            CopyReasonsTo(extra.weightDeduction);
            restaurantSettings.ExtraSettingsObj = extra;
            Utility.Instance.SolveNorettings = restaurantSettings;
            // fire and forget
            SQLiteHelper.Instance.Update(restaurantSettings, null);
        }

        private void CopyReasonsTo(WeightDeductionSettings settings)
        {
            // Copies the list, so later edits in this dialog do not alter the stored settings
            // until the next save.
            settings.reasons = new List<string>(_reasonCodes);
            // An empty default map is stored as null.
            settings.reasonDefaults = _reasonDefaults.Count == 0
                ? null
                : new Dictionary<string, WeightDeductionReasons.ReasonDefault>(_reasonDefaults);
        }

        private void Submit()
        {
            // Re-checked because picking a reason can submit. On failure the dialog returns to the
            // amount step to show the error.
            if (!IsDeductionValid)
            {
                IsReasonStep = false;
                ErrorMessage = "WDeductInvalid".Translate();
                return;
            }
            DialogParameters result = new DialogParameters();
            result.Add("Value", DeductValue);
            result.Add("Unit", IsPercent ? 1 : 0);
            result.Add("ReasonCode", ReasonCode);
            result.Add("Note", (Note ?? "").Trim());
            if (_addToCartAfter)
            {
                // The key is present only when requested, so the caller must test for it rather
                // than read false.
                result.Add("AddToCart", true);
            }
            // Saved before closing, because the close hands control back to the caller.
            SaveRememberedSetting();
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, result));
        }

        private void SaveRememberedSetting()
        {
            SolveNorettings restaurantSettings = Utility.Instance.SolveNorettings;
            if (restaurantSettings == null)
            {
                return;
            }
            ExtraSettings extra = restaurantSettings.ExtraSettingsObj;
            // With RememberLast off, a blank object replaces the settings and drops the previous
            // remembered values. The reasons are copied in on the next line so the list is not
            // lost.
            WeightDeductionSettings remembered = RememberLast
                ? new WeightDeductionSettings
                {
                    rememberLast = true,
                    lastValue = DeductValue,
                    lastUnit = IsPercent ? 1 : 0,
                    lastReasonCode = ReasonCode,
                    lastNote = (Note ?? "").Trim()
                }
                : new WeightDeductionSettings();
            extra.weightDeduction = remembered;
            CopyReasonsTo(extra.weightDeduction);
            restaurantSettings.ExtraSettingsObj = extra;
            Utility.Instance.SolveNorettings = restaurantSettings;
            // fire and forget
            SQLiteHelper.Instance.Update(restaurantSettings, null);
        }

        private void OnRemove()
        {
            // OK with only Remove set and no Value. The caller tells it apart by the key.
            var result = new DialogResult(ButtonResult.OK, new DialogParameters
            {
                { "Remove", true }
            });
            RequestClose?.Invoke(result);
        }

        /// <summary>
        /// Order matters. Reasons load first so setting ReasonCode can mark its tile. DeductText is
        /// set last so its refresh sees the final unit and reason.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            GrossWeight = parameters.GetValue<double>("GrossWeight");
            UnitName = parameters.GetValue<string>("UnitName") ?? "";
            WeightDeductionSettings stored = Utility.Instance.SolveNorettings?.ExtraSettingsObj?.weightDeduction;
            _reasonCodes = WeightDeductionReasons.Resolve(stored?.reasons);
            _reasonDefaults = WeightDeductionReasons.ResolveDefaults(stored?.reasonDefaults, _reasonCodes);
            RebuildReasons();
            // A Value parameter means an existing deduction is being reopened.
            if (parameters.ContainsKey("Value"))
            {
                HasExisting = true;
                _isPercent = parameters.GetValue<int>("Unit") == 1;
                RaisePropertyChanged(nameof(IsPercent));
                RaisePropertyChanged(nameof(IsKg));
                ReasonCode = parameters.GetValue<string>("ReasonCode") ?? "";
                Note = parameters.GetValue<string>("Note") ?? "";
                DeductText = FormatValue(parameters.GetValue<double>("Value"));
            }
            else
            {
                // Still refreshes so the net weight and command states reflect the new gross
                // weight.
                RefreshComputed();
            }
            var settings = Utility.Instance.SolveNorettings?.ExtraSettingsObj?.weightDeduction;
            RememberLast = settings != null && settings.rememberLast;
            // Remembered values only pre-fill a new deduction. They never override a reopened one.
            if (RememberLast && !HasExisting)
            {
                _isPercent = settings.lastUnit == 1;
                RaisePropertyChanged(nameof(IsPercent));
                RaisePropertyChanged(nameof(IsKg));
                ReasonCode = settings.lastReasonCode ?? "";
                Note = settings.lastNote ?? "";
                DeductText = FormatValue(settings.lastValue);
            }
            // match the stored reason against the current list, ignoring case
            if (!string.IsNullOrEmpty(_reasonCode))
            {
                string current = _reasonCode;
                // Adopts the list's casing for the code. A code that no longer exists, e.g. a
                // deleted reason, clears the selection.
                string match = _reasonCodes.FirstOrDefault(c => string.Equals(c, current, StringComparison.CurrentCultureIgnoreCase));
                ReasonCode = match ?? "";
            }
            RaisePropertyChanged(nameof(GrossWeightText));
            if (!HasExisting)
            {
                // A new deduction starts on the reason step.
                OnOpenReason();
            }
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Code, Label, DefaultText and the move flags are set once and do not notify, so
        /// RebuildReasons replaces the items. Only IsSelected and IsBeingEdited change in place.
        /// </summary>
        public class ReasonItem : BindableBase
        {
            public string Code { get; set; }
            public string Label { get; set; }
            /// <summary>
            /// Formatted default deduction amount from Reason defaults, e.g. "15.5 kg" or "3 %", empty for none.
            /// </summary>
            public string DefaultText { get; set; } = "";
            /// <summary>
            /// True when a default deduction amount is set for this reason.
            /// </summary>
            public bool HasDefault => !string.IsNullOrEmpty(DefaultText);
            /// <summary>
            /// True when this reason has at least one reason before it in the wizard list.
            /// </summary>
            public bool CanMoveEarlier { get; set; }
            /// <summary>
            /// True when this reason has at least one reason after it in the wizard list.
            /// </summary>
            public bool CanMoveLater { get; set; }
            private bool _isBeingEdited;
            public bool IsBeingEdited
            {
                get => _isBeingEdited;
                set => SetProperty(ref _isBeingEdited, value);
            }
            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set => SetProperty(ref _isSelected, value);
            }
        }
    }
}
