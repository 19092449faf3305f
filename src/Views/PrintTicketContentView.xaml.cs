/*
 * A print ticket content control that only loads its XAML layout and has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for PrintTicketContentView.xaml
    /// </summary>
    public partial class PrintTicketContentView : UserControl
    {
        public PrintTicketContentView()
        {
            InitializeComponent();
        }
    }
}
