// Stand-in for the bulk-operations library's API (bulk and batch extension methods), written on EF Core.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Z.BulkOperations;

namespace Z.EntityFramework.Extensions
{
    public static class BulkExtensions
    {
        // Inserts every row without its generated key and writes the generated key back into the object.
        public static void BulkInsert<T>(this DbSet<T> set, IEnumerable<T> entities, Action<BulkOperation<T>> options = null) where T : class =>
            new BulkEngine<T>(set, options).Insert(entities);

        // Updates every mapped non-key column of the rows found by key.
        public static void BulkUpdate<T>(this DbSet<T> set, IEnumerable<T> entities, Action<BulkOperation<T>> options = null) where T : class =>
            new BulkEngine<T>(set, options).Update(entities);

        // Updates the rows whose key exists and inserts the others (the key is written back).
        public static void BulkMerge<T>(this DbSet<T> set, IEnumerable<T> entities, Action<BulkOperation<T>> options = null) where T : class =>
            new BulkEngine<T>(set, options).Merge(entities);

        // BulkMerge, then deletes the table's rows (within the subset columns' values, when given) missing from the source.
        public static void BulkSynchronize<T>(this DbSet<T> set, IEnumerable<T> entities, Action<BulkOperation<T>> options = null) where T : class =>
            new BulkEngine<T>(set, options).Synchronize(entities);

        public static void SingleInsert<T>(this DbSet<T> set, T entity, Action<BulkOperation<T>> options = null) where T : class =>
            new BulkEngine<T>(set, options).Insert(new[] { entity });

        public static void SingleMerge<T>(this DbSet<T> set, T entity, Action<BulkOperation<T>> options = null) where T : class =>
            new BulkEngine<T>(set, options).Merge(new[] { entity });

        // Sets the members assigned in `u => new T { A = ..., B = ... }` on every row of the query, in the database only.
        public static int UpdateFromQuery<T>(this IQueryable<T> query, Expression<Func<T, T>> update) where T : class =>
            BatchQuery.Update(query, update);

        public static int DeleteFromQuery<T>(this IQueryable<T> query) where T : class => query.ExecuteDelete();
    }
}
