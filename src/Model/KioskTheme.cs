namespace solbeto.Model
{
    public class KioskTheme
    {
    }
}
