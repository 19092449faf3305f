// Stand-in for CefSharp (core assembly): the repository of .NET objects offered to page script.
// It keeps the objects registered under their names; with no browser engine, no page calls them.
using System.Collections.Generic;

namespace CefSharp
{
    public interface IJavascriptObjectRepository
    {
        JavascriptBindingSettings Settings { get; }

        void Register(string name, object objectToBind, bool isAsync, BindingOptions options);
    }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    public class BindingOptions
    {
    }

    public class JavascriptObjectRepository : IJavascriptObjectRepository
    {
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        public JavascriptObjectRepository()
        {
            Settings = new JavascriptBindingSettings();
        }

        public JavascriptBindingSettings Settings { get; private set; }

        public void Register(string name, object objectToBind, bool isAsync, BindingOptions options)
        {
            _objects[name] = objectToBind;
        }
    }
}
