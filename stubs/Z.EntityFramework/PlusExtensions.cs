// Stand-in for the bulk-operations library's companion query API (includes, query cache, batch update/delete),
// written on EF Core.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Z.BulkOperations;

namespace Z.EntityFramework.Plus
{
    public static class PlusExtensions
    {
        private static readonly MethodInfo IncludeMethod = typeof(EntityFrameworkQueryableExtensions).GetMethods()
            .Single(m => m.Name == nameof(EntityFrameworkQueryableExtensions.Include) && m.GetGenericArguments().Length == 2);

        private static readonly MethodInfo[] ThenIncludeMethods = typeof(EntityFrameworkQueryableExtensions).GetMethods()
            .Where(m => m.Name == nameof(EntityFrameworkQueryableExtensions.ThenInclude)).ToArray();

        // Includes a navigation path given as `x => x.Nav`, `x => x.Coll.Where(...).OrderBy(...)` (EF Core filtered
        // include) or `x => x.Coll.Select(y => y.Nav)` (Include(x => x.Coll).ThenInclude(y => y.Nav)); each
        // included collection is loaded by its own SQL query (split query). The Include call is appended to the query's
        // expression, so an OrderBy before it stays in force.
        public static IQueryable<T> IncludeOptimized<T, TProperty>(this IQueryable<T> query, Expression<Func<T, TProperty>> path) where T : class
        {
            var segments = new List<LambdaExpression>();
            Split(path.Body, path.Parameters[0], segments);
            object current = IncludeMethod.MakeGenericMethod(typeof(T), segments[0].ReturnType)
                .Invoke(null, new object[] { query.AsSplitQuery(), segments[0] });
            for (int i = 1; i < segments.Count; i++)
            {
                var previous = segments[i - 1].ReturnType;
                var element = ElementType(previous);
                // The ThenInclude overload whose source is IIncludableQueryable<T, IEnumerable<TPrevious>> follows a collection.
                var method = ThenIncludeMethods.Single(m => (element != null) == m.GetParameters()[0].ParameterType.GetGenericArguments()[1].IsGenericType);
                current = method.MakeGenericMethod(typeof(T), element ?? previous, segments[i].ReturnType).Invoke(null, new[] { current, segments[i] });
            }
            return (IQueryable<T>)current;
        }

        private static void Split(Expression body, ParameterExpression parameter, List<LambdaExpression> segments)
        {
            if (body is MethodCallExpression m && m.Method.DeclaringType == typeof(Enumerable) && m.Method.Name == nameof(Enumerable.Select)
                && m.Arguments.Count == 2 && m.Arguments[1] is LambdaExpression selector && selector.Parameters.Count == 1)
            {
                Split(m.Arguments[0], parameter, segments);
                Split(selector.Body, selector.Parameters[0], segments);
            }
            else
            {
                segments.Add(Expression.Lambda(body, parameter));
            }
        }

        private static Type ElementType(Type type)
        {
            if (type == typeof(string))
            {
                return null;
            }
            var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable?.GetGenericArguments()[0];
        }

        // Materializes the query once and returns the same results until QueryCacheManager.ExpireAll is called.
        public static IEnumerable<T> FromCache<T>(this IQueryable<T> query) => QueryCacheManager.Get(query);

        public static int Update<T>(this IQueryable<T> query, Expression<Func<T, T>> update) where T : class => BatchQuery.Update(query, update);

        public static int Delete<T>(this IQueryable<T> query) where T : class => query.ExecuteDelete();
    }

    public static class QueryCacheManager
    {
        private static readonly ConcurrentDictionary<string, Lazy<object>> Cache = new ConcurrentDictionary<string, Lazy<object>>();

        // Key: the database, the result type and the SQL text with its parameter values.
        internal static IEnumerable<T> Get<T>(IQueryable<T> query)
        {
            var key = Database(query.Provider) + "\n" + typeof(T).FullName + "\n" + query.ToQueryString();
            var entry = Cache.GetOrAdd(key, _ => new Lazy<object>(() => query.ToList().AsReadOnly()));
            try
            {
                return (IEnumerable<T>)entry.Value;
            }
            catch
            {
                Cache.TryRemove(new KeyValuePair<string, Lazy<object>>(key, entry));
                throw;
            }
        }

        public static void ExpireAll() => Cache.Clear();

        // The connection string of the query's context, so that equal queries on two databases are cached apart.
        // EF Core exposes no public way from a query to its context: this follows the provider's query compiler to the
        // query context dependencies, and gives "" where a future EF Core version is shaped otherwise.
        private static string Database(IQueryProvider provider)
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var compiler = provider.GetType().GetField("_queryCompiler", Any)?.GetValue(provider);
            var factory = compiler?.GetType().GetField("_queryContextFactory", Any)?.GetValue(compiler);
            var dependencies = factory?.GetType().GetProperty("Dependencies", Any)?.GetValue(factory) as QueryContextDependencies;
            return dependencies?.CurrentContext.Context.Database.GetConnectionString() ?? "";
        }
    }
}
