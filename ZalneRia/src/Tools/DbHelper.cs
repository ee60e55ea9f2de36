using System.Collections.Generic;
using System.Linq;
using LiteDB;

namespace ZalneRia.Tools
{
    public static class DbHelper
    {
        /// <summary>
        /// Must be set before any call, because each call opens a new database from this string.
        /// </summary>
        public static string AppDBConnectString = null;

        //判断是否存在数据
        public static bool IsExistData<T>(long Id, out T Data)
        {
            // Looks up by the _id key, passed as parameter @0.
            return IsExistData<T>(BsonExpression.Create("_id=@0", Id), out Data);
        }
        //判断是否存在数据
        public static bool IsExistData<T>(BsonExpression Where, out T Data)
        {
            // The collection name is the type name, so each type lives in its own collection.
            string Table = typeof(T).Name;
            // Every call takes the same lock around open, work and dispose, so two threads never
            // open the file at once.
            lock (Global.UIM.SC)
            {
                using (var _database = new LiteDatabase(AppDBConnectString))
                {
                    var Collection = _database.GetCollection<T>(Table);
                    if (Collection.Exists(Where))
                    {
                        Data = Collection.Find(Where).FirstOrDefault();
                    }
                    else
                    {
                        Data = default(T);
                    }
                    // False also when a stored match has no value.
                    return Data != null;
                }
            }
        }
        //保存数据
        public static void SaveData<T>(T Data)
        {
            // Uses the runtime type, so a subclass is saved to its own collection, unlike the list
            // methods, which use T.
            string Table = Data.GetType().Name;
            lock (Global.UIM.SC)
            {
                using (var _database = new LiteDatabase(AppDBConnectString))
                {
                    // Inserts when the id is new and replaces the record otherwise.
                    _database.GetCollection<T>(Table).Upsert(Data);
                }
            }
        }
        //保存数据列表
        public static int SaveDatas<T>(IList<T> Data)
        {
            string Table = typeof(T).Name;
            lock (Global.UIM.SC)
            {
                using (var _database = new LiteDatabase(AppDBConnectString))
                {
                    // Inserts in batches of 100000. A duplicate id makes the insert fail instead
                    // of replacing the record.
                    return _database.GetCollection<T>(Table).InsertBulk(Data, 100000);
                }
            }

        }
        //修改数据
        public static bool UpdateData<T>(T Data)
        {
            string Table = Data.GetType().Name;
            lock (Global.UIM.SC)
            {
                using (var _database = new LiteDatabase(AppDBConnectString))
                {
                    // False when no record with this id exists; nothing is inserted.
                    return _database.GetCollection<T>(Table).Update(Data);
                }
            }
        }
        //批量修改数据
        public static int UpdateDatas<T>(IList<T> Data)
        {
            string Table = typeof(T).Name;
            lock (Global.UIM.SC)
            {
                using (var _database = new LiteDatabase(AppDBConnectString))
                {
                    // Returns how many records were found and changed.
                    return _database.GetCollection<T>(Table).Update(Data);
                }
            }
        }
        //删除全部数据
        public static bool DropTable(string Table)
        {
            lock (Global.UIM.SC)
            {
                using (var _database = new LiteDatabase(AppDBConnectString))
                {
                    return _database.DropCollection(Table);
                }
            }
        }
        //删除数据
        public static bool DeleteData(string Table, BsonValue Id)
        {
            lock (Global.UIM.SC)
            {
                using (var _database = new LiteDatabase(AppDBConnectString))
                {
                    return _database.GetCollection(Table).Delete(Id);
                }
            }
        }
    }
}
