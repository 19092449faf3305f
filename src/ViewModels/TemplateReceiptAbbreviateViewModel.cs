/*
 * Backs a dialog for editing two printing templates: the abbreviated receipt template, kept on the
 * shop setting, and the pause-sale template, kept in SQLite. When the dialog opens, OnDialogOpened
 * loads the shop setting and fills the template-type list, selecting its first entry. It then
 * loads the stored receipt template (or builds a default one) and the pause-sale template. The
 * selected type decides which template OnResetTemplate and OnSaveTemplate act on. Saving writes
 * the chosen template, publishes an update event and closes the dialog with a Type parameter
 * naming the group that changed.
 */
using Dapper;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Reflection;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    public class TemplateReceiptAbbreviateViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Dialog host identifier passed to the alert helper, so error messages appear inside this
        /// dialog.
        /// </summary>
        const string TEMPLATE_RECEIPT_ABB_DIALOG_HOST = "TemplateReceiptAbbreviateDialogHost";
        public string Title => "";
        /// <summary>
        /// Created by the constructor rather than injected; it reads the shop setting on open and
        /// stores it again after a receipt save.
        /// </summary>
        private readonly RealmManager _realmManager;
        private readonly IEventAggregator _ea;
        private IShopsRepository _repository;

        private bool _isLoading;
        private ObservableCollection<StringData> _receiptTypeList;
        private StringData _selectedReceiptType;
        private Shop _shopSetting;
        private SolveNorettings _solveNorettings;
        private TemplateReceiptAbbreviate _template;
        private TemplatePauseSale _templatePauseSale;

        /// <summary>
        /// Bound flag set by ShowLoading and HideLoading; only the receipt save path turns it on.
        /// </summary>
        public bool isLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }
        public ObservableCollection<StringData> ReceiptTypeList
        {
            get => _receiptTypeList; set => SetProperty(ref _receiptTypeList, value);
        }
        /// <summary>
        /// Decides which template reset and save act on: the value "Receipt" chooses the receipt
        /// template, and any other value chooses the pause-sale template.
        /// </summary>
        public StringData SelectedReceiptType
        {
            get => _selectedReceiptType;
            set => SetProperty(ref _selectedReceiptType, value);
        }
        /// <summary>
        /// Raised with ButtonResult.OK after a successful save; the null-conditional call skips it
        /// when nothing is subscribed.
        /// </summary>
        public event Action<IDialogResult> RequestClose;
        public Shop ShopSetting
        {
            get => _shopSetting;
            set => SetProperty(ref _shopSetting, value);
        }
        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }
        public TemplateReceiptAbbreviate Template
        {
            get => _template;
            set => SetProperty(ref _template, value);
        }
        public TemplatePauseSale TemplatePauseSale
        {
            get => _templatePauseSale;
            set => SetProperty(ref _templatePauseSale, value);
        }

        public TemplateReceiptAbbreviateViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _realmManager = new RealmManager();
            _repository = repository;
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        private void ShowAlertMessage(string message, string title)
        {
            Utility.Instance.ShowAlertDialogAsync(title, message, "", TEMPLATE_RECEIPT_ABB_DIALOG_HOST, null);
        }


        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed() { }

        private DelegateCommand _resetTemplateCommand;
        public DelegateCommand ResetTemplateCommand =>
            _resetTemplateCommand ?? (_resetTemplateCommand = new DelegateCommand(OnResetTemplate));
        private void OnResetTemplate()
        {
            // A null selection falls into the else branch, so it resets the pause-sale template.
            if (SelectedReceiptType != null && SelectedReceiptType.value.Equals("Receipt"))
            {
                Template = new TemplateReceiptAbbreviate();
                // The default title depends on whether the shop is VAT-registered, and its text
                // comes from a translation key. This reads ShopSetting, so OnDialogOpened must
                // have loaded it first.
                Template.receipt_title.value = ShopSetting.register_vat? "CustomFontReceiptTitleAbb".Translate(): "CustomFontReceiptTitleNoVat".Translate();
            }
            else
            {
                TemplatePauseSale = new TemplatePauseSale();
            }
        }

        private DelegateCommand _saveTemplateCommand;
        public DelegateCommand SaveTemplateCommand =>
            _saveTemplateCommand ?? (_saveTemplateCommand = new DelegateCommand(OnSaveTemplate));

        private async void OnSaveTemplate()
        {
            // The transaction is opened before the type check so that both branches and the catch
            // can commit it or roll it back.
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                if (SelectedReceiptType.value.Equals("Receipt"))
                {
                    ShowLoading();

                    var isError = false;

                    // Reflection walks every public property of the template except DynamicApi.
                    // Any IndexObject whose value is null, empty or whitespace marks the form as
                    // incomplete; properties of other types are not checked.
                    foreach (PropertyInfo prop in Template.GetType().GetProperties())
                    {
                        if (!prop.Name.Equals("DynamicApi"))
                        {
                            var value = prop.GetValue(Template, null);
                            if (value is IndexObject)
                            {
                                IndexObject indexObject = (IndexObject)value;
                                if (string.IsNullOrWhiteSpace(indexObject.value))
                                {
                                    isError = true;
                                }
                            }
                        }
                    }

                    // On incomplete input nothing is saved: the transaction is rolled back, the
                    // loading flag is cleared and an alert is shown, and the dialog stays open.
                    if (isError)
                    {
                        trans.TryRollback();
                        HideLoading();
                        ShowAlertMessage("กรอกข้อมูลไม่ครบ", "DialogConfirmErrorCommonTitle".Translate());
                        return;
                    }

                    // A shop with no printing template gets a new one that holds only this receipt
                    // template; otherwise only the receipt_abbreviate slot is replaced, and the
                    // other templates are kept.
                    if (ShopSetting.printing_template == null)
                    {
                        ShopSetting.printing_template = new PrintingTemplate()
                        {
                            receipt_abbreviate = Template
                        };
                    }
                    else
                    {
                        ShopSetting.printing_template.receipt_abbreviate = Template;
                    }

                    // The shop is persisted through the repository first, and then the realm copy
                    // is updated, so later reads of the shop setting return the new template.
                    await _repository.UpdatePrintingTemplateAsync(ShopSetting);

                    if (ShopSetting != null)
                    {
                        _realmManager.SetShop(ShopSetting);
                    }

                    // apply to screen
                    HideLoading();
                    // Notifies other subscribers that the receipt template changed, before the
                    // dialog is asked to close.
                    _ea.GetEvent<UpdateTemplateReceiptSentEvent>().Publish();

                    var result = new DialogParameters();
                    // The Type parameter tells the caller which template group was saved.
                    result.Add("Type", "Receipt/Delivery");
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, result));
                }
                else
                {
                    // Deleting and then adding inside one transaction replaces the stored
                    // pause-sale template. If the add throws, the catch rolls back and the delete
                    // is undone with it.
                    await SQLiteHelper.Instance.DeleteTemplatePauseSale(trans);
                    await SQLiteHelper.Instance.AddTemplatePauseSale(TemplatePauseSale, trans);

                    // apply to screen
                    _ea.GetEvent<UpdateTemplatePauseSaleSentEvent>().Publish();

                    var result = new DialogParameters();
                    result.Add("Type", "PauseSale/Order/Kitchen");
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, result));
                }

               

                // Commit runs after RequestClose, so the dialog has already been asked to close by
                // the time the transaction commits.
                trans.Commit();
            }
            catch (Exception ex)
            {
                // A failure in either branch rolls back, clears the loading flag and shows the
                // exception message; the dialog stays open.
                trans.TryRollback();
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name
                + "\n");
            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                ShopSetting = _realmManager.GetShopSetting();

                ReceiptTypeList = new ObservableCollection<StringData>(Utility.Instance.GetReceiptTemplateTypes());
                // The first template type is always preselected. An empty list would throw here,
                // and the catch would then show the alert.
                SelectedReceiptType = ReceiptTypeList[0];

                // Uses the stored receipt template when one exists. Otherwise OnResetTemplate
                // builds a default, but only when the first entry's value is "Receipt"; any other
                // first entry makes it reset the pause-sale template instead.
                if (ShopSetting.printing_template != null)
                {
                    var template = ShopSetting.printing_template;
                    if (template.receipt_abbreviate != null)
                    {
                        Template = template.receipt_abbreviate;
                    }
                    else
                    {
                        OnResetTemplate();
                    }
                }
                else
                {
                    OnResetTemplate();
                }

                // The pause-sale template is read without a transaction, after the receipt
                // template has been set up.
                TemplatePauseSale = await SQLiteHelper.Instance.GetTemplatePauseSale(null);
            }
            catch (Exception ex)
            {
                await Task.Delay(300);
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
    }

}
