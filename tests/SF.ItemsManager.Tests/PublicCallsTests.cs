/*
 * Drives ItemsManager's public copy calls between a head-office database and a branch database,
 * each made fresh by TestDatabase. After each call it reads both sides with AsNoTracking, so
 * nothing cached in the contexts hides what was written. Branch rows point at head-office rows
 * through ServerID, set by hand or by Links.MapTo, and the calls translate ids through that
 * column. SeedStocks gives the branch one item with stock, value, cost and lot rows at known
 * UpdateDate stamps. Slave builds the ServerSlave whose per-table stamps those rows are compared
 * against.
 */
using System.Linq;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace SF.ItemsManager.Tests
{
    /// <summary>
    /// The public calls other parts of the server make on an ItemsManager, between a head office and a branch.
    /// </summary>
    public class PublicCallsTests
    {
        [Fact]
        public void getItemsStocksFromBOToHO_merges_the_newer_rows_and_bumps_the_documents_of_the_slave()
        {
            // Both databases are built before the call, since the manager reaches them through the
            // connection settings these helpers store.
            using var ho = TestDatabase.HeadOffice("sf_t10_stocks_ho");
            using var bo = TestDatabase.Branch("sf_t10_stocks");
            // Branch rows are stamped 200 for stocks and lots, 150 for value and 120 for cost.
            // Every stamp in Slave(7, 100) is 100, so all four tables count as changed. The
            // document carries ServerSrvID 7, the slave's ServerId.
            var doc = SeedStocks(bo, serverSrvId: 7);
            // Head-office ids differ from the branch's: item 2 in warehouse 2; the unrelated stock row has the branch row's ID.
            new Master(ho);
            // The master made just above only pushes the head office's ids past the branch's; this
            // second one is the one the branch rows are mapped to.
            var hm = new Master(ho);
            // X is made first, so its stock row takes the first stock ID, the same ID as the
            // branch's only stock row. The final assertion shows X's row keeps its quantity 9, so
            // rows are matched by item and warehouse, not by ID.
            var (other, item) = (hm.Item(ho, "X"), hm.Item(ho, "A"));
            // The head office already holds 1 unit of A; the branch's 4 must replace it in that
            // row rather than add a second row.
            ho.ItemStocks.AddRange(new ItemStocks { ItemId = other.ID, WarehouseId = hm.Warehouse.ID, Quantity = 9 }, new ItemStocks { ItemId = item.ID, WarehouseId = hm.Warehouse.ID, Quantity = 1 });
            // The cost row starts at 1 and must end at the branch's 2, while ItemValueStocks
            // starts empty on the head office and must be inserted.
            ho.ItemsCost.Add(new ItemsCost { ItemId = item.ID, WarehouseId = hm.Warehouse.ID, AvgCost = 1 });
            ho.SaveChanges();
            (bo.Items.Single().ServerID, bo.Warehouses.Single().ServerID) = (item.ID, hm.Warehouse.ID);
            // Saving these ServerIDs lets the call turn the branch's item and warehouse ids into
            // the head office's.
            bo.SaveChanges();

            new Server.SF_ItemsManager.ItemsManager().getItemsStocksFromBOToHO(Slave(7, 100));

            // Ordered by ID, X still reads 9 and the existing A row now reads 4, so no stock row
            // was added.
            Assert.Equal(new[] { (other.ID, hm.Warehouse.ID, 9.0), (item.ID, hm.Warehouse.ID, 4.0) },
                ho.ItemStocks.AsNoTracking().OrderBy(o => o.ID).AsEnumerable().Select(s => (s.ItemId, s.WarehouseId, s.Quantity)));
            var (value, cost) = (ho.ItemValueStocks.AsNoTracking().Single(), ho.ItemsCost.AsNoTracking().Single());
            // The value row (4 units worth 8) and the average cost of 2 arrive under the
            // head-office item and warehouse ids.
            Assert.Equal((item.ID, hm.Warehouse.ID, 4.0, 8.0, item.ID, hm.Warehouse.ID, 2.0),
                (value.ItemId, value.WarehouseId, value.Quantity, value.Value, cost.ItemId, cost.WarehouseId, cost.AvgCost));
            Assert.Equal((item.ID, "L1"), ho.ItemLotsAndExpirations.AsNoTracking().AsEnumerable().Select(s => (s.ItemId, s.Lot)).Single());

            // On the branch, the document, its line, the warehouse, the supplier and the customer
            // all started at UpdateDate 0 and now carry a stamp. The branch's own stock and lot
            // rows keep their ids and values.
            Assert.True(bo.Documents.AsNoTracking().Single(w => w.ID == doc.ID).UpdateDate > 0);
            Assert.True(bo.DocumentLines.AsNoTracking().Single(w => w.DocumentId == doc.ID).UpdateDate > 0);
            Assert.True(bo.Warehouses.AsNoTracking().Single().UpdateDate > 0);
            Assert.True(bo.Suppliers.AsNoTracking().Single().UpdateDate > 0);
            Assert.True(bo.Customers.AsNoTracking().Single().UpdateDate > 0);
            Assert.Equal((bo.Items.Single().ID, 4.0), bo.ItemStocks.AsNoTracking().AsEnumerable().Select(s => (s.ItemId, s.Quantity)).Single());
            Assert.Equal("L1", bo.ItemLotsAndExpirations.AsNoTracking().Single().Lot);
        }

        /// <summary>
        /// ItemStocks and ItemLotsAndExpirations are stamped 200, the newest seeded change. In the
        /// first case the stocks stamp is 200. In the second case the stocks stamp is null and the
        /// value stamp is 200. Either way the call stops before touching anything.
        /// </summary>
        [Theory]
        [InlineData(200L, 100L)]
        [InlineData(null, 200L)]
        public void getItemsStocksFromBOToHO_returns_at_once_when_the_slave_stamp_matches_the_newest_change(long? stamp, long? valueStamp)
        {
            using var bo = TestDatabase.Branch("sf_t10_stamp");
            var doc = SeedStocks(bo, serverSrvId: 7);

            new Server.SF_ItemsManager.ItemsManager().getItemsStocksFromBOToHO(Slave(7, stamp, valueStamp));

            // UpdateDate still 0 on the document and the warehouse shows that nothing was bumped.
            Assert.Equal(0, bo.Documents.AsNoTracking().Single(w => w.ID == doc.ID).UpdateDate);
            Assert.Equal(0, bo.Warehouses.AsNoTracking().Single().UpdateDate);
        }

        [Fact]
        public void getItemsStocksFromBOToHO_sends_lots_changed_after_their_own_stamp()
        {
            using var ho = TestDatabase.HeadOffice("sf_t10_lots_ho");
            using var bo = TestDatabase.Branch("sf_t10_lots");
            SeedStocks(bo, serverSrvId: 7);
            var hm = new Master(ho);
            (bo.Items.Single().ServerID, bo.Warehouses.Single().ServerID) = (hm.Item(ho, "A").ID, hm.Warehouse.ID);
            // The lot now changes at 300, while the stocks stay at 200, equal to the slave's
            // stocks stamp.
            bo.ItemLotsAndExpirations.Single().UpdateDate = 300;
            bo.SaveChanges();
            // Stamps: stocks 200 (equal, not newer), cost 400 (above the cost row's 120) and lots
            // 250 (below the lot's 300). Only the lot is newer than its own stamp, and it must
            // still reach the head office.
            var slave = Slave(7, 200);
            (slave.ItemsCostUpdateTime, slave.ItemLotsAndExpirationsUpdateTime) = (400, 250);

            new Server.SF_ItemsManager.ItemsManager().getItemsStocksFromBOToHO(slave);

            Assert.Equal("L1", ho.ItemLotsAndExpirations.AsNoTracking().Single().Lot);
        }

        [Fact]
        public void uploadGiftCardFromHOtoBO_inserts_then_updates_the_branch_card_with_its_customer_mapped()
        {
            using var ho = TestDatabase.HeadOffice("sf_t10_card_ho");
            using var bo = TestDatabase.Branch("sf_t10_card_bo");
            // The branch customer's ServerID is the head-office customer's id; that is what lets
            // the card's CustomerID be translated.
            var hoCustomer = ho.Customers.Add(new Customers { Customer = "c" }).Entity;
            ho.SaveChanges();
            var boCustomer = bo.Customers.Add(new Customers { Customer = "c", ServerID = hoCustomer.ID }).Entity;
            bo.SaveChanges();
            var card = ho.GiftCards.Add(new GiftCards { CardCode = "G1", CustomerID = hoCustomer.ID, Amount = 50, Spent = 5, ValidityTo = 9, UpdateDate = 10 }).Entity;
            ho.SaveChanges();
            var manager = new Server.SF_ItemsManager.ItemsManager();

            // The first call inserts the card. The second call, with Spent 20 and UpdateDate 11,
            // must update that same row, as the Single read below proves.
            manager.uploadGiftCardFromHOtoBO(card, null);
            card.Spent = 20;
            card.UpdateDate = 11;
            manager.uploadGiftCardFromHOtoBO(card, null);

            var copy = bo.GiftCards.AsNoTracking().Single();
            // ServerID holds the head-office card id, and CustomerID holds the branch customer's
            // id rather than the head office's.
            Assert.Equal((card.ID, boCustomer.ID, "G1", 50.0, 20.0, 9L, 11L),
                (copy.ServerID.Value, copy.CustomerID.Value, copy.CardCode, copy.Amount, copy.Spent, copy.ValidityTo.Value, copy.UpdateDate));
        }

        [Fact]
        public void uploadGiftCardFromHOtoBO_without_the_customer_bumps_the_head_office_card_for_a_retry()
        {
            using var ho = TestDatabase.HeadOffice("sf_t10_nocust_ho");
            using var bo = TestDatabase.Branch("sf_t10_nocust_bo");
            // Customer 99 exists in neither database, so the card's customer cannot be mapped.
            var card = ho.GiftCards.Add(new GiftCards { CardCode = "G1", CustomerID = 99, UpdateDate = 10 }).Entity;
            ho.SaveChanges();

            new Server.SF_ItemsManager.ItemsManager().uploadGiftCardFromHOtoBO(card, null);

            // Nothing is written on the branch, and the head-office card's UpdateDate rises above
            // 10.
            Assert.Empty(bo.GiftCards.AsNoTracking());
            Assert.True(ho.GiftCards.AsNoTracking().Single().UpdateDate > 10);
        }

        [Fact]
        public void uploadCouponFromHOtoBO_inserts_then_updates_the_branch_coupon()
        {
            // Only a branch database is made. The coupon is built in memory with ID 31, which
            // becomes the copy's ServerID.
            using var bo = TestDatabase.Branch("sf_t10_coupon");
            var coupon = new Coupons { ID = 31, Amount = 12.5, Active = true, VoucherCode = "V1", ValidityFrom = 1, ValidityTo = 2, UpdateDate = 10 };
            var manager = new Server.SF_ItemsManager.ItemsManager();

            manager.uploadCouponFromHOtoBO(coupon, null);
            coupon.Active = false;
            coupon.Amount = 7;
            // The second call changes Active and Amount but not UpdateDate, and the branch row
            // still follows it.
            manager.uploadCouponFromHOtoBO(coupon, null);

            var copy = bo.Coupons.AsNoTracking().Single();
            // The coupon's Amount lands in the branch row's Value column.
            Assert.Equal((31L, 7.0, false, "V1", 1L, 2L, 10L),
                (copy.ServerID.Value, copy.Value, copy.Active, copy.VoucherCode, copy.ValidityFrom.Value, copy.ValidityTo.Value, copy.UpdateDate));
        }

        [Fact]
        public void getDocumentFromHOToBO_copies_the_document_with_every_link_mapped()
        {
            using var ho = TestDatabase.HeadOffice("sf_t10_doc_ho");
            using var bo = TestDatabase.Branch("sf_t10_doc_bo");
            // Both sides get the same set of linked rows; MapTo then points each branch row at its
            // head-office twin.
            var (h, b) = (new Links(ho), new Links(bo));
            var hoDoc = h.Document(ho);
            b.MapTo(bo, h);

            var manager = new Server.SF_ItemsManager.ItemsManager();

            // Copying twice must leave exactly one branch document with that ServerID.
            manager.getDocumentFromHOToBO(hoDoc);
            manager.getDocumentFromHOToBO(hoDoc);

            var doc = bo.Documents.AsNoTracking().Single(w => w.ServerID == hoDoc.ID);
            // Every foreign key on the copied document is the branch row's id, found through
            // ServerID.
            Assert.Equal(("DOC", 30.0, b.Customer.ID, b.Master.Supplier.ID, b.Master.Warehouse.ID, b.Location.ID, b.Payment.ID),
                (doc.Code, doc.Total, doc.CustomerId.Value, doc.SupplierId.Value, doc.WarehouseId.Value, doc.OtherLocationID.Value, doc.PaymentType.Value));
            // Ordered by ServerID, lines[0] is the head-office line with every link, and lines[1]
            // is the ticket line that points at it.
            var lines = bo.DocumentLines.AsNoTracking().Where(w => w.DocumentId == doc.ID).OrderBy(o => o.ServerID).ToList();
            // Of the three head-office lines only two arrive; the one pointing at another line
            // through DocLineDetId is left out.
            Assert.Equal(2, lines.Count);
            Assert.Equal((b.Item.ID, b.Reference.ID, b.RefDoc.ID, b.Cash.ID, b.Customer.ID, 3.0),
                (lines[0].ItemId.Value, lines[0].ReferenceId.Value, lines[0].RefDocId.Value, lines[0].CashId.Value, lines[0].CustomerID.Value, lines[0].Quantity));
            // DocLineTicketId is rewritten from the head-office line id to the id of the branch
            // copy.
            Assert.Equal(lines[0].ID, lines[1].DocLineTicketId);
            Assert.Equal("E1", bo.MeatControl.AsNoTracking().Single(w => w.DocumentId == doc.ID).EarTag);
            Assert.Equal(b.Cash.ID, bo.CashOperations.AsNoTracking().Single(w => w.DocumentID == doc.ID).CashID);
        }

        [Theory]
        [InlineData("customer")]
        [InlineData("item")]
        [InlineData("cash")]
        public void getDocumentFromHOToBO_with_a_link_that_cannot_be_mapped_rolls_back_until_the_link_arrives(string link)
        {
            using var ho = TestDatabase.HeadOffice("sf_t10_nolink_ho_" + link);
            using var bo = TestDatabase.Branch("sf_t10_nolink_bo_" + link);
            var (h, b) = (new Links(ho), new Links(bo));
            var hoDoc = h.Document(ho);
            // The till is then needed by the cash operation alone.
            if (link == "cash") hoDoc.DocumentLines.First(w => w.CashId != null).CashId = null;
            b.MapTo(bo, h);
            // The cleared row's type differs per case, so its ServerID is reached through the
            // change tracker by property name.
            var row = bo.Entry<object>(link == "item" ? b.Item : link == "cash" ? b.Cash : b.Customer).Property("ServerID");
            // With ServerID null, no branch row answers to the head-office id, so that link cannot
            // be mapped.
            row.CurrentValue = null;
            bo.SaveChanges();
            var manager = new Server.SF_ItemsManager.ItemsManager();

            manager.getDocumentFromHOToBO(hoDoc);

            // Neither the document nor any copied line is left behind; copied lines are the only
            // branch lines with a ServerID.
            Assert.False(bo.Documents.AsNoTracking().Any(w => w.ServerID == hoDoc.ID));
            Assert.False(bo.DocumentLines.AsNoTracking().Any(w => w.ServerID != null));
            // The miss was not kept: once the row is there the next copy maps it.
            row.CurrentValue = link == "item" ? h.Item.ID : link == "cash" ? h.Cash.ID : h.Customer.ID;
            // With the branch row mapped again, the same call now copies the document.
            bo.SaveChanges();
            manager.getDocumentFromHOToBO(hoDoc);
            Assert.Equal(b.Customer.ID, bo.Documents.AsNoTracking().Single(w => w.ServerID == hoDoc.ID).CustomerId);
        }

        /// <summary>
        /// The stamps are chosen for the Slave cases: stocks and lots 200, value 150 and cost 120,
        /// each above the default 100. The type-2 document holds one line for the item and carries
        /// the given ServerSrvID. It also gets a new customer through its navigation property, so
        /// the customer's UpdateDate can be checked.
        /// </summary>
        private static Documents SeedStocks(DatabaseEntities bo, long serverSrvId)
        {
            var master = new Master(bo);
            var item = master.Item(bo, "A");
            bo.ItemStocks.Add(new ItemStocks { ItemId = item.ID, WarehouseId = master.Warehouse.ID, Quantity = 4, UpdateDate = 200 });
            bo.ItemValueStocks.Add(new ItemValueStocks { ItemId = item.ID, WarehouseId = master.Warehouse.ID, Quantity = 4, Value = 8, UpdateDate = 150 });
            bo.ItemsCost.Add(new ItemsCost { ItemId = item.ID, WarehouseId = master.Warehouse.ID, AvgCost = 2, UpdateDate = 120 });
            bo.ItemLotsAndExpirations.Add(new ItemLotsAndExpirations { ItemId = item.ID, WarehouseId = master.Warehouse.ID, Lot = "L1", Quantity = 4, UpdateDate = 200 });
            var doc = master.Document(bo, 2, new DocumentLines { LineType = 1, ItemId = item.ID, Quantity = 4 });
            doc.ServerSrvID = serverSrvId;
            doc.Customers = new Customers { Customer = "c" };
            bo.SaveChanges();
            return doc;
        }

        /// <summary>The rows a document links to, in one database; the branch's carry the head office's ids in ServerID.</summary>
        private sealed class Links
        {
            public Master Master;
            public Items Item;
            public Customers Customer;
            public PaymentTypes Payment;
            public OtherLocations Location;
            public CashBarrier Cash;
            public SuppliersReference Reference;
            public Documents RefDoc;

            /// <summary>
            /// Master.Item saves as it goes, so the item id is known before the reference uses it.
            /// RefDoc is a separate type-2 document that the sale's line points at.
            /// </summary>
            public Links(DatabaseEntities db)
            {
                Master = new Master(db);
                Item = Master.Item(db, "A");
                Customer = db.Customers.Add(new Customers { Customer = "c" }).Entity;
                Payment = db.PaymentTypes.Add(new PaymentTypes { PaymentType = "cash" }).Entity;
                Location = db.OtherLocations.Add(new OtherLocations { Location = "l" }).Entity;
                Cash = db.CashBarrier.Add(new CashBarrier { Warehouse = Master.Warehouse.ID, CashCode = "1" }).Entity;
                Reference = db.SuppliersReference.Add(new SuppliersReference { Item = Item.ID }).Entity;
                db.SaveChanges();
                RefDoc = Master.Document(db, 2);
            }

            /// <summary>
            /// Sets each row's ServerID to the ID of the matching row in server and saves. The rows
            /// held by server are not changed.
            /// </summary>
            public void MapTo(DatabaseEntities db, Links server)
            {
                (Master.Warehouse.ServerID, Master.Supplier.ServerID, Item.ServerID, Customer.ServerID) = (server.Master.Warehouse.ID, server.Master.Supplier.ID, server.Item.ID, server.Customer.ID);
                (Payment.ServerID, Location.ServerID, Cash.ServerID, Reference.ServerID, RefDoc.ServerID) = (server.Payment.ID, server.Location.ID, server.Cash.ID, server.Reference.ID, server.RefDoc.ID);
                db.SaveChanges();
            }

            // A sale with a line using every link, a line pointing at it as its ticket line, a detail line
            // (not copied), a meat record and a cash operation.
            public Documents Document(DatabaseEntities db)
            {
                // This single line carries every link the copy has to map.
                var line = new DocumentLines { LineType = 1, ItemId = Item.ID, ReferenceId = Reference.ID, RefDocId = RefDoc.ID, CashId = Cash.ID, Quantity = 3 };
                var doc = Master.Document(db, 7, line);
                (doc.Code, doc.Total, doc.CustomerId, doc.OtherLocationID, doc.PaymentType) = ("DOC", 30, Customer.ID, Location.ID, Payment.ID);
                // line.ID is read after Master.Document has saved, so it is the stored id that the
                // ticket and detail lines point at.
                doc.DocumentLines.Add(new DocumentLines { LineType = 1, DocLineTicketId = line.ID });
                doc.DocumentLines.Add(new DocumentLines { LineType = 1, DocLineDetId = line.ID });
                doc.MeatControl.Add(new MeatControl { EarTag = "E1" });
                doc.CashOperations.Add(new CashOperations { CashID = Cash.ID, CashVariation = 30 });
                db.SaveChanges();
                return doc;
            }
        }

        /// <summary>
        /// Only the stocks and value stamps vary, with the value stamp defaulting to 100; the price
        /// history, cost and lots stamps are all 100.
        /// </summary>
        private static ServerSlave Slave(long serverId, long? stamp, long? valueStamp = 100) => new ServerSlave
        {
            ServerId = serverId, ItemStocksUpdateTime = stamp, ItemValueStocksUpdateTime = valueStamp,
            ItemPriceHistoryUpdateTime = 100, ItemsCostUpdateTime = 100, ItemLotsAndExpirationsUpdateTime = 100
        };
    }
}
