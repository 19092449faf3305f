/*
 * Holds shop display options for a dialog: category layout, promotion layout,
 * show-only-selected-category, font scale and offline mode. Every value except offline mode
 * arrives through dialog parameters and lives only in these bindable properties. Offline mode is
 * read from and written to Settings.Default. The dialog never raises RequestClose itself.
 */
using solbeto.Constants;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Properties;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace solbeto.ViewModels
{
    public class ShopDisplayStyleViewModel : BindableBase, IDialogAware
    {
        readonly IEventAggregator _ea;
        private bool _isEnableOffline;
        private bool _isShowOnlySelectedCategory;    
        private int _categoryLayoutType;
        private bool _isShowPromotionLayout;
        private List<FontScale> _fontScaleList;
        private FontScale _selectedFontScale;
        
        public string Title => "";

        /// <summary>
        /// Each set writes the value to Settings.Default and saves it immediately. This includes
        /// the load in OnDialogOpened, which saves the stored value back unchanged.
        /// </summary>
        public bool isEnableOffline
        {
            get { return _isEnableOffline; }
            set
            {
                SetProperty(ref _isEnableOffline, value);
                Settings.Default.isEnableOffline = value;
				Settings.Default.Save();
			}
        }

        public bool isShowOnlySelectedCategory
        {
            get { return _isShowOnlySelectedCategory; }
            set { SetProperty(ref _isShowOnlySelectedCategory, value); }
        }

        public int CategoryLayoutType
        {
            get { return _categoryLayoutType; }
            set { SetProperty(ref _categoryLayoutType, value); }
        }

        public bool isShowPromotionLayout
        {
            get { return _isShowPromotionLayout; }
            set { SetProperty(ref _isShowPromotionLayout, value); }
        }
        
        public event Action<IDialogResult> RequestClose;

        public List<FontScale> FontScaleList
        {
            get { return _fontScaleList; }
            set { SetProperty(ref _fontScaleList, value); }
        }

        public FontScale SelectedFontScale
        {
            get { return _selectedFontScale; }
            set { SetProperty(ref _selectedFontScale, value); }
        }

        DelegateCommand<string> _selectedCategoryLayoutTypeCommand;
        /// <summary>
        /// The string parameter is parsed as an int, so a non-numeric value throws FormatException.
        /// </summary>
        public DelegateCommand<string> SelectedCategoryLayoutTypeCommand => _selectedCategoryLayoutTypeCommand ?? (_selectedCategoryLayoutTypeCommand = new DelegateCommand<string>(OnSelectedCategoryLayoutType));

        SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }
        
        void OnSelectedCategoryLayoutType(string parameter)
        {
            CategoryLayoutType = int.Parse(parameter);
        }
        
        public ShopDisplayStyleViewModel(IEventAggregator ea)
        {
            _ea = ea;
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// The layout, promotion, category and font values are read only when the
        /// CategoryLayoutType key is present. The other keys are then expected as well, and
        /// FontScaleList must be non-null.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

            SolveNorettings = Utility.Instance.SolveNorettings;

            if (parameters.ContainsKey("CategoryLayoutType"))
            {
                CategoryLayoutType = parameters.GetValue<int>("CategoryLayoutType");
                isShowPromotionLayout = parameters.GetValue<bool>("isShowPromotionLayout");
                isShowOnlySelectedCategory = parameters.GetValue<bool>("isShowOnlySelectedCategory");
                List<FontScale> fonts = parameters.GetValue<List<FontScale>>("FontScaleList");
                // With an empty font list, FontScaleList and SelectedFontScale keep their previous
                // values.
                if(fonts.Count > 0) {
                    FontScaleList = fonts;
                    var selectedFont = parameters.GetValue<FontScale>("SelectedFontScale");
                    if (selectedFont != null)
                    {
                        // Matching by value makes the selection an item of FontScaleList rather
                        // than the object that was passed in.
                        var indexFound = fonts.FindIndex(item => item.value == selectedFont.value);
                        if (indexFound > -1)
                        {
                            SelectedFontScale = fonts[indexFound];     
                        }
                    }
                }
            }
            
            // Read regardless of which parameters are present.
            isEnableOffline = Settings.Default.isEnableOffline;
        }
    }
}
