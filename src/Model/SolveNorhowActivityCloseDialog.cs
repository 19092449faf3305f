namespace solbeto.Model
{
    public class SolveNorhowActivityCloseDialog
    {
    }
}
