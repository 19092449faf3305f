/*
 * Holds two title strings, title_th and title_en, with no other behavior.
 */
using Prism.Mvvm;

namespace solbeto.Model
{
    public class TitleData
    {
        public string title_th { get; set; }
        public string title_en { get; set; }
    }
}
