/*
 * Receives calls from a web view and forwards their arguments to the native side as Prism events
 * on the shared event aggregator. Several methods publish through the WPF dispatcher, so
 * subscribers run on the UI thread; the rest publish on the calling thread. A scale edit request
 * merges separate weight info into the product JSON before publishing. A language switch changes
 * the translation culture and saves the choice to settings.
 */
using solbeto.Events;
using Prism.Events;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using solbeto.Model;
using solbeto.Helper;
using solbeto.Constants;
using System.Printing;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Newtonsoft.Json.Linq;

namespace solbeto.ViewModels
{
    // general class for receive global events from webview
    public class WindowWebviewGeneralUpdate
    {
        private readonly IEventAggregator _ea;

        public WindowWebviewGeneralUpdate(IEventAggregator ea)
        {
            _ea = ea;
        }

        /// <summary>
        /// Any exception from publishing is swallowed, so the web view never sees a failure from
        /// this call.
        /// </summary>
        public void openSummarySchedule(string id)
        {
            try
            {
                _ea.GetEvent<OpenSummaryScheduleSendEvent>().Publish(id);
            }
            catch (Exception)
            {

            }
        }

        public void openDigitalScaleModal(string productJSON)
        {
            // Dispatcher.Invoke blocks the caller until the publish has run on the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _ea.GetEvent<OpenDigitalScaleModalSendEvent>().Publish(productJSON);
            });
        }

        public void submitApprovedBuyTransaction(string data)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _ea.GetEvent<SubmitBuyTransactionSentEvent>().Publish(data);
            });
        }

        public void openEditDigitalScaleModal(string productJSON, string weightInfoJSON)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // The weight info comes apart from the product; as the product's weight_info it
                // opens the truck dialog in edit mode with the existing weighing.
                if (!string.IsNullOrWhiteSpace(weightInfoJSON))
                {
                    // productJSON must parse as a JSON object here, or JObject.Parse throws. When
                    // weightInfoJSON is blank, the product string is forwarded unchanged.
                    var product = JObject.Parse(productJSON);
                    product["weight_info"] = JToken.Parse(weightInfoJSON);
                    productJSON = product.ToString();
                }
                _ea.GetEvent<EditDigitalScaleModalSendEvent>().Publish(productJSON);
            });
        }

        public void updateNavigationTitle(string title)
        {
            // Published on the caller's thread, unlike the dispatched methods above.
            _ea.GetEvent<TitleWebviewSentEvent>().Publish(title);
        }

        public void updateEcommercePendingOrder(object order)
        {
        }

        public void playSoundEffectToNative(string soundKey)
        {
            _ea.GetEvent<PlaySoundEffectToNativeSentEvent>().Publish(soundKey);
        }

        public void switchLanguageToNative(string lang)
        {
            // Only the exact lowercase "th" maps to "th-TH"; every other value, including "TH" or
            // "en-US", becomes "en". Culture and setting changes run on the UI thread, and a
            // failure there is silently ignored.
            string Tag = lang.Equals("th") ? "th-TH" : "en";

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    Localization.TranslationManager.Instance.CurrentLanguage = new System.Globalization.CultureInfo(Tag);
                    Properties.Settings.Default.LanguageTag = Tag;
                    Properties.Settings.Default.Save();
                }
                catch (Exception)
                {

                }
            });
        }

        /// <summary>
        /// Start and cancel carry no data; end and open-file pass the web view's code through
        /// unchanged.
        /// </summary>
        public void startRecordCCTV()
        {
            _ea.GetEvent<StartRecordCCTVSendEvent>().Publish();
        }

        public void endRecordCCTV(string code)
        {
            _ea.GetEvent<EndRecordCCTVSentEvent>().Publish(code);
        }

        public void cancelRecordCCTV()
        {
            _ea.GetEvent<CancelRecordCCTVSentEvent>().Publish();
        }

        public void openFileCCTV(string code)
        {
            _ea.GetEvent<OpenFileCCTVSentEvent>().Publish(code);
        }

        /// <summary>
        /// Parameterless request events; subscribers act without any data from the web view.
        /// </summary>
        public void requestSmartCard()
        {
            _ea.GetEvent<RequestSmartCardSentEvent>().Publish();
        }

        public void requestPauseBuy()
        {
            _ea.GetEvent<RequestPauseBuySentEvent>().Publish();
        }

        public void savePauseBuy(string data)
        {
            // Forwards the web view's data string without parsing it.
            _ea.GetEvent<SavePauseBuySentEvent>().Publish(data);
        }

        public void requestRefreshToken()
        {
            _ea.GetEvent<RequestRefreshTokenSentEvent>().Publish();
        }
    }
}
