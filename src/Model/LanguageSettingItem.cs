namespace solbeto.Model
{
    public class LanguageSettingItem
    {
    }
}
