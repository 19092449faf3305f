// Stand-in for Realm (package Realm): the attributes that mark persisted models and what the
// Realm weaver left on them. PrimaryKey and Ignored steer the store; the others only mark.
using System;

namespace Realms
{
    /// <summary>The property whose value identifies the object; Add with update replaces by it.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute : Attribute
    {
    }

    /// <summary>Marks a property as indexed for queries.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IndexedAttribute : Attribute
    {
    }

    /// <summary>The property is not stored.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnoredAttribute : Attribute
    {
    }

    /// <summary>Keeps members from being stripped by a linker.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;

        public PreserveAttribute()
        {
        }

        public PreserveAttribute(bool allMembers, bool conditional)
        {
            AllMembers = allMembers;
        }
    }

    /// <summary>Left by the weaver on a class: names its helper type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WovenAttribute : Attribute
    {
        public WovenAttribute(Type helperType)
        {
        }
    }

    /// <summary>Left by the weaver on a property whose accessors go through GetValue/SetValue once managed.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WovenPropertyAttribute : Attribute
    {
    }
}

namespace Realms.Weaving
{
    /// <summary>The helper a woven class names in its Woven attribute.</summary>
    public interface IRealmObjectHelper
    {
        IRealmObjectBase CreateInstance();

        void CopyToRealm(IRealmObjectBase instance, bool update, bool skipDefaults);

        bool TryGetPrimaryKeyValue(IRealmObjectBase instance, out object value);
    }
}

namespace Realms.Exceptions
{
    /// <summary>Thrown when a realm cannot be opened, migrated or written as asked.</summary>
    public class RealmException : Exception
    {
        public RealmException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}

namespace Realms.Schema
{
    using System.Collections.Generic;

    /// <summary>The model classes that make up the default schema.</summary>
    public static class RealmSchema
    {
        internal static readonly List<Type> DefaultTypes = new List<Type>();

        public static void AddDefaultTypes(IEnumerable<Type> types)
        {
            lock (DefaultTypes)
            {
                foreach (var type in types)
                {
                    if (!DefaultTypes.Contains(type))
                    {
                        DefaultTypes.Add(type);
                    }
                }
            }
        }
    }
}
