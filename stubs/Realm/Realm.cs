// Stand-in for Realm (package Realm): an instance opened on a configuration's file. All instances
// of one path share one store; writes happen in transactions, and each commit writes the file.
using System;
using System.Linq;
using Realms.Exceptions;

namespace Realms
{
    public class RealmConfiguration
    {
        public delegate void MigrationCallbackDelegate(Migration migration, ulong oldSchemaVersion);

        public RealmConfiguration(string databasePath)
        {
            DatabasePath = System.IO.Path.GetFullPath(databasePath);
        }

        public string DatabasePath { get; }

        public ulong SchemaVersion { get; set; }

        public MigrationCallbackDelegate MigrationCallback { get; set; }
    }

    /// <summary>What a migration callback sees: the data as the file held it and the realm being upgraded.</summary>
    public class Migration
    {
        internal Migration(Realm oldRealm, Realm newRealm)
        {
            OldRealm = oldRealm;
            NewRealm = newRealm;
        }

        public Realm OldRealm { get; }

        public Realm NewRealm { get; }
    }

    public class Realm : IDisposable
    {
        private readonly Store store;
        private readonly Newtonsoft.Json.Linq.JObject oldData;
        private Transaction transaction;

        internal Realm(Store store, Newtonsoft.Json.Linq.JObject oldData = null)
        {
            this.store = store;
            this.oldData = oldData;
            DynamicApi = new Dynamic(this);
        }

        public Dynamic DynamicApi { get; }

        public static Realm GetInstance(RealmConfiguration config)
        {
            return new Realm(Store.Open(config));
        }

        /// <summary>Deletes the file of the configuration and forgets what was loaded from it.</summary>
        public static void DeleteRealm(RealmConfiguration configuration)
        {
            Store.Delete(configuration.DatabasePath);
        }

        public Transaction BeginWrite()
        {
            if (transaction != null)
            {
                throw new RealmException("The realm is already in a write transaction.");
            }
            store.BeginWrite();
            transaction = new Transaction(this);
            return transaction;
        }

        public void Write(Action action)
        {
            using (var writeTransaction = BeginWrite())
            {
                action();
                writeTransaction.Commit();
            }
        }

        internal void EndWrite(bool commit)
        {
            transaction = null;
            store.EndWrite(commit);
        }

        /// <summary>
        /// Stores the object, and the objects it links to. With update, an object whose primary key
        /// is already stored takes its values over and is returned in its place.
        /// </summary>
        public T Add<T>(T obj, bool update = false) where T : RealmObjectBase
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }
            EnsureInWrite();
            return (T)store.Add(obj, update, this);
        }

        public IQueryable<T> All<T>() where T : RealmObjectBase
        {
            return store.Objects<T>().AsQueryable();
        }

        public void Remove(RealmObjectBase obj)
        {
            EnsureInWrite();
            store.Remove(obj);
        }

        public void RemoveAll<T>() where T : RealmObjectBase
        {
            EnsureInWrite();
            store.RemoveAll(typeof(T));
        }

        public void Dispose()
        {
            transaction?.Dispose();
        }

        private void EnsureInWrite()
        {
            if (transaction == null)
            {
                throw new RealmException("Changes to a realm can only be made in a write transaction.");
            }
        }

        /// <summary>Access to objects by class name; during a migration the old realm reads the file as it was.</summary>
        public class Dynamic
        {
            private readonly Realm realm;

            internal Dynamic(Realm realm)
            {
                this.realm = realm;
            }

            public IQueryable<dynamic> All(string className)
            {
                if (realm.oldData != null)
                {
                    var objects = realm.oldData["Types"]?[className] as Newtonsoft.Json.Linq.JArray;
                    return (objects ?? new Newtonsoft.Json.Linq.JArray()).Cast<dynamic>().ToList().AsQueryable();
                }
                return realm.store.Objects(className).Cast<dynamic>().AsQueryable();
            }
        }
    }

    public class Transaction : IDisposable
    {
        private Realm realm;

        internal Transaction(Realm realm)
        {
            this.realm = realm;
        }

        public void Commit()
        {
            var owner = realm;
            realm = null;
            owner?.EndWrite(true);
        }

        private void Rollback()
        {
            var owner = realm;
            realm = null;
            owner?.EndWrite(false);
        }

        /// <summary>A transaction left without Commit is rolled back.</summary>
        public void Dispose()
        {
            Rollback();
        }
    }
}
