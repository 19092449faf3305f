namespace solbeto.Model
{
    public class KioskSetting
    {
    }
}
