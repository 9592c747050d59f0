/*
 * Tests the job that posts pending ItemValueLeadgerEntry rows to value stock, item cost, line and
 * document cost, and accounting. The first test lets Start's loop create and process entries from
 * real documents. The others seed entries through Entry and run processItemValueLeadgerEntries
 * once by reflection, with a head-office config. Good gives each item its own main group, whose
 * Divider the parent test relies on. OwnAccount gives the warehouse an account of its own, so its
 * accounting lines can be singled out.
 */
using System;
using System.Linq;
using Common.Enum;
using Common.Model;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace SF.ItemsManager.Tests
{
    public class ValueLedgerJobTests
    {
        [Fact]
        public void Branch_loop_values_a_purchase_then_a_sale_of_a_good()
        {
            using var db = TestDatabase.Branch("sf_t6_job");
            db.ServerConfig.Add(new ServerConfig { ServerType = 1 });
            var master = new Master(db);
            // The warehouse moves to account 610, so the accounting lines read at the end are only
            // the warehouse's.
            var stockAccount = OwnAccount(db, master);
            var item = Good(db, master, "G");
            // The supplier reference starts at 10 units priced 8, to be averaged with the
            // purchase.
            db.SuppliersReference.Add(new SuppliersReference { Item = item.ID, Supplier = master.Supplier.ID, AvgPrice = 8, LastPrice = 8, TotalQuantity = 10 });
            var buy = master.Document(db, 3, new DocumentLines { LineType = 1, ItemId = item.ID, Quantity = 10, TotalLineNoVat = 100 });
            // Dating the purchase a day back puts it before the sale, so the stock holds 10 units
            // worth 100 when the sale is valued.
            buy.Date = DateTime.Now.AddDays(-1).Ticks;
            db.SaveChanges();
            var sale = master.Document(db, 7, new DocumentLines { LineType = 8, ItemId = item.ID, Quantity = 4 });

            var manager = new Server.SF_ItemsManager.ItemsManager();
            manager.Start();
            try
            {
                // No entry is seeded here; the loop makes one for each document, and the wait ends
                // when both are processed.
                Assert.True(Jobs.Within(60, () => db.ItemValueLeadgerEntry.AsNoTracking().Count(w => w.Processed) == 2));
            }
            finally
            {
                manager.Stop();
            }
            Assert.True(manager.WaitForLoops(30000));

            var stock = db.ItemValueStocks.AsNoTracking().Single(w => w.ItemId == item.ID);
            // The purchase of 10 for 100 is 10 a unit. The sale takes out 4 x 10 = 40, leaving 6
            // units worth 60.
            Assert.Equal((6.0, 60.0), (stock.Quantity, stock.Value));
            var cost = db.ItemsCost.AsNoTracking().Single(w => w.ItemId == item.ID);
            Assert.Equal((10.0, 10.0, 10.0), (cost.AvgCost, cost.LastCost, cost.TotalQuantity));
            var reference = db.SuppliersReference.AsNoTracking().Single();
            // Last price is 100 / 10 = 10. The average is (10 x 8 + 10 x 10) / 20 = 9, over 20
            // units.
            Assert.Equal((10.0, 9.0, 20.0), (reference.LastPrice, reference.AvgPrice, reference.TotalQuantity));
            var saleLine = db.DocumentLines.AsNoTracking().Single(w => w.DocumentId == sale.ID);
            // The sale line's cost and the document's cost are both the 40 taken out, and the line
            // is closed.
            Assert.Equal((40.0, true), (saleLine.TotalCost, saleLine.Closed));
            Assert.Equal(40, db.Documents.AsNoTracking().Single(w => w.ID == sale.ID).TotalCost);
            var entries = db.AccountingLeadgerEntry.AsNoTracking().Where(w => w.AccountingId == stockAccount).OrderBy(o => o.ValueLine).Select(s => new { s.DocumentId, s.ValueLine }).ToArray();
            // Ordered by value, the lines are -40 for the sale and +100 for the purchase.
            Assert.Equal(new[] { new { DocumentId = sale.ID, ValueLine = -40.0 }, new { DocumentId = buy.ID, ValueLine = 100.0 } }, entries);
        }

        // Stock 10 units worth 100 unless given; a refused line stays pending and moves nothing. A return that
        // empties the stock at two decimals takes out its whole value.
        [Theory]
        [InlineData(EntryType.Sell, 4, 0, true, 6, 60)]
        [InlineData(EntryType.Sell, 12, 0, false, 10, 100)]
        [InlineData(EntryType.Sell, 1, 0, false, 0, 0, 0, 0)]
        [InlineData(EntryType.Settlement, 2, 0, true, 12, 120)]
        [InlineData(EntryType.NonConsumable, 5, 0, true, 15, 150)]
        [InlineData(EntryType.NonConsumable, 5, 30, true, 15, 130)]
        [InlineData(EntryType.Transfer, 5, 80, true, 15, 180)]
        [InlineData(EntryType.Transfer, 5, -1, false, 10, 100)]
        [InlineData(EntryType.NonConsumableReturn, 3, 0, true, 0.004, 0, 3.004, 10)]
        [InlineData(EntryType.NonConsumableReturn, 4, 0, false, 3, 10, 3, 10)]
        [InlineData(EntryType.RightConsumptionReturn, 4, 0, true, 6, 60)]
        [InlineData(EntryType.RightConsumptionReturn, 4, 0, false, 3, 30, 3, 30)]
        [InlineData(EntryType.SellNoItemStock, 2, 0, true, 12, 100)]
        [InlineData(EntryType.Regularization, 2, 0, false, 10, 100)]
        public void Stock_entry_types_move_value_stock_or_stay_pending(EntryType type, double quantity, double value, bool processed,
            double stockQuantity, double stockValue, double startQuantity = 10, double startValue = 100)
        {
            // A sale of 4 leaves 6 worth 60 at 10 each, while selling 12 from 10, or 1 from
            // nothing, is refused. A settlement, or a purchase with value 0, adds units at the
            // average of 10; a purchase of 30 or a transfer of 80 adds its own value. A return of
            // 3 from 3.004 leaves 0.004, zero at two decimals, so all 10 of value goes; a return
            // of 4 from 3 is refused. SellNoItemStock adds 2 units but no value.
            using var db = TestDatabase.Branch("sf_t6_dvdq");
            var master = new Master(db);
            var item = Good(db, master, "G");
            db.ItemValueStocks.Add(new ItemValueStocks { ItemId = item.ID, WarehouseId = master.Warehouse.ID, Quantity = startQuantity, Value = startValue });
            // Entry makes its own one-line sale document, whatever the entry type.
            var entry = Entry(db, master, item, type, quantity, value);

            Run();

            // A right-consumption return of 4 takes value out like a sale (100 to 60) and is
            // refused when only 3 units are held. A regularization stays pending.
            Assert.Equal(processed, db.ItemValueLeadgerEntry.AsNoTracking().Single(w => w.ID == entry.ID).Processed);
            var stock = db.ItemValueStocks.AsNoTracking().Single(w => w.ItemId == item.ID);
            Assert.Equal((stockQuantity, stockValue), (stock.Quantity, stock.Value));
            // Only purchases and transfers feed the item's cost.
            Assert.Equal(processed && (type == EntryType.NonConsumable || type == EntryType.Transfer), db.ItemsCost.Any(w => w.ItemId == item.ID));
        }

        // A service sold 4 times at a price of 122 with 22% VAT (100 net); last cost 0, list cost 9.
        [Theory]
        [InlineData(CostEnhancement.FixedCost, 7.456, 0, 7.46)]
        [InlineData(CostEnhancement.MarkupOnCost, 25, 0, 80)]
        [InlineData(CostEnhancement.PercentageOfPrice, 60, 0, 60)]
        [InlineData(CostEnhancement.MarginOnPrice, 30, 0, 70)]
        [InlineData(CostEnhancement.None, 0, 5, 5)]
        [InlineData(CostEnhancement.None, 0, 0, 9)]
        public void Service_cost_follows_its_cost_enhancement_rule(CostEnhancement rule, double param, double lastCost, double cost)
        {
            // Every case uses a net price of 122 / 1.22 = 100. Fixed 7.456 rounds to 7.46, and a
            // 25% markup on cost gives 100 / 1.25 = 80. Sixty percent of the price gives 60, and a
            // 30% margin gives 100 x 0.7 = 70. With no rule, the last cost of 5 is used, or the
            // list cost of 9 when the last cost is 0.
            using var db = TestDatabase.Branch("sf_t6_service");
            var master = new Master(db);
            // The VAT is set as a fraction here, 0.22 instead of Master's 22; Good's save stores
            // it.
            master.Vat.VatValue = 0.22;
            var item = Good(db, master, "S", (int)ItemsType.Service);
            item.CostEnhancement = (int)rule;
            item.CostEnhancementParam = param;
            db.ItemsCost.Add(new ItemsCost { ItemId = item.ID, WarehouseId = master.Warehouse.ID, LastCost = lastCost, ListCost = 9 });
            // A revenue entry for 4 units priced 122 each, with no value of its own.
            var entry = Entry(db, master, item, EntryType.Revenue, 4, 0, 122);

            Run();

            Assert.True(db.ItemValueLeadgerEntry.AsNoTracking().Single(w => w.ID == entry.ID).Processed);
            var line = db.DocumentLines.AsNoTracking().Single(w => w.ID == entry.DocumentLineId);
            // The line cost is 4 times the unit cost, compared at six decimals to absorb
            // floating-point error.
            Assert.Equal((Math.Round(4 * cost, 6), true), (Math.Round(line.TotalCost, 6), line.Closed));
            Assert.Equal(line.TotalCost, db.Documents.AsNoTracking().Single(w => w.ID == entry.DocumentId).TotalCost, 6);
        }

        [Fact]
        public void Production_item_consumes_its_materials_times_the_format_multiplier()
        {
            using var db = TestDatabase.Branch("sf_t6_production");
            var master = new Master(db);
            var stockAccount = OwnAccount(db, master);
            var dish = Good(db, master, "P", (int)ItemsType.Production);
            var flour = Good(db, master, "F");
            var eggs = Good(db, master, "E");
            // Flour is listed on two rows of 1.
            db.BillOfMaterials.Add(new BillOfMaterials { ItemId = dish.ID, ItemIdMaterials = flour.ID, MaterialType = (int)MaterialType.Static, Quantity = 1 });
            db.BillOfMaterials.Add(new BillOfMaterials { ItemId = dish.ID, ItemIdMaterials = flour.ID, MaterialType = (int)MaterialType.Static, Quantity = 1 });
            db.BillOfMaterials.Add(new BillOfMaterials { ItemId = dish.ID, ItemIdMaterials = eggs.ID, MaterialType = (int)MaterialType.Dinamic, Quantity = 0.5 });
            db.ItemValueStocks.Add(new ItemValueStocks { ItemId = flour.ID, WarehouseId = master.Warehouse.ID, Quantity = 10, Value = 100 });
            db.ItemValueStocks.Add(new ItemValueStocks { ItemId = eggs.ID, WarehouseId = master.Warehouse.ID, Quantity = 10, Value = 50 });
            // The format's StockMultiplier of 3 scales every material the dish consumes.
            var format = db.RestaurantFormats.Add(new RestaurantFormats { StockMultiplier = 3 }).Entity;
            db.SaveChanges();
            var entry = Entry(db, master, dish, EntryType.Sell, 1, 0, format: format.ID);

            Run();

            // flour: 1 x 3 x 2 = 6 units at 10; eggs: 1 x 3 x 0.5 = 1.5, rounded to 2 units at 5.
            var stocks = db.ItemValueStocks.AsNoTracking().OrderBy(o => o.ItemId).Select(s => new { s.ItemId, s.Quantity, s.Value }).ToArray();
            // Flour goes from 10 to 4 units, worth 100 - 60 = 40; eggs go from 10 to 8 units,
            // worth 50 - 10 = 40.
            Assert.Equal(new[] { new { ItemId = flour.ID, Quantity = 4.0, Value = 40.0 }, new { ItemId = eggs.ID, Quantity = 8.0, Value = 40.0 } }, stocks);
            var main = db.ItemValueLeadgerEntry.AsNoTracking().Single(w => w.ID == entry.ID);
            // The dish's entry is valued at the sum of its materials, 60 + 10 = 70, which is also
            // its line's cost.
            Assert.Equal((true, 70.0), (main.Processed, main.Value));
            Assert.Equal(70, db.DocumentLines.AsNoTracking().Single(w => w.ID == entry.DocumentLineId).TotalCost);
            // Each material gets its own processed entry, flagged BillOfMaterial and tied to the
            // dish's line.
            var materials = db.ItemValueLeadgerEntry.AsNoTracking().Where(w => w.BillOfMaterial).OrderBy(o => o.ItemId)
                .Select(s => new { s.ItemId, s.Quantity, s.Value, s.Processed, s.DocumentLineId }).ToArray();
            Assert.Equal(new[] { new { ItemId = flour.ID, Quantity = 6.0, Value = 60.0, Processed = true, entry.DocumentLineId }, new { ItemId = eggs.ID, Quantity = 2.0, Value = 10.0, Processed = true, entry.DocumentLineId } }, materials);
            // The warehouse account receives the two material movements, 10 and 60.
            Assert.Equal(new[] { 10.0, 60.0 }, db.AccountingLeadgerEntry.AsNoTracking().Where(w => w.AccountingId == stockAccount).Select(s => s.ValueLine).OrderBy(o => o).ToArray());
        }

        [Fact]
        public void Unconfirmed_line_gets_main_and_parent_entries_divided_by_their_group_divider()
        {
            using var db = TestDatabase.Branch("sf_t6_parent");
            var master = new Master(db);
            var parent = Good(db, master, "PARENT", divider: 4);
            var child = Good(db, master, "CHILD", divider: 2);
            child.ParentID = parent.ID;
            var undivided = Good(db, master, "UNDIVIDED", divider: 0);
            undivided.ParentID = parent.ID;
            // Both entries are unconfirmed purchases of 8 units worth 40.
            var entry = Entry(db, master, child, EntryType.NonConsumable, 8, 40, confirmed: false);
            var noMain = Entry(db, master, undivided, EntryType.NonConsumable, 8, 40, confirmed: false);

            Run();

            var added = db.ItemValueLeadgerEntry.AsNoTracking().Where(w => w.ID != entry.ID && w.ID != noMain.ID).OrderBy(o => o.ItemId).ThenBy(o => o.DocumentLineId)
                .Select(s => new { s.ItemId, s.DocumentLineId, s.Quantity, s.Value, s.EntryValueType, s.Processed }).ToArray();
            var purchase = (int)EntryType.NonConsumable;
            // The child's line gets a main entry of 8 / 2 = 4 units worth 40 / 2 = 20. Each line
            // gets a parent entry of 8 / 4 = 2 units worth 10. The item with divider 0 gets no
            // main entry.
            Assert.Equal(new[] {
                new { ItemId = parent.ID, entry.DocumentLineId, Quantity = 2.0, Value = 10.0, EntryValueType = purchase, Processed = true },
                new { ItemId = parent.ID, noMain.DocumentLineId, Quantity = 2.0, Value = 10.0, EntryValueType = purchase, Processed = true },
                new { ItemId = child.ID, entry.DocumentLineId, Quantity = 4.0, Value = 20.0, EntryValueType = purchase, Processed = true } }, added);
        }

        // The job reads 10000 entries a batch in date order and posts 2000 a run, then one a batch; the entry with
        // the lowest ID is dated last, so it falls outside the first batch. The one with the highest ID, on an
        // unconfirmed line, is read (and gets its main entry) in the first batch only.
        [Fact]
        public void Each_pending_entry_is_read_in_one_batch_of_a_run()
        {
            using var db = TestDatabase.Branch("sf_t6_batches");
            var master = new Master(db);
            var item = Good(db, master, "G");
            var line = master.Document(db, 7, new DocumentLines { LineType = 8, ItemId = item.ID, Quantity = 1 }).DocumentLines.Single();
            var date = DateTime.Now.Ticks;
            // There are 10001 entries on one item. Index 0 is dated 20000 ticks after the rest, so
            // it comes 10001st in date order, and only index 10000 sits on the document's line.
            db.ItemValueLeadgerEntry.AddRange(Enumerable.Range(0, 10001).Select(i => new ItemValueLeadgerEntry { ItemId = item.ID, DocumentId = 1,
                WarehouseId = master.Warehouse.ID, EntryValueType = (int)EntryType.NonConsumable, EntryDate = date + (i == 0 ? 20000 : i), Quantity = 1, Value = 1,
                DocumentLineId = i == 10000 ? line.ID : null }));
            db.SaveChanges();

            Run();

            var entries = db.ItemValueLeadgerEntry.AsNoTracking().OrderBy(o => o.ID).Select(s => s.Processed).ToList();
            // The lowest-ID entry, which lies past the first batch of 10000, was still processed
            // in the same run.
            Assert.True(entries[0]);
            // The line holds its own entry plus exactly one main entry, so no later batch expanded
            // it again.
            Assert.Equal(2, db.ItemValueLeadgerEntry.Count(w => w.DocumentLineId == line.ID));
        }

        private static void Run()
        {
            // The manager gets a head-office config through its private field before the private
            // job is invoked once; exceptions thrown inside the job surface unwrapped.
            var manager = Jobs.Manager(new ServerConfigModel { ServerType = ServerType.HO });
            Jobs.Run(manager, "processItemValueLeadgerEntries");
        }

        private static long OwnAccount(DatabaseEntities db, Master master)
        {
            // Account 610 is kept apart from Master's 600, which the VAT and the supplier also
            // use.
            var account = db.AccountingAccounts.Add(new AccountingAccounts { AccountingAccount = "610", Description = "warehouse" }).Entity;
            db.SaveChanges();
            master.Warehouse.SubAccountingAccount = account.ID;
            db.SaveChanges();
            return account.ID;
        }

        private static Items Good(DatabaseEntities db, Master master, string code, int type = 1, double divider = 1)
        {
            var item = master.Item(db, code, type);
            // Each item gets a new main group holding the divider.
            item.MainGroups = new ItemMainGroups { Divider = divider };
            db.SaveChanges();
            return item;
        }

        // A pending value entry on a line of its own sale document.
        private static ItemValueLeadgerEntry Entry(DatabaseEntities db, Master master, Items item, EntryType type, double quantity, double value,
            double price = 0, long format = 0, bool confirmed = true)
        {
            // The document has the sale type and one type-8 line carrying the price, format and
            // confirmed flag. The entry copies the document's date and its ids.
            var doc = master.Document(db, (int)DocumentType.Sell, new DocumentLines { LineType = 8, ItemId = item.ID, Quantity = quantity, PriceUnit = price, FormatId = format, Confirmed = confirmed });
            var entry = db.ItemValueLeadgerEntry.Add(new ItemValueLeadgerEntry { ItemId = item.ID, DocumentId = doc.ID, DocumentLineId = doc.DocumentLines.Single().ID, WarehouseId = master.Warehouse.ID,
                EntryValueType = (int)type, EntryDate = doc.Date, Quantity = quantity, Value = value }).Entity;
            db.SaveChanges();
            return entry;
        }
    }
}
