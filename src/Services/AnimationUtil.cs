using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using solbeto.Helper;

namespace solbeto.Services
{
    /// <summary>
    /// Singleton that plays add-to-cart and delete animations on one shared overlay Canvas. The
    /// tapped element is never moved; a clone of it is animated and then taken off the layer.
    /// </summary>
    public class AnimationUtil
    {
        private static AnimationUtil _instance;
        private Canvas _animationLayer;
        /// <summary>
        /// Side of the square box that stands in for a TextBlock in flight.
        /// </summary>
        private const double ProductBoxSize = 120; // Box size in pixels
        public static AnimationUtil Instance => _instance ?? (_instance = new AnimationUtil());

        /// <summary>
        /// Set the Canvas animation layer
        /// </summary>
        public void SetAnimationLayer(Canvas animationLayer)
        {
            // Clones are placed on this canvas at coordinates taken relative to the main window,
            // so they line up only if the canvas origin matches the window's. Until this is set,
            // every animation is skipped.
            _animationLayer = animationLayer;
        }

        /// <summary>
        /// Create a widget simulating a 3D box with primary color background and accent border
        /// </summary>
        private FrameworkElement CreateProductBoxWidget(Brush backgroundColor = null)
        {
            try
            {
                // Use provided background color or default to primary color
                Brush boxBackgroundColor = backgroundColor ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007FFC"));

                // Create box widget with 3D simulation effect - matching widget.xaml style
                Border productBox = new Border
                {
                    Background = boxBackgroundColor,
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007FFC")),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(16), // Rounded corners like widget.xaml
                    Width = ProductBoxSize,
                    Height = ProductBoxSize
                };

                // Create box icon
                var packIcon = new PackIcon
                {
                    Kind = PackIconKind.BoxOutline,
                    Width = 66,
                    Height = 66,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007FFC")),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Create content grid
                var grid = new Grid { Width = ProductBoxSize, Height = ProductBoxSize };
                // A 66 px icon centred in the 120 px grid leaves (120 − 66) / 2 = 27 px on each
                // side.
                grid.Children.Add(packIcon);

                productBox.Child = grid;

                // Ensure all sides are clipped to the rounded corners
                productBox.ClipToBounds = true;

                // Add shadow effect for 3D appearance
                productBox.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    Direction = 315,
                    ShadowDepth = 3,
                    Opacity = 0.2,
                    BlurRadius = 8
                };

                return productBox;
            }
            catch
            {
                // A null result makes the callers skip the animation.
                return null;
            }
        }

