namespace solbeto.Model
{
    public class SeparatorOption
    {
    }
}
