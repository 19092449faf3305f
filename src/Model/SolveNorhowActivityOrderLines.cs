namespace solbeto.Model
{
    public class SolveNorhowActivityOrderLines
    {
    }
}
