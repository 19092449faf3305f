/*
 * Adds two bindable dependency properties, line thickness and dash pattern, to a user control
 * whose XAML draws the line; the constructor only builds that layout.
 */
using System.Windows.Controls;

namespace solbeto.Views.Widgets
{
    /// <summary>
    /// Interaction logic for DottedDashLine.xaml
    /// </summary>
    public partial class DottedDashLine : UserControl
    {
        /// <summary>
        /// Registered without metadata, so an unset LineThickness reads as 0.0, the default of
        /// double.
        /// </summary>
        public static readonly System.Windows.DependencyProperty LineThicknessProperty =
            System.Windows.DependencyProperty.Register(
            "LineThickness", typeof(double), typeof(DottedDashLine));

        /// <summary>
        /// A DoubleCollection of alternating dash and gap lengths; with no metadata, an unset value
        /// reads as null.
        /// </summary>
        public static readonly System.Windows.DependencyProperty StrokeDashArrayProperty =
            System.Windows.DependencyProperty.Register(
            "StrokeDashArray", typeof(System.Windows.Media.DoubleCollection), typeof(DottedDashLine));

        public double LineThickness
        {
            get { return (double)this.GetValue(LineThicknessProperty); }
            set { this.SetValue(LineThicknessProperty, value); }
        }

        public System.Windows.Media.DoubleCollection StrokeDashArray
        {
            get { return (System.Windows.Media.DoubleCollection)this.GetValue(StrokeDashArrayProperty); }
            set { this.SetValue(StrokeDashArrayProperty, value); }
        }


        public DottedDashLine()
        {
            InitializeComponent();
        }
    }
}
