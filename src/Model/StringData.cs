/*
 * A plain pair of strings, name and value, with no defaults or validation.
 */
namespace solbeto.Model
{
    public class StringData
    {
        public string name { get; set; }
        public string value { get; set; }
    }
}
