namespace solbeto.Model
{
    public class RawProductForCreate
    {

    }
}
