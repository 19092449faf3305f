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
                // A changed model with an unchanged schema version opens here with no migration.
                // Realm then throws that a migration is needed.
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
                    try
                    {
                        if (commit)
                        {
                            Save();
                            return;
                        }
                    }
                    catch (Exception e) when (!(e is RealmException))
                    {
                        commit = false;
                        throw new RealmException("The write to " + path + " failed: " + e.Message, e);
                    }
                    finally
                    {
                        // After a rollback, every object read before it is invalid here, committed
                        // or not. In Realm only what the transaction added stops being valid.
                        if (!commit)
                        {
                            // Back to the last commit: what the transaction did is dropped.
                            Clear();
                            Load(committed);
                        }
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
                // A null key is not checked here, so many objects may share it. Realm treats null
                // as a key value that must be unique.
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
                    var key = ModelInfo.Of(obj.GetType()).PrimaryKey?.GetValue(obj);
                    if (key != null && keys.TryGetValue(obj.GetType(), out var index))
                    {
                        index.Remove(key);
                    }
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
        /// Writes every stored object to the file. Links to removed objects are dropped first, and
        /// plain objects that stored objects were given since are stored with them.
        /// </summary>
        private void Save()
        {
            var pending = new Queue<RealmObjectBase>(objects.Values.SelectMany(list => list));
            while (pending.Count > 0)
            {
                var obj = pending.Dequeue();
                foreach (var property in ModelInfo.Of(obj.GetType()).Properties)
                {
                    var value = property.GetValue(obj);
                    if (value is RealmObjectBase linked)
                    {
                        // Links to removed objects stay until the next commit here. In Realm they
                        // read null at once.
                        if (linked.Removed)
                        {
                            property.SetValue(obj, null);
                        }
                        else if (linked.Store == null)
                        {
                            // A plain object set on a stored one is stored with it, as Add would.
                            Manage(linked, ++nextId, obj.Owner);
                            pending.Enqueue(linked);
                        }
                    }
                    else if (value is IList list && ModelInfo.IsList(property.PropertyType))
                    {
                        foreach (var item in list.OfType<RealmObjectBase>().ToList())
                        {
                            if (item.Removed)
                            {
                                list.Remove(item);
                            }
                            else if (item.Store == null)
                            {
                                Manage(item, ++nextId, obj.Owner);
                                pending.Enqueue(item);
                            }
                        }
                    }
                }
            }
            var text = new StringWriter();
            using (var writer = new JsonTextWriter(text))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("SchemaVersion");
                writer.WriteValue(schemaVersion);
                writer.WritePropertyName("NextId");
                writer.WriteValue(nextId);
                writer.WritePropertyName("Types");
                writer.WriteStartObject();
                foreach (var pair in unknownTypes)
                {
                    writer.WritePropertyName(pair.Key);
                    pair.Value.WriteTo(writer);
                }
                foreach (var pair in objects.Where(pair => pair.Value.Count > 0))
                {
                    var properties = ModelInfo.Of(pair.Key).Properties;
                    writer.WritePropertyName(pair.Key.Name);
                    writer.WriteStartArray();
                    foreach (var obj in pair.Value)
                    {
                        writer.WriteStartObject();
                        writer.WritePropertyName("$id");
                        writer.WriteValue(obj.Id);
                        foreach (var property in properties)
                        {
                            writer.WritePropertyName(property.Name);
                            var value = property.GetValue(obj);
                            if (value is IList list && ModelInfo.IsList(property.PropertyType))
                            {
                                writer.WriteStartArray();
                                foreach (var item in list)
                                {
                                    WriteValue(writer, item);
                                }
                                writer.WriteEndArray();
                            }
                            else
                            {
                                WriteValue(writer, value);
                            }
                        }
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            // Written beside and then moved over the file, so the file always holds a whole commit.
            File.WriteAllText(path + ".tmp", text.ToString());
            File.Move(path + ".tmp", path, true);
            committed = text.ToString();
        }

        private static void WriteValue(JsonWriter writer, object value)
        {
            if (value is RealmObjectBase linked)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("$ref");
                writer.WriteValue(linked.GetType().Name);
                writer.WritePropertyName("$id");
                writer.WriteValue(linked.Id);
                writer.WriteEndObject();
            }
            else if (value == null || value is IConvertible || value is DateTimeOffset || value is Guid || value is TimeSpan || value is byte[])
            {
                writer.WriteValue(value);
            }
            else
            {
                serializer.Serialize(writer, value);
            }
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
            var modelTypes = ModelTypes();
            foreach (var pair in (JObject)file["Types"])
            {
                modelTypes.TryGetValue(pair.Key, out var type);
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

        /// <summary>Model classes by class name: those of the default schema first, then any other loaded.</summary>
        private static Dictionary<string, Type> ModelTypes()
        {
            var types = new Dictionary<string, Type>();
            lock (Schema.RealmSchema.DefaultTypes)
            {
                Schema.RealmSchema.DefaultTypes.ForEach(type => types[type.Name] = type);
            }
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] candidates;
                try
                {
                    candidates = assembly.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException e)
                {
                    candidates = e.Types.Where(type => type != null).ToArray();
                }
                foreach (var type in candidates.Where(type => typeof(RealmObjectBase).IsAssignableFrom(type) && !type.IsAbstract && !types.ContainsKey(type.Name)))
                {
                    types[type.Name] = type;
                }
            }
            return types;
        }
    }
}
