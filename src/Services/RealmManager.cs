/*
 * Keeps the app's local data in a single Realm database file and gives typed read, write and clear
 * operations for each kind of record. Every public method opens its own Realm through OpenDB, does
 * one query or one write transaction, and disposes the instance before returning, so no Realm
 * instance or state is shared between calls. Readers copy results out with RealmClone, or with a
 * JSON round trip, before the using block ends, and writers add copies of the caller's objects.
 * GetRealmConfiguration decides the file location, schema version and upgrade steps, and OpenDB
 * recovers from an unopenable file by backing it up and starting empty.
 */
using Newtonsoft.Json;
using Realms;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using solbeto.Model;
using solbeto.Helper;
using solbeto.Extensions;
using System.Linq;
using System.IO;

namespace solbeto.Services
{
    /// <summary>
    /// Holds no fields, so any number of instances behave the same and each call stands alone;
    /// correctness depends only on the Realm file and the configuration built for every open.
    /// </summary>
    public class RealmManager
    {
        /// <summary>
        /// Builds a fresh configuration on every call, so the path follows whatever DBName
        /// Utility.Instance.SolveNorettings holds at that moment; changing DBName between calls
        /// makes later calls open a different file.
        /// </summary>
        private RealmConfiguration GetRealmConfiguration()
        {
            // Paths are joined with a literal backslash rather than Path.Combine, so the resulting
            // location has the Windows form; the folder is created on first use because Realm
            // needs the parent directory to exist.
            var folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX";
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            // The file is the configured DBName with a .realm extension inside that folder, for
            // example mydb gives mydb.realm there.
            var databasePath = folderPath + "\\" + Utility.Instance.SolveNorettings.DBName + ".realm";
            var configuration = new RealmConfiguration(databasePath);
            // Must be raised whenever a model class changes shape; Realm runs MigrationCallback
            // only when an existing file has a lower stored version than this number.
            configuration.SchemaVersion = 395;
            // The blocks below are cumulative and run in order, each guarded by the file's
            // previous version: a file at version 250 skips the first two and runs the 266, 268
            // and 312 blocks; a file at 100 runs all five.
            configuration.MigrationCallback = (migration, oldSchemaVersion) =>
            {
                // For files older than 101 these tables are emptied in the new Realm rather than
                // converted, so their rows are dropped and must be downloaded or recreated
                // afterwards.
                if (oldSchemaVersion < 101) //1.0.1
                {
                    //for v1.0.1+
                    migration.NewRealm.RemoveAll<Category>();
                    migration.NewRealm.RemoveAll<CashRegister>();
                    migration.NewRealm.RemoveAll<ProductPriceLevel>();
                    migration.NewRealm.RemoveAll<PauseSale>();
                }
                if (oldSchemaVersion < 221) //2.2.1
                {
                    //for v2.2.1+
                    migration.NewRealm.RemoveAll<IndexObject>();
                }
                // TransactionOffline rows are read from the old file through the dynamic API
                // because the old field shapes no longer match the current class; their
                // shopping_cart and currency values are stored as serialized strings in the new
                // schema.
                if (oldSchemaVersion < 266) //2.6.6
                {
                    //for v2.6.6+
                    var oldTransactionOfflineObjects = migration.OldRealm.DynamicApi.All("TransactionOffline");
                    var newTransactionOfflineObjects = migration.NewRealm.All<TransactionOffline>();
                    // Old and new rows are paired purely by position, using the new table's count
                    // as the loop bound; ElementAt on a Realm collection walks to index i each
                    // pass.
                    var n = newTransactionOfflineObjects.Count();
                    for (var i = 0; i < n; i++)
                    {
                        var oldTransactionOfflineObject = oldTransactionOfflineObjects.ElementAt(i);
                        var newTransactionOfflineObject = newTransactionOfflineObjects.ElementAt(i);
                        // Utility.Instance.SerializeObject turns the old object-valued field into
                        // the text that the new string property holds; the same conversion is
                        // applied to currency on the next line.
                        newTransactionOfflineObject.shopping_cart = Utility.Instance.SerializeObject(oldTransactionOfflineObject.shopping_cart);
                        newTransactionOfflineObject.currency = Utility.Instance.SerializeObject(oldTransactionOfflineObject.currency);
                    }
                }
                // Converts PauseSale rows for files older than 268, filling the new alert_list
                // string field.
                if (oldSchemaVersion < 268) //2.6.8
                {
                    //for v2.6.8+
                    var oldPauseSaleObjects = migration.OldRealm.DynamicApi.All("PauseSale");
                    var newPauseSaleObjects = migration.NewRealm.All<PauseSale>();
                    var n = newPauseSaleObjects.Count();
                    for (var i = 0; i < n; i++)
                    {
                        var oldPauseSaleObject = oldPauseSaleObjects.ElementAt(i);
                        var newPauseSaleObject = newPauseSaleObjects.ElementAt(i);
                        // alert_list is set to the serialized value of the alert property read
                        // from the new Realm object at the same position.
                        newPauseSaleObject.alert_list = Utility.Instance.SerializeObject(newPauseSaleObject.alert);
                    }
                }
                // For files older than 312, each CashDrawerHistory row gets its staff field
                // rewritten as a serialized string taken from the old file's staff value.
                if (oldSchemaVersion < 312) //3.1.2
                {
                    //for v3.1.2+
                    var oldCashDrawerHistoryObjects = migration.OldRealm.DynamicApi.All("CashDrawerHistory");
                    var newCashDrawerHistoryObjects = migration.NewRealm.All<CashDrawerHistory>();
                    var n = newCashDrawerHistoryObjects.Count();
                    for (var i = 0; i < n; i++)
                    {
                        var oldCashDrawerHistoryObject = oldCashDrawerHistoryObjects.ElementAt(i);
                        var newCashDrawerHistoryObject = newCashDrawerHistoryObjects.ElementAt(i);
                        newCashDrawerHistoryObject.staff = Utility.Instance.SerializeObject(oldCashDrawerHistoryObject.staff);
                    }
                }
            };
            return configuration;
        }

