namespace solbeto.Model
{
    public class LanguageOption
    {
    }
}