        /// <summary>
        /// Clone Image element
        /// </summary>
        private Image CloneImage(Image originalImage)
        {
            try
            {
                Image clonedImage = new Image();

                // Clone image source
                if (originalImage.Source is BitmapSource bitmapSource)
                {
                    // Clone gives an independent copy of the bitmap. Other ImageSource kinds are
                    // shared by reference below.
                    clonedImage.Source = bitmapSource.Clone();
                }
                else
                {
                    clonedImage.Source = originalImage.Source;
                }

                // Copy other properties
                clonedImage.Stretch = originalImage.Stretch;
                clonedImage.StretchDirection = originalImage.StretchDirection;
                // Deeper and darker shadow than the product box (depth 5, opacity 0.5 against 3
                // and 0.2).
                clonedImage.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    Direction = 315,
                    ShadowDepth = 5,
                    Opacity = 0.5,
                    BlurRadius = 10
                };

                return clonedImage;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Animate widget to target (legacy method)
        /// </summary>
        public void AnimateWidgetToTarget(FrameworkElement sourceWidget, Action onComplete = null, Brush backgroundColor = null)
        {
            // Check if element is visible
            if (sourceWidget.Visibility == Visibility.Visible)
            {
                // Add a small delay to ensure element has fully rendered
                Task.Delay(300).ContinueWith(_ =>
                {
                    // Runs 300 ms later on the synchronization context captured here, so this must
                    // be called from the UI thread, since FromCurrentSynchronizationContext throws
                    // when there is none. If the widget is not visible at call time nothing runs
                    // and onComplete is never called. Visibility is checked again after the delay.
                    AnimateWidgetToCartTarget(sourceWidget, onComplete, backgroundColor);
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }
        /// <summary>
        /// A copy at the element's spot flashes red if it is a Border, then shrinks to nothing
        /// around its centre.
        /// </summary>
        public void AnimateDeletion(FrameworkElement sourceWidget, Action onComplete = null)
        {
            // Check if animation layer exists and element is visible
            if (_animationLayer == null || sourceWidget == null || !Helper.Utility.Instance.SolveNorettings.isEnableShopAnimation)
            {
                // onComplete still runs when the animation is skipped or fails, so the caller's
                // removal goes on.
                onComplete?.Invoke();
                return;
            }

            try
            {
                // Clone source element
                FrameworkElement clonedWidget = CloneFrameworkElement(sourceWidget);
                if (clonedWidget == null)
                {
                    onComplete?.Invoke();
                    return;
                }

                // Get current position of source element
                Point sourcePosition = GetElementPosition(sourceWidget);

                // Apply original size of element
                clonedWidget.Width = sourceWidget.ActualWidth;
                // Rendered size, so the clone matches what is on screen rather than any requested
                // Width or Height.
                clonedWidget.Height = sourceWidget.ActualHeight;

                // Place cloned element in animation layer
                Canvas.SetLeft(clonedWidget, sourcePosition.X);
                Canvas.SetTop(clonedWidget, sourcePosition.Y);

                // Ensure animated element overlaps all other elements
                Panel.SetZIndex(clonedWidget, 9999);

                // Add cloned element to animation layer
                _animationLayer.Children.Add(clonedWidget);

                // ScaleOut Animation
                var storyboard = new Storyboard();

                // Create scale transform
                var existingTransform = new ScaleTransform(1, 1);
                clonedWidget.RenderTransform = existingTransform;
                clonedWidget.RenderTransformOrigin = new Point(0.5, 0.5);

                // Scale down animation
                var scaleOutAnimation = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.0,
                    Duration = TimeSpan.FromMilliseconds(300),
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseIn, Amplitude = 0.5 }
                };

                // Scale out animation
                var scaleOutAnimationY = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.0,
                    Duration = TimeSpan.FromMilliseconds(300),
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseIn, Amplitude = 0.5 }
                };

                // Wrap ScaleTransform in a TransformGroup
                var transformGroup = new TransformGroup();
                // The same ScaleTransform object goes into the group, and the animations below
                // target that object directly, so wrapping it does not disconnect them.
                transformGroup.Children.Add(existingTransform);
                clonedWidget.RenderTransform = transformGroup;

                // Fade out animation
                var fadeAnimation = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.0,
                    Duration = TimeSpan.FromMilliseconds(300),
                    BeginTime = TimeSpan.Zero
                };

                // Flash border background red for delete animation
                if (clonedWidget is Border border)
                {
                    // The background is swapped below for a new transparent SolidColorBrush so the
                    // property path resolves to SolidColorBrush.Color. A clone from
                    // CreateVisualClone carries a VisualBrush there, which has no Color.
                    // AutoReverse gives 100 ms to red and 100 ms back, 200 ms in all.
                    var redFlashAnimation = new ColorAnimation
                    {
                        From = Colors.Transparent,
                        To = Colors.Red, // Red for delete animation
                        Duration = TimeSpan.FromMilliseconds(100),
                        AutoReverse = true // Flash once then return
                    };

                    // Reset border background
                    border.Background = new SolidColorBrush(Colors.Transparent);

                    Storyboard.SetTarget(redFlashAnimation, border);
                    Storyboard.SetTargetProperty(redFlashAnimation, new PropertyPath("(Border.Background).(SolidColorBrush.Color)"));
                    storyboard.Children.Add(redFlashAnimation);
                }

                // BackEase EaseIn with amplitude 0.5 first pushes the scale slightly above 1, then
                // shrinks it to 0 around the centre.
                Storyboard.SetTarget(scaleOutAnimation, existingTransform);
                Storyboard.SetTargetProperty(scaleOutAnimation, new PropertyPath(ScaleTransform.ScaleXProperty));
                storyboard.Children.Add(scaleOutAnimation);

                Storyboard.SetTarget(scaleOutAnimationY, existingTransform);
                Storyboard.SetTargetProperty(scaleOutAnimationY, new PropertyPath(ScaleTransform.ScaleYProperty));
                storyboard.Children.Add(scaleOutAnimationY);

                // Completed fires when the longest child ends. This fade runs alongside the scale,
                // so the clone is removed and onComplete runs about 300 ms after Begin.
                Storyboard.SetTarget(fadeAnimation, clonedWidget);
                Storyboard.SetTargetProperty(fadeAnimation, new PropertyPath(FrameworkElement.OpacityProperty));
                storyboard.Children.Add(fadeAnimation);

                // Execute when animation completes
                storyboard.Completed += (s, e) =>
                {
                    try
                    {
                        _animationLayer.Children.Remove(clonedWidget);
                        onComplete?.Invoke();
                    }
                    catch { }
                };

                // Execute animation
                storyboard.Begin();
            }
            catch
            {
                onComplete?.Invoke();
            }
        }
        /// <summary>
        /// Animate widget to cart
        /// </summary>
        private void AnimateWidgetToCartTarget(FrameworkElement sourceWidget, Action onComplete = null, Brush backgroundColor = null)
        {
            if (Helper.Utility.Instance.isTemporaryDisableAnimation == true)
            {
                // The flag is one-shot: clearing it skips only this one animation, and onComplete
                // is not invoked.
                Helper.Utility.Instance.isTemporaryDisableAnimation = false;
                return;
            }

            // The cart target is looked up by this element name on every call.
            AnimateWidgetToSpecificTarget(sourceWidget, null, "AnimationCartCanvas", onComplete, backgroundColor);
        }

