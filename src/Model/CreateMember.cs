namespace solbeto.Model
{
    public class CreateMember
    {

    }
}
