/*
 * Contract for local MQTT messaging: start and stop a private server, or a client pointed at a
 * server address, publish typed payloads, and route received messages by restaurant, kitchen or
 * child mode.
 */
using MQTTnet.Client;
using MQTTnet.Protocol;
using solbeto.Model;
using System.Threading.Tasks;

namespace solbeto.Services
{
    public interface IRestaurantService
    {
        Task StartMQTTPrivateServer(PackageData package);
        Task StopMQTTPrivateServer();
        Task HandlePublishMQTTClientListAsync();
        Task StartMQTTPrivateClient(string serverIpAddress);
        Task StopMQTTPrivateClient();
        bool IsClientConnected();
        Task UnSubscribeMQTTPrivateClientAsync();

        /// <summary>
        /// By default a publish uses QoS ExactlyOnce with retain on, so the broker keeps the last
        /// message per topic for later subscribers; it returns void, so callers cannot await
        /// delivery.
        /// </summary>
        void PublishMessage<T>(string topic, T rawPayload,
            MqttQualityOfServiceLevel qos = MqttQualityOfServiceLevel.ExactlyOnce,
            bool retain = true, bool ignoreAlert = true);

        void HandleTopicForRestaurantMode(MqttApplicationMessageReceivedEventArgs args, string mode = "private", bool checkUpgradePackage = true);

        Task HandleTopicForKitchenMode(MqttApplicationMessageReceivedEventArgs args, string mode = "private", bool checkUpgradePackage = true);

        Task HandleMQTTChildMode(MqttApplicationMessageReceivedEventArgs args, string mode = "private");
    }
}
