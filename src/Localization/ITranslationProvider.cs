/*
 * Contract that maps a key to a translated object and lists available cultures.
 */
using System.Collections.Generic;
using System.Globalization;

namespace solbeto.Localization
{
    public interface ITranslationProvider
    {
        object Translate(string key);
        IEnumerable<CultureInfo> Languages { get; }
    }
}
