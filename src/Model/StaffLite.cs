namespace solbeto.Model
{
    public class StaffLite
    {

    }
}
