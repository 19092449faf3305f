namespace solbeto.Model
{
    public class BannerSetting
    {
    }
}
