namespace solbeto.Model
{
    public class ImageClassifierClass
    {
    }
}
