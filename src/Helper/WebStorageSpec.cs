using System;

namespace solbeto.Helper
{
    /// <summary>
    /// One allowlisted localStorage key: whether it is stored per shop, whether
    /// logout clears it, and the gate its values must pass.
    /// </summary>
    public sealed class WebStorageSpec
    {
        public string Key { get; }

        /// <summary>
        /// Per-shop keys are stored as "{DbName}::{key}" and have no slot without a shop name.
        /// </summary>
        public bool PerShop { get; }

        public bool ClearOnLogout { get; }

        /// <summary>
        /// It may throw; WebStorageMirror.IsValid turns any exception into false.
        /// </summary>
        public Func<string, bool> Validate { get; }

        public WebStorageSpec(string key, bool perShop, bool clearOnLogout, Func<string, bool> validate)
        {
            Key = key;
            PerShop = perShop;
            ClearOnLogout = clearOnLogout;
            Validate = validate;
        }
    }
}
