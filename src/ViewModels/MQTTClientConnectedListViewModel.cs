/*
 * Backs a dialog that lists the MQTT clients connected to the local server, sends chosen messages
 * to one client or to all, shows a QR code for the local IP address, and clears cached per-client
 * data. The constructor subscribes to MQTTClientListSentEvent, and OnDialogOpened publishes
 * MQTTRequestClientListSentEvent, so a list sent in reply reaches LoadClientList and replaces the
 * bound collection. Broadcasts are not sent from here; they are published as events on the shared
 * IEventAggregator for a subscriber to deliver. The subscription token is kept so that
 * OnDialogClosed can unsubscribe, which limits updates to the time between construction and close.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.AppCenter.Analytics;
using MQTTnet.Server;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using System.Data;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public class MQTTClientConnectedListViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Identifier of the MaterialDesign DialogHost that both the QR code popup and the error
        /// alerts are shown in; it must match the identifier given to the host in the view, or
        /// those calls have nowhere to show.
        /// </summary>
        private const string MQTT_CLIENT_LIST_DIALOG_HOST = "MQTTClientListDialogHost";
        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        private const double LONG_DEBOUNCE_TIME = 1.0;

        #region Properties

        private string _title = "อุปกรณ์ที่เชื่อมต่อ";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private string _serverIPAddress;
        public string ServerIPAddress
        {
            get { return _serverIPAddress; }
            set { SetProperty(ref _serverIPAddress, value); }
        }

        private BitmapImage _qrCodeImage;
        public BitmapImage QRCodeImage
        {
            get { return _qrCodeImage; }
            set { SetProperty(ref _qrCodeImage, value); }
        }

        private ObservableCollection<MqttClientStatus> _mqttClientList;
        public ObservableCollection<MqttClientStatus> MQTTClientList
        {
            get { return _mqttClientList; }
            set { SetProperty(ref _mqttClientList, value); }
        }

        /// <summary>
        /// Token returned by the subscription made in the constructor; OnDialogClosed passes it
        /// back to unsubscribe.
        /// </summary>
        public Prism.Events.SubscriptionToken MQTTClientListSubscribe { get; set; }


        #endregion

        #region Commands
        public DelegateCommand<MqttClientStatus> BroadCastCommand { get; private set; }
        public DelegateCommand BroadCastAllCommand { get; private set; }
        public DelegateCommand ShowQRCodeCommand { get; private set; }
        public DelegateCommand ClearDataCommand { get; private set; }

        #endregion

        System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();

        #region Constructor

        public MQTTClientConnectedListViewModel(IEventAggregator ea, IDialogService dialogService)
        {
            _ea = ea;
            _dialogService = dialogService;
            MQTTClientList = new ObservableCollection<MqttClientStatus>();
            BroadCastCommand = new DelegateCommand<MqttClientStatus>(OnBroadCast);
            BroadCastAllCommand = new DelegateCommand(OnBroadCastAll);
            ShowQRCodeCommand = new DelegateCommand(OnShowQRCode);
            ClearDataCommand = new DelegateCommand(OnClearData);

            // Subscribing here, before OnDialogOpened publishes its request, means a reply to that
            // request cannot arrive before a handler exists.
            MQTTClientListSubscribe = _ea.GetEvent<MQTTClientListSentEvent>().Subscribe(LoadClientList);
        }
        #endregion
        #region Commands Methods
        /// <summary>
        /// Empties each inner dictionary held in Utility.Instance.MQTTClientDict but keeps the
        /// outer keys, so every client entry stays present with no stored values. The loop runs
        /// over a list built by ToList rather than over the live Values collection.
        /// </summary>
        private void OnClearData()
        {
            try
            {
                List<Dictionary<string, string>> values = Utility.Instance.MQTTClientDict.Values.ToList();

                foreach (var dictionary in values)
                {
                    dictionary.Clear();
                }

                Serilog.Log.Information("MQTTClientDict cleared manually from MQTTClientConnectedListView");
                Utility.Instance.ShowToast("Clear".Translate(), ToastMessageType.Success);
            }
            catch (Exception e)
            {
                // Errors go to an alert in this dialog's own DialogHost; success is reported as a
                // toast instead.
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Opens the message picker and acts only on OK with at least one selected note; the notes
        /// are joined with ", " into one message for this client. Cancel or an empty selection
        /// sends nothing.
        /// </summary>
        private void OnBroadCast(MqttClientStatus mqttClient)
        {
            _dialogService.ShowDialogSafe("MQTTPingMessageView", new DialogParameters(), r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    List<string> selectedNoteList = r.Parameters.GetValue<List<string>>("SelectedNoteList");
                    if (selectedNoteList.Count > 0)
                    {
                        string messageText = string.Join(", ", selectedNoteList);
                        // An Id with exactly six dash-separated parts is cut to its first five
                        // parts, so "a-b-c-d-e-f" is published as "a-b-c-d-e"; an Id of any other
                        // shape is published unchanged.
                        string[] parts = mqttClient.Id.Split('-');
                        if (parts.Length == 6)
                        {
                            string prefix = string.Join("-", parts.Take(5));
                            _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast() { id = prefix, message = messageText });
                        }
                        else
                        {
                            _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast() { id = mqttClient.Id, message = messageText });
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Same picker flow as OnBroadCast, but only the joined text is published, on the
        /// broadcast-to-all event, with no client id.
        /// </summary>
        private void OnBroadCastAll()
        {
            _dialogService.ShowDialogSafe("MQTTPingMessageView", new DialogParameters(), r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    List<string> selectedNoteList = r.Parameters.GetValue<List<string>>("SelectedNoteList");
                    if (selectedNoteList.Count > 0)
                    {
                        string messageText = string.Join(", ", selectedNoteList);
                        _ea.GetEvent<MQTTSettingsSendBroadcastSentEvent>().Publish(messageText);
                    }
                }
            });
        }

        /// <summary>
        /// Builds the QR popup in code: a white StackPanel holding a 300 by 300 image of the QR
        /// code for the local IP, the IP as text under it, and a Close button. The image is also
        /// stored in QRCodeImage, which raises its change notification.
        /// </summary>
        private async void OnShowQRCode()
        {
            try
            {
                string ipAddress = Utility.Instance.GetLocalIPAddress();
                QRCodeImage = Utility.Instance.GenerateQRcodeURL(ipAddress);

                StackPanel container = new StackPanel
                {
                    Background = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                Image image = new Image
                {
                    Source = QRCodeImage,
                    Width = 300,
                    Height = 300,
                    Margin = new Thickness(20)
                };

                TextBlock textBlock = new TextBlock
                {
                    Text = ipAddress,
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 10)
                };

                Button button = new Button
                {
                    Content = "Close".Translate(),
                    Margin = new Thickness(0, 0, 0, 20),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Width = 100,
                    Height = 40
                };
                // CloseDialogCommand closes the DialogHost that contains the button, and the
                // CommandParameter true becomes the result returned by the awaited Show call.
                button.Command = DialogHost.CloseDialogCommand;
                button.CommandParameter = true;


                container.Children.Add(image);
                container.Children.Add(textBlock);
                container.Children.Add(button);


                // The await completes only when the popup closes; an exception from Show is caught
                // below and shown as an alert.
                await DialogHost.Show(container, MQTT_CLIENT_LIST_DIALOG_HOST);
            }
            catch (Exception e)
            {
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }


        #endregion
        #region New Methods

        /// <summary>
        /// Moves the first client whose Id contains this application's own client id to index 0, so
        /// it heads the list, and leaves the other clients in their order: [B, X-main, C] becomes
        /// [X-main, B, C]. The list passed in by the publisher is changed in place, and a new
        /// ObservableCollection then replaces the property rather than its items being updated.
        /// </summary>
        private void LoadClientList(IList<MqttClientStatus> mqttClients)
        {
            var mainId = Utility.Instance.GetClientID();

            var index = mqttClients.ToList().FindIndex(client => client.Id.Contains(mainId));
            if (index > -1)
            {
                var mainClient = mqttClients[index];
                mqttClients.RemoveAt(index);
                mqttClients.Insert(0, mainClient);
            }

            MQTTClientList = new ObservableCollection<MqttClientStatus>(mqttClients);
        }

        /// <summary>
        /// The task from ShowAlertDialogAsync is not awaited, so callers carry on while the alert
        /// is shown.
        /// </summary>
        private void ShowAlertMessage(string message, string title)
        {
            Utility.Instance.ShowAlertDialogAsync(title, message, "", identifier: MQTT_CLIENT_LIST_DIALOG_HOST);
        }

        static private void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("MQTTClientConnectedListView", new Dictionary<string, string> {
                { "EventAction", eventAction }
            });
        }

        /// <summary>
        /// Sends one App Center event named after this view with action "Navigate"; OnDialogOpened
        /// calls it on each open.
        /// </summary>
        static private void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("MQTTClientConnectedListView", new Dictionary<string, string> {
                { "EventAction", "Navigate" }
            });
        }

        #endregion

        #region Dialog Window

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }


        /// <summary>
        /// Unsubscribing with the stored token stops later client lists from reaching this closed
        /// dialog.
        /// </summary>
        public void OnDialogClosed()
        {
            _ea.GetEvent<MQTTClientListSentEvent>().Unsubscribe(MQTTClientListSubscribe);
        }

        /// <summary>
        /// Sets the title with the application version and the IP label, then publishes the request
        /// whose reply arrives in LoadClientList.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");

            try
            {

                Title = "อุปกรณ์ที่เชื่อมต่อ" + " v" + Utility.Instance.Version;
                ServerIPAddress = "เชื่อมต่ออุปกรณ์ผ่าน IP Adress : " + Utility.Instance.GetLocalIPAddress();
                _ea.GetEvent<MQTTRequestClientListSentEvent>().Publish();

                SendTrackNavigateAnlytics();

            }
            catch (Exception e)
            {
                // Waits 300 ms before the alert, because the alert targets this dialog's
                // DialogHost, which exists only once the view has loaded.
                await Task.Delay(300);
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }


        #endregion
    }
}
