namespace solbeto.Model
{
    public class ContentModeProductData
    {
    }
}