        /// <summary>
        /// Animate widget to specific target element
        /// </summary>
        /// <param name="sourceWidget">Source element</param>
        /// <param name="targetElement">Target element (if known)</param>
        /// <param name="targetElementName">Target element name (if not known)</param>
        /// <param name="onComplete">Completion event</param>
        private void AnimateWidgetToSpecificTarget(FrameworkElement sourceWidget, FrameworkElement targetElement, string targetElementName, Action onComplete = null, Brush backgroundColor = null)
        {
            if (Helper.Utility.Instance.isTemporaryDisableAnimation == true)
            {
                Helper.Utility.Instance.isTemporaryDisableAnimation = false;
                return;
            }

            // Check if animation layer exists and element is visible
            if (_animationLayer == null || sourceWidget == null || !solbeto.Helper.Utility.Instance.SolveNorettings.isEnableShopAnimation)
            {
                // Unlike AnimateDeletion, the early returns in this method never invoke
                // onComplete.
                return;
            }

            // Check if element is visible
            if (sourceWidget.Visibility != Visibility.Visible)
            {
                return;
            }

            try
            {
                // If target element is null, try to find by name
                if (targetElement == null && !string.IsNullOrEmpty(targetElementName))
                {
                    // Only the main window's visual tree is searched for the target.
                    var mainWindow = Application.Current.MainWindow;
                    if (mainWindow != null)
                    {
                        targetElement = FindElementByName(mainWindow, targetElementName);
                    }
                }

                // If there is neither a target element nor a name, don't perform animation
                if (targetElement == null && string.IsNullOrEmpty(targetElementName))
                {
                    // Returns only when no name was given at all. A name that is not found leaves
                    // targetElement null and falls through to the bottom-right fallback below.
                    return;
                }

                // Clone source element
                FrameworkElement clonedWidget = CloneFrameworkElement(sourceWidget, backgroundColor);
                if (clonedWidget == null)
                {
                    return;
                }

                // Get current position of source element
                Point sourcePosition = GetElementPosition(sourceWidget);

                // Get position of target element
                Point targetPosition;
                if (targetElement != null)
                {
                    targetPosition = GetElementPosition(targetElement);
                    // Center target element in respective element
                    targetPosition.X += targetElement.ActualWidth / 2 - sourceWidget.ActualWidth / 2;
                    targetPosition.Y += targetElement.ActualHeight / 2 - sourceWidget.ActualHeight / 2;
                }
                else
                {
                    // Get position of bottom right corner of screen if target is unknown
                    var mainWindow = Application.Current.MainWindow;
                    if (mainWindow != null)
                    {
                        // This point becomes the clone's top-left, not its centre: 100 px in from
                        // the window's right and bottom edges.
                        targetPosition = new Point(
                            mainWindow.ActualWidth - 100,
                            mainWindow.ActualHeight - 100
                        );
                    }
                    else
                    {
                        // With no main window, the primary screen's size is used instead.
                        targetPosition = new Point(
                            SystemParameters.PrimaryScreenWidth - 100,
                            SystemParameters.PrimaryScreenHeight - 100
                        );
                    }
                }

                // For Image, do not force size - use natural size to preserve quality
                // For TextBlock, keep original size because it will be wrapped in widget with border
                if (!(sourceWidget is TextBlock))
                {
                    // Every clone except the TextBlock box gets the source's rendered size, images
                    // included; the box keeps 120 × 120. ActualWidth is 0 before layout, which
                    // would leave the clone with no size.
                    clonedWidget.Width = sourceWidget.ActualWidth;
                    clonedWidget.Height = sourceWidget.ActualHeight;
                }

                // Place cloned element in animation layer
                Canvas.SetLeft(clonedWidget, sourcePosition.X);
                Canvas.SetTop(clonedWidget, sourcePosition.Y);

                // Ensure animated element overlaps all other elements
                Panel.SetZIndex(clonedWidget, 9999);

                // Add cloned element to animation layer
                _animationLayer.Children.Add(clonedWidget);

                // Tạo animation cho vị trí X với EaseInOut
                var animationX = new DoubleAnimation
                {
                    From = sourcePosition.X,
                    To = targetPosition.X,
                    Duration = TimeSpan.FromMilliseconds(800), // Increase duration for smoother animation
                    BeginTime = TimeSpan.FromMilliseconds(100), // Delay 0.1s to absorb configure complete
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };

                // Tạo animation cho vị trí Y với EaseInOut
                var animationY = new DoubleAnimation
                {
                    From = sourcePosition.Y,
                    To = targetPosition.Y,
                    Duration = TimeSpan.FromMilliseconds(800), // Increase duration for smoother animation
                    BeginTime = TimeSpan.FromMilliseconds(200), // Delay 0.2s to absorb configure complete
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };

                // Tạo animation cho kích thước
                var sizeAnimationX = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.3, // Reduce size when entering cart
                    Duration = TimeSpan.FromMilliseconds(800), // Increase duration for smoother animation
                    BeginTime = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };

                var sizeAnimationY = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.3, // Reduce size when entering cart
                    Duration = TimeSpan.FromMilliseconds(800), // Increase duration for smoother animation
                    BeginTime = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };

