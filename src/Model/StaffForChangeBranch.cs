namespace solbeto.Model
{
    public class StaffForChangeBranch
    {

    }
}
