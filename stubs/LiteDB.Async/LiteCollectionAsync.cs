// Stand-in for LiteDB.Async's LiteCollectionAsync<T> (LiteDB.Async is not served on NuGet): runs each call of
// ILiteCollectionAsync<T> on a LiteDB 5 collection off the caller's thread. Query results are read to the end inside
// the task, because LiteDB reads them lazily.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace LiteDB.Async
{
    public class LiteCollectionAsync<T> : ILiteCollectionAsync<T>
    {
        private readonly ILiteCollection<T> _collection;

        public LiteCollectionAsync(ILiteCollection<T> collection)
        {
            _collection = collection;
        }

        public Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate, int skip = 0, int limit = int.MaxValue)
        {
            return Task.Run(() => (IEnumerable<T>)_collection.Find(predicate, skip, limit).ToList());
        }

        public Task<T> FindOneAsync(Expression<Func<T, bool>> predicate)
        {
            return Task.Run(() => _collection.FindOne(predicate));
        }

        public Task<T> FindOneAsync(Query query)
        {
            return Task.Run(() => _collection.FindOne(query));
        }

        public Task<T> FindByIdAsync(BsonValue id)
        {
            return Task.Run(() => _collection.FindById(id));
        }

        public Task<bool> ExistsAsync(Expression<Func<T, bool>> predicate)
        {
            return Task.Run(() => _collection.Exists(predicate));
        }

        public Task<int> CountAsync()
        {
            return Task.Run(() => _collection.Count());
        }

        public Task<int> CountAsync(Expression<Func<T, bool>> predicate)
        {
            return Task.Run(() => _collection.Count(predicate));
        }

        public Task<BsonValue> InsertAsync(T entity)
        {
            return Task.Run(() => _collection.Insert(entity));
        }

        public Task<int> InsertBulkAsync(IEnumerable<T> entities, int batchSize = 5000)
        {
            return Task.Run(() => _collection.InsertBulk(entities, batchSize));
        }

        public Task<bool> UpdateAsync(T entity)
        {
            return Task.Run(() => _collection.Update(entity));
        }

        public Task<int> UpdateAsync(IEnumerable<T> entities)
        {
            return Task.Run(() => _collection.Update(entities));
        }

        public Task<bool> UpsertAsync(T entity)
        {
            return Task.Run(() => _collection.Upsert(entity));
        }

        public Task<int> UpsertAsync(IEnumerable<T> entities)
        {
            return Task.Run(() => _collection.Upsert(entities));
        }

        public Task<bool> UpsertAsync(BsonValue id, T entity)
        {
            return Task.Run(() => _collection.Upsert(id, entity));
        }

        public Task<bool> DeleteAsync(BsonValue id)
        {
            return Task.Run(() => _collection.Delete(id));
        }

        public Task<int> DeleteManyAsync(Expression<Func<T, bool>> predicate)
        {
            return Task.Run(() => _collection.DeleteMany(predicate));
        }

        public Task<int> DeleteAllAsync()
        {
            return Task.Run(() => _collection.DeleteAll());
        }

        public Task<bool> EnsureIndexAsync<K>(Expression<Func<T, K>> keySelector, bool unique = false)
        {
            return Task.Run(() => _collection.EnsureIndex(keySelector, unique));
        }
    }
}
