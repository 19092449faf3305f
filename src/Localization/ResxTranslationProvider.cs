using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace solbeto.Localization
{
    /// <summary>
    /// Texts from the resource files src/Resources/Languages/Strings[.culture].resx, embedded in the
    /// assembly and its satellite assemblies. Strings.resx (English) is the neutral set; a key that
    /// the current UI culture's file lacks falls back to it, and a key that no file has gives null.
    /// </summary>
    public class ResxTranslationProvider : ITranslationProvider
    {
        private readonly ResourceManager _resourceManager;

        public ResxTranslationProvider(string baseName, Assembly assembly)
        {
            _resourceManager = new ResourceManager(baseName, assembly);
        }

        public object Translate(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            return _resourceManager.GetString(key);
        }

        /// <summary>The languages that the language settings offer, each with its resource file.</summary>
        public IEnumerable<CultureInfo> Languages
        {
            get
            {
                foreach (var name in new[] { "th-TH", "en", "zh-CN", "ru-RU", "ja-JP", "lo-LA", "my-MM" })
                    yield return CultureInfo.GetCultureInfo(name);
            }
        }
    }
}