        /// <summary>
        /// Returns an open Realm that the caller owns and must dispose; every method here wraps it
        /// in using for that reason.
        /// </summary>
        public Realm OpenDB()
        {
            try
            {
                // A RealmException on open (for example a file the migration or schema cannot
                // handle) is not passed to the caller but sent to the recovery path below.
                return Realm.GetInstance(GetRealmConfiguration());
            }
            catch (Realms.Exceptions.RealmException)
            {
                // A new configuration is built just to read the same DatabasePath, since the first
                // one was passed inline to GetInstance.
                var realmConfig = GetRealmConfiguration();
                string realmPath = realmConfig.DatabasePath;
                // The damaged file is copied aside before deletion so its data is not lost
                // outright; DeleteRealm then removes the database file so the next open creates an
                // empty one at the current schema version.
                BackupRealmFile(realmPath);
                Realm.DeleteRealm(realmConfig);
                // Any exception thrown by this second open is not caught here and reaches the
                // caller.
                return Realm.GetInstance(GetRealmConfiguration());
            }
        }

        /// <summary>
        /// Copies only the main .realm file, next to it, with a timestamped name; other files Realm
        /// keeps beside it are not copied.
        /// </summary>
        private static void BackupRealmFile(string realmPath)
        {
            // Nothing to back up when the database was never created, so a first-run failure skips
            // the copy.
            if (! File.Exists(realmPath)) return;

            string directory = Path.GetDirectoryName(realmPath);
            string fileName = Path.GetFileNameWithoutExtension(realmPath);
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // For mydb.realm the copy is named mydb_backup_ plus the local time as yyyyMMdd_HHmmss
            // plus .realm, so backups sort by time.
            string backupPath = Path.Combine(directory, fileName + "_backup_" + timestamp + ".realm");
            // Overwrite is on, so two failures within the same second leave only the later copy
            // instead of throwing.
            File.Copy(realmPath, backupPath, true);
        }

        /// <summary>
        /// Runs the caller's action inside one write transaction on a fresh Realm; the action is
        /// not given that Realm, and if it throws the transaction is not committed.
        /// </summary>
        public void RunInTransaction(Action action)
        {
            using (var db = OpenDB())
            {
                db.Write(action);
            }
        }

