namespace solbeto.Model
{
    public class VersionProgram
    {
    }
}
