namespace solbeto.Model
{
    public class FingerPrint
    {
    }
}