        /// <summary>
        /// Returns detached copies of every stored order note; an empty table yields an empty list,
        /// never null.
        /// </summary>
        public List<NoteInOrder> GetNoteFavoriteAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<NoteInOrder>();
                List<NoteInOrder> notes = new List<NoteInOrder>();
                // ToList materializes the live results first, and each item is cloned while the
                // Realm is still open, because managed objects cannot be read after the using
                // block disposes it.
                results.ToList().ForEach(note => {
                    notes.Add(note.RealmClone<NoteInOrder>());
                });
                return notes;
            }
        }

        /// <summary>
        /// Same read pattern as GetNoteFavoriteAll, applied to the NoteInMQTT table.
        /// </summary>
        public List<NoteInMQTT> GetNoteMQTTFavoriteAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<NoteInMQTT>();
                List<NoteInMQTT> notes = new List<NoteInMQTT>();
                results.ToList().ForEach(note => {
                    notes.Add(note.RealmClone<NoteInMQTT>());
                });
                return notes;
            }
        }

        /// <summary>
        /// Same read pattern as GetNoteFavoriteAll, applied to the NoteInReceipt table.
        /// </summary>
        public List<NoteInReceipt> GetNoteReceiptFavoriteAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<NoteInReceipt>();
                List<NoteInReceipt> notes = new List<NoteInReceipt>();
                results.ToList().ForEach(note => {
                    notes.Add(note.RealmClone<NoteInReceipt>());
                });
                return notes;
            }
        }

        /// <summary>
        /// Stores a clone, not the caller's object, so the argument stays an ordinary unmanaged
        /// object after the call.
        /// </summary>
        public void AddNoteFavorite(NoteInOrder note)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    // update true makes Add an upsert by primary key: a note whose key already
                    // exists replaces the stored one instead of throwing.
                    db.Add<NoteInOrder>(note.RealmClone<NoteInOrder>(), true);
                });
            }
        }

        public void AddNoteMQTTFavorite(NoteInMQTT note)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    db.Add<NoteInMQTT>(note.RealmClone<NoteInMQTT>(), true);
                });
            }
        }

        public void AddNoteReceiptFavorite(NoteInReceipt note)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    db.Add<NoteInReceipt>(note.RealmClone<NoteInReceipt>(), true);
                });
            }
        }

        /// <summary>
        /// Removes the order note whose _id equals id; an unknown id does nothing and opens no
        /// write transaction.
        /// </summary>
        public void DeleteNoteFavorite(string id)
        {
            using (var db = OpenDB())
            {
                // The lookup runs outside the write transaction; the found object stays valid
                // because the same Realm instance removes it.
                var note = db.All<NoteInOrder>().Where(item => item._id.Equals(id)).FirstOrDefault();
                if (note != null)
                {
                    // The using around BeginWrite rolls the transaction back if Remove throws
                    // before Commit.
                    using (var trans = db.BeginWrite())
                    {
                        db.Remove(note);
                        trans.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup-then-remove pattern as DeleteNoteFavorite, for NoteInMQTT.
        /// </summary>
        public void DeleteNoteMQTTFavorite(string id)
        {
            using (var db = OpenDB())
            {
                var note = db.All<NoteInMQTT>().Where(item => item._id.Equals(id)).FirstOrDefault();
                if (note != null)
                {
                    using (var trans = db.BeginWrite())
                    {
                        db.Remove(note);
                        trans.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup-then-remove pattern as DeleteNoteFavorite, for NoteInReceipt.
        /// </summary>
        public void DeleteNoteReceiptFavorite(string id)
        {
            using (var db = OpenDB())
            {
                var note = db.All<NoteInReceipt>().Where(item => item._id.Equals(id)).FirstOrDefault();
                if (note != null)
                {
                    using (var trans = db.BeginWrite())
                    {
                        db.Remove(note);
                        trans.Commit();
                    }
                }
            }
        }


        #region ProductTopping Manager
        /// <summary>
        /// Returns detached copies of all stored toppings, or an empty list when none are stored.
        /// </summary>
        public List<ProductTopping> GetProductToppingAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<ProductTopping>();
                List<ProductTopping> toppings = new List<ProductTopping>();
                results.ToList().ForEach(topping => {
                    toppings.Add(topping.RealmClone<ProductTopping>());
                });
                return toppings;
            }
        }

        /// <summary>
        /// All toppings go into one write transaction, so a failure partway leaves none of the
        /// batch stored; items with existing primary keys are replaced.
        /// </summary>
        public void AddProductToppingList(List<ProductTopping> productToppings)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    productToppings.ForEach(productTopping => {
                        db.Add<ProductTopping>(productTopping.RealmClone<ProductTopping>(), true);
                    });
                });
            }
        }

        /// <summary>
        /// Empties the ProductTopping table in one committed transaction.
        /// </summary>
        public void DeleteProductToppingAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<ProductTopping>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region RelationPrice Manager
        /// <summary>
        /// RelationPriceProduct rows are cleared along with RelationPrice because Realm does not
        /// delete linked objects when their parent is removed; both go in one transaction so the
        /// tables are cleared together.
        /// </summary>
        public void DeleteRelationPriceAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<RelationPriceProduct>();
                    db.RemoveAll<RelationPrice>();
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Returns cloned RelationPrice objects so callers can use them after the Realm is closed.
        /// </summary>
        public List<RelationPrice> GetRelationPriceAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<RelationPrice>();
                List<RelationPrice> relationPrices = new List<RelationPrice>();
                results.ToList().ForEach(relationPrice => {
                    relationPrices.Add(relationPrice.RealmClone<RelationPrice>());
                });
                return relationPrices;
            }
        }

        /// <summary>
        /// Upserts every RelationPrice in a single transaction, cloning each first.
        /// </summary>
        public void AddRelationPriceList(List<RelationPrice> relationPrices)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    relationPrices.ForEach(relationPrice => {
                        db.Add<RelationPrice>(relationPrice.RealmClone<RelationPrice>(), true);
                    });
                });
            }
        }
        #endregion

        #region Product Manager
        /// <summary>
        /// Loads and clones every Product; on a large catalogue this copies everything, so
        /// GetProductCodeNameImageAll or GetProductListCount are lighter when only a few fields or
        /// the count are needed.
        /// </summary>
        public List<Product> GetProductAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<Product>();
                List<Product> products = new List<Product>();
                results.ToList().ForEach(product => {
                    products.Add(product.RealmClone<Product>());
                });
                return products;
            }
        }

        /// <summary>
        /// Projects each product to a ProductLite holding only code, name and image; the values are
        /// copied while the Realm is open, so no cloning is needed.
        /// </summary>
        public List<ProductLite> GetProductCodeNameImageAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<Product>().ToList();
                return results.Select(p => new ProductLite()
                {
                    code = p.code,
                    name = p.name,
                    image = p.image
                }).ToList();
            }
        }

        /// <summary>
        /// Overload for ObservableCollection callers; it upserts the same way as the List version
        /// in one transaction.
        /// </summary>
        public void AddProductList(ObservableCollection<Product> products)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    foreach(var product in products)
                    {
                        db.Add<Product>(product.RealmClone<Product>(), true);
                    }
                });
            }
        }

        /// <summary>
        /// Upserts each product clone in one transaction; an empty list commits an empty
        /// transaction.
        /// </summary>
        public void AddProductList(List<Product> products)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    products.ForEach(product => {
                        db.Add<Product>(product.RealmClone<Product>(), true);
                    });
                });
            }
        }

        /// <summary>
        /// Count is evaluated by Realm on the query, without loading the products.
        /// </summary>
        public int GetProductListCount()
        {
            using (var db = OpenDB())
            {
                return db.All<Product>().Count();
            }
        }

        /// <summary>
        /// Tables linked from Product are emptied explicitly because Realm has no cascading delete;
        /// all eight removals share one transaction, so a failure leaves every table as it was.
        /// </summary>
        public void DeleteProductAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<CategoryTopping>();
                    db.RemoveAll<ProductAttributeChild>();
                    db.RemoveAll<ProductAttribute>();
                    db.RemoveAll<ProductPriceLevel>();
                    db.RemoveAll<ProductKit>();
                    db.RemoveAll<SerialNumber>();
                    db.RemoveAll<WholeSalePrice>();
                    db.RemoveAll<Product>();
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Applies sold quantities to stored products: each Order is matched to a Product by _id,
        /// and orders with no matching product are skipped silently.
        /// </summary>
        public void UpdateProductList(List<Order> products)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    products.ForEach(product =>
                    {
                        // This query runs once per order inside the write, so the cost grows with
                        // the number of orders times the product lookup.
                        var productEntity = db.All<Product>().Where(item => item._id.Equals(product._id)).FirstOrDefault();
                        if(productEntity != null)
                        {
                            // Only when the order tracks serial numbers are the sold serials
                            // deleted from the SerialNumber table, matched by _id; serials not
                            // found are ignored.
                            if (product.status_serial_number)
                            {
                                var serialNumbers = product.serial_numbers;
                                if (serialNumbers != null)
                                {
                                    serialNumbers.ToList().ForEach(serialNumber =>
                                    {
                                        var serialNumberEntity = db.All<SerialNumber>().Where(sn => sn._id.Equals(serialNumber._id)).FirstOrDefault();
                                        if (serialNumberEntity != null)
                                        {
                                            db.Remove(serialNumberEntity);
                                        }
                                    });
                                }
                            }

                            productEntity.stock = (productEntity.stock.Subtract(product.stock)).ToDouble();
                        }
                    });
                });
            }
        }
        #endregion

        #region ProductSKUShop Manager
        /// <summary>
        /// Returns cloned ProductSKUList rows, or an empty list.
        /// </summary>
        public List<ProductSKUList> GetSKUShops()
        {
            using (var db = OpenDB())
            {
                var results = db.All<ProductSKUList>();
                List<ProductSKUList> skus = new List<ProductSKUList>();
                results.ToList().ForEach(sku => {
                    skus.Add(sku.RealmClone<ProductSKUList>());
                });
                return skus;
            }
        }

        /// <summary>
        /// Upserts each SKU clone within one transaction.
        /// </summary>
        public void AddSKUShopList(List<ProductSKUList> skus)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    skus.ForEach((sku) => {
                        db.Add<ProductSKUList>(sku.RealmClone<ProductSKUList>(), true);
                    });
                });
            }
        }

        /// <summary>
        /// ProductSKUListOptions is cleared alongside ProductSKUList since removing the lists would
        /// not remove their linked options.
        /// </summary>
        public void DeleteSKUShopAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<ProductSKUListOptions>();
                    db.RemoveAll<ProductSKUList>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region Category Manager

        /// <summary>
        /// Upserts category clones in one transaction; GetCategoryAll further down reads them back.
        /// </summary>
        public void AddCategoryList(List<Category> categories)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    categories.ForEach(category => {
                        db.Add<Category>(category.RealmClone<Category>(), true);
                    });
                });
            }
        }

        /// <summary>
        /// Empties the Category table in one committed transaction.
        /// </summary>
        public void DeleteCategoryAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<Category>();
                    trans.Commit();
                }
            }
        }
        #endregion
         
        #region Province Manager
        /// <summary>
        /// Reads the stored ProvinceLatest rows and hands them back as Province objects.
        /// </summary>
        public List<Province> GetProvinceLatestAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<ProvinceLatest>();
                List<Province> provinceList = new List<Province>();
                results.ToList().ForEach(province => {
                    // Serializing then deserializing with Json.NET converts between the two
                    // classes by matching property names; properties with no counterpart are
                    // dropped or left at default.
                    provinceList.Add(JsonConvert.DeserializeObject<Province>(JsonConvert.SerializeObject(province))); //Don't use clone make sure lat,lng is ok 
                });
                return provinceList;
            }
        }

        /// <summary>
        /// Stores each Province as a ProvinceLatest built by the same JSON round trip, upserting by
        /// primary key.
        /// </summary>
        public void AddProvinceLatestList(List<Province> provinces)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    provinces.ForEach(province => {
                        db.Add<ProvinceLatest>(JsonConvert.DeserializeObject<ProvinceLatest>(JsonConvert.SerializeObject(province)), true); //Don't use clone make sure lat,lng is ok 
                    });
                });
            }
        }

        /// <summary>
        /// Empties the ProvinceLatest table in one committed transaction.
        /// </summary>
        public void DeleteProvinceLatestAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<ProvinceLatest>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region District Manager
        /// <summary>
        /// Reads stored DistrictLatest rows back as District objects through Json.NET.
        /// </summary>
        public List<District> GetDistrictLatestAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<DistrictLatest>();
                List<District> districtList = new List<District>();
                results.ToList().ForEach(district => {
                    districtList.Add(JsonConvert.DeserializeObject<District>(JsonConvert.SerializeObject(district))); //Don't use clone make sure lat,lng is ok 
                });
                return districtList;
            }
        }

        /// <summary>
        /// Converts each District to DistrictLatest by JSON round trip and upserts it within one
        /// transaction.
        /// </summary>
        public void AddDistrictLatestList(List<District> districts)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    districts.ForEach(district => {
                        db.Add<DistrictLatest>(JsonConvert.DeserializeObject<DistrictLatest>(JsonConvert.SerializeObject(district)), true); //Don't use clone make sure lat,lng is ok 
                    });
                });
            }
        }

        public void DeleteDistrictLatestAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<DistrictLatest>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region SubDistrict Manager
        /// <summary>
        /// Reads stored SubDistrictLatest rows back as SubDistrict objects through Json.NET.
        /// </summary>
        public List<SubDistrict> GetSubDistrictLatestAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<SubDistrictLatest>();
                List<SubDistrict> districtList = new List<SubDistrict>();
                results.ToList().ForEach(district => {
                    districtList.Add(JsonConvert.DeserializeObject<SubDistrict>(JsonConvert.SerializeObject(district))); //Don't use clone make sure lat,lng is ok 
                });
                return districtList;
            }
        }

        /// <summary>
        /// Converts each SubDistrict to SubDistrictLatest and upserts it in a single transaction.
        /// </summary>
        public void AddSubDistrictLatestList(List<SubDistrict> subDistricts)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    subDistricts.ForEach(subDistrict => {
                        db.Add<SubDistrictLatest>(JsonConvert.DeserializeObject<SubDistrictLatest>(JsonConvert.SerializeObject(subDistrict)), true); //Don't use clone make sure lat,lng is ok 
                    });
                });
            }
        }

        /// <summary>
        /// Empties the SubDistrictLatest table in one committed transaction.
        /// </summary>
        public void DeleteSubDistrictLatestAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<SubDistrictLatest>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region MemberLatest Manager

        /// <summary>
        /// Returns a clone of the first stored MemberLatest; the table is expected to hold at most
        /// one row because AddMemberLatest empties it before adding.
        /// </summary>
        public MemberLatest GetMemberLatest()
        {
            using (var db = OpenDB())
            {
                return db.All<MemberLatest>().FirstOrDefault().RealmClone<MemberLatest>();
            }
        }

        /// <summary>
        /// Replaces the stored MemberLatest with the argument, keeping at most one row.
        /// </summary>
        public void AddMemberLatest(MemberLatest memberLatest)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    db.RemoveAll<MemberLatest>();
                    // The caller's object is added directly, not cloned, so Realm manages that
                    // instance from here on.
                    db.Add<MemberLatest>(memberLatest, true);
                });
            }
        }
        #endregion

        #region Member Manager
        /// <summary>
        /// Overload for ObservableCollection input; upserts each member clone in one transaction.
        /// </summary>
        public void AddMemberList(ObservableCollection<Member> members)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    foreach(var member in members)
                    {
                        db.Add<Member>(member.RealmClone<Member>(), true);
                    }
                });
            }
        }

        public void AddMemberList(List<Member> members)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    members.ForEach(member => {
                        db.Add<Member>(member.RealmClone<Member>(), true);
                    });
                });
            }
        }

        /// <summary>
        /// Upserts a single member clone, replacing any stored member with the same primary key.
        /// </summary>
        public void AddMember(Member member)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    db.Add<Member>(member.RealmClone<Member>(), true);
                });
            }
        }

        /// <summary>
        /// Empties the Member table in one committed transaction.
        /// </summary>
        public void DeleteMemberAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<Member>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region Promotion Manager

        /// <summary>
        /// Returns cloned promotions, or an empty list when none are stored.
        /// </summary>
        public List<Promotion> GetPromotionAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<Promotion>();
                List<Promotion> PromotionList = new List<Promotion>();
                results.ToList().ForEach(promotion => {
                    PromotionList.Add(promotion.RealmClone<Promotion>());
                });
                return PromotionList;
            }
        }

        public void AddPromotionList(List<Promotion> promotions)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    promotions.ForEach(promotion => {
                        db.Add<Promotion>(promotion.RealmClone<Promotion>(), true);
                    });
                });
            }
        }

        /// <summary>
        /// Promotion's linked tables are emptied together with Promotion in one transaction, since
        /// removing promotions would not remove them.
        /// </summary>
        public void DeletePromotionAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<PromotionType>();
                    db.RemoveAll<ProductPromotion>();
                    db.RemoveAll<PromotionDiscount>();
                    db.RemoveAll<Promotion>();
                    trans.Commit();
                }
            }
        }

        #endregion

        #region LoginData Manager
        /// <summary>
        /// Keeps exactly one LoginData row: the table is emptied and the clone inserted in the same
        /// transaction.
        /// </summary>
        public void SetLoginData(LoginData data)
        {
            using (var db = OpenDB())
            using (var transaction = db.BeginWrite())
            {
                db.RemoveAll<LoginData>();
                // update false is a plain insert; it cannot hit an existing key here because the
                // table was emptied on the previous line.
                db.Add<LoginData>(data.RealmClone<LoginData>(), update: false);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns a clone of the only LoginData row, taken with FirstOrDefault.
        /// </summary>
        public LoginData GetLoginData()
        {
            using (var db = OpenDB())
            {
                var logindata = db.All<LoginData>().FirstOrDefault();
                return logindata.RealmClone<LoginData>();
            }
        }
        #endregion

        #region Shop Manager
        /// <summary>
        /// Returns a clone of the first Shop row; SetShop upserts by key, so more than one Shop can
        /// exist and only the first is read.
        /// </summary>
        public Shop GetShopSetting()
        {
            using (var db = OpenDB())
            {
                Shop shopData = db.All<Shop>().FirstOrDefault();
                return shopData.RealmClone<Shop>();
            }
        }

        /// <summary>
        /// Upserts a clone of the shop inside one write transaction.
        /// </summary>
        public void SetShop(Shop shop)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    // Any exception from cloning or adding is caught and discarded inside the
                    // write, so the transaction still commits and the caller gets no error.
                    try
                    {
                        var mShop = shop.RealmClone<Shop>();
                        db.Add<Shop>(mShop, true);
                    }
                    catch (Exception)
                    {

                    }
                });
            }
        }
        #endregion

        #region ClearShop
        /// <summary>
        /// Clears shop settings and the tables tied to them (templates, notification and e-commerce
        /// settings, IndexObject) in one transaction.
        /// </summary>
        public void ClearShop()
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    db.RemoveAll<IndexObject>();
                    db.RemoveAll<TemplateReceiptAbbreviate>();
                    db.RemoveAll<TemplateTaxInvoiceAbbreviate>();
                    db.RemoveAll<PrintingTemplate>();
                    db.RemoveAll<NoticationConfig>();
                    db.RemoveAll<EcommerceSetting>();
                    db.RemoveAll<Shop>();
                });
            }
        }
        #endregion

        #region Clock Manager
        /// <summary>
        /// Keeps at most one ClockScheduleOffline row: the table is emptied, then the converted
        /// schedule is added in the same transaction.
        /// </summary>
        public void SetClockSchedule(ClockSchedule clockSchedule)
        {
            using (var db = OpenDB())
            using (var transaction = db.BeginWrite())
            {
                db.RemoveAll<ClockScheduleOffline>();
                // The schedule is cloned first and then converted, so the caller's object and its
                // denomination lists are left untouched.
                db.Add<ClockScheduleOffline>(ConvertClockScheduleToOffline(clockSchedule.RealmClone<ClockSchedule>()), update: true);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Reads the single stored offline schedule and rebuilds a ClockSchedule from it, returning
        /// null when the clone is null.
        /// </summary>
        public ClockSchedule GetClockSchedule()
        {
            using (var db = OpenDB())
            {
                var clockScheduleOffline = db.All<ClockScheduleOffline>().FirstOrDefault().RealmClone<ClockScheduleOffline>();
                if (clockScheduleOffline != null)
                    return ConvertClockScheduleOfflineToClockSchedule(clockScheduleOffline);
                else
                    return null;
            }
        }

        /// <summary>
        /// Empties the ClockScheduleOffline table in one committed transaction.
        /// </summary>
        public void ClearAllClockSchedule()
        {
            using (var db = OpenDB())
            using (var transaction = db.BeginWrite())
            {
                db.RemoveAll<ClockScheduleOffline>();
                transaction.Commit();
            }
        }
        #endregion

        #region PackageBalance Manager
        /// <summary>
        /// Returns a clone of the first stored package balance record.
        /// </summary>
        public UserPackageBalancesData GetUserPackageBalance()
        {
            using (var db = OpenDB())
            {
                var package = db.All<UserPackageBalancesData>().FirstOrDefault();
                return package.RealmClone<UserPackageBalancesData>();
            }
        }

        /// <summary>
        /// Empties every package-related table in one transaction.
        /// </summary>
        public void ClearPackageBalance()
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    db.RemoveAll<ExtraPackage>();
                    db.RemoveAll<UserPackageCompactData>();
                    db.RemoveAll<ShopMainPackageData>();
                    db.RemoveAll<ShopMainPackageData>();
                    db.RemoveAll<UserPackageBalancesDBStatsData>();
                    db.RemoveAll<PackageData>();
                    db.RemoveAll<UserPackageBalancesData>();
                });
            }
        }

        /// <summary>
        /// Replaces all package data with the given balance record: the linked package tables are
        /// emptied first so no rows from the previous balance remain, then the clone is upserted,
        /// all in one transaction.
        /// </summary>
        public void SetUserPackageBalance(UserPackageBalancesData package)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    db.RemoveAll<ExtraPackage>();
                    db.RemoveAll<UserPackageCompactData>();
                    db.RemoveAll<ShopMainPackageData>();
                    db.RemoveAll<ShopMainPackageData>();
                    db.RemoveAll<UserPackageBalancesDBStatsData>();
                    db.RemoveAll<PackageData>();
                    db.RemoveAll<UserPackageBalancesData>();
                    db.Add<UserPackageBalancesData>(package.RealmClone<UserPackageBalancesData>(), true);
                });
            }
        }
        #endregion

        #region Staff Manager
        /// <summary>
        /// Upserts a clone of the staff record by primary key.
        /// </summary>
        public void SetStaff(Staff staff)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    db.Add<Staff>(staff.RealmClone<Staff>(), true);
                });
            }
        }

        /// <summary>
        /// Returns a clone of the first Staff row.
        /// </summary>
        public Staff GetStaff()
        {
            using (var db = OpenDB())
            {
                var staff = db.All<Staff>().FirstOrDefault();
                return staff.RealmClone<Staff>();
            }
        }

        /// <summary>
        /// Empties the Staff table in one committed transaction.
        /// </summary>
        public void ClearAllStaff()
        {
            using (var db = OpenDB())
            using (var transaction = db.BeginWrite())
            {
                db.RemoveAll<Staff>();
                transaction.Commit();
            }
        }
        #endregion

        #region OnlinePayment Manager
        /// <summary>
        /// Returns cloned online payment entries, or an empty list.
        /// </summary>
        public List<OnlinePayment> GetOnlinePaymentAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<OnlinePayment>();
                List<OnlinePayment> onlinePayments = new List<OnlinePayment>();
                results.ToList().ForEach(onlinePayment => {
                    onlinePayments.Add(onlinePayment.RealmClone<OnlinePayment>());
                });
                return onlinePayments; 
            }
        }

        /// <summary>
        /// Upserts each online payment clone within one transaction.
        /// </summary>
        public void AddOnlinePaymentList(List<OnlinePayment> onlinePayments)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    onlinePayments.ForEach(onlinePayment => {
                        db.Add<OnlinePayment>(onlinePayment.RealmClone<OnlinePayment>(), true);
                    });
                });
            }
        }

        /// <summary>
        /// Empties the OnlinePayment table in one committed transaction.
        /// </summary>
        public void DeleteOnlinePaymentAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<OnlinePayment>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region BankAccount Manager
        /// <summary>
        /// Returns cloned bank accounts, or an empty list.
        /// </summary>
        public List<BankAccount> GetBankAccountAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<BankAccount>();
                List<BankAccount> bankAccounts = new List<BankAccount>();
                results.ToList().ForEach(bankAccount => {
                    bankAccounts.Add(bankAccount.RealmClone<BankAccount>());
                });
                return bankAccounts;
            }
        }

        /// <summary>
        /// Upserts each bank account clone within one transaction.
        /// </summary>
        public void AddBankAccountList(List<BankAccount> bankAccounts)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    bankAccounts.ForEach(bankAccount => {
                        db.Add<BankAccount>(bankAccount.RealmClone<BankAccount>(), true);
                    });
                });
            }
        }

        /// <summary>
        /// Clears Bank together with BankAccount in one transaction, so the bank list read by
        /// GetBankAll is emptied too.
        /// </summary>
        public void DeleteBankAccountAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<Bank>();
                    db.RemoveAll<BankAccount>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region CreditCard Manager
        /// <summary>
        /// Returns cloned CreditCard entries, or an empty list.
        /// </summary>
        public List<CreditCard> GetCreditCardTypeAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<CreditCard>();
                List<CreditCard> creditCards = new List<CreditCard>();
                results.ToList().ForEach(creditCard => {
                    creditCards.Add(creditCard.RealmClone<CreditCard>());
                });
                return creditCards;
            }
        }

        /// <summary>
        /// Upserts each credit card clone within one transaction.
        /// </summary>
        public void AddCreditCardTypeList(List<CreditCard> creditCards)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    creditCards.ForEach(creditCard => {
                        db.Add<CreditCard>(creditCard.RealmClone<CreditCard>(), true);
                    });
                });
            }
        }

        /// <summary>
        /// Empties the CreditCard table in one committed transaction.
        /// </summary>
        public void DeleteCreditCardAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<CreditCard>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region ExchangeRate Manager
        /// <summary>
        /// Returns cloned exchange rates, or an empty list.
        /// </summary>
        public List<ExchangeRateData> GetExchangeRateAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<ExchangeRateData>();
                List<ExchangeRateData> exchangeRates = new List<ExchangeRateData>();
                results.ToList().ForEach(exchangeRate => {
                    exchangeRates.Add(exchangeRate.RealmClone<ExchangeRateData>());
                });
                return exchangeRates;
            }
        }

        /// <summary>
        /// Upserts each exchange rate clone within one transaction.
        /// </summary>
        public void AddExchangeRateList(List<ExchangeRateData> exchangeRates)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    exchangeRates.ForEach(exchangeRate => {
                        db.Add<ExchangeRateData>(exchangeRate.RealmClone<ExchangeRateData>(), true);
                    });
                });
            }
        }

        /// <summary>
        /// Empties the ExchangeRateData table in one committed transaction.
        /// </summary>
        public void DeleteExchangeRateAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<ExchangeRateData>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region Bank Manager
        /// <summary>
        /// Returns cloned banks, or an empty list; banks are cleared only by DeleteBankAccountAll
        /// and ClearDataLogout.
        /// </summary>
        public List<Bank> GetBankAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<Bank>();
                List<Bank> banks = new List<Bank>();
                results.ToList().ForEach(bank => {
                    banks.Add(bank.RealmClone<Bank>());
                });
                return banks;
            }
        }

        /// <summary>
        /// Upserts each bank clone within one transaction.
        /// </summary>
        public void AddBankList(List<Bank> banks)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    banks.ForEach(bank => {
                        db.Add<Bank>(bank.RealmClone<Bank>(), true);
                    });
                });
            }
        }
        #endregion

        #region FoodDelivery Manager
        /// <summary>
        /// Returns cloned food delivery entries, or an empty list.
        /// </summary>
        public List<FoodDelivery> GetFoodDeliveryAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<FoodDelivery>();
                List<FoodDelivery> foodDeliveries = new List<FoodDelivery>();
                results.ToList().ForEach(foodDelivery => {
                    foodDeliveries.Add(foodDelivery.RealmClone<FoodDelivery>());
                });
                return foodDeliveries;
            }
        }

        /// <summary>
        /// Upserts each food delivery clone within one transaction.
        /// </summary>
        public void AddFoodDeliveryList(List<FoodDelivery> foodDeliveries)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    foodDeliveries.ForEach(foodDelivery => {
                        db.Add<FoodDelivery>(foodDelivery.RealmClone<FoodDelivery>(), true);
                    });
                });
            }
        }

        /// <summary>
        /// Empties the FoodDelivery table in one committed transaction.
        /// </summary>
        public void DeleteFoodDeliveryAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<FoodDelivery>();
                    trans.Commit();
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns cloned categories stored by AddCategoryList.
        /// </summary>
        public List<Category> GetCategoryAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<Category>();
                List<Category> categories = new List<Category>();
                results.ToList().ForEach(category => {
                    categories.Add(category.RealmClone<Category>());
                });
                return categories;
            }
        }

        /// <summary>
        /// Returns cloned copies of every stored member.
        /// </summary>
        public List<Member> GetMemberAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<Member>();
                List<Member> members = new List<Member>();
                results.ToList().ForEach(member => {
                    members.Add(member.RealmClone<Member>());
                });
                return members;
            }
        }

        /// <summary>
        /// Finds one member by exact _id match and returns a clone of the first hit.
        /// </summary>
        public Member GetMemberById(string id)
        {
            using (var db = OpenDB())
            {
                var results = db.All<Member>().Where(item => item._id.Equals(id)).FirstOrDefault();
                return results.RealmClone<Member>();
            }
        }

        #region CashDrawerHistory Manager
        /// <summary>
        /// Upserts a clone of the cash drawer entry by primary key.
        /// </summary>
        public void AddCashDrawerHistory(CashDrawerHistory cashDrawerHistory)
        {
            using (var db = OpenDB())
            {
                db.Write(() =>
                {
                    db.Add<CashDrawerHistory>(cashDrawerHistory.RealmClone<CashDrawerHistory>(), true);
                });
            }
        }

        /// <summary>
        /// Returns cloned cash drawer history entries in Realm's stored order, with no sorting
        /// applied.
        /// </summary>
        public List<CashDrawerHistory> GetCashDrawerHistoryAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<CashDrawerHistory>();
                List<CashDrawerHistory> cashDrawerHistories = new List<CashDrawerHistory>();
                results.ToList().ForEach(cashDrawerHistory => {
                    cashDrawerHistories.Add(cashDrawerHistory.RealmClone<CashDrawerHistory>());
                });
                return cashDrawerHistories;
            }
        }

        /// <summary>
        /// Empties the CashDrawerHistory table in one committed transaction.
        /// </summary>
        public void RemoveCashDrawerHistoryAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<CashDrawerHistory>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region private function
        /// <summary>
        /// Builds the storable form of a schedule: scalar fields are copied, staff_detail is
        /// flattened to a string with Utility.Instance.SerializeObject, and denominations are
        /// cloned into the new object's lists.
        /// </summary>
        private ClockScheduleOffline ConvertClockScheduleToOffline(ClockSchedule clockSchedule)
        {
            ClockScheduleOffline newClockSchedule = new ClockScheduleOffline
            {
                _id = clockSchedule._id,
                round = clockSchedule.round,
                staff_id = clockSchedule.staff_id,
                staff_detail = Utility.Instance.SerializeObject(clockSchedule.staff_detail),
                clock_in = clockSchedule.clock_in,
                clock_out = clockSchedule.clock_out,
                before_money = clockSchedule.before_money,
                after_money = clockSchedule.after_money,
                status = clockSchedule.status
            };
            // Null denomination lists are skipped, leaving the offline object's lists empty rather
            // than failing.
            if (clockSchedule.before_denominations != null)
            {
                var before_denominations = clockSchedule.before_denominations.ToList();
                before_denominations.ForEach(denomination =>
                {
                    newClockSchedule.before_denominations.Add(denomination.RealmClone<Denomination>());
                });
            }
            if (clockSchedule.after_denominations != null)
            {
                var after_denominations = clockSchedule.after_denominations.ToList();
                after_denominations.ForEach(denomination =>
                {
                    newClockSchedule.after_denominations.Add(denomination.RealmClone<Denomination>());
                });
            }
            return newClockSchedule;
        }
        /// <summary>
        /// Reverses ConvertClockScheduleToOffline: staff_detail is parsed back into a Staff with
        /// Utility.Instance.DeserializeObject, and denominations are cloned into the new object's
        /// lists.
        /// </summary>
        private ClockSchedule ConvertClockScheduleOfflineToClockSchedule(ClockScheduleOffline clockSchedule)
        {
            ClockSchedule newClockSchedule = new ClockSchedule
            {
                _id = clockSchedule._id,
                round = clockSchedule.round,
                staff_id = clockSchedule.staff_id,
                staff_detail = Utility.Instance.DeserializeObject<Staff>(clockSchedule.staff_detail),
                clock_in = clockSchedule.clock_in,
                clock_out = clockSchedule.clock_out,
                before_money = clockSchedule.before_money,
                after_money = clockSchedule.after_money,
                status = clockSchedule.status
            };
            // ToList snapshots the offline lists before copying so the result does not depend on
            // the source object afterwards.
            if (clockSchedule.before_denominations != null)
            {
                var before_denominations = clockSchedule.before_denominations.ToList();
                before_denominations.ForEach(denomination =>
                {
                    newClockSchedule.before_denominations.Add(denomination.RealmClone<Denomination>());
                });
            }
            if (clockSchedule.after_denominations != null)
            {
                var after_denominations = clockSchedule.after_denominations.ToList();
                after_denominations.ForEach(denomination =>
                {
                    newClockSchedule.after_denominations.Add(denomination.RealmClone<Denomination>());
                });
            }
            return newClockSchedule;
        }
        #endregion

        #region TransactionOffline Manager
        /// <summary>
        /// Counts offline transactions in Realm without loading them.
        /// </summary>
        public int GetTransactionOfflineCount()
        {
            using (var db = OpenDB())
            {
                return db.All<TransactionOffline>().Count();
            }
        }

        /// <summary>
        /// Returns cloned offline transactions; their shopping_cart and currency are the serialized
        /// strings set up by the 266 migration.
        /// </summary>
        public List<TransactionOffline> GetTransactionOfflineAll()
        {
            using (var db = OpenDB())
            {
                var results = db.All<TransactionOffline>();
                List<TransactionOffline> transactionOfflines = new List<TransactionOffline>();
                results.ToList().ForEach(transactionOffline => {
                    transactionOfflines.Add(transactionOffline.RealmClone<TransactionOffline>());
                });
                return transactionOfflines;
            }
        }

        /// <summary>
        /// Empties the TransactionOffline table in one committed transaction.
        /// </summary>
        public void RemoveTransactionOfflineAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<TransactionOffline>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region PauseSale Manager
        /// <summary>
        /// Counts paused sales in Realm without loading them.
        /// </summary>
        public int GetPauseSaleCount()
        {
            using (var db = OpenDB())
            {
                return db.All<PauseSale>().Count();
            }
        }

        /// <summary>
        /// Returns cloned paused sales sorted so the largest timestamp comes first.
        /// </summary>
        public List<PauseSale> GetPauseSaleAll()
        {
            using (var db = OpenDB())
            {
                // The sort is applied by the Realm query before ToList, so cloning keeps that
                // order.
                var results = db.All<PauseSale>().OrderByDescending(item => item.timestamp);
                List<PauseSale> pauseSales = new List<PauseSale>();
                results.ToList().ForEach(pauseSale => {
                    pauseSales.Add(pauseSale.RealmClone<PauseSale>());
                });
                return pauseSales;
            }
        }

        /// <summary>
        /// Empties the PauseSale table in one committed transaction.
        /// </summary>
        public void RemovePauseSaleAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<PauseSale>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region CashRegister Manager
        /// <summary>
        /// Empties the CashRegister table in one committed transaction.
        /// </summary>
        public void RemoveCashRegisterAll()
        {
            using (var db = OpenDB())
            {
                using (var trans = db.BeginWrite())
                {
                    db.RemoveAll<CashRegister>();
                    trans.Commit();
                }
            }
        }
        #endregion

        #region ClearAllLogout
        /// <summary>
        /// Clears the synced catalogue, pricing, promotion, payment, shop, package, staff and
        /// exchange-rate tables in a single transaction, so either all are emptied or none are.
        /// </summary>
        public void ClearDataLogout()
        {
            using (var db = OpenDB())
            {
                // Tables not listed here survive logout, among them LoginData, saved notes,
                // offline transactions, paused sales, cash drawer history, clock schedules, the
                // latest province, district and sub-district rows, MemberLatest, CashRegister,
                // ProductTopping and ProductSKUListOptions.
                db.Write(() =>
                {
                    db.RemoveAll<ExtraPackage>();
                    db.RemoveAll<UserPackageCompactData>();
                    db.RemoveAll<ShopMainPackageData>();
                    db.RemoveAll<ShopMainPackageData>();
                    db.RemoveAll<UserPackageBalancesDBStatsData>();
                    db.RemoveAll<PackageData>();
                    db.RemoveAll<UserPackageBalancesData>();
                    db.RemoveAll<Category>();
                    db.RemoveAll<RelationPriceProduct>();
                    db.RemoveAll<RelationPrice>();
                    db.RemoveAll<ProductPriceLevel>();
                    db.RemoveAll<ProductKit>();
                    db.RemoveAll<SerialNumber>();
                    db.RemoveAll<WholeSalePrice>();
                    db.RemoveAll<Product>();
                    db.RemoveAll<ProductSKUList>();
                    db.RemoveAll<Member>();
                    db.RemoveAll<PromotionType>();
                    db.RemoveAll<ProductPromotion>();
                    db.RemoveAll<PromotionDiscount>();
                    db.RemoveAll<Promotion>();
                    db.RemoveAll<Bank>();
                    db.RemoveAll<BankAccount>();
                    db.RemoveAll<OnlinePayment>();
                    db.RemoveAll<CreditCard>();
                    db.RemoveAll<FoodDelivery>();
                    db.RemoveAll<IndexObject>();
                    db.RemoveAll<TemplateReceiptAbbreviate>();
                    db.RemoveAll<TemplateTaxInvoiceAbbreviate>();
                    db.RemoveAll<PrintingTemplate>();
                    db.RemoveAll<NoticationConfig>();
                    db.RemoveAll<EcommerceSetting>();
                    db.RemoveAll<Shop>();
                    db.RemoveAll<Staff>();
                    db.RemoveAll<ExchangeRateData>();
                });
            }
        }
        #endregion
    }
}
