/*
 * Runs the document job processDocManager on a branch database and checks what it posts. Each test
 * builds items and documents through Master with lines made by L, calls Run with an optional
 * ServerConfigModel, and reads the item, value, accounting and point ledgers back through Items,
 * Values, Accounts and Points. Items, Values and Points return ordinally sorted strings, so one
 * document's ledger compares as a single array. Line reads with AsNoTracking, so assertions see
 * what the job saved, not the entities the test still tracks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Enum;
using Common.Model;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace SF.ItemsManager.Tests
{
    // processDocManager. Entries read "item[@warehouse] type quantity [value]", sorted; warehouse 1 is the master's.
    public class DocumentJobTests
    {
        /// <summary>
        /// Uses the real loop instead of Run; the ServerConfig row gives the database
        /// ServerType.HO.
        /// </summary>
        [Fact]
        public void Branch_loop_confirms_a_supplier_invoice_and_a_sell_cash_document()
        {
            using var db = TestDatabase.Branch("sf_t4_job");
            db.ServerConfig.Add(new ServerConfig { ServerType = (int)ServerType.HO });
            var m = new Master(db);
            var a = m.Item(db, "A");
            var customer = Customer(db, m);
            // Quantity 2 posts as A 3 2, and Total 24.4 becomes one accounting entry on the master
            // account.
            var invoice = m.Document(db, 3, L(1, a, 2, 20));
            invoice.Total = 24.4;
            // The sale posts A 1 1, and the points line gives the customer 4 points under type 3.
            var sell = m.Document(db, 7, L(8, a, 1, cost: 3), new DocumentLines { LineType = 22, CustomerID = customer.ID, Points = 4 });
            db.SaveChanges();

            var manager = new Server.SF_ItemsManager.ItemsManager();
            manager.Start();
            // Polls until every line is confirmed and a points entry exists; done is asserted only
            // after the loops have ended.
            var done = Jobs.Within(60, () => db.DocumentLines.AsNoTracking().All(w => w.Confirmed) && db.PointFidelityLeadgerEntry.AsNoTracking().Any());
            manager.Stop();
            Assert.True(manager.WaitForLoops(30000));
            Assert.True(done);

            Assert.Equal(new[] { "A 3 2" }, Items(db, invoice.ID));
            Assert.Equal($"{invoice.ID} {m.Account.ID} 24.4", Accounts(db));
            Assert.Equal(new[] { "A 1 1" }, Items(db, sell.ID));
            Assert.Equal(new[] { $"{customer.ID} 3 4" }, Points(db, sell.ID));
        }

        // A (kg): 5.5 counted + 1 from component C (3 x 0.4 of a material, kept whole); stock 10 less later movements
        // (+4, -1) is 7 on the count date: gap -0.5. B: 2 on no stock, gap +2. D (stock 3, no line): only a full count.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Inventory_posts_the_count_and_the_signed_gap_to_the_stock_on_the_count_date(bool partial)
        {
            using var db = TestDatabase.Branch("sf_t4_inventory");
            var m = new Master(db);
            var a = m.Item(db, "A");
            a.UM = (int)UMs.Kg;
            var b = m.Item(db, "B");
            var c = m.Item(db, "C", (int)ItemType.Component);
            var d = m.Item(db, "D");
            // Three C at 0.4 each is 1.2 of A, counted as 1, so A's count is 5.5 + 1 = 6.5.
            db.BillOfMaterials.Add(new BillOfMaterials { ItemId = c.ID, ItemIdMaterials = a.ID, MaterialType = (int)MaterialType.Material, Quantity = 0.4 });
            db.ItemStocks.AddRange(new ItemStocks { ItemId = a.ID, WarehouseId = m.Warehouse.ID, Quantity = 10 },
                new ItemStocks { ItemId = d.ID, WarehouseId = m.Warehouse.ID, Quantity = 3 });
            var date = new DateTime(2024, 1, 1).Ticks;
            // Only movements after the count date are undone: +4 (type 3) and -1 (type 1) at date
            // + 1 give 10 - 4 + 1 = 7; the 100 at date - 1 is before the date and ignored.
            foreach (var (type, qty, when) in new[] { (3, 4.0, date + 1), (1, 1.0, date + 1), (3, 100.0, date - 1) })
                db.ItemLeadgerEntry.Add(new ItemLeadgerEntry { DocumentId = 999, ItemId = a.ID, WarehouseId = m.Warehouse.ID, EntryType = type, Quantity = qty, EntryDate = when });
            // A later purchase in another warehouse leaves this count alone.
            var other = db.Warehouses.Add(new Warehouses { Warehouse = "other", SubAccountingAccount = m.Account.ID }).Entity;
            db.SaveChanges();
            // Added after SaveChanges, so other.ID is the stored id; a movement in another
            // warehouse changes nothing here.
            db.ItemLeadgerEntry.Add(new ItemLeadgerEntry { DocumentId = 999, ItemId = a.ID, WarehouseId = other.ID, EntryType = 3, Quantity = 50, EntryDate = date + 1 });
            var lineA = L(1, a, 5.5, price: 2);
            var lineC = L(2, c, 3);
            var doc = m.Document(db, 1, lineA, L(1, b, 2, price: 3), lineC);
            doc.Date = date;
            // A partial count touches only counted items; a full one also counts D at 0 and posts
            // its loss of 3.
            doc.PartialInventory = partial;
            db.SaveChanges();

            Run();

            var full = partial ? new string[0] : new[] { "D 10 0", "D 5 3" };
            // A's gap of -0.5 posts 0.5 under type 5 and B's +2 posts 2 under type 4: the sign
            // picks the type and the quantity is absolute.
            Assert.Equal(new[] { "A 10 6.5", "A 5 0.5", "B 10 2", "B 4 2" }.Concat(full), Items(db, doc.ID));
            // Values are quantity times PriceUnit: 6.5 x 2 = 13, 0.5 x 2 = 1, 2 x 3 = 6; D has no
            // price, so 0.
            Assert.Equal(new[] { "A 10 6.5 13", "A 5 0.5 1", "B 10 2 6", "B 4 2 6" }.Concat(full.Select(s => s + " 0")), Values(db, doc.ID));
            // The C line posts nothing of its own and stays unconfirmed.
            Assert.True(Line(db, lineA).Confirmed && !Line(db, lineC).Confirmed);
        }

        [Fact]
        public void Packing_slips_post_quantities_only_and_documents_with_all_lines_closed_are_closed()
        {
            using var db = TestDatabase.Branch("sf_t4_packing");
            var m = new Master(db);
            var (a, b) = (m.Item(db, "A"), m.Item(db, "B"));
            var heading = L(4, null, 1, 5);
            var packing = L(7, null, 1);
            // Line types 1 and 3 post entry type 3, and type 2 posts type 6.
            var supp = m.Document(db, 2, L(1, a, 3), L(2, b, 2), L(3, a, 1), heading, packing);
            var custHeading = L(4, null, 1);
            // Line types 8 and 10 post entry type 1, type 9 posts type 7, and the type 11 line
            // posts nothing.
            var cust = m.Document(db, 4, L(8, a, 4), L(9, b, 5), L(10, a, 6), L(11, null, 0), custHeading);
            var closed = L(1, a, 7);
            closed.Closed = true;
            // The only line is already closed, so the document is closed and posts nothing.
            var done = m.Document(db, 2, closed);

            Run();

            Assert.Equal(new[] { "A 3 1", "A 3 3", "B 6 2" }, Items(db, supp.ID));
            Assert.Equal(new[] { "A 1 4", "A 1 6", "B 7 5" }, Items(db, cust.ID));
            // No value entries are written for any of the documents.
            Assert.Empty(db.ItemValueLeadgerEntry.AsNoTracking());
            Assert.True(Line(db, heading).Closed && Line(db, heading).Confirmed);
            // The supplier-side heading is closed and confirmed, while the packing line and the
            // customer-side heading stay unconfirmed.
            Assert.False(Line(db, packing).Confirmed || Line(db, custHeading).Confirmed);
            Assert.True(db.DocumentLines.AsNoTracking().Where(w => w.LineType == 11).All(w => w.Closed && w.Confirmed));
            Assert.True(db.Documents.AsNoTracking().Single(w => w.ID == done.ID).Closed);
            Assert.Empty(Items(db, done.ID));
        }

        // Heading costs (5 on the invoice, 2 on the slip) spread over the item totals: invoice base 20 + 10 (packing line).
        // A: 20 + 5 * 20/30; slip line B: 10 + 5 * 10/30 + 2. The slip's quantities were posted by the slip itself.
        [Theory]
        [InlineData(true, "A 3 2 23.33", "B 3 4 13.67")]
        [InlineData(false, "A 3 2 20", "B 3 4 10")]
        public void Supplier_invoice_values_its_lines_and_packing_slips_with_heading_costs_spread(bool breakdown, string lineA, string slipB)
        {
            using var db = TestDatabase.Branch("sf_t4_suppinvoice");
            var m = new Master(db);
            var (a, b) = (m.Item(db, "A"), m.Item(db, "B"));
            var slipHeading = L(4, null, 1, 2, done: true);
            // The slip's lines are already confirmed, so its B quantity is not posted again; only
            // its value comes through the invoice.
            var slip = m.Document(db, 2, L(1, b, 4, 10, done: true), slipHeading);
            var heading = L(4, null, 1, 5);
            var invoice = m.Document(db, 3, L(1, a, 2, 20), heading, L(7, null, 1, 10));
            // This reference is what brings the slip's line and heading into the invoice's
            // valuation.
            invoice.DocumentLines.Single(w => w.LineType == 7).RefDocId = slip.ID;
            invoice.Total = 40;
            db.SaveChanges();

            // Without breakdown the values stay at the bare line totals, 20 and 10.
            Run(new ServerConfigModel { BreakdownBuyCosts = breakdown });

            Assert.Equal(new[] { "A 3 2" }, Items(db, invoice.ID));
            Assert.Equal(new[] { lineA, slipB }, Values(db, invoice.ID));
            // One accounting entry for Total 40, on the supplier's sub-account.
            Assert.Equal($"{invoice.ID} {m.Supplier.SubAccountingAccount} 40", Accounts(db));
            Assert.True(db.Documents.AsNoTracking().Single(w => w.ID == slip.ID).Associated);
            Assert.True(Line(db, slipHeading).Closed && Line(db, heading).Closed);
            Assert.True(db.DocumentLines.AsNoTracking().Where(w => w.DocumentId == invoice.ID).All(w => w.Confirmed));
        }

        [Fact]
        public void Customer_invoice_posts_sales_returns_and_gifts_and_values_its_packing_slip()
        {
            using var db = TestDatabase.Branch("sf_t4_custinvoice");
            var m = new Master(db);
            var (a, b) = (m.Item(db, "A"), m.Item(db, "B"));
            var customer = Customer(db, m);
            var slipComment = L(11, null, 0, done: true);
            var slip = m.Document(db, 4, L(8, b, 1, cost: 2, done: true), L(13, b, 1, cost: 1.5, done: true), L(14, b, 3, cost: 0.5, done: true), slipComment);
            // Values are absolute costs: the -4 on the sale posts 4; type 13 posts entry type 2,
            // and type 14 posts type 1 for both quantity and value.
            var invoice = m.Document(db, 5, L(8, a, 2, cost: -4), L(13, a, 1, cost: 2), L(14, a, 1, cost: 1), L(12, null, 0));
            // The type 12 line links the slip, whose three lines are valued through this invoice
            // but not posted again as quantities.
            invoice.DocumentLines.Single(w => w.LineType == 12).RefDocId = slip.ID;
            invoice.CustomerId = customer.ID;
            invoice.Total = 30;
            db.SaveChanges();

            Run();

            Assert.Equal(new[] { "A 1 1", "A 1 2", "A 2 1" }, Items(db, invoice.ID));
            Assert.Equal(new[] { "A 1 1 1", "A 1 2 4", "A 2 1 2", "B 1 1 2", "B 1 3 0.5", "B 2 1 1.5" }, Values(db, invoice.ID));
            // The accounting entry for Total 30 goes to the customer's CustomerAccount.
            Assert.Equal($"{invoice.ID} {customer.CustomerAccount} 30", Accounts(db));
            Assert.True(db.Documents.AsNoTracking().Single(w => w.ID == slip.ID).Associated);
            Assert.True(Line(db, slipComment).Closed);
            Assert.True(db.DocumentLines.AsNoTracking().Where(w => w.DocumentId == invoice.ID).All(w => w.Confirmed));
        }

        [Fact]
        public void Warehouse_adjustment_posts_gains_losses_and_a_transfer_pair_to_the_destination()
        {
            using var db = TestDatabase.Branch("sf_t4_adjustment");
            var m = new Master(db);
            var (a, b) = (m.Item(db, "A"), m.Item(db, "B"));
            var two = db.Warehouses.Add(new Warehouses { Warehouse = "two", SubAccountingAccount = m.Account.ID }).Entity;
            db.SaveChanges();
            var note = L(11, null, 0);
            // Type 15 posts type 4 valued at its total 5, and type 16 posts type 5 at its cost 3;
            // type 17 posts type 5 at cost 6 here and type 4 at total 8 in the destination.
            var doc = m.Document(db, 6, L(15, a, 1, 5, 3), L(16, a, 2, 5, 3), L(17, b, 4, 8, 6), note);
            doc.WarehouseDestinationID = two.ID;
            db.SaveChanges();

            Run();

            Assert.Equal(new[] { "A 4 1", "A 5 2", "B 5 4", $"B@{two.ID} 4 4" }, Items(db, doc.ID));
            Assert.Equal(new[] { "A 4 1 5", "A 5 2 3", "B 5 4 6", $"B@{two.ID} 4 4 8" }, Values(db, doc.ID));
            Assert.True(Line(db, note).Closed);
            Assert.True(db.DocumentLines.AsNoTracking().All(w => w.Confirmed));
        }

        // With SellImportAutoConfirm the lines of unconfirmed sell-cash documents are posted too.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Sell_cash_posts_sales_returns_and_signed_fidelity_points(bool autoConfirm)
        {
            using var db = TestDatabase.Branch("sf_t4_sellcash");
            var m = new Master(db);
            var (a, b) = (m.Item(db, "A"), m.Item(db, "B"));
            var customer = Customer(db, m);
            // A type 20 line with total -1 and cost 4, and a comment with cost 1: both must end
            // closed, confirmed and with TotalCost 0.
            var disc = L(20, null, 0, -1, 4);
            var comment = L(11, null, 0, cost: 1);
            // Points 5 post under type 3, -2 posts 2 under type 4, and 0 posts nothing.
            DocumentLines P(double points) => new DocumentLines { LineType = 22, CustomerID = customer.ID, Points = points };
            // Values are absolute: cost -3 posts 3; type 13 posts entry type 2, and type 18 posts
            // type 7.
            var doc = m.Document(db, 7, L(8, a, 2, cost: -3), L(13, a, 1, cost: 1.5), L(18, a, 1, cost: 1), disc, comment, P(5), P(-2), P(0));
            var pending = L(8, b, 1, cost: 2);
            var open = m.Document(db, 7, pending);
            // Without SellImportAutoConfirm this unconfirmed document's line neither posts nor
            // becomes confirmed.
            open.Confirmed = false;
            db.SaveChanges();

            Run(new ServerConfigModel { SellImportAutoConfirm = autoConfirm });

            Assert.Equal(new[] { "A 1 2", "A 2 1", "A 7 1" }, Items(db, doc.ID));
            Assert.Equal(new[] { "A 1 2 3", "A 2 1 1.5", "A 7 1 1" }, Values(db, doc.ID));
            Assert.Equal(new[] { $"{customer.ID} 3 5", $"{customer.ID} 4 2" }, Points(db, doc.ID));
            Assert.True(new[] { Line(db, disc), Line(db, comment) }.All(w => w.Closed && w.Confirmed && w.TotalCost == 0));
            Assert.Equal(autoConfirm ? new[] { "B 1 1" } : new string[0], Items(db, open.ID));
            Assert.Equal(autoConfirm ? new[] { "B 1 1 2" } : new string[0], Values(db, open.ID));
            Assert.Equal(autoConfirm, Line(db, pending).Confirmed);
        }

        // A document without a warehouse or with a missing packing slip stops the pass: nothing of it is saved.
        [Theory]
        [InlineData(6, 15)]
        [InlineData(3, 7)]
        [InlineData(5, 12)]
        public void A_refused_document_saves_nothing_of_the_pass(int docType, int lineType)
        {
            using var db = TestDatabase.Branch("sf_t4_refused");
            var m = new Master(db);
            var a = m.Item(db, "A");
            // A valid document in the same pass, which must post nothing either.
            m.Document(db, 7, L(8, a, 1, cost: 2));
            // Each case has one defect: type 6 loses its warehouse, and types 3 and 5 get a type 7
            // or 12 line with no RefDocId.
            var bad = m.Document(db, docType, L(lineType, a, 1, 1, 1));
            if (docType == 6) bad.WarehouseId = null;
            db.SaveChanges();

            Run();

            Assert.Empty(db.ItemLeadgerEntry.AsNoTracking());
            Assert.Empty(db.ItemValueLeadgerEntry.AsNoTracking());
            // Every line, including those of the valid document, is still unconfirmed with
            // UpdateDate 0.
            Assert.True(db.DocumentLines.AsNoTracking().All(w => !w.Confirmed && w.UpdateDate == 0));
        }

        /// <summary>
        /// A new manager per call, with a default config when none is given, running
        /// processDocManager once.
        /// </summary>
        private static void Run(ServerConfigModel config = null) => Jobs.Run(Jobs.Manager(config ?? new ServerConfigModel()), "processDocManager");

        /// <summary>
        /// total fills both TotalLine and TotalLineNoVat, a null item leaves ItemId null, and done
        /// marks the line Confirmed before the run.
        /// </summary>
        private static DocumentLines L(int type, Items item, double qty, double total = 0, double cost = 0, double price = 0, bool done = false) =>
            new DocumentLines { LineType = type, ItemId = item?.ID, Quantity = qty, TotalLine = total, TotalLineNoVat = total, TotalCost = cost, PriceUnit = price, Confirmed = done };

        private static Customers Customer(DatabaseEntities db, Master m)
        {
            // The customer's CustomerAccount is the master account, and the accounting check for
            // customer invoices expects it.
            var customer = db.Customers.Add(new Customers { Customer = "c", CustomerAccount = m.Account.ID }).Entity;
            db.SaveChanges();
            return customer;
        }

        private static DocumentLines Line(DatabaseEntities db, DocumentLines line) => db.DocumentLines.AsNoTracking().Single(w => w.ID == line.ID);

        private static string[] Items(DatabaseEntities db, long doc) => Sorted(db.ItemLeadgerEntry.AsNoTracking().Include(i => i.Items)
            .Where(w => w.DocumentId == doc).AsEnumerable().Select(s => $"{s.Items.ItemCode}{At(s.WarehouseId)} {s.EntryType} {s.Quantity}"));

        /// <summary>
        /// Same as Items with the value type and the value appended.
        /// </summary>
        private static string[] Values(DatabaseEntities db, long doc) => Sorted(db.ItemValueLeadgerEntry.AsNoTracking().Include(i => i.Items)
            .Where(w => w.DocumentId == doc).AsEnumerable().Select(s => $"{s.Items.ItemCode}{At(s.WarehouseId)} {s.EntryValueType} {s.Quantity} {s.Value}"));

        /// <summary>
        /// Not filtered by document: one string of every accounting entry, in the order the
        /// database returns them.
        /// </summary>
        private static string Accounts(DatabaseEntities db) => string.Join("; ", db.AccountingLeadgerEntry.AsNoTracking().AsEnumerable()
            .Select(s => $"{s.DocumentId} {s.AccountingId} {s.ValueLine}"));

        private static string[] Points(DatabaseEntities db, long doc) => Sorted(db.PointFidelityLeadgerEntry.AsNoTracking()
            .Where(w => w.DocumentId == doc).AsEnumerable().Select(s => $"{s.CustomerId} {s.PointEntryType} {s.Quantity}"));

        private static string At(long warehouse) => warehouse == 1 ? "" : "@" + warehouse;

        /// <summary>
        /// An ordinal sort gives a fixed order, whatever order the database returns and whatever
        /// the culture.
        /// </summary>
        private static string[] Sorted(IEnumerable<string> rows) => rows.OrderBy(o => o, StringComparer.Ordinal).ToArray();
    }
}
