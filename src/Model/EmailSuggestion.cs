/*
 * Carries a single email string, with no validation and no default.
 */
namespace solbeto.Model
{
    public class EmailSuggestion
    {
        public string email { get; set; }
    }
}
