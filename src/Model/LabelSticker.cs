namespace solbeto.Model
{
    public class LabelSticker
    {
    }
}
