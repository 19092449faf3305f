using System;
using System.Globalization;
using System.Threading;

namespace solbeto.Localization
{
    /// <summary>
    /// The one place the screens ask for their texts ("key".Translate()) and set the language.
    /// The language is the UI culture of the calling thread, so texts looked up on another thread
    /// follow that thread's culture.
    /// </summary>
    public class TranslationManager
    {
        private static TranslationManager _translationManager;

        private readonly ITranslationProvider _translationProvider =
            new ResxTranslationProvider("solbeto.Resources.Languages.Strings", typeof(TranslationManager).Assembly);

        /// <summary>Raised after CurrentLanguage changed, so screens can read their texts again.</summary>
        public event EventHandler LanguageChanged;

        public static TranslationManager Instance
        {
            get
            {
                if (_translationManager == null)
                    _translationManager = new TranslationManager();
                return _translationManager;
            }
        }

        public CultureInfo CurrentLanguage
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
            set
            {
                if (value != Thread.CurrentThread.CurrentUICulture)
                {
                    Thread.CurrentThread.CurrentUICulture = value;
                    OnLanguageChanged();
                }
            }
        }

        private void OnLanguageChanged()
        {
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The text for key in the current language, or the key itself when it has none.</summary>
        public object Translate(string key)
        {
            object translatedValue = _translationProvider.Translate(key);
            if (translatedValue != null)
                return translatedValue;
            return key;
        }
    }
}
