namespace solbeto.Constants
{
    /// <summary>
    /// The program's shared constants, imported with "using static solbeto.Constants.OblaRexConstants".
    /// The files that import it read none of its members yet, so it holds none.
    /// </summary>
    public static class OblaRexConstants
    {
    }
}
