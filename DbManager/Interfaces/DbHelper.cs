using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Common.Model;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace DbManager.Interfaces
{
    // What the Db* classes share: the back-office context, column copies between entities and models
    // (same name and type), and saving in one transaction.
    internal static class DbHelper
    {
        private static readonly ConcurrentDictionary<(Type, Type), (PropertyInfo From, PropertyInfo To)[]> _columns = new();

        // The back office, without lazy loading, for reads.
        public static DatabaseEntities BackOffice() => new DatabaseEntities(false, 180);

        // Copies the scalar columns TSource and TTarget share, except the ones named in skip.
        public static TTarget CopyColumns<TSource, TTarget>(TSource source, TTarget target, params string[] skip)
        {
            var pairs = _columns.GetOrAdd((typeof(TSource), typeof(TTarget)), key =>
                key.Item1.GetProperties()
                    .Where(w => w.CanRead && (w.PropertyType.IsValueType || w.PropertyType == typeof(string)))
                    .Select(s => (From: s, To: key.Item2.GetProperty(s.Name)))
                    .Where(w => w.To != null && w.To.CanWrite && w.To.PropertyType == w.From.PropertyType)
                    .ToArray());
            foreach (var (from, to) in pairs)
            {
                if (!skip.Contains(from.Name)) to.SetValue(target, from.GetValue(source));
            }
            return target;
        }

        // A value read from the back office (e.g. the head-office key of a back-office row).
        public static T FromBackOffice<T>(Func<DatabaseEntities, T> query)
        {
            using (var bo = BackOffice())
            {
                return query(bo);
            }
        }

        // Runs the writes in one transaction of db; throws when they failed (ExecuteTransaction logs why).
        public static void Save(DatabaseEntities db, string what, Action write)
        {
            if (!db.ExecuteTransaction(write))
                throw new InvalidOperationException(what + " not saved");
        }

        // Inserts (id 0 or no such row) or updates the row with the model's columns; returns the tracked row.
        public static TEntity Upsert<TModel, TEntity>(DatabaseEntities db, long id, TModel model) where TEntity : class, new()
        {
            var set = db.Set<TEntity>();
            var row = id > 0 ? set.Find(id) : null;
            if (row == null)
            {
                row = new TEntity();
                set.Add(row);
            }
            return CopyColumns(model, row, "ID", "ServerID");
        }

        // The key the head office gives the back-office row boId (its ServerID), or null.
        public static long? HeadOfficeKey<T>(long? boId) where T : class
        {
            if (!boId.HasValue) return null;
            var id = boId.Value;
            return FromBackOffice(bo => bo.Set<T>().Where(w => EF.Property<long>(w, "ID") == id)
                .Select(s => EF.Property<long?>(s, "ServerID")).FirstOrDefault());
        }

        // The account of a customer or supplier at the head office: its ServerID row or the owner's
        // current account there, else a new one. The main account is mapped to its head-office key.
        public static AccountingAccounts UpsertAccount(DatabaseEntities db, AccountingAccountModel model, long? currentId)
        {
            model ??= new AccountingAccountModel();
            var row = Upsert<AccountingAccountModel, AccountingAccounts>(db, model.ServerID ?? currentId ?? 0, model);
            row.MainAccountID = HeadOfficeKey<AccountingAccounts>(model.MainAccountID > 0 ? model.MainAccountID : null) ?? 0;
            db.SaveChanges();
            return row;
        }

        // Inserts or updates the other locations of a customer or supplier; their IDs become the rows' IDs.
        public static void UpsertLocations(DatabaseEntities db, OtherLocationModel[] locations, Action<OtherLocations> setOwner)
        {
            var rows = (locations ?? new OtherLocationModel[0])
                .Select(s => (Model: s, Row: Upsert<OtherLocationModel, OtherLocations>(db, s.ID, s))).ToList();
            rows.ForEach(f => setOwner(f.Row));
            db.SaveChanges();
            rows.ForEach(f => f.Model.ID = f.Row.ID);
        }

        public static OtherLocationModel[] Locations(DatabaseEntities bo, Expression<Func<OtherLocations, bool>> owner) =>
            bo.OtherLocations.AsNoTracking().Where(owner).OrderBy(o => o.ID).AsEnumerable()
                .Select(s => CopyColumns(s, new OtherLocationModel())).ToArray();

        public static AccountingAccountModel Account(DatabaseEntities bo, long? id) =>
            bo.AccountingAccounts.AsNoTracking().Where(w => w.ID == id).AsEnumerable()
                .Select(s => CopyColumns(s, new AccountingAccountModel())).FirstOrDefault();
    }
}
