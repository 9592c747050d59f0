using System;
using System.Diagnostics;
using System.Reflection;
using Common.Helper;
using Common.Model;
using DbManager.DbOperatons;

// The settings are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SF.ItemsManager.Tests
{
    /// <summary>
    /// Fresh PostgreSQL databases for a test, and the master rows most documents need.
    /// </summary>
    public static class TestDatabase
    {
        public static string Server => Environment.GetEnvironmentVariable("SF_TEST_PG") ?? "Host=127.0.0.1;Port=5432;Username=sa";

        /// <summary>The server as a station's ServerConfig.AddressHO names it (host:port).</summary>
        public static string Address
        {
            get { var b = new Npgsql.NpgsqlConnectionStringBuilder(Server); return $"{b.Host}:{b.Port}"; }
        }

        /// <summary>Drops and recreates the database with the EF model; returns its connection string.</summary>
        public static string Create(string name)
        {
            var cs = $"{Server};Database={name}";
            using (var db = new DatabaseEntities("tests", cs, true))
                db.Database.EnsureDeleted();
            DatabaseEntities.EnsureSchema(cs);
            return cs;
        }

        /// <summary>A fresh branch database that DatabaseEntities' default constructors use.</summary>
        public static DatabaseEntities Branch(string name)
        {
            AppSettings.Set("BoConnectionString", Create(name));
            return new DatabaseEntities(false, 60);
        }

        /// <summary>A fresh head-office database that DatabaseEntities.HeadOffice() uses.</summary>
        public static DatabaseEntities HeadOffice(string name)
        {
            AppSettings.Set("HoConnectionString", Create(name));
            var login = new Npgsql.NpgsqlConnectionStringBuilder(Server);
            AppSettings.Set("HoDbUser", login.Username);
            AppSettings.Set("HoDbPassword", login.Password);
            return DatabaseEntities.HeadOffice();
        }
    }

    /// <summary>Master rows: an account, a VAT, a warehouse, a supplier and goods.</summary>
    public class Master
    {
        public AccountingAccounts Account;
        public VAT Vat;
        public Warehouses Warehouse;
        public Suppliers Supplier;

        public Master(DatabaseEntities db)
        {
            Account = db.AccountingAccounts.Add(new AccountingAccounts { AccountingAccount = "600", Description = "stock" }).Entity;
            db.SaveChanges();
            Vat = db.VAT.Add(new VAT { VatCode = "22", VatValue = 22, SubAccountingAccount = Account.ID }).Entity;
            Warehouse = db.Warehouses.Add(new Warehouses { Warehouse = "main", SubAccountingAccount = Account.ID }).Entity;
            Supplier = db.Suppliers.Add(new Suppliers { Society = "supplier", SubAccountingAccount = Account.ID }).Entity;
            db.SaveChanges();
        }

        public Items Item(DatabaseEntities db, string code, int type = 1)
        {
            var item = db.Items.Add(new Items { ItemCode = code, Description = code, Type = type, UM = 1, VAT = Vat.ID }).Entity;
            db.SaveChanges();
            return item;
        }

        public Documents Document(DatabaseEntities db, int type, params DocumentLines[] lines)
        {
            var doc = new Documents { Code = "D" + type, Type = type, Confirmed = true, Date = DateTime.Now.Ticks, WarehouseId = Warehouse.ID, SupplierId = Supplier.ID };
            foreach (var line in lines)
                doc.DocumentLines.Add(line);
            db.Documents.Add(doc);
            db.SaveChanges();
            return doc;
        }
    }

    /// <summary>
    /// Runs one of ItemsManager's jobs once, the way its loop calls it, for the rule tests; the job tests
    /// go through Start() and the loops instead.
    /// </summary>
    public static class Jobs
    {
        public static Server.SF_ItemsManager.ItemsManager Manager(ServerConfigModel config)
        {
            var manager = new Server.SF_ItemsManager.ItemsManager();
            typeof(Server.SF_ItemsManager.ItemsManager).GetField("_serverConfig", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, config);
            return manager;
        }

        public static object Run(Server.SF_ItemsManager.ItemsManager manager, string job, params object[] args)
        {
            var method = typeof(Server.SF_ItemsManager.ItemsManager).GetMethod(job, BindingFlags.Instance | BindingFlags.NonPublic, null,
                Array.ConvertAll(args, a => a.GetType()), null);
            try { return method.Invoke(manager, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>Polls until the condition holds or the time runs out.</summary>
        public static bool Within(int seconds, Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                if (condition()) return true;
                System.Threading.Thread.Sleep(250);
            }
            return condition();
        }
    }
}
