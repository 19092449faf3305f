namespace solbeto.Model
{
    public class ImageClassifierSetting
    {
    }
}
