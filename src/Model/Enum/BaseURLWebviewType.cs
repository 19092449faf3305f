/*
 * Applies the same pseudo-enum pattern to webview base-URL choices. Each getter returns a fresh
 * instance, so compare Value rather than references. These values are capitalised.
 */
using System;

namespace solbeto.Model.Enum
{
    public class BaseURLWebviewType
    {
        private BaseURLWebviewType(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        public static BaseURLWebviewType Production { get { return new BaseURLWebviewType("Production"); } }

        public static BaseURLWebviewType UAT { get { return new BaseURLWebviewType("UAT"); } }

        public static BaseURLWebviewType Customs { get { return new BaseURLWebviewType("Customs"); } }
    }
}
