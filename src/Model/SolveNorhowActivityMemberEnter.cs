namespace solbeto.Model
{
    public class SolveNorhowActivityMemberEnter
    {
    }
}
