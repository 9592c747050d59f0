/*
 * Tests for the jobs that post open accounting ledger entries to their accounts and fidelity point
 * entries to their customers, each test in its own branch database from TestDatabase.Branch. One
 * test starts the whole ItemsManager and polls until both kinds of entry are handled. The other
 * two run a single named job through Jobs.Run, then run it again to show that nothing is applied
 * twice. Every read uses AsNoTracking, so the values come from the database and not from the
 * entities this context itself saved.
 */
using System;
using System.Linq;
using Common.Model;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace SF.ItemsManager.Tests
{
    public class AccountingFidelityJobTests
    {
        [Fact]
        public void Branch_loop_posts_a_supplier_invoice_to_its_account_and_fidelity_points_to_the_customer()
        {
            using var db = TestDatabase.Branch("sf_t7_job");
            db.ServerConfig.Add(new ServerConfig { ServerType = 1 });
            var master = new Master(db);
            // The supplier's sub-account starts at 5; the invoice total of 122 set below should be
            // added to it, giving the 127 asserted at the end.
            var account = Account(db, "400", 5);
            master.Supplier.SubAccountingAccount = account.ID;
            var customer = Customer(db, 2);
            var item = master.Item(db, "A");
            var invoice = master.Document(db, 3, new DocumentLines { LineType = 1, ItemId = item.ID, Quantity = 2, TotalLineNoVat = 100 });
            invoice.Total = 122;
            // A type 7 document with a type 22 line gives the customer 10 points, so 2 + 10 = 12
            // is expected.
            master.Document(db, 7, new DocumentLines { LineType = 22, CustomerID = customer.ID, Points = 10 });
            db.SaveChanges();

            var manager = new Server.SF_ItemsManager.ItemsManager();
            manager.Start();
            try
            {
                // Polls until the invoice's ledger entry is closed and a point entry is processed,
                // giving up at the limit of 40 passed to Jobs.Within.
                Assert.True(Jobs.Within(40, () => db.AccountingLeadgerEntry.AsNoTracking().Any(w => w.DocumentId == invoice.ID && w.Closed)
                    && db.PointFidelityLeadgerEntry.AsNoTracking().Any(w => w.Processed)));
            }
            finally
            {
                // Stopped in finally so the manager does not keep running when the wait fails.
                manager.Stop();
            }
            // The balances are read only after the loops have ended, so no pass still running can
            // change them.
            Assert.True(manager.WaitForLoops(30000));
            Assert.Equal(127, db.AccountingAccounts.AsNoTracking().Single(w => w.ID == account.ID).Value);
            Assert.Equal(12, db.Customers.AsNoTracking().Single(w => w.ID == customer.ID).Points);
        }

        [Fact]
        public void Open_accounting_entries_are_added_to_their_accounts_and_closed_closed_ones_are_left()
        {
            using var db = TestDatabase.Branch("sf_t7_accounting");
            var a = Account(db, "400", 10);
            var b = Account(db, "401", 0);
            db.AccountingLeadgerEntry.AddRange(
                Entry(a.ID, 7.5, false), Entry(a.ID, -2.5, false), Entry(b.ID, 4, false),
                Entry(b.ID, 100, true), Entry(a.ID + b.ID + 1, 9, false));
            db.SaveChanges();

            Jobs.Run(Jobs.Manager(new ServerConfigModel()), "processAccountingLeadgerEntry");

            var values = db.AccountingAccounts.AsNoTracking().OrderBy(o => o.ID).Select(s => s.Value).ToList();
            // Account a gets 10 + 7.5 - 2.5 = 15 and b gets 0 + 4 = 4, its already closed 100
            // being skipped. The order relies on a having the lower ID because it was saved first.
            Assert.Equal(new double[] { 15, 4 }, values);
            var entries = db.AccountingLeadgerEntry.AsNoTracking().OrderBy(o => o.ID).Select(s => s.Closed).ToList();
            // An entry for an account that does not exist stays open for a later pass.
            Assert.Equal(new[] { true, true, true, true, false }, entries);

            // A second pass posts nothing again.
            Jobs.Run(Jobs.Manager(new ServerConfigModel()), "processAccountingLeadgerEntry");
            Assert.Equal(values, db.AccountingAccounts.AsNoTracking().OrderBy(o => o.ID).Select(s => s.Value).ToList());
        }

        [Fact]
        public void Point_entries_load_and_unload_customer_points_once_and_are_marked_processed()
        {
            using var db = TestDatabase.Branch("sf_t7_points");
            var c = Customer(db, 20);
            var d = Customer(db, 0);
            // Type 3 entries add their quantity and type 4 entries subtract it: c gets 20 + 5 - 8
            // = 17, and d gets 0 + 4 = 4 with its already processed 50 left out.
            db.PointFidelityLeadgerEntry.AddRange(
                Points(c.ID, 3, 5, false), Points(c.ID, 4, 8, false), Points(d.ID, 3, 4, false),
                Points(d.ID, 3, 50, true), Points(null, 3, 1, false), Points(c.ID + d.ID + 1, 4, 1, false));
            db.SaveChanges();
            // Taken after the save, so the range check below needs an UpdateDate written at or
            // after this point.
            var before = DateTime.Now.Ticks;

            Jobs.Run(Jobs.Manager(new ServerConfigModel()), "processPointFidelityLeadgerEntry");

            var customers = db.Customers.AsNoTracking().OrderBy(o => o.ID).ToList();
            Assert.Equal(new double[] { 17, 4 }, customers.Select(s => s.Points));
            Assert.All(customers, x => Assert.InRange(x.UpdateDate, before, DateTime.Now.Ticks));
            // Entries without a customer are only marked; those of a missing customer stay pending.
            var processed = db.PointFidelityLeadgerEntry.AsNoTracking().OrderBy(o => o.ID).Select(s => s.Processed).ToList();
            Assert.Equal(new[] { true, true, true, true, true, false }, processed);

            // A second run must leave the points unchanged, so entries already processed are not
            // applied again.
            Jobs.Run(Jobs.Manager(new ServerConfigModel()), "processPointFidelityLeadgerEntry");
            Assert.Equal(new double[] { 17, 4 }, db.Customers.AsNoTracking().OrderBy(o => o.ID).Select(s => s.Points));
        }

        private static AccountingAccounts Account(DatabaseEntities db, string code, double value)
        {
            // Saved at once so that the generated ID is available for the entries and documents
            // that refer to the account.
            var account = db.AccountingAccounts.Add(new AccountingAccounts { AccountingAccount = code, Value = value }).Entity;
            db.SaveChanges();
            return account;
        }

        private static Customers Customer(DatabaseEntities db, double points)
        {
            // Saved at once like Account, so c.ID and d.ID exist before the point entries refer to
            // them.
            var customer = db.Customers.Add(new Customers { Customer = "C" + points, Points = points }).Entity;
            db.SaveChanges();
            return customer;
        }

        /// <summary>
        /// Built unsaved: the caller adds them in one AddRange and one SaveChanges, and the
        /// assertions expect their IDs to follow the argument order.
        /// </summary>
        private static AccountingLeadgerEntry Entry(long account, double value, bool closed) =>
            new AccountingLeadgerEntry { AccountingId = account, ValueLine = value, Closed = closed, EntryDate = DateTime.Now.Ticks };

        private static PointFidelityLeadgerEntry Points(long? customer, int type, double quantity, bool processed) =>
            new PointFidelityLeadgerEntry { CustomerId = customer, PointEntryType = type, Quantity = quantity, Processed = processed, EntryDate = DateTime.Now.Ticks };
    }
}
