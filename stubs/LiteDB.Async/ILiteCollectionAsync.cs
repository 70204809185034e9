// Stand-in for LiteDB.Async's ILiteCollectionAsync<T> (LiteDB.Async is not served on NuGet): the collection calls that
// GateKeeper.DBSecure makes, each returning a task.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace LiteDB.Async
{
    public interface ILiteCollectionAsync<T>
    {
        Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate, int skip = 0, int limit = int.MaxValue);
        Task<T> FindOneAsync(Expression<Func<T, bool>> predicate);
        Task<T> FindOneAsync(Query query);
        Task<T> FindByIdAsync(BsonValue id);
        Task<bool> ExistsAsync(Expression<Func<T, bool>> predicate);
        Task<int> CountAsync();
        Task<int> CountAsync(Expression<Func<T, bool>> predicate);
        Task<BsonValue> InsertAsync(T entity);
        Task<int> InsertBulkAsync(IEnumerable<T> entities, int batchSize = 5000);
        Task<bool> UpdateAsync(T entity);
        Task<int> UpdateAsync(IEnumerable<T> entities);
        Task<bool> UpsertAsync(T entity);
        Task<int> UpsertAsync(IEnumerable<T> entities);
        Task<bool> UpsertAsync(BsonValue id, T entity);
        Task<bool> DeleteAsync(BsonValue id);
        Task<int> DeleteManyAsync(Expression<Func<T, bool>> predicate);
        Task<int> DeleteAllAsync();
        Task<bool> EnsureIndexAsync<K>(Expression<Func<T, K>> keySelector, bool unique = false);
    }
}
