using System;
using System.Threading.Tasks;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;

namespace solbeto.Services
{
    /// <summary>
    /// Sends a payment POST under one payment_request_id. When the answer does not tell whether the
    /// server recorded the payment (no answer, or the same id still in progress), the stored outcome
    /// of that id is polled: completed/error give the server's answer, not_found sends again under
    /// the same id (the server then records it at most once). When polling gives no answer the
    /// user is asked to check again or stop. Stopping returns the last answer with a message when
    /// cancelSavesOffline is set (the caller may then queue the payment offline); otherwise it throws
    /// OperationCanceledException, so the caller queues nothing that the server may already hold.
    /// </summary>
    public class PaymentRequestIdFlow
    {
        private const string UnconfirmedMessage = "The server has not confirmed this payment yet";
        private const int PollAttempts = 5;
        private static readonly TimeSpan PollDelay = TimeSpan.FromSeconds(3);

        private readonly IShopsRepository _repository;
        private readonly Serilog.ILogger _log;
        private readonly Action _showLoading;
        private readonly Action _hideLoading;
        private readonly string _dialogHost;
        private readonly bool _cancelSavesOffline;

        public PaymentRequestIdFlow(IShopsRepository repository, Serilog.ILogger log, Action showLoading, Action hideLoading, string dialogHost, bool cancelSavesOffline)
        {
            _repository = repository;
            _log = log;
            _showLoading = showLoading;
            _hideLoading = hideLoading;
            _dialogHost = dialogHost;
            _cancelSavesOffline = cancelSavesOffline;
        }

        public async Task<TResp> RunAsync<TResp>(
            Func<string, Task<TResp>> send,
            Func<TResp, bool> isOutcomeUnknown,
            Func<TResp, bool> isRequestInProgress,
            Func<TResp, bool> isSuccess,
            Action<TResp, int> setHttpCode,
            Action<TResp, string> setMessage)
            where TResp : class
        {
            var requestId = Guid.NewGuid().ToString();
            var response = await send(requestId);
            while (true)
            {
                if (!isOutcomeUnknown(response) && !isRequestInProgress(response))
                {
                    _log.Information($"PaymentRequestIdFlow {requestId} => answered, success: {isSuccess(response)}");
                    return response;
                }

                _log.Information($"PaymentRequestIdFlow {requestId} => outcome unknown (inProgress: {isRequestInProgress(response)}), polling");
                var resend = false;
                for (int attempt = 0; attempt < PollAttempts && !resend; attempt++)
                {
                    await Task.Delay(PollDelay);
                    var status = await _repository.GetRequestIdStatusAsync<TResp>(requestId);
                    switch (status.Kind)
                    {
                        case RequestIdStatusKind.Completed:
                        case RequestIdStatusKind.Error:
                            setHttpCode(status.Body, status.StatusCode);
                            _log.Information($"PaymentRequestIdFlow {requestId} => {status.Kind} ({status.StatusCode}), success: {isSuccess(status.Body)}");
                            return status.Body;
                        case RequestIdStatusKind.NotFound:
                            resend = true;
                            break;
                    }
                }

                if (resend)
                {
                    _log.Information($"PaymentRequestIdFlow {requestId} => not found on server, sending again");
                    response = await send(requestId);
                    continue;
                }

                // RequestIdStatus.Unconfirmed: no answer from the poll. The user decides.
                _hideLoading?.Invoke();
                var checkAgain = await AskCheckAgainAsync();
                if (checkAgain)
                {
                    _showLoading?.Invoke();
                    continue;
                }

                _log.Information($"PaymentRequestIdFlow {requestId} => unconfirmed, stopped by user (savesOffline: {_cancelSavesOffline})");
                if (!_cancelSavesOffline)
                {
                    throw new OperationCanceledException(UnconfirmedMessage);
                }
                setMessage(response, UnconfirmedMessage);
                return response;
            }
        }

        private Task<bool> AskCheckAgainAsync()
        {
            var answer = new TaskCompletionSource<bool>();
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                Utility.Instance.ShowConfirmDialog("", UnconfirmedMessage, "Check again", "Cancel".Translate(),
                    _dialogHost, result => answer.TrySetResult(result)));
            return answer.Task;
        }
    }
}
