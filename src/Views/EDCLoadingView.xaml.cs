using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Shown over a payment or refund screen while the EDC terminal handles the amount.
    /// </summary>
    public partial class EDCLoadingView : UserControl
    {
        public static readonly DependencyProperty PaymentAmountProperty =
            DependencyProperty.Register(nameof(PaymentAmount), typeof(double), typeof(EDCLoadingView), new PropertyMetadata(0d));

        public static readonly DependencyProperty IsCloudVoidProperty =
            DependencyProperty.Register(nameof(IsCloudVoid), typeof(bool), typeof(EDCLoadingView), new PropertyMetadata(false));

        public double PaymentAmount
        {
            get => (double)GetValue(PaymentAmountProperty);
            set => SetValue(PaymentAmountProperty, value);
        }

        public bool IsCloudVoid
        {
            get => (bool)GetValue(IsCloudVoidProperty);
            set => SetValue(IsCloudVoidProperty, value);
        }

        // Set by the void dialogs before the view is shown.
        public string TitleText { get; set; }
        public string TitleTextLocal { get; set; }
        public string InstructionText { get; set; }
        public string InstructionTextLocal { get; set; }
        public bool IsVoidMode { get; set; }

        public EDCLoadingView()
        {
            InitializeComponent();
        }
    }
}
