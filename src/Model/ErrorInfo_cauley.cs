namespace solbeto.Model
{
    public class ErrorInfo_cauley
    {
    }
}