                // Animation cho độ mờ
                var opacityAnimation = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.0,
                    Duration = TimeSpan.FromMilliseconds(200), // Shorter duration to avoid delay
                    BeginTime = TimeSpan.FromMilliseconds(800) // Longer delay to avoid delay
                };

                // Animation cho góc xoay - thêm hiệu ứng xoay
                var rotationAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 30, // Xoay 30 độ khi vào giỏ hàng
                    Duration = TimeSpan.FromMilliseconds(800), // Increase duration for smoother animation
                    BeginTime = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };

                // Tạo TransformGroup để kết hợp nhiều transform
                var transformGroup = new TransformGroup();
                var scaleTransform = new ScaleTransform();
                var rotateTransform = new RotateTransform();

                transformGroup.Children.Add(scaleTransform);
                transformGroup.Children.Add(rotateTransform);

                // Scale is applied before rotation, and both pivot on the centre set on the next
                // line.
                clonedWidget.RenderTransform = transformGroup;
                clonedWidget.RenderTransformOrigin = new Point(0.5, 0.5);

                // Remove cloned element on completion
                animationX.Completed += (s, e) =>
                {
                    try
                    {
                        _animationLayer.Children.Remove(clonedWidget);
                        onComplete?.Invoke();
                    }
                    catch { }
                };

                // Execute animation
                clonedWidget.BeginAnimation(Canvas.LeftProperty, animationX);
                clonedWidget.BeginAnimation(Canvas.TopProperty, animationY);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, sizeAnimationX);
                scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, sizeAnimationY);
                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, rotationAnimation);
                clonedWidget.BeginAnimation(FrameworkElement.OpacityProperty, opacityAnimation);
            }
            catch
            {
            }
        }
        /// <summary>
        /// One brush shared as the background of every TextBlock box.
        /// </summary>
        public static SolidColorBrush whiteColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
        /// <summary>
        /// Create clone of FrameworkElement
        /// </summary>
        private FrameworkElement CloneFrameworkElement(FrameworkElement originalElement, Brush backgroundColor = null)
        {
            try
            {
                // For TextBlock, create a product box widget with white background
                if (originalElement is TextBlock _)
                    return CreateProductBoxWidget(whiteColor);

                // For Image, clone while preserving quality
                if (originalElement is Image originalImage)
                    return CloneImage(originalImage);

                // For Button, create copy
                if (originalElement is Button originalButton)
                    return CloneButton(originalButton);

                // For other elements, create VisualBrush copy
                return CreateVisualClone(originalElement);
            }
            catch
            {
                // A null result makes the callers skip the animation.
                return null;
            }
        }

        /// <summary>
        /// Clone Button element
        /// </summary>
        private Button CloneButton(Button originalButton)
        {
            try
            {
                // Disabled so the flying copy does not react to clicks. Content, brushes and Style
                // are assigned by reference, not copied.
                var clonedButton = new Button
                {
                    Content = originalButton.Content,
                    Background = originalButton.Background,
                    Foreground = originalButton.Foreground,
                    BorderBrush = originalButton.BorderBrush,
                    BorderThickness = originalButton.BorderThickness,
                    FontFamily = originalButton.FontFamily,
                    FontSize = originalButton.FontSize,
                    FontWeight = originalButton.FontWeight,
                    Padding = originalButton.Padding,
                    Margin = originalButton.Margin,
                    HorizontalContentAlignment = originalButton.HorizontalContentAlignment,
                    VerticalContentAlignment = originalButton.VerticalContentAlignment,
                    IsEnabled = false
                };

                // Copy Style if exists
                if (originalButton.Style != null)
                {
                    clonedButton.Style = originalButton.Style;
                }

                return clonedButton;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Create VisualBrush copy for complex elements
        /// </summary>
        private FrameworkElement CreateVisualClone(FrameworkElement originalElement)
        {
            try
            {
                // VisualBrush paints the live original, so the copy follows any change to the
                // source while it flies. Stretch.None keeps it at 1:1 scale.
                var visualBrush = new VisualBrush
                {
                    Visual = originalElement,
                    Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center
                };

                var border = new Border
                {
                    Width = originalElement.ActualWidth,
                    Height = originalElement.ActualHeight,
                    Background = visualBrush
                };

                return border;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Get absolute position of element
        /// </summary>
        private Point GetElementPosition(FrameworkElement element)
        {
            try
            {
                var mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    // TransformToAncestor throws when the element is not inside the main window,
                    // for example in another window or not yet attached. The catch then yields
                    // (0,0), and the clone starts at the top-left corner.
                    return element.TransformToAncestor(mainWindow).Transform(new Point(0, 0));
                }
                return new Point(0, 0);
            }
            catch
            {
                return new Point(0, 0);
            }
        }

        /// <summary>
        /// Find element by name in visual tree
        /// </summary>
        private FrameworkElement FindElementByName(DependencyObject parent, string name)
        {
            try
            {
                // Depth-first and pre-order: the first match wins, and the starting element itself
                // is tested. Only the visual tree is walked, so elements not yet loaded or
                // templated are not found.
                if (parent is FrameworkElement element && element.Name == name)
                {
                    return element;
                }

                int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < childrenCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    var result = FindElementByName(child, name);
                    if (result != null)
                    {
                        return result;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Find element by name in Window
        /// </summary>
        public static FrameworkElement FindElementByNameInWindow(string name)
        {
            try
            {
                var mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    // Uses the shared instance and returns null when there is no main window or no
                    // match.
                    return Instance.FindElementByName(mainWindow, name);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
