/*
 * A plain pair of strings: an MQTT QR-code value and an app version.
 */
namespace solbeto.Model
{
    public class WifiAccessToSOLVENORhow
    {
        public string mqtt_qrcode { get; set; }

        public string app_version { get; set; }
    }
}
