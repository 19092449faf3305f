namespace solbeto.Helper
{
    /// <summary>
    /// A member's name as a receipt shows it when the printer is set to abbreviate member names:
    /// the first name and the last name's initial ("Somchai J."), so the full name is not printed.
    /// </summary>
    public static class MemberNameMask
    {
        public static string Abbreviate(string firstname, string lastname)
        {
            string first = (firstname ?? "").Trim();
            string last = (lastname ?? "").Trim();
            if (last.Length == 0) return first;
            return (first + " " + last.Substring(0, 1) + ".").Trim();
        }
    }
}
