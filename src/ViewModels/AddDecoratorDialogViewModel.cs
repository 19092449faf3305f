/*
 * Backs the dialog that creates or edits a table-layout decorator. The constructor fills the
 * dropdown lists and sets the type and icon defaults. When OnDialogOpened gets a non-null
 * "Decorator" parameter, it switches to edit mode and copies that object's fields into the
 * bindable properties. Save and Clone check the form the same way, build a new
 * TableLayoutDecorator from the properties, and close with OK, passing "Decorator" and
 * "IsEditMode". Save keeps the edited decorator's id and position; Clone does not. Cancel closes
 * with a Cancel result and no parameters.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Serilog;

namespace solbeto.ViewModels
{
    public class AddDecoratorDialogViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name passed to the alert helper so that validation alerts open inside this dialog's
        /// host.
        /// </summary>
        private const string ADD_DECORATOR_DIALOG_HOST = "AddDecoratorDialogHost";
        private string _title = "Add Decorator";
        /// <summary>
        /// Set only in OnDialogOpened. Together with a non-null Decorator, it decides whether Save
        /// copies the id and position of the decorator being edited.
        /// </summary>
        private bool _isEditMode;
        /// <summary>
        /// The decorator received in edit mode. It is never changed here; Save reads only its id, x
        /// and y.
        /// </summary>
        private TableLayoutDecorator _decorator;

        private string _decoratorText;
        private DecoratorType _selectedDecoratorType;
        private DecoratorIconType _selectedIconType;
        /// <summary>
        /// Starting values for a new decorator. In edit mode OnDialogOpened overwrites each of
        /// them. _selectedTextStyle has no initializer, so it starts at the enum's zero value.
        /// </summary>
        private double _decoratorWidth = 100;
        private double _decoratorHeight = 60;
        private string _backgroundColor = "#FFFFFF";
        private string _foregroundColor = "#333333";
        private int _fontSize = 14;
        private string _imageUrl = "";
        private DecoratorTextStyle _selectedTextStyle;

        private double _cornerRadius = 8;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public bool IsEditMode
        {
            get => _isEditMode;
            set => SetProperty(ref _isEditMode, value);
        }

        public TableLayoutDecorator Decorator
        {
            get => _decorator;
            set => SetProperty(ref _decorator, value);
        }

        public string DecoratorText
        {
            get => _decoratorText;
            set => SetProperty(ref _decoratorText, value);
        }

        public DecoratorType SelectedDecoratorType
        {
            get => _selectedDecoratorType;
            set => SetProperty(ref _selectedDecoratorType, value);
        }

        public DecoratorIconType SelectedIconType
        {
            get => _selectedIconType;
            set => SetProperty(ref _selectedIconType, value);
        }

        public double DecoratorWidth
        {
            get => _decoratorWidth;
            set => SetProperty(ref _decoratorWidth, value);
        }

        public double DecoratorHeight
        {
            get => _decoratorHeight;
            set => SetProperty(ref _decoratorHeight, value);
        }

        public string BackgroundColor
        {
            get => _backgroundColor;
            set => SetProperty(ref _backgroundColor, value);
        }

        public string ForegroundColor
        {
            get => _foregroundColor;
            set => SetProperty(ref _foregroundColor, value);
        }

        public int FontSize
        {
            get => _fontSize;
            set => SetProperty(ref _fontSize, value);
        }

        public string ImageUrl
        {
            get => _imageUrl;
            set => SetProperty(ref _imageUrl, value);
        }

        public DecoratorTextStyle SelectedTextStyle
        {
            get => _selectedTextStyle;
            set => SetProperty(ref _selectedTextStyle, value);
        }

        public double CornerRadius
        {
            get => _cornerRadius;
            set => SetProperty(ref _cornerRadius, value);
        }

        // Collections for dropdowns
        public ObservableCollection<DecoratorType> DecoratorTypes { get; set; }
        public ObservableCollection<DecoratorIconType> IconTypes { get; set; }
        public ObservableCollection<DecoratorTextStyle> TextStyles { get; set; }
        public ObservableCollection<string> PresetColors { get; set; }
        public ObservableCollection<int> FontSizes { get; set; }

        public event Action<IDialogResult> RequestClose;

        private DelegateCommand _saveCommand;
        /// <summary>
        /// Each command is created on first access and cached, so the view always binds to the same
        /// instance.
        /// </summary>
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(ExecuteSaveCommand));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(ExecuteCancelCommand));

        private DelegateCommand _cloneCommand;
        public DelegateCommand CloneCommand => _cloneCommand ?? (_cloneCommand = new DelegateCommand(ExecuteCloneCommand));

        /// <summary>
        /// The lists set which choices the dropdowns offer and in what order. SelectedTextStyle is
        /// not set here and keeps its zero value.
        /// </summary>
        public AddDecoratorDialogViewModel()
        {
            // Initialize collections
            DecoratorTypes = new ObservableCollection<DecoratorType>
            {
                DecoratorType.Text,
                DecoratorType.Icon,
                DecoratorType.TextAndIcon,
                DecoratorType.ImageAndText
            };

            IconTypes = new ObservableCollection<DecoratorIconType>
            {
                DecoratorIconType.Exit,
                DecoratorIconType.Entrance,
                DecoratorIconType.Tree,
                DecoratorIconType.Restroom,
                DecoratorIconType.Stairs,
                DecoratorIconType.Door,
                DecoratorIconType.Window,
                DecoratorIconType.Kitchen,
                DecoratorIconType.Bar,
                DecoratorIconType.Counter,
                DecoratorIconType.Elevator,
                DecoratorIconType.Cashier,
                DecoratorIconType.Pool
            };

            TextStyles = new ObservableCollection<DecoratorTextStyle>
            {
                DecoratorTextStyle.Normal,
                DecoratorTextStyle.Bold,
                DecoratorTextStyle.Italic,
                DecoratorTextStyle.BoldItalic
            };

            // The entries are plain strings, including "Transparent" next to hex codes.
            // BackgroundColor and ForegroundColor are strings too, so whatever value is picked
            // passes unchanged into the saved decorator.
            PresetColors = new ObservableCollection<string>
            {
                "Transparent", "#FFFFFF", "#F5F5F5", "#E0E0E0", "#F44336", "#E91E63", "#9C27B0",
                "#673AB7", "#3F51B5", "#2196F3", "#03A9F4", "#00BCD4", "#009688", "#4CAF50",
                "#8BC34A", "#CDDC39", "#FFEB3B", "#FFC107", "#FF9800", "#FF5722", "#FFCDD2",
                "#C5CAE9", "#B2EBF2", "#C8E6C9", "#FFF9C4", "#FFE0B2", "#795548", "#607D8B",
                "#333333", "#000000"
            };

            FontSizes = new ObservableCollection<int>
            {
                10, 12, 14, 16, 18, 20, 24, 28, 32, 36, 40, 48, 56, 64, 72
            };

            // Set defaults
            SelectedDecoratorType = DecoratorType.Text;
            SelectedIconType = DecoratorIconType.Exit;
        }

        /// <summary>
        /// With no "Decorator" key, or with a null value under it, the dialog stays in add mode and
        /// keeps the constructor defaults and the "Add Decorator" title.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.ContainsKey("Decorator"))
            {
                var existingDecorator = parameters.GetValue<TableLayoutDecorator>("Decorator");
                if (existingDecorator != null)
                {
                    IsEditMode = true;
                    Title = "Edit Decorator";
                    Decorator = existingDecorator;

                    // Load existing values
                    DecoratorText = existingDecorator.text;
                    SelectedDecoratorType = existingDecorator.type;
                    SelectedIconType = existingDecorator.iconType;
                    // A null imageUrl becomes an empty string so the bound text box and
                    // IsValidImageUrl get a string. Text and the colors are copied as they are,
                    // and a null text becomes an empty string again on save.
                    ImageUrl = existingDecorator.imageUrl ?? "";
                    SelectedTextStyle = existingDecorator.textStyle;
                    DecoratorWidth = existingDecorator.width;
                    DecoratorHeight = existingDecorator.height;
                    BackgroundColor = existingDecorator.backgroundColor;
                    ForegroundColor = existingDecorator.foregroundColor;
                    FontSize = existingDecorator.fontSize;
                    CornerRadius = existingDecorator.cornerRadius;
                }
            }
        }

        /// <summary>
        /// Closing is never vetoed, and nothing is cleaned up after close.
        /// </summary>
        public bool CanCloseDialog() => true;
        public void OnDialogClosed() { }

        // Helper methods for UI visibility, all component visible for Universal design
        private bool RequiresText()
        {
            return false; //default text is null
        }

        /// <summary>
        /// Checks only the file extension. Case is ignored because the value is lowered and trimmed
        /// first. Example: "  Photo.JPG " becomes "photo.jpg" and passes; "photo.jpg?v=2" fails;
        /// null, empty or whitespace fails. The scheme, host and reachability are not checked.
        /// </summary>
        private bool IsValidImageUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            var cleanUrl = url.ToLower().Trim();
            return cleanUrl.EndsWith(".png") ||
                   cleanUrl.EndsWith(".jpg") ||
                   cleanUrl.EndsWith(".jpeg");
        }

        private void ExecuteSaveCommand()
        {
            if (RequiresText() && string.IsNullOrWhiteSpace(DecoratorText))
            {
                // The alert task is discarded, so the alert is shown without waiting. The return
                // keeps the dialog open with its current input.
                _ = Utility.Instance.ShowAlertDialogAsync(
                    "DecoratorTextRequired".Translate(),
                    "",
                    "DialogConfirmBtn".Translate(),
                    ADD_DECORATOR_DIALOG_HOST);
                return;
            }

            // Validate image URL for ImageAndText type
            if (SelectedDecoratorType == DecoratorType.ImageAndText && !IsValidImageUrl(ImageUrl))
            {
                // Only ImageAndText is checked. For other types, ImageUrl is saved without any
                // check.
                _ = Utility.Instance.ShowAlertDialogAsync(
                    "Invalid Image URL",
                    "Please enter a valid image URL ending with .png, .jpg, or .jpeg",
                    "DialogConfirmBtn".Translate(),
                    ADD_DECORATOR_DIALOG_HOST);
                return;
            }

            // A new object is always built instead of changing Decorator. The receiver therefore
            // gets a separate instance; in edit mode it carries the original id.
            var decorator = new TableLayoutDecorator();

            // In add mode id, x and y keep whatever TableLayoutDecorator gives a new instance.
            if (IsEditMode && Decorator != null)
            {
                decorator.id = Decorator.id;
                decorator.x = Decorator.x;
                decorator.y = Decorator.y;
            }

            // Always set these values - no conditions
            decorator.type = SelectedDecoratorType;
            // A null text is saved as an empty string. The null-coalescing on imageUrl covers the
            // case where the binding set ImageUrl to null.
            decorator.text = DecoratorText ?? "";
            decorator.iconType = SelectedIconType;
            decorator.imageUrl = ImageUrl ?? "";
            decorator.textStyle = SelectedTextStyle;
            decorator.width = DecoratorWidth;
            decorator.height = DecoratorHeight;
            decorator.backgroundColor = BackgroundColor;
            decorator.foregroundColor = ForegroundColor;
            decorator.fontSize = FontSize;
            decorator.cornerRadius = CornerRadius;

            // "IsEditMode" lets the receiver tell an edited decorator from a new one without
            // comparing ids.
            var result = new DialogResult(ButtonResult.OK);
            result.Parameters.Add("Decorator", decorator);
            result.Parameters.Add("IsEditMode", IsEditMode);
            // If nothing is subscribed to RequestClose, the built result is dropped and the dialog
            // stays open.
            RequestClose?.Invoke(result);
        }

        private void ExecuteCancelCommand()
        {
            var result = new DialogResult(ButtonResult.Cancel);
            RequestClose?.Invoke(result);
        }

        /// <summary>
        /// Uses the same checks and field copying as ExecuteSaveCommand. It works in both modes: in
        /// edit mode the original decorator is left as it is, and the receiver sees the result as a
        /// new decorator. Any field added to one method has to be added to the other.
        /// </summary>
        private void ExecuteCloneCommand()
        {
            if (RequiresText() && string.IsNullOrWhiteSpace(DecoratorText))
            {
                _ = Utility.Instance.ShowAlertDialogAsync(
                    "DecoratorTextRequired".Translate(),
                    "",
                    "DialogConfirmBtn".Translate(),
                    ADD_DECORATOR_DIALOG_HOST);
                return;
            }

            // Validate image URL for ImageAndText type
            if (SelectedDecoratorType == DecoratorType.ImageAndText && !IsValidImageUrl(ImageUrl))
            {
                _ = Utility.Instance.ShowAlertDialogAsync(
                    "Invalid Image URL",
                    "Please enter a valid image URL ending with .png, .jpg, or .jpeg",
                    "DialogConfirmBtn".Translate(),
                    ADD_DECORATOR_DIALOG_HOST);
                return;
            }

            // Always create a new decorator for cloning (ignore IsEditMode)
            var decorator = new TableLayoutDecorator();

            // The id, x and y are not copied for cloning

            // Always set these values - no conditions
            decorator.type = SelectedDecoratorType;
            decorator.text = DecoratorText ?? "";
            decorator.iconType = SelectedIconType;
            decorator.imageUrl = ImageUrl ?? "";
            decorator.textStyle = SelectedTextStyle;
            decorator.width = DecoratorWidth;
            decorator.height = DecoratorHeight;
            decorator.backgroundColor = BackgroundColor;
            decorator.foregroundColor = ForegroundColor;
            decorator.fontSize = FontSize;
            decorator.cornerRadius = CornerRadius;

            var result = new DialogResult(ButtonResult.OK);
            result.Parameters.Add("Decorator", decorator);
            result.Parameters.Add("IsEditMode", false); // Always false for cloning
            RequestClose?.Invoke(result);
        }
    }
}
