namespace OBLAREX.Tests
{
    internal static class TranslateBlocked
    {
        // "key".Translate() builds a ResourceManager over OBLAREX.dll, which reads the assembly's
        // attributes; the WPF build adds [assembly: AssemblyAssociatedContentFile] (PresentationCore)
        // for the Audios\*.mp3 Content items, and PresentationCore cannot be loaded here. Tests whose
        // path translates a text run once those files are copied as None items instead.
        public const string Reason = "Translate() loads PresentationCore here (Audios mp3 Content items)";
    }
}
