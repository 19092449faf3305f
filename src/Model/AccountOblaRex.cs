/*
 * Groups four pairs of email and password strings. It has only automatic properties, with no
 * validation or other logic.
 */
namespace solbeto.Model
{
    public class AccountOblaRex
    {
        public string EmailPLek { get; set; }
        public string PasswordPLek { get; set; }
        public string EmailNueng { get; set; }
        public string PasswordNueng { get; set; }
        public string EmailPGolf { get; set; }
        public string PasswordPGolf { get; set; }
        public string EmailAot { get; set; }
        public string PasswordAot { get; set; }
    }
}
