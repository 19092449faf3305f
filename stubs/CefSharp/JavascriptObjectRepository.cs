// Stand-in for CefSharp (core assembly): the repository of .NET objects offered to page script.
// It keeps the objects registered under their names; with no browser engine, no page calls them.
using System;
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

        /// <summary>
        /// A name can be registered once.
        /// </summary>
        public void Register(string name, object objectToBind, bool isAsync, BindingOptions options)
        {
            if (_objects.ContainsKey(name))
            {
                throw new ArgumentException("Object already bound with name " + name, "name");
            }
            _objects.Add(name, objectToBind);
        }
    }
}
