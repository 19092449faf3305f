namespace solbeto.Model
{
    public class SolveNorhowActivityOrder
    {
    }
}
