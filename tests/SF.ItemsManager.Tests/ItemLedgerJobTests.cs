/*
 * Seeds ledger entries, stock rows and lots directly into a per-test branch database, then runs
 * the items manager either as its started loops or as one named job pass. Afterwards it reads the
 * results back without tracking, so values the job wrote are seen. Entry, Stock and Lot each add
 * one row and save at once; Stocks, Lots and Processed are the readers the assertions compare
 * against. The tests pin down several rules: how entries change stock quantities and lot remains,
 * which entries stay unprocessed, how a kit sale spreads over its materials, and which items
 * voidQuantityToSellNoStock zeroes.
 */
using System;
using System.Linq;
using Common.Model;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace SF.ItemsManager.Tests
{
    /// <summary>processItemLeadgerEntries and voidQuantityToSellNoStock: item entries posted to stock and lots.</summary>
    public class ItemLedgerJobTests
    {
        /// <summary>
        /// Shared by every test; Entry pre-increments it, so each new entry gets an EntryDate one
        /// tick above the last one handed out.
        /// </summary>
        private static long tick = DateTime.Now.Ticks;

        private static ItemLeadgerEntry Entry(DatabaseEntities db, Master master, Items item, int entryType, double quantity,
            string lot = null, long? expiration = null, long? documentLineId = null)
        {
            var entry = db.ItemLeadgerEntry.Add(new ItemLeadgerEntry
            {
                ItemId = item.ID, WarehouseId = master.Warehouse.ID, SupplierId = master.Supplier.ID, EntryType = entryType,
                EntryDate = ++tick, Quantity = quantity, Lot = lot, Expirations = expiration, DocumentLineId = documentLineId
            }).Entity;
            // Saved at once so the returned entity carries its database ID, which Processed looks
            // up and KitSale links through DocumentLineId.
            db.SaveChanges();
            return entry;
        }

        private static ItemStocks Stock(DatabaseEntities db, Master master, Items item, double quantity)
        {
            var stock = db.ItemStocks.Add(new ItemStocks { ItemId = item.ID, WarehouseId = master.Warehouse.ID, Quantity = quantity }).Entity;
            db.SaveChanges();
            return stock;
        }

        private static ItemLotsAndExpirations Lot(DatabaseEntities db, Master master, Items item, string lot, long expiration, double remains)
        {
            // QuantityRemains starts equal to Quantity, so the lot begins with nothing taken from
            // it.
            var row = db.ItemLotsAndExpirations.Add(new ItemLotsAndExpirations
            {
                ItemId = item.ID, WarehouseId = master.Warehouse.ID, Lot = lot, Expiration = expiration, Quantity = remains, QuantityRemains = remains
            }).Entity;
            db.SaveChanges();
            return row;
        }

        /// <summary>
        /// Returns an array, so an assertion like new[] { 6d } also proves the item has exactly one
        /// stock row, and an empty array proves it has none. AsNoTracking materializes current
        /// database values instead of returning instances this context already tracks.
        /// </summary>
        private static double[] Stocks(DatabaseEntities db, Items item) =>
            db.ItemStocks.AsNoTracking().Where(w => w.ItemId == item.ID).Select(s => s.Quantity).ToArray();

        /// <summary>
        /// Ordered by ID so the sequence follows the order in which Lot inserted the rows.
        /// </summary>
        private static ItemLotsAndExpirations[] Lots(DatabaseEntities db, Items item) =>
            db.ItemLotsAndExpirations.AsNoTracking().Where(w => w.ItemId == item.ID).OrderBy(o => o.ID).ToArray();

        private static bool Processed(DatabaseEntities db, ItemLeadgerEntry entry) =>
            db.ItemLeadgerEntry.AsNoTracking().Single(w => w.ID == entry.ID).Processed;

        /// <summary>
        /// Runs one pass of the named job on a manager configured as head office, without starting
        /// its loops.
        /// </summary>
        private static void RunJob() =>
            Jobs.Run(Jobs.Manager(new ServerConfigModel { ServerType = Common.Enum.ServerType.HO }), "processItemLeadgerEntries");

        [Fact]
        public void Branch_loop_posts_a_purchase_then_a_sale_to_stock_and_lots()
        {
            using var db = TestDatabase.Branch("sf_t5_job");
            db.ServerConfig.Add(new ServerConfig { ServerType = 1 });
            var master = new Master(db);
            var good = master.Item(db, "G");
            // Entry type 3 of 10 in lot L1 expiring at 500; the assertions expect it to add 10 to
            // stock and open that lot.
            var purchase = Entry(db, master, good, 3, 10, "L1", 500);

            var manager = new Server.SF_ItemsManager.ItemsManager();
            // The started loops are awaited by polling with Jobs.Within rather than read straight
            // away.
            manager.Start();
            try
            {
                Assert.True(Jobs.Within(30, () => Processed(db, purchase)));
                Assert.Equal(new[] { 10d }, Stocks(db, good));
                // The sale is created only after the purchase is processed, so the two are posted
                // in that order.
                var sale = Entry(db, master, good, 1, 4);
                Assert.True(Jobs.Within(30, () => Processed(db, sale)));
            }
            finally
            {
                // Stopped in finally so a failed assertion does not leave the loops running
                // against the database.
                manager.Stop();
            }
            // Waits up to 30000 for the loops to end before the final state is read.
            Assert.True(manager.WaitForLoops(30000));

            Assert.Equal(new[] { 6d }, Stocks(db, good));
            var lot = Assert.Single(Lots(db, good));
            // The sale of 4 takes 10 down to 6 in stock and in the lot's remains, while Quantity
            // keeps the 10 received and the lot stays open.
            Assert.Equal(("L1", 500L, 10d, 6d, false), (lot.Lot, lot.Expiration, lot.Quantity, lot.QuantityRemains, lot.Closed));
        }

        // A kit of flour (static, 0.5 on two rows) and eggs (dinamic, 0.3), sold twice on a format of 3.
        private static (Items kit, Items flour, Items egg, DocumentLines line, ItemLeadgerEntry sale) KitSale(DatabaseEntities db, Master master)
        {
            var kit = master.Item(db, "K", 4);
            var flour = master.Item(db, "F");
            var egg = master.Item(db, "E");
            db.BillOfMaterials.AddRange(
                new BillOfMaterials { ItemId = kit.ID, ItemIdMaterials = flour.ID, MaterialType = 1, Quantity = 0.25 },
                new BillOfMaterials { ItemId = kit.ID, ItemIdMaterials = flour.ID, MaterialType = 1, Quantity = 0.25 },
                new BillOfMaterials { ItemId = kit.ID, ItemIdMaterials = egg.ID, MaterialType = 2, Quantity = 0.3 });
            // The sale quantity of 2 is scaled by StockMultiplier 3 before the bill-of-materials
            // quantities apply.
            var format = db.RestaurantFormats.Add(new RestaurantFormats { StockMultiplier = 3 }).Entity;
            db.SaveChanges();
            var line = new DocumentLines { LineType = 1, ItemId = kit.ID, Quantity = 2, FormatId = format.ID };
            master.Document(db, 7, line);
            // The sale entry is linked to the document line, which carries the format and so the
            // multiplier.
            return (kit, flour, egg, line, Entry(db, master, kit, 1, 2, documentLineId: line.ID));
        }

        [Fact]
        public void A_kit_posts_its_static_and_dinamic_materials_times_the_format_multiplier()
        {
            using var db = TestDatabase.Branch("sf_t5_kit");
            var master = new Master(db);
            var (kit, flour, egg, line, sale) = KitSale(db, master);

            RunJob();

            // 2 sold x 3 per format: flour 6 x 0.5 = 3; eggs 6 x 0.3 = 1.8, rounded to 2.
            Assert.True(Processed(db, sale));
            // The kit itself gets no stock row; only its materials are moved.
            Assert.Empty(Stocks(db, kit));
            Assert.Equal(new[] { -3d }, Stocks(db, flour));
            Assert.Equal(new[] { -2d }, Stocks(db, egg));
            // Each material movement is expected as its own ledger entry flagged BillOfMaterial,
            // and flour's two rows of 0.25 come out as a single entry of 3.
            var boms = db.ItemLeadgerEntry.AsNoTracking().Where(w => w.BillOfMaterial).OrderBy(o => o.ItemId).ToArray();
            Assert.Equal(new[] { (flour.ID, 3d), (egg.ID, 2d) }, boms.Select(s => (s.ItemId, s.Quantity)));
            // Each generated entry is already processed, has entry type 1 like the sale, and keeps
            // the sale's document line.
            Assert.All(boms, b => Assert.True(b.Processed && b.EntryType == 1 && b.DocumentLineId == line.ID));
        }

        [Fact]
        public void Without_negative_stock_a_kit_short_of_one_material_moves_nothing_and_stays_pending()
        {
            using var db = TestDatabase.Branch("sf_t5_kit_short");
            var master = new Master(db);
            var (_, flour, egg, _, sale) = KitSale(db, master);
            Stock(db, master, flour, 10);
            Stock(db, master, egg, 1);
            var manager = Jobs.Manager(new ServerConfigModel { ServerType = Common.Enum.ServerType.HO });
            // Private field set by reflection so the pass runs with negative stock disallowed.
            typeof(Server.SF_ItemsManager.ItemsManager).GetField("_canNegativeQuantity", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(manager, false);

            Jobs.Run(manager, "processItemLeadgerEntries");

            Assert.False(Processed(db, sale));
            // Eggs need 2 but only 1 is in stock, so flour's 10 is left untouched as well: the
            // sale moves all materials or none.
            Assert.Equal((10d, 1d), (Stocks(db, flour).Single(), Stocks(db, egg).Single()));
            Assert.False(db.ItemLeadgerEntry.Any(w => w.BillOfMaterial));
        }

        [Fact]
        public void Lots_cover_negative_stock_and_sales_take_the_earliest_expiration_first()
        {
            using var db = TestDatabase.Branch("sf_t5_lots");
            var master = new Master(db);
            var owed = master.Item(db, "O");
            // One item per case: O owes 4 when 10 arrive, S owes 10 when only 4 arrive, A sells 6
            // from lots expiring at 200 and 100, and N is already at -1 with an open lot of 4 when
            // 2 are sold.
            Stock(db, master, owed, -4);
            Entry(db, master, owed, 3, 10, "L1", 100);
            var shortItem = master.Item(db, "S");
            Stock(db, master, shortItem, -10);
            Entry(db, master, shortItem, 3, 4, "L2", 100);
            var aged = master.Item(db, "A");
            Stock(db, master, aged, 8);
            Lot(db, master, aged, "late", 200, 5);
            Lot(db, master, aged, "early", 100, 3);
            Entry(db, master, aged, 1, 6);
            var overdrawn = master.Item(db, "N");
            Stock(db, master, overdrawn, -1);
            Lot(db, master, overdrawn, "stale", 100, 4);
            Entry(db, master, overdrawn, 1, 2);

            RunJob();

            // O: -4 + 10 = 6, and the 4 owed are taken from the new lot, leaving 6 of its 10 open.
            Assert.Equal(new[] { 6d }, Stocks(db, owed));
            var covered = Assert.Single(Lots(db, owed));
            Assert.Equal((10d, 6d, false), (covered.Quantity, covered.QuantityRemains, covered.Closed));
            // S: -10 + 4 = -6, and the whole lot goes to the debt, so it ends at 0 and closed.
            Assert.Equal(new[] { -6d }, Stocks(db, shortItem));
            var used = Assert.Single(Lots(db, shortItem));
            Assert.Equal((4d, 0d, true), (used.Quantity, used.QuantityRemains, used.Closed));
            // A: 8 - 6 = 2; the lot expiring at 100 gives all 3 and closes, then the one at 200
            // gives 3 and keeps 2, although it was inserted first.
            Assert.Equal(new[] { 2d }, Stocks(db, aged));
            Assert.Equal(new[] { ("late", 2d, false), ("early", 0d, true) }, Lots(db, aged).Select(s => (s.Lot, s.QuantityRemains, s.Closed)));
            // A sale on stock that is already negative closes every open lot at zero.
            Assert.Equal(new[] { -3d }, Stocks(db, overdrawn));
            // N: -1 - 2 = -3, and the lot's 4 are not drawn on.
            Assert.Equal((0d, true), Lots(db, overdrawn).Select(s => (s.QuantityRemains, s.Closed)).Single());
        }

        [Fact]
        public void A_service_moves_stock_only_for_sales_and_returns()
        {
            using var db = TestDatabase.Branch("sf_t5_service");
            var master = new Master(db);
            var service = master.Item(db, "V", 5);
            // Type 1 is expected to lower the service's stock by 2, while type 3 is processed
            // without adding its 5.
            var sale = Entry(db, master, service, 1, 2);
            var purchase = Entry(db, master, service, 3, 5);

            RunJob();

            Assert.True(Processed(db, sale) && Processed(db, purchase));
            Assert.Equal(new[] { -2d }, Stocks(db, service));
        }

        [Fact]
        public void Negative_quantities_unknown_item_and_entry_types_stay_unprocessed()
        {
            using var db = TestDatabase.Branch("sf_t5_unprocessed");
            var master = new Master(db);
            var good = master.Item(db, "G");
            var odd = master.Item(db, "X", 9);
            // A negative quantity, entry type 10, an item created with 9, and a valid type 3 of 1;
            // only the last is expected to be processed.
            var negative = Entry(db, master, good, 3, -3);
            var unknownEntry = Entry(db, master, good, 10, 3);
            var unknownItem = Entry(db, master, odd, 3, 3);
            var posted = Entry(db, master, good, 3, 1);

            RunJob();

            Assert.False(Processed(db, negative) || Processed(db, unknownEntry) || Processed(db, unknownItem));
            Assert.True(Processed(db, posted));
            Assert.Equal(new[] { 1d }, Stocks(db, good));
            // The item that could not be posted gets no stock row at all.
            Assert.Empty(Stocks(db, odd));
        }

        [Fact]
        public void Void_zeroes_the_stock_of_sale_only_products_only()
        {
            using var db = TestDatabase.Branch("sf_t5_void");
            var master = new Master(db);
            var product = master.Item(db, "P", 1);
            var labor = master.Item(db, "L", 2);
            Stock(db, master, product, 5);
            Stock(db, master, labor, 5);
            var manager = Jobs.Manager(new ServerConfigModel { ServerType = Common.Enum.ServerType.HO });
            typeof(Server.SF_ItemsManager.ItemsManager).GetField("_dbItems", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(manager, new DbManager.Interfaces.DbItems());

            Jobs.Run(manager, "voidQuantityToSellNoStock");

            // Both items start at 5; only the one created with 1 is zeroed.
            Assert.Equal(new[] { 0d }, Stocks(db, product));
            Assert.Equal(new[] { 5d }, Stocks(db, labor));
        }
    }
}
