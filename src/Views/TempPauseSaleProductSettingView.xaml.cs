/*
 * Keeps the editable search combo box from leaving its text selected when its drop-down opens.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;


namespace solbeto.Views
{
    /// <summary>
    /// TempPauseSaleProductSettingView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class TempPauseSaleProductSettingView : System.Windows.Controls.UserControl
    {
        public TempPauseSaleProductSettingView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void SearchComboBox_DropDownOpened(object sender, EventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox == null) return;

            // Without a PART_EditableTextBox in the template, for example when the box is not
            // editable, nothing is changed.
            var editableTextBox = comboBox.Template.FindName("PART_EditableTextBox", comboBox) as System.Windows.Controls.TextBox;
            if (editableTextBox == null) return;

            // Queued at Input priority rather than run now, so it takes effect after the current
            // drop-down handling. It clears the selection and puts the caret at the end of the
            // text.
            comboBox.Dispatcher.BeginInvoke(new Action(() =>
            {
                editableTextBox.SelectionLength = 0;
                editableTextBox.CaretIndex = editableTextBox.Text.Length;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

    }
}
