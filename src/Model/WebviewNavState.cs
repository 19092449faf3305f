namespace solbeto.Model
{
    public class WebviewNavState
    {
    }
}
