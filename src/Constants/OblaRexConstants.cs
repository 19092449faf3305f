namespace solbeto.Constants
{
    /// <summary>
    /// The class that the program's files import with "using static solbeto.Constants.OblaRexConstants".
    /// None of them reads a member of it, so it holds none.
    /// </summary>
    public static class OblaRexConstants
    {
    }
}
