/// <summary>
/// Added by Fody to specify versions used
/// </summary>
class OBLAREX_ProcessedByFody 
{
    /// <summary>
    /// Plain string constants naming weaver versions, internal to this assembly.
    /// </summary>
    internal const string FodyVersion = "6.6.3.0";
    internal const string Realm = "10.15.1.0";
}
