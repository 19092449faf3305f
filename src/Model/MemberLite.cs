/*
 * Reduced member record that holds only the id, name, email and phone number fields.
 */
namespace solbeto.Model
{
    public class MemberLite
    {
        public string _id { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string email { get; set; }
        public string phonenumber { get; set; }

    }
}
