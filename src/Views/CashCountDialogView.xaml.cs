/*
 * Code-behind for the cash count dialog. It takes keyboard focus on load so that Enter confirms
 * and Escape cancels through the view model. It plays the BlinkAnimation storyboard whenever the
 * view model raises BlinkTotalValue. That event is subscribed on Loaded and removed on Unloaded,
 * so the two handlers must stay paired.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using solbeto.ViewModels;

namespace solbeto.Views
{
    public partial class CashCountDialogView : UserControl
    {
        public CashCountDialogView()
        {
            InitializeComponent();
            this.Loaded += CashCountDialogView_Loaded;
            this.Unloaded += CashCountDialogView_Unloaded;
        }

        private void CashCountDialogView_Loaded(object sender, RoutedEventArgs e)
        {
            // 使 UserControl 能接收键盘事件
            this.Focus();

            // 订阅 ViewModel 的事件
            if (this.DataContext is CashCountDialogViewModel viewModel)
            {
                viewModel.BlinkTotalValue += ViewModel_BlinkTotalValue;
            }
        }

        private void ViewModel_BlinkTotalValue()
        {
            // 触发闪烁动画
            StartBlinkAnimation();
        }

        private void CashCountDialogView_Unloaded(object sender, RoutedEventArgs e)
        {
            // 取消订阅事件
            if (this.DataContext is CashCountDialogViewModel viewModel)
            {
                viewModel.BlinkTotalValue -= ViewModel_BlinkTotalValue;
            }
        }

        public void StartBlinkAnimation()
        {
            // 从资源中获取 Storyboard 并启动
            var storyboard = (System.Windows.Media.Animation.Storyboard)this.Resources["BlinkAnimation"];
            // The resource indexer yields null for a missing key, so without a BlinkAnimation
            // resource nothing plays.
            storyboard?.Begin();
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    // Enter 键触发确认按钮
                    if (this.DataContext is CashCountDialogViewModel viewModel && ConfirmButton.IsEnabled)
                    {
                        viewModel.OnConfirm();
                    }
                    break;
                case Key.Escape:
                    // Escape 键触发取消按钮
                    if (this.DataContext is CashCountDialogViewModel viewModel2)
                    {
                        viewModel2.OnCancel();
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
