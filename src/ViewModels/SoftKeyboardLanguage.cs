/*
 * Lists the soft keyboard's two languages, English as 0 and Thai as 1.
 */
namespace solbeto.ViewModels
{
    public enum SoftKeyboardLanguage
    {
        English, Thai
    }
}
