// Stand-in for Prism (Prism.Wpf): Prism.Mvvm.ViewModelLocator.AutoWireViewModel. Set True on a view in
// XAML, it gives the view its view model while InitializeComponent runs (found and built as
// ViewModelBinder does), so the DataContext is already set in the view's constructor. A view that
// carries it keeps that view model when navigation or the dialog service shows it.
using System.Windows;

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator), new PropertyMetadata(null, OnAutoWireViewModelChanged));

        public static bool? GetAutoWireViewModel(DependencyObject obj)
        {
            return (bool?)obj.GetValue(AutoWireViewModelProperty);
        }

        public static void SetAutoWireViewModel(DependencyObject obj, bool? value)
        {
            obj.SetValue(AutoWireViewModelProperty, value);
        }

        private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is true && d is FrameworkElement view)
                ViewModelBinder.Wire(view, ViewModelBinder.Container);
        }
    }
}
