namespace solbeto.Model
{
    public class NoteDefaultOption
    {
    }
}
