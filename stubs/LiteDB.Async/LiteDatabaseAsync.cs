// Stand-in for LiteDB.Async's LiteDatabaseAsync (LiteDB.Async is not served on NuGet), written from the calls that
// GateKeeper.DBSecure makes: opens a LiteDB 5 database from a connection string and hands out async collections.
using System;
using System.Threading.Tasks;

namespace LiteDB.Async
{
    public class LiteDatabaseAsync : IDisposable
    {
        private readonly LiteDatabase _database;

        public LiteDatabaseAsync(string connectionString)
        {
            _database = new LiteDatabase(connectionString);
        }

        public ILiteCollectionAsync<T> GetCollection<T>(string name)
        {
            return new LiteCollectionAsync<T>(_database.GetCollection<T>(name));
        }

        public Task<bool> DropCollectionAsync(string name)
        {
            return Task.Run(() => _database.DropCollection(name));
        }

        public void Dispose()
        {
            _database.Dispose();
        }
    }
}
