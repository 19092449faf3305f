// Stand-in for Realm (package Realm): the objects of one realm file, kept in memory and written to
// the file as JSON at each commit: { "SchemaVersion", "NextId", "Types": { class name: [objects] } }.
// An object is written with its stored properties and "$id"; a link to another object is written
// as { "$ref": class name, "$id": id }, so graphs (links and lists of objects) come back as they were.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Realms.Exceptions;

namespace Realms
{
    internal sealed class Store
    {
        private static readonly Dictionary<string, Store> stores = new Dictionary<string, Store>(StringComparer.Ordinal);
        private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal,
        });

        private readonly string path;
        private readonly object sync = new object();
        private readonly SemaphoreSlim writeGate = new SemaphoreSlim(1, 1);
        private readonly Dictionary<Type, List<RealmObjectBase>> objects = new Dictionary<Type, List<RealmObjectBase>>();
        // Stored objects by primary key, per class; made when first needed.
        private readonly Dictionary<Type, Dictionary<object, RealmObjectBase>> keys = new Dictionary<Type, Dictionary<object, RealmObjectBase>>();
        // Classes in the file that no model type matches: kept and written back as they were.
        private Dictionary<string, JToken> unknownTypes = new Dictionary<string, JToken>();
        private ulong schemaVersion;
        private long nextId;
        private string committed;
        private int writerThread;

        private Store(string path)
        {
            this.path = path;
        }

        public static Store Open(RealmConfiguration config)
        {
            lock (stores)
            {
                if (!stores.TryGetValue(config.DatabasePath, out var store))
                {
                    store = new Store(config.DatabasePath);
                    try
                    {
                        if (File.Exists(store.path))
                        {
                            store.Load(File.ReadAllText(store.path));
                        }
                        else
                        {
                            store.schemaVersion = config.SchemaVersion;
                            store.Save();
                        }
                    }
                    catch (Exception e) when (!(e is RealmException))
                    {
                        throw new RealmException("The realm file " + store.path + " cannot be opened: " + e.Message, e);
                    }
                }
                if (config.SchemaVersion < store.schemaVersion)
                {
                    throw new RealmException("The realm file " + store.path + " has schema version " + store.schemaVersion + ", newer than " + config.SchemaVersion + ".");
                }
                if (config.SchemaVersion > store.schemaVersion)
                {
                    store.Migrate(config);
                }
                stores[config.DatabasePath] = store;
                return store;
            }
        }

        public static void Delete(string path)
        {
            lock (stores)
            {
                if (stores.TryGetValue(path, out var store))
                {
                    stores.Remove(path);
                    store.Clear();
                }
                File.Delete(path);
            }
        }

        private void Migrate(RealmConfiguration config)
        {
            var oldVersion = schemaVersion;
            var oldData = JObject.Parse(committed);
            var newRealm = new Realm(this);
            try
            {
                using (var transaction = newRealm.BeginWrite())
                {
                    schemaVersion = config.SchemaVersion;
                    config.MigrationCallback?.Invoke(new Migration(new Realm(this, oldData), newRealm), oldVersion);
                    transaction.Commit();
                }
            }
            catch (Exception e)
            {
                schemaVersion = oldVersion;
                throw new RealmException("The migration of " + path + " from schema version " + oldVersion + " failed: " + e.Message, e);
            }
        }

        public void BeginWrite()
        {
            if (writerThread == Environment.CurrentManagedThreadId)
            {
                throw new RealmException("The realm is already in a write transaction on this thread.");
            }
            writeGate.Wait();
            writerThread = Environment.CurrentManagedThreadId;
        }

        public void EndWrite(bool commit)
        {
            try
            {
                lock (sync)
                {
                    if (commit)
                    {
                        Save();
                    }
                    else
                    {
                        Clear();
                        Load(committed);
                    }
                }
            }
            finally
            {
                writerThread = 0;
                writeGate.Release();
            }
        }

        public RealmObjectBase Add(RealmObjectBase obj, bool update, Realm realm)
        {
            if (obj.Store == this && !obj.Removed)
            {
                return obj;
            }
            if (obj.Store != null)
            {
                throw new RealmException("The object is managed by another realm or was removed.");
            }
            var info = ModelInfo.Of(obj.GetType());
            // The values are read while the object is still plain (woven properties read their fields).
            var values = info.Properties.Select(p => p.GetValue(obj)).ToArray();
            var target = obj;
            lock (sync)
            {
                var key = info.PrimaryKey?.GetValue(obj);
                if (key != null)
                {
                    var index = Keys(obj.GetType(), info);
                    if (index.TryGetValue(key, out var existing))
                    {
                        if (!update)
                        {
                            throw new RealmException("An object of class " + obj.GetType().Name + " with primary key " + key + " is already stored.");
                        }
                        target = existing;
                    }
                    else
                    {
                        index[key] = obj;
                    }
                }
                if (target == obj)
                {
                    Manage(obj, ++nextId, realm, key == null);
                }
            }
            for (var i = 0; i < values.Length; i++)
            {
                var value = values[i];
                if (value is RealmObjectBase linked)
                {
                    value = Add(linked, update, realm);
                }
                else if (value is IList list && ModelInfo.IsList(info.Properties[i].PropertyType))
                {
                    value = list.Cast<object>().Select(item => item is RealmObjectBase o ? Add(o, update, realm) : item).ToList();
                }
                ModelInfo.Set(target, info.Properties[i], value);
            }
            return target;
        }

        public void Remove(RealmObjectBase obj)
        {
            lock (sync)
            {
                if (obj.Store == this && objects.TryGetValue(obj.GetType(), out var list) && list.Remove(obj))
                {
                    obj.Removed = true;
                    keys.Remove(obj.GetType());
                }
            }
        }

        public void RemoveAll(Type type)
        {
            lock (sync)
            {
                if (objects.TryGetValue(type, out var list))
                {
                    list.ForEach(obj => obj.Removed = true);
                    list.Clear();
                    keys.Remove(type);
                }
            }
        }

        /// <summary>A live view: each enumeration sees the objects stored at that moment.</summary>
        public IEnumerable<T> Objects<T>() where T : RealmObjectBase
        {
            RealmObjectBase[] current;
            lock (sync)
            {
                current = List(typeof(T)).ToArray();
            }
            foreach (var obj in current)
            {
                yield return (T)obj;
            }
        }

        public IEnumerable<RealmObjectBase> Objects(string className)
        {
            lock (sync)
            {
                return objects.Where(pair => pair.Key.Name == className).SelectMany(pair => pair.Value).ToList();
            }
        }

        private List<RealmObjectBase> List(Type type)
        {
            if (!objects.TryGetValue(type, out var list))
            {
                list = new List<RealmObjectBase>();
                objects[type] = list;
            }
            return list;
        }

        private Dictionary<object, RealmObjectBase> Keys(Type type, ModelInfo info)
        {
            if (!keys.TryGetValue(type, out var index))
            {
                index = new Dictionary<object, RealmObjectBase>();
                foreach (var obj in List(type))
                {
                    var key = info.PrimaryKey.GetValue(obj);
                    if (key != null)
                    {
                        index[key] = obj;
                    }
                }
                keys[type] = index;
            }
            return index;
        }

        private void Manage(RealmObjectBase obj, long id, Realm realm, bool keyUnknown = true)
        {
            if (keyUnknown)
            {
                keys.Remove(obj.GetType());
            }
            obj.Store = this;
            obj.Id = id;
            obj.Owner = realm;
            List(obj.GetType()).Add(obj);
        }

        private void Clear()
        {
            foreach (var obj in objects.Values.SelectMany(list => list))
            {
                obj.Removed = true;
            }
            objects.Clear();
            keys.Clear();
        }

        /// <summary>
        /// Writes every stored object to the file. Links to removed objects are dropped, and plain
        /// objects that stored objects were given since are stored with them.
        /// </summary>
        private void Save()
        {
            var types = new JObject();
            foreach (var pair in unknownTypes)
            {
                types[pair.Key] = pair.Value;
            }
            var pending = new Queue<RealmObjectBase>(objects.Values.SelectMany(list => list));
            var written = new Dictionary<Type, JArray>();
            while (pending.Count > 0)
            {
                var obj = pending.Dequeue();
                var info = ModelInfo.Of(obj.GetType());
                var json = new JObject { ["$id"] = obj.Id };
                foreach (var property in info.Properties)
                {
                    var value = property.GetValue(obj);
                    if (value is RealmObjectBase linked)
                    {
                        json[property.Name] = Link(linked, pending, obj.Owner);
                        if (linked.Removed)
                        {
                            property.SetValue(obj, null);
                        }
                    }
                    else if (value is IList list && ModelInfo.IsList(property.PropertyType))
                    {
                        var items = new JArray();
                        foreach (var item in list.Cast<object>().ToList())
                        {
                            if (item is RealmObjectBase o && o.Removed)
                            {
                                list.Remove(item);
                                continue;
                            }
                            items.Add(item is RealmObjectBase other ? Link(other, pending, obj.Owner) : ToToken(item));
                        }
                        json[property.Name] = items;
                    }
                    else
                    {
                        json[property.Name] = ToToken(value);
                    }
                }
                if (!written.TryGetValue(obj.GetType(), out var array))
                {
                    array = new JArray();
                    written[obj.GetType()] = array;
                    types[obj.GetType().Name] = array;
                }
                array.Add(json);
            }
            var file = new JObject
            {
                ["SchemaVersion"] = schemaVersion,
                ["NextId"] = nextId,
                ["Types"] = types,
            };
            committed = file.ToString(Formatting.None);
            File.WriteAllText(path, committed);
        }

        private JToken Link(RealmObjectBase linked, Queue<RealmObjectBase> pending, Realm realm)
        {
            if (linked.Removed)
            {
                return JValue.CreateNull();
            }
            if (linked.Store == null)
            {
                // A plain object set on a stored one is stored with it, as Add would.
                Manage(linked, ++nextId, realm);
                pending.Enqueue(linked);
            }
            return new JObject { ["$ref"] = linked.GetType().Name, ["$id"] = linked.Id };
        }

        private static JToken ToToken(object value)
        {
            return value == null ? JValue.CreateNull() : JToken.FromObject(value, serializer);
        }

        private void Load(string text)
        {
            JObject file;
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
            {
                file = JObject.Load(reader);
            }
            schemaVersion = file.Value<ulong>("SchemaVersion");
            nextId = file.Value<long>("NextId");
            unknownTypes = new Dictionary<string, JToken>();
            var byId = new Dictionary<long, RealmObjectBase>();
            var loaded = new List<(RealmObjectBase, JObject)>();
            foreach (var pair in (JObject)file["Types"])
            {
                var type = FindType(pair.Key);
                if (type == null)
                {
                    unknownTypes[pair.Key] = pair.Value;
                    continue;
                }
                foreach (JObject json in pair.Value)
                {
                    var obj = (RealmObjectBase)Activator.CreateInstance(type, true);
                    Manage(obj, json.Value<long>("$id"), null);
                    byId[obj.Id] = obj;
                    loaded.Add((obj, json));
                }
            }
            foreach (var (obj, json) in loaded)
            {
                foreach (var property in ModelInfo.Of(obj.GetType()).Properties)
                {
                    if (!json.TryGetValue(property.Name, out var token))
                    {
                        continue;
                    }
                    try
                    {
                        ModelInfo.Set(obj, property, FromToken(token, property.PropertyType, byId));
                    }
                    catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidCastException || e is ArgumentException)
                    {
                        // The stored value no longer fits the property's type: it keeps its default
                        // and the migration fills it from the old data.
                    }
                }
            }
            committed = text;
        }

        private static object FromToken(JToken token, Type type, Dictionary<long, RealmObjectBase> byId)
        {
            if (token.Type == JTokenType.Null)
            {
                return null;
            }
            if (typeof(RealmObjectBase).IsAssignableFrom(type) || (token is JObject link && link["$ref"] != null))
            {
                return byId.TryGetValue(token.Value<long>("$id"), out var linked) ? linked : null;
            }
            if (ModelInfo.IsList(type))
            {
                var itemType = type.GetGenericArguments()[0];
                var items = ((JArray)token).Select(item => FromToken(item, itemType, byId));
                // A link whose object is gone is left out of the list.
                return typeof(RealmObjectBase).IsAssignableFrom(itemType) ? items.Where(item => item != null).ToList() : items.ToList();
            }
            return token.ToObject(type, serializer);
        }

        private static Type FindType(string className)
        {
            lock (Schema.RealmSchema.DefaultTypes)
            {
                var type = Schema.RealmSchema.DefaultTypes.FirstOrDefault(t => t.Name == className);
                if (type != null)
                {
                    return type;
                }
            }
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly => { try { return assembly.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => t.Name == className && typeof(RealmObjectBase).IsAssignableFrom(t) && !t.IsAbstract);
        }
    }
}
