// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): DialogHost. Shows a dialog's content
// over its own content, one at a time; DialogHost.Show finds the loaded host by Identifier and its
// task completes with the parameter the dialog is closed with (CloseDialogCommand or Close).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    [TemplatePart(Name = DialogContentPartName, Type = typeof(ContentPresenter))]
    public class DialogHost : ContentControl
    {
        public const string DialogContentPartName = "PART_DialogContent";

        /// <summary>Closes the nearest open host around the command's target; its parameter is the result.</summary>
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand("CloseDialog", typeof(DialogHost));

        private static readonly List<DialogHost> LoadedInstances = new List<DialogHost>();

        public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
            nameof(Identifier), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(DialogHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

        public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
            nameof(DialogContent), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        private TaskCompletionSource<object> _completion;
        private object _closeParameter;
        private ContentPresenter _dialogContentPresenter;

        static DialogHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
        }

        public DialogHost()
        {
            Loaded += (s, e) => { if (!LoadedInstances.Contains(this)) LoadedInstances.Add(this); };
            Unloaded += (s, e) => LoadedInstances.Remove(this);
            CommandBindings.Add(new CommandBinding(CloseDialogCommand,
                (s, e) => { CloseDialog(e.Parameter); e.Handled = true; },
                (s, e) => e.CanExecute = IsOpen));
        }

        public object Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public object DialogContent
        {
            get => GetValue(DialogContentProperty);
            set => SetValue(DialogContentProperty, value);
        }

        /// <summary>Shows <paramref name="content"/> on the loaded host whose Identifier equals
        /// <paramref name="dialogIdentifier"/>; completes with the close parameter.</summary>
        public static Task<object> Show(object content, object dialogIdentifier)
        {
            return GetInstance(dialogIdentifier).ShowDialog(content);
        }

        public static bool IsDialogOpen(object dialogIdentifier)
        {
            return GetInstance(dialogIdentifier).IsOpen;
        }

        public static void Close(object dialogIdentifier)
        {
            GetInstance(dialogIdentifier).CloseDialog(null);
        }

        private static DialogHost GetInstance(object dialogIdentifier)
        {
            var hosts = LoadedInstances.Where(h => Equals(h.Identifier, dialogIdentifier)).ToList();
            if (hosts.Count == 0)
                throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{dialogIdentifier}'.");
            if (hosts.Count > 1)
                throw new InvalidOperationException($"More than one loaded DialogHost has the Identifier '{dialogIdentifier}'.");
            return hosts[0];
        }

        private Task<object> ShowDialog(object content)
        {
            if (IsOpen)
                throw new InvalidOperationException("DialogHost is already open.");

            _completion = new TaskCompletionSource<object>();
            _closeParameter = null;
            DialogContent = content;
            IsOpen = true;
            return _completion.Task;
        }

        private void CloseDialog(object parameter)
        {
            if (!IsOpen) return;
            _closeParameter = parameter;
            IsOpen = false;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _dialogContentPresenter = GetTemplateChild(DialogContentPartName) as ContentPresenter;
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var host = (DialogHost)d;
            if ((bool)e.NewValue)
            {
                // Keyboard focus goes into the dialog, so CloseDialogCommand with no target reaches this host.
                host.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(host.FocusDialogContent));
                return;
            }

            var completion = host._completion;
            var parameter = host._closeParameter;
            host._completion = null;
            host._closeParameter = null;
            host.DialogContent = null;
            completion?.TrySetResult(parameter);
        }

        private void FocusDialogContent()
        {
            if (!IsOpen || _dialogContentPresenter == null || _dialogContentPresenter.IsKeyboardFocusWithin) return;
            if (!_dialogContentPresenter.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)))
            {
                Keyboard.Focus(_dialogContentPresenter);
            }
        }
    }
}
