using NanoidDotNet;

namespace solbeto.Helper
{
    /// <summary>
    /// A short code naming one install's session to the server (x-session-code) and to the user
    /// (About): eight upper-case letters and digits, without the look-alike 0/O and 1/I.
    /// </summary>
    public static class SessionCodeGenerator
    {
        private const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

        public static string Generate()
        {
            return Nanoid.Generate(Alphabet, 8);
        }
    }
}
