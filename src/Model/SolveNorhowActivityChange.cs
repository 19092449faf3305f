namespace solbeto.Model
{
    public class SolveNorhowActivityChange
    {
    }
}
