namespace solbeto.Model
{
    public class MqttPauseSale
    {
    }
}
