// Stand-in for the bulk-operations library's engine, written on EF Core: parameterized PostgreSQL statements
// built from the EF Core model (scalar columns only), run on the context's connection and transaction.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace Z.BulkOperations
{
    internal sealed class BulkEngine<T> where T : class
    {
        private const int Chunk = 1000;

        private sealed class Col
        {
            public IProperty P;
            public string Name;
            public string StoreType;
            public RelationalTypeMapping Map;
            public bool Generated;
        }

        private readonly DbContext ctx;
        private readonly BulkOperation<T> op = new BulkOperation<T>();
        private readonly string table, tableLiteral;
        private readonly List<Col> cols, pk, key, subset;

        public BulkEngine(DbSet<T> set, Action<BulkOperation<T>> options)
        {
            options?.Invoke(op);
            ctx = set.GetService<ICurrentDbContext>().Context;
            // The set's entity type, never the runtime type of the objects (they may be lazy-loading proxies).
            var et = ctx.Model.FindEntityType(typeof(T))
                     ?? throw new InvalidOperationException(typeof(T).Name + " is not an entity of " + ctx.GetType().Name);
            var name = et.GetTableName() ?? throw new InvalidOperationException(typeof(T).Name + " is not mapped to a table");
            var schema = et.GetSchema();
            var so = StoreObjectIdentifier.Table(name, schema);
            table = (schema == null ? "" : Q(schema) + ".") + Q(name);
            tableLiteral = table.Replace("'", "''");
            cols = et.GetProperties()
                .Where(p => !p.IsShadowProperty() && p.GetColumnName(so) != null && p.GetComputedColumnSql(so) == null)
                .Select(p => new Col
                {
                    P = p,
                    Name = Q(p.GetColumnName(so)),
                    StoreType = p.GetColumnType(so),
                    Map = (RelationalTypeMapping)p.GetRelationalTypeMapping(),
                    Generated = p.IsPrimaryKey() && p.ValueGenerated.HasFlag(ValueGenerated.OnAdd)
                })
                .ToList();
            pk = et.FindPrimaryKey().Properties.Select(p => cols.First(c => c.P == p)).ToList();
            key = ColsOf(op.ColumnPrimaryKeyExpression) ?? pk;
            subset = ColsOf(op.ColumnSynchronizeDeleteKeySubsetExpression);
        }

        private List<Col> ColsOf(System.Linq.Expressions.Expression<Func<T, object>> e) =>
            BulkOperation<T>.Members(e)?.Select(n => cols.FirstOrDefault(c => c.P.Name == n)
                ?? throw new ArgumentException(n + " is not a mapped column of " + typeof(T).Name)).ToList();

        private static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";

        private sealed class Stmt
        {
            public string Sql;
            public List<Col> Params;
        }

        private List<Col> InsertCols(bool keepIdentity) => cols.Where(c => keepIdentity || !c.Generated).ToList();

        private List<Col> SetCols() => cols.Where(c => !c.P.IsPrimaryKey() && !key.Contains(c)).ToList();

        private string Returning => string.Join(", ", pk.Select(c => c.Name));

        private Stmt InsertStmt(bool keepIdentity)
        {
            var ins = InsertCols(keepIdentity);
            var sql = ins.Count == 0
                ? $"INSERT INTO {table} DEFAULT VALUES RETURNING {Returning}"
                : $"INSERT INTO {table} ({string.Join(", ", ins.Select(c => c.Name))}){(keepIdentity ? " OVERRIDING SYSTEM VALUE" : "")} " +
                  $"VALUES ({string.Join(", ", ins.Select((c, i) => "@p" + i))}) RETURNING {Returning}";
            return new Stmt { Sql = sql, Params = ins };
        }

        // SET list and WHERE clause of the update by key; ps collects the parameters in order.
        private string UpdateSql(List<Col> ps)
        {
            string P(Col c)
            {
                if (!ps.Contains(c)) ps.Add(c);
                return "@p" + ps.IndexOf(c);
            }
            var set = SetCols();
            var sets = set.Count == 0 ? new List<string> { key[0].Name + " = " + key[0].Name } : set.Select(c => c.Name + " = " + P(c)).ToList();
            return $"UPDATE {table} SET {string.Join(", ", sets)} WHERE {string.Join(" AND ", key.Select(c => c.Name + " = " + P(c)))}";
        }

        private Stmt UpdateStmt()
        {
            var ps = new List<Col>();
            return new Stmt { Sql = UpdateSql(ps), Params = ps };
        }

        // Update the row with the row's key; when none was updated insert it. Returns the row's primary key either way.
        private Stmt MergeStmt(bool keepIdentity)
        {
            var ps = new List<Col>();
            var update = UpdateSql(ps);
            var ins = InsertCols(keepIdentity);
            foreach (var c in ins.Where(c => !ps.Contains(c))) ps.Add(c);
            var values = string.Join(", ", ins.Select(c => $"CAST(@p{ps.IndexOf(c)} AS {c.StoreType})"));
            var names = ins.Count == 0 ? "" : $" ({string.Join(", ", ins.Select(c => c.Name))})";
            var insert = $"INSERT INTO {table}{names}{(keepIdentity ? " OVERRIDING SYSTEM VALUE" : "")} " +
                         $"SELECT {values} WHERE NOT EXISTS (SELECT 1 FROM u)";
            var sql = $"WITH u AS ({update} RETURNING {Returning}), i AS ({insert} RETURNING {Returning}) " +
                      $"SELECT {Returning} FROM u UNION ALL SELECT {Returning} FROM i";
            return new Stmt { Sql = sql, Params = ps };
        }

        public void Insert(IEnumerable<T> entities) => Transact(list => Run(list, InsertStmt(false), true), entities);

        public void Update(IEnumerable<T> entities) => Transact(list => Run(list, UpdateStmt(), false), entities);

        public void Merge(IEnumerable<T> entities) => Transact(MergeRows, entities);

        public void Synchronize(IEnumerable<T> entities) => Transact(list =>
        {
            MergeRows(list);
            DeleteMissing(list);
        }, entities);

        private void MergeRows(List<T> list)
        {
            Run(list, MergeStmt(op.MergeKeepIdentity), true);
            if (op.MergeKeepIdentity && list.Count > 0 && pk.Count == 1)
            {
                // Moves the identity (or serial) sequence past the highest id now in the table.
                var id = pk[0].Name;
                var seq = $"pg_get_serial_sequence('{tableLiteral}', '{id.Trim('"').Replace("'", "''")}')";
                Exec($"SELECT setval({seq}, GREATEST(m, 1), m >= 1) FROM (SELECT max({id}) AS m FROM {table}) x " +
                     $"WHERE {seq} IS NOT NULL", null);
            }
        }

        // Deletes the table's rows whose key is not among the source's keys (within the source's subset values).
        private void DeleteMissing(List<T> list)
        {
            if (subset != null && list.Count == 0)
            {
                return;
            }
            var ps = new List<DbParameter>();
            string Match(List<Col> by, string alias)
            {
                var rows = list.Select(r => by.Select(c => Provider(c, Value(c, r))).ToArray()).Where(v => v.All(x => x != null)).ToList();
                var names = new List<string>();
                for (int i = 0; i < by.Count; i++)
                {
                    var type = by[i].Map.Converter?.ProviderClrType ?? by[i].Map.ClrType;
                    type = Nullable.GetUnderlyingType(type) ?? type;
                    var arr = Array.CreateInstance(type, rows.Count);
                    for (int r = 0; r < rows.Count; r++) arr.SetValue(rows[r][i], r);
                    var p = Factory.CreateParameter();
                    p.ParameterName = "a" + ps.Count;
                    p.Value = arr;
                    ps.Add(p);
                    names.Add($"CAST(@{p.ParameterName} AS {by[i].StoreType}[])");
                }
                var cond = string.Join(" AND ", by.Select((c, i) => $"t.{c.Name} = {alias}.c{i}"));
                return $"EXISTS (SELECT 1 FROM unnest({string.Join(", ", names)}) AS {alias}({string.Join(", ", by.Select((c, i) => "c" + i))}) WHERE {cond})";
            }
            var sql = $"DELETE FROM {table} AS t WHERE NOT {Match(key, "k")}";
            if (subset != null)
            {
                sql += " AND " + Match(subset, "s");
            }
            Exec(sql, ps);
        }

        private static object Value(Col c, T row) => c.P.GetGetter().GetClrValue(row);

        private static object Provider(Col c, object v) => v == null || c.Map.Converter == null ? v : c.Map.Converter.ConvertToProvider(v);

        private DbCommand factory;

        private DbCommand Factory => factory ??= ctx.Database.GetDbConnection().CreateCommand();

        // Runs work once over the materialized rows, in the context's transaction or, when there is none, in an own one;
        // like SaveChanges, none under an ambient System.Transactions transaction (the connection enlists in it).
        private void Transact(Action<List<T>> work, IEnumerable<T> entities)
        {
            var list = (entities ?? throw new ArgumentNullException(nameof(entities))).ToList();
            var db = ctx.Database;
            db.OpenConnection();
            try
            {
                using var own = db.CurrentTransaction == null && System.Transactions.Transaction.Current == null ? db.BeginTransaction() : null;
                work(list);
                own?.Commit();
            }
            finally
            {
                factory?.Dispose();
                factory = null;
                db.CloseConnection();
            }
        }

        private void Exec(string sql, List<DbParameter> ps)
        {
            using var cmd = ctx.Database.GetDbConnection().CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = ctx.Database.CurrentTransaction?.GetDbTransaction();
            cmd.CommandTimeout = ctx.Database.GetCommandTimeout() ?? cmd.CommandTimeout;
            foreach (var p in ps ?? new List<DbParameter>()) cmd.Parameters.Add(p);
            cmd.ExecuteNonQuery();
        }

        // One statement per row, sent in batches; with readKeys each statement's returned primary key is
        // written back into its row.
        private void Run(List<T> rows, Stmt stmt, bool readKeys)
        {
            // Each row goes out as its own statement inside a batch, unlike the library, which
            // moves rows with the provider's bulk-copy mechanism instead of one statement per row.
            var conn = ctx.Database.GetDbConnection();
            var writable = readKeys && pk.All(c => c.P.PropertyInfo?.CanWrite == true || c.P.FieldInfo != null);
            for (int start = 0; start < rows.Count; start += Chunk)
            {
                var part = rows.GetRange(start, Math.Min(Chunk, rows.Count - start));
                using var batch = conn.CreateBatch();
                batch.Transaction = ctx.Database.CurrentTransaction?.GetDbTransaction();
                batch.Timeout = ctx.Database.GetCommandTimeout() ?? batch.Timeout;
                foreach (var row in part)
                {
                    var bc = batch.CreateBatchCommand();
                    bc.CommandText = stmt.Sql;
                    for (int i = 0; i < stmt.Params.Count; i++)
                    {
                        var c = stmt.Params[i];
                        bc.Parameters.Add(c.Map.CreateParameter(Factory, "p" + i, Value(c, row), c.P.IsNullable));
                    }
                    batch.BatchCommands.Add(bc);
                }
                if (!writable)
                {
                    batch.ExecuteNonQuery();
                    continue;
                }
                using var reader = batch.ExecuteReader();
                var index = 0;
                do
                {
                    while (reader.Read())
                    {
                        for (int k = 0; k < pk.Count; k++) SetKey(pk[k], part[index], reader.IsDBNull(k) ? null : reader.GetValue(k));
                    }
                    index++;
                }
                while (reader.NextResult());
            }
        }

        private static void SetKey(Col c, T row, object v)
        {
            if (v != null && c.Map.Converter != null)
            {
                v = c.Map.Converter.ConvertFromProvider(v);
            }
            var type = Nullable.GetUnderlyingType(c.P.ClrType) ?? c.P.ClrType;
            if (v != null && v.GetType() != type)
            {
                v = Convert.ChangeType(v, type);
            }
            if (c.P.PropertyInfo?.CanWrite == true)
            {
                c.P.PropertyInfo.SetValue(row, v);
            }
            else
            {
                c.P.FieldInfo.SetValue(row, v);
            }
        }
    }
}
