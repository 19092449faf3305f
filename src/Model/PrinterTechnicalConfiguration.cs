namespace solbeto.Model
{
    public class PrinterTechnicalConfiguration
    {

    }
}
