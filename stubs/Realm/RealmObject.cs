// Stand-in for Realm (package Realm): the base of persisted models. An object is plain until a
// realm manages it; from then on it lives in that realm's store, which writes it to the file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Realms
{
    public interface IRealmObjectBase
    {
        /// <summary>The realm through which the object was added (null while plain or once loaded from the file).</summary>
        Realm Realm { get; }
    }

    public abstract class RealmObjectBase : IRealmObjectBase, INotifyPropertyChanged
    {
        // Values of woven properties while managed (their accessors call GetValue/SetValue).
        private readonly Dictionary<string, object> managedValues = new Dictionary<string, object>();
        internal Store Store;
        internal Realm Owner;
        internal long Id;
        internal bool Removed;

        protected RealmObjectBase()
        {
            // What the weaver did for get-only list properties: they start as empty lists.
            foreach (var field in ModelInfo.Of(GetType()).EmptyLists)
            {
                if (field.GetValue(this) == null)
                {
                    field.SetValue(this, Activator.CreateInstance(typeof(List<>).MakeGenericType(field.FieldType.GetGenericArguments())));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public bool IsManaged => Store != null;

        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public bool IsValid => !Removed;

        /// <summary>
        /// Null for objects loaded from the file. Realm gives the managing realm for any managed
        /// object.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public Realm Realm => Owner;

        protected object GetValue(string propertyName)
        {
            lock (managedValues)
            {
                return managedValues.TryGetValue(propertyName, out var value) ? value : null;
            }
        }

        protected void SetValue(string propertyName, object value)
        {
            lock (managedValues)
            {
                managedValues[propertyName] = value;
            }
            RaisePropertyChanged(propertyName);
        }

        protected void SetValueUnique(string propertyName, object value)
        {
            // This is the same as SetValue here. In Realm it throws when a managed object's
            // primary key would change.
            SetValue(propertyName, value);
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public abstract class RealmObject : RealmObjectBase
    {
    }

    public static class RealmObjectExtensions
    {
        /// <summary>
        /// A deep copy that no realm manages: stored properties only, linked objects and lists of
        /// them copied too (an object linked twice is copied once).
        /// </summary>
        public static T RealmClone<T>(this T source) where T : RealmObjectBase
        {
            return (T)Clone(source, new Dictionary<RealmObjectBase, RealmObjectBase>());
        }

        private static RealmObjectBase Clone(RealmObjectBase source, Dictionary<RealmObjectBase, RealmObjectBase> copies)
        {
            if (source == null)
            {
                return null;
            }
            if (copies.TryGetValue(source, out var done))
            {
                return done;
            }
            var info = ModelInfo.Of(source.GetType());
            var copy = (RealmObjectBase)Activator.CreateInstance(source.GetType(), true);
            copies[source] = copy;
            foreach (var property in info.Properties)
            {
                var value = property.GetValue(source);
                if (value is RealmObjectBase linked)
                {
                    value = Clone(linked, copies);
                }
                else if (value is IList list && ModelInfo.IsList(property.PropertyType))
                {
                    value = list.Cast<object>().Select(item => item is RealmObjectBase o ? Clone(o, copies) : item).ToList();
                }
                ModelInfo.Set(copy, property, value);
            }
            return copy;
        }
    }

    /// <summary>What is stored of a model type: its persisted properties and primary key.</summary>
    internal sealed class ModelInfo
    {
        private static readonly Dictionary<Type, ModelInfo> infos = new Dictionary<Type, ModelInfo>();

        public readonly List<PropertyInfo> Properties = new List<PropertyInfo>();
        public readonly List<FieldInfo> EmptyLists = new List<FieldInfo>();
        public PropertyInfo PrimaryKey;

        public static ModelInfo Of(Type type)
        {
            lock (infos)
            {
                if (!infos.TryGetValue(type, out var info))
                {
                    info = new ModelInfo(type);
                    infos[type] = info;
                }
                return info;
            }
        }

        private ModelInfo(Type type)
        {
            var seen = new HashSet<string>();
            for (var t = type; t != null && t != typeof(RealmObject) && t != typeof(RealmObjectBase); t = t.BaseType)
            {
                foreach (var property in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (!seen.Add(property.Name) || property.GetIndexParameters().Length > 0 || property.IsDefined(typeof(IgnoredAttribute)))
                    {
                        continue;
                    }
                    // Stored: auto-properties and woven ones; computed properties are not.
                    var backingField = t.GetField("<" + property.Name + ">k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                    var woven = property.IsDefined(typeof(WovenPropertyAttribute));
                    if (backingField == null && !woven)
                    {
                        continue;
                    }
                    var isList = IsList(property.PropertyType);
                    if (property.SetMethod == null && !isList)
                    {
                        continue;
                    }
                    if (isList && property.SetMethod == null && backingField != null)
                    {
                        EmptyLists.Add(backingField);
                    }
                    Properties.Add(property);
                    if (property.IsDefined(typeof(PrimaryKeyAttribute)))
                    {
                        PrimaryKey = property;
                    }
                }
            }
        }

        public static bool IsList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>);
        }

        /// <summary>Sets a stored property; a list property gets the items (get-only lists are filled).</summary>
        public static void Set(RealmObjectBase target, PropertyInfo property, object value)
        {
            if (!IsList(property.PropertyType))
            {
                property.SetValue(target, value);
                return;
            }
            var items = value == null ? new List<object>() : ((IEnumerable)value).Cast<object>().ToList();
            var list = (IList)property.GetValue(target);
            if (list == null || list.IsReadOnly)
            {
                list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(property.PropertyType.GetGenericArguments()));
                property.SetValue(target, list);
            }
            list.Clear();
            foreach (var item in items)
            {
                list.Add(item);
            }
        }
    }
}
