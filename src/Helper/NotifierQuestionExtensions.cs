using ToastNotifications;
using ToastNotifications.Core;
using ToastNotifications.Messages;

namespace solbeto.Helper
{
    public static class NotifierQuestionExtensions
    {
        /// <summary>
        /// Shows the question as a warning toast. Clicking it is the OK: the toast closes and the
        /// message notifier answers true. A toast left to run out gives no answer, so nothing is
        /// done for it.
        /// </summary>
        public static void ShowQuestion(this Notifier notifier, string message, Model.Product product, GenericMessageNotifier messageNotifier, bool freezeOnMouseEnter)
        {
            Serilog.Log.Information("ShowQuestion: {Message} (product {ProductId})", message, product?._id);
            notifier.ShowWarning(message, new MessageOptions
            {
                FreezeOnMouseEnter = freezeOnMouseEnter,
                UnfreezeOnMouseLeave = freezeOnMouseEnter,
                NotificationClickAction = notification =>
                {
                    notification.Close();
                    messageNotifier.Answer(true);
                }
            });
        }
    }
}
