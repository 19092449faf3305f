namespace solbeto.Model
{
    public class ExtraBeamEDCSettings
    {
    }
}
