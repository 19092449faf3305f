/*
 * Main window code-behind that wires window events to MainWindowViewModel. On load it registers
 * the animation canvas, starts deferred application services and passes the window to the view
 * model. Key presses and text input are forwarded to the same view model, and nothing happens when
 * the DataContext is some other type.
 */
using solbeto.Services;
using solbeto.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for MainWindowView.xaml
    /// </summary>
    public partial class MainWindowView : Window
    {
        public MainWindowView()
        {
            // The font is set after InitializeComponent and is built from a family name read from
            // application settings, resolved inside the packaged Fonts folder.
            InitializeComponent();

            // Set default font family for the entire window
            this.FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The canvas is registered before the deferred services start and before the view
            // model's load hook runs, so either can already use the animation layer.
            AnimationUtil.Instance.SetAnimationLayer(AnimationCanvas);
            App.InitializeDeferredServices();

            if (DataContext is MainWindowViewModel)
            {
                if (this.DataContext is not MainWindowViewModel viewModel)
                    return;
                viewModel.OnLoadWindow(this);
            }

            // The Closing handler is attached only once the window has loaded, and it detaches
            // itself on the first close attempt.
            Closing += Window_Closing;
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            Closing -= Window_Closing;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (DataContext is MainWindowViewModel)
            {
                if (this.DataContext is not MainWindowViewModel viewModel)
                    return;
                // Every key press reaching this window-level handler is passed to the view model
                // with its original event args.
                viewModel.KeyDownEventHandler(e);
            }
        }

        private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (DataContext is MainWindowViewModel)
            {
                if (this.DataContext is not MainWindowViewModel viewModel)
                    return;
                // Only the composed text is forwarded, not the event args, so the view model
                // cannot mark this input as handled.
                viewModel.PreviewTextInputHandler(e.Text);
            }
        }
    }
}
