/*
 * Exercises the branch side of head-office synchronisation against two test databases, one for the
 * head office and one for the branch. Most tests build them with Databases, so the branch
 * warehouse's ServerID points at a head-office warehouse owned by an enabled ServerSlave. Then
 * they either start the whole ItemsManager loop and poll the slave's LastImport, or call one job
 * of a slave-configured manager by name through Run or by reflection. Most checks compare ids
 * across the databases: a branch row's ServerID must equal the id of its head-office copy, and
 * rows pulled in must carry branch ids.
 */
using System;
using System.Linq;
using Common.Enum;
using Common.Model;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace SF.ItemsManager.Tests
{
    /// <summary>manageDataFromHO on a slave: documents, cards and stocks in; master data, cards and documents out.</summary>
    public class DataFromHeadOfficeJobTests
    {
        [Fact]
        public void Slave_loop_takes_a_document_in_and_sends_customer_and_sale_out()
        {
            var (ho, bo, slave, master) = Databases("sf_t9_job");
            // The slave's head-office warehouse and item have other ids than the branch's; the first warehouse goes to no slave.
            var other = ho.Warehouses.Single();
            other.ServerSlaveID = null;
            // Creating another item first gives A a head-office id that differs from the branch's
            // A, so lines copied without translating ItemId would fail the item.ID filter on the
            // barcodes.
            master.Item(ho, "other");
            var hoItem = master.Item(ho, "A");
            // UpdateDates built from this value run from tick - 1 (the branch sale) to tick + 3
            // (cards and coupons); the wait below ends when LastImport equals tick + 3, the
            // largest of them.
            var tick = DateTime.Now.AddMinutes(-5).Ticks;
            // This warehouse belongs to the slave, so documents and stocks placed on it are the
            // ones the branch pulls; it reuses the first warehouse's sub-account.
            var hoWarehouse = ho.Warehouses.Add(new Warehouses { Warehouse = "shop", SubAccountingAccount = other.SubAccountingAccount, ServerSlaveID = slave.ID }).Entity;
            ho.SaveChanges();
            // Links the branch warehouse to the new head-office one; the change is stored by the
            // branch SaveChanges further down.
            master.Warehouse.ServerID = hoWarehouse.ID;
            // T1 and T2 come in on two passes, T3 (another warehouse) stays out; rates, cards and coupons come on every pass.
            foreach (var (code, at) in new[] { ("T1", 0), ("T2", 1), ("T3", 0) })
            {
                // Both lines carry the head-office item id; their branch copies must carry item.ID
                // instead.
                var doc = ho.Documents.Add(new Documents { Code = code, RetailStoreID = 7, Type = 6, Confirmed = true, Date = tick, UpdateDate = tick + at, WarehouseId = code == "T3" ? other.ID : hoWarehouse.ID,
                    DocumentLines = { new DocumentLines { Code = code, RetailStoreID = 7, LineId = 1, Barcode = "800", Qty = 2, ItemId = hoItem.ID },
                        new DocumentLines { Code = code, RetailStoreID = 7, LineId = 2, Barcode = "801", ItemId = hoItem.ID } } }).Entity;
                if (code == "T3") continue;
                ho.Rates.Add(new Rates { Documents = doc, Code = code, RetailStoreID = 7, UpdateDate = tick + 2 });
                ho.GiftCards.Add(new GiftCards { GiftCardsTypeID = at + 1, UpdateDate = tick + 3 });
                ho.Coupons.Add(new Coupons { Code = "H" + code, UpdateDate = tick + 3 });
            }
            // A stock of 5 at tick + 1 that must arrive as the branch item's stock.
            ho.ItemStocks.Add(new ItemStocks { ItemId = hoItem.ID, WarehouseId = hoWarehouse.ID, Quantity = 5, UpdateDate = tick + 1 });
            // The head-office till starts at State 0; the branch till below has State 2 and this
            // till's id as ServerID, and the run must carry that 2 back.
            var till = ho.CashBarrier.Add(new CashBarrier { CashCode = "1", Warehouse = hoWarehouse.ID, State = 0 }).Entity;
            ho.SaveChanges();

            // Makes the branch a slave: AddressHO and DbNameHO point the loop at the head-office
            // test database, and ServerSlaveID ties it to the seeded slave.
            bo.ServerConfig.Add(new ServerConfig { ServerType = 2, AddressHO = TestDatabase.Address, DbNameHO = "sf_t9_job_ho", ServerSlaveID = slave.ID });
            bo.CashBarrier.Add(new CashBarrier { CashCode = "1", Warehouse = master.Warehouse.ID, ServerID = till.ID, State = 2 });
            var item = master.Item(bo, "A");
            // This mapping is how incoming lines on hoItem.ID become lines on item.ID.
            item.ServerID = hoItem.ID;
            var customer = Customer(bo, "Rossi");
            // The sale refers to a customer that exists only on the branch, so sending it must
            // first create the customer and its accounting account at the head office and link
            // both through ServerID.
            var sale = master.Document(bo, 7, new DocumentLines { LineType = 8, ItemId = item.ID, Quantity = 1, CustomerID = customer.ID });
            // The head-office copy must keep this value, as asserted at the end, rather than a
            // date of its own.
            sale.UpdateDate = tick - 1;
            // A second branch document; with T1, T2, T3 and the sale it makes the five head-office
            // documents counted below.
            master.Document(bo, 4, new DocumentLines { LineType = 8, ItemId = item.ID, Quantity = 1 });
            // Branch-only cards and coupons without ServerID: inserted at the head office, they
            // raise its two of each to the four counted below.
            bo.GiftCards.AddRange(new GiftCards { CardCode = "B1" }, new GiftCards { CardCode = "B2" });
            bo.Coupons.AddRange(new Coupons { Code = "B1" }, new Coupons { Code = "B2" });
            bo.SaveChanges();

            var manager = new Server.SF_ItemsManager.ItemsManager();
            // Stop sits in finally, so a wait that times out still stops the loops before
            // WaitForLoops.
            manager.Start();
            try
            {
                // Three passes: T1, T2, then the rates, cards and coupons' tick.
                Assert.True(Jobs.Within(90, () => ho.ServerSlave.AsNoTracking().Single().LastImport == tick + 3));
            }
            finally
            {
                manager.Stop();
            }
            Assert.True(manager.WaitForLoops(30000));

            // T1 arrives once and is placed on the branch warehouse, not on the head-office
            // warehouse id.
            var copy = bo.Documents.AsNoTracking().Single(w => w.Code == "T1" && w.RetailStoreID == 7);
            Assert.Equal(master.Warehouse.ID, copy.WarehouseId);
            // T1 and T2 bring two lines each, ordered by code then LineId; T3's lines would make
            // six entries.
            Assert.Equal(new[] { "800", "801", "800", "801" }, bo.DocumentLines.AsNoTracking().Where(w => w.Code.StartsWith("T") && w.ItemId == item.ID).OrderBy(o => o.Code).ThenBy(o => o.LineId).Select(s => s.Barcode));
            // One branch row per head-office row and back: the head office's own plus the branch's new ones, no echoes.
            Assert.Equal((5, 4, 4), (ho.Documents.Count(), ho.GiftCards.Count(), ho.Coupons.Count()));
            // Every branch document, pulled or sent, points at one head-office document, and every
            // head-office document except T3 has one branch copy; cards and coupons are checked
            // the same way.
            Assert.Equal(ho.Documents.Where(w => w.Code != "T3").Select(s => (long?)s.ID).OrderBy(o => o), bo.Documents.Select(s => s.ServerID).OrderBy(o => o));
            Assert.Equal(ho.GiftCards.Select(s => (long?)s.ID).OrderBy(o => o), bo.GiftCards.Select(s => s.ServerID).OrderBy(o => o));
            Assert.Equal(ho.Coupons.Select(s => (long?)s.ID).OrderBy(o => o), bo.Coupons.Select(s => s.ServerID).OrderBy(o => o));
            // Rates arrive only with the documents they belong to.
            Assert.Equal(new[] { "T1", "T2" }, bo.Rates.Select(s => s.Code).OrderBy(o => o));
            Assert.Equal(5, bo.ItemStocks.AsNoTracking().Single(w => w.ItemId == item.ID).Quantity);
            // The branch till's State 2 has replaced the head-office 0.
            Assert.Equal(2, ho.CashBarrier.AsNoTracking().Single().State);

            var boCustomer = bo.Customers.AsNoTracking().Single(w => w.ID == customer.ID);
            var hoCustomer = ho.Customers.AsNoTracking().Single(w => w.Customer == "Rossi");
            // The branch customer and its accounting account are linked to the rows created for
            // them at the head office.
            Assert.Equal(hoCustomer.ID, boCustomer.ServerID);
            Assert.Equal(hoCustomer.AccountingAccountID, bo.AccountingAccounts.AsNoTracking().Single(w => w.ID == customer.AccountingAccountID).ServerID);

            var serverId = bo.Documents.AsNoTracking().Single(w => w.ID == sale.ID).ServerID;
            // The sale is found at the head office by code, then matched against the ServerID the
            // branch stored for it.
            var hoSale = ho.Documents.AsNoTracking().Include(i => i.DocumentLines).Single(w => w.Code == "D7");
            Assert.Equal(hoSale.ID, serverId);
            // Confirmed there as the branch's change: not a new head-office document for the slave.
            Assert.Equal((true, tick - 1), (hoSale.Confirmed, hoSale.UpdateDate));
            // The copy's supplier is the head-office counterpart of the branch's only supplier.
            Assert.Equal(bo.Suppliers.AsNoTracking().Single().ServerID, hoSale.SupplierId);
            var line = Assert.Single(hoSale.DocumentLines);
            // The single line refers to head-office ids for both item and customer, not to branch
            // ids.
            Assert.Equal((hoItem.ID, hoCustomer.ID), (line.ItemId.Value, line.CustomerID.Value));
        }

        /// <summary>
        /// A line that references another line of its document goes out with the head-office id of that
        /// line; a document whose line references a line the head office cannot map is not sent at all,
        /// and the run ends with false.
        /// </summary>
        [Fact]
        public void Referencing_lines_are_mapped_to_head_office_lines()
        {
            var (ho, bo, slave, master) = Databases("sf_t9_ref");
            // One extra line makes head-office line ids differ from the branch's, so a copied
            // DocLineTicketId has to be translated, not kept.
            ho.DocumentLines.Add(new DocumentLines { Description = "shift the head-office ids" });
            // A document already at the head office, linked on the branch by ServerID below; the
            // discount's RefDocId must arrive as its id.
            var hoReferred = ho.Documents.Add(new Documents { Code = "R" }).Entity;
            ho.SaveChanges();
            var doc = master.Document(bo, 7, new DocumentLines { LineType = 8, Description = "sale" });
            var sale = doc.DocumentLines.Single();
            var referred = bo.Documents.Add(new Documents { Code = "R", ServerID = hoReferred.ID, Confirmed = true }).Entity;
            // The discount refers to the sale line of its own document and to the referred
            // document; both references must become head-office ids.
            doc.DocumentLines.Add(new DocumentLines { LineType = 20, Description = "discount", DocLineTicketId = sale.ID, Documents1 = referred });
            // This line refers to the sale line of another document, which the head office cannot
            // map for this document, so this document is refused.
            var other = master.Document(bo, 4, new DocumentLines { LineType = 8, Description = "bad", DocLineTicketId = sale.ID });

            // false reports the refused document, yet the first document still goes out.
            Assert.False((bool)Run(slave, "sendDataToHO", ho, slave));

            var serverId = bo.Documents.AsNoTracking().Single(s => s.ID == doc.ID).ServerID;
            var hoDoc = ho.Documents.AsNoTracking().Include(i => i.DocumentLines).Single(w => w.ID == serverId);
            var hoSale = hoDoc.DocumentLines.Single(w => w.Description == "sale");
            // The copy has a new id, so the next check proves a translated reference rather than a
            // copied one.
            Assert.NotEqual(sale.ID, hoSale.ID);
            var discount = hoDoc.DocumentLines.Single(w => w.Description == "discount");
            Assert.Equal((hoSale.ID, hoReferred.ID), (discount.DocLineTicketId.Value, discount.RefDocId.Value));

            // Nothing of the refused document reached the head office, and the branch keeps no
            // ServerID for it.
            Assert.Null(bo.Documents.AsNoTracking().Single(w => w.ID == other.ID).ServerID);
            Assert.False(ho.Documents.Any(w => w.Code == other.Code));
            Assert.False(ho.DocumentLines.Any(w => w.Description == "bad"));
        }

        // The branch refuses to store the head-office id, or the head office to confirm its copy.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void A_failed_branch_update_or_head_office_confirm_removes_the_head_office_copy(bool headOffice)
        {
            var (ho, bo, slave, master) = Databases("sf_t9_fail");
            // The document is saved before the trigger exists; the PL/pgSQL trigger then makes
            // every later UPDATE of Documents in the chosen database raise, so the branch's
            // ServerID write or the head office's confirm of its copy fails.
            var doc = master.Document(bo, 7, new DocumentLines { LineType = 8, Description = "sale" });
            (headOffice ? ho : bo).Database.ExecuteSqlRaw(@"CREATE FUNCTION refuse() RETURNS trigger AS $$ BEGIN RAISE EXCEPTION 'branch down'; END $$ LANGUAGE plpgsql;
                CREATE TRIGGER refuse BEFORE UPDATE ON ""Documents"" FOR EACH ROW EXECUTE FUNCTION refuse();");

            // false reports the failure, and the head-office copy inserted before it must be
            // deleted.
            Assert.False((bool)Run(slave, "sendDataToHO", ho, slave));

            // Both sides end as before the run: no head-office document or line, and no ServerID
            // on the branch.
            Assert.False(ho.Documents.Any());
            Assert.False(ho.DocumentLines.Any());
            Assert.Null(bo.Documents.AsNoTracking().Single(w => w.ID == doc.ID).ServerID);
        }

        /// <summary>
        /// Cards and coupons go out when they have no head-office id (inserted there) or changed after
        /// LastImport (updated under their id); the others are left alone.
        /// </summary>
        [Fact]
        public void Cards_and_coupons_are_resent_when_new_or_changed_after_LastImport()
        {
            // LastImport 100 is the cut-off: branch rows updated at 200 count as changed, rows at
            // 50 do not.
            var (ho, bo, slave, _) = Databases("sf_t9_cards", lastImport: 100);
            // Two head-office cards and two coupons with Value 1; the branch rows linked to them
            // carry Value 9, so an overwritten row shows 9.
            var hoCards = Enumerable.Range(0, 2).Select(s => ho.GiftCards.Add(new GiftCards { CardCode = "old", Value = 1 }).Entity).ToArray();
            var hoCoupons = Enumerable.Range(0, 2).Select(s => ho.Coupons.Add(new Coupons { Code = "old", Value = 1 }).Entity).ToArray();
            ho.SaveChanges();
            // Branch cards: one new (no ServerID, UpdateDate 50), one linked and changed (200 >
            // 100), one linked and unchanged (50 ≤ 100); coupons follow the same pattern.
            var cards = new[] { (ServerID: (long?)null, UpdateDate: 50L), (hoCards[0].ID, 200L), (hoCards[1].ID, 50L) }
                .Select(s => bo.GiftCards.Add(new GiftCards { CardCode = "bo", Value = 9, ServerID = s.ServerID, UpdateDate = s.UpdateDate }).Entity).ToArray();
            var coupons = new[] { (ServerID: (long?)null, UpdateDate: 50L), (hoCoupons[0].ID, 200L), (hoCoupons[1].ID, 50L) }
                .Select(s => bo.Coupons.Add(new Coupons { Code = "bo", Value = 9, ServerID = s.ServerID, UpdateDate = s.UpdateDate }).Entity).ToArray();
            bo.SaveChanges();

            Assert.True((bool)Run(slave, "sendDataToHO", ho, slave));

            // The new card is inserted with its branch CardCode and UpdateDate, and the branch row
            // receives the new id as ServerID.
            var newCard = ho.GiftCards.Find(bo.GiftCards.AsNoTracking().Single(s => s.ID == cards[0].ID).ServerID);
            Assert.Equal(("bo", 50L), (newCard.CardCode, newCard.UpdateDate));
            // Only the card changed after LastImport is overwritten with 9; the unchanged one
            // stays at 1.
            Assert.Equal(new[] { 9.0, 1.0 }, hoCards.Select(s => ho.GiftCards.AsNoTracking().Single(w => w.ID == s.ID).Value));
            // Two existing cards plus one inserted: the linked branch cards create no duplicates.
            Assert.Equal(3, ho.GiftCards.Count());
            var newCoupon = ho.Coupons.Find(bo.Coupons.AsNoTracking().Single(s => s.ID == coupons[0].ID).ServerID);
            Assert.Equal(("bo", 50L), (newCoupon.Code, newCoupon.UpdateDate));
            Assert.Equal(new[] { 9.0, 1.0 }, hoCoupons.Select(s => ho.Coupons.AsNoTracking().Single(w => w.ID == s.ID).Value));
            Assert.Equal(3, ho.Coupons.Count());
            // The linked branch cards keep the ServerIDs they had.
            Assert.Equal(new long?[] { hoCards[0].ID, hoCards[1].ID }, bo.GiftCards.AsNoTracking().Where(w => w.ID != cards[0].ID).OrderBy(o => o.ID).Select(s => s.ServerID));
        }

        [Fact]
        public void A_branch_that_never_imported_takes_every_rate_card_and_coupon()
        {
            // With a null LastImport every rate, card and coupon is taken, even with an UpdateDate
            // as low as 5.
            var (ho, bo, slave, _) = Databases("sf_t9_first", lastImport: null);
            // The document sits on the slave's warehouse, which the branch maps through the
            // warehouse ServerID set in Databases.
            var doc = ho.Documents.Add(new Documents { Code = "T", RetailStoreID = 7, Confirmed = true, WarehouseId = ho.Warehouses.Single().ID, UpdateDate = 5 }).Entity;
            ho.Rates.Add(new Rates { Documents = doc, Code = "T", RetailStoreID = 7, UpdateDate = 5 });
            ho.GiftCards.Add(new GiftCards { GiftCardsTypeID = 1, UpdateDate = 5 });
            ho.Coupons.Add(new Coupons { Code = "C", UpdateDate = 5 });
            ho.SaveChanges();

            // Calls the private import job directly; the lookup names its parameter types,
            // including a by-ref long?, and null fills that slot in the argument array.
            var manager = Jobs.Manager(new ServerConfigModel { ServerType = ServerType.Slave, ServerSlaveID = slave.ID });
            typeof(Server.SF_ItemsManager.ItemsManager).GetMethod("getDocumentFromHOToBO", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                new[] { typeof(DatabaseEntities), typeof(ServerSlave), typeof(long?).MakeByRefType() }).Invoke(manager, new object[] { ho, slave, null });

            // Exactly one of each arrives.
            Assert.Equal((1, 1, 1, 1), (bo.Documents.Count(w => w.Code == "T"), bo.Rates.Count(), bo.GiftCards.Count(), bo.Coupons.Count()));
        }

        /// <summary>
        /// sendDataToHO(document) copies a document to the head office at its user's address, which here is the
        /// branch database itself: each branch row gets its copy's id as ServerID, a referencing line's copy
        /// refers to the copy of its line, and rows stored in another order than SortOrder are matched right.
        /// </summary>
        [Fact]
        public void A_document_sent_at_its_users_address_links_each_row_to_its_copy()
        {
            // Only a branch database is made; the user's address below makes the head office this
            // same database, so originals and copies share its tables.
            using var bo = TestDatabase.Branch("sf_t9_doc");
            // The lines are given b before a while SortOrder says a before b, so pairing rows by
            // position would match the wrong ones.
            var doc = new Master(bo).Document(bo, 7, new DocumentLines { Description = "b", SortOrder = 2 }, new DocumentLines { Description = "a", SortOrder = 1 });
            doc.LoggedUser = new Users { Username = "u", IpV4Address = "127.0.0.1" };
            // ToList takes a snapshot, because adding to DocumentLines while enumerating it would
            // throw; each new line refers to an existing one by ID and sorts after both (3 and 4).
            foreach (var line in doc.DocumentLines.ToList())
                doc.DocumentLines.Add(new DocumentLines { Description = "ref " + line.Description, DocLineTicketId = line.ID, SortOrder = 2 + line.SortOrder });
            // Cash operations and meat controls are added with SortOrder 2 before 1, again against
            // their sort order.
            foreach (var order in new[] { 2, 1 })
            {
                doc.CashOperations.Add(new CashOperations { CashVariation = order, SortOrder = order });
                doc.MeatControl.Add(new MeatControl { EarTag = "E" + order, SortOrder = order });
            }
            bo.SaveChanges();
            // A second context, so the job reads the document as stored, not bo's tracked
            // instances.
            using var db = new DatabaseEntities(true, 60);

            Run(new ServerSlave(), "sendDataToHO", db.Documents.Single(w => w.ID == doc.ID));

            var lines = bo.DocumentLines.AsNoTracking().ToList();
            // For each original line, the row whose ID is its ServerID must have the same
            // Description, and its DocLineTicketId must equal the ServerID of the line the
            // original refers to, or null when there is none.
            Assert.All(lines.Where(w => w.DocumentId == doc.ID), l => Assert.Equal((l.Description, lines.SingleOrDefault(w => w.ID == l.DocLineTicketId)?.ServerID),
                lines.Where(w => w.ID == l.ServerID).Select(s => (s.Description, s.DocLineTicketId)).Single()));
            var cash = bo.CashOperations.AsNoTracking().ToList();
            // The same pairing for cash operations by CashVariation and for meat controls by
            // EarTag.
            Assert.All(cash.Where(w => w.DocumentID == doc.ID), c => Assert.Equal(c.CashVariation, cash.Single(w => w.ID == c.ServerID).CashVariation));
            var meat = bo.MeatControl.AsNoTracking().ToList();
            Assert.All(meat.Where(w => w.DocumentId == doc.ID), m => Assert.Equal(m.EarTag, meat.Single(w => w.ID == m.ServerID).EarTag));
        }

        /// <summary>
        /// Builds a manager configured as a slave with this slave's ID and calls the named job with
        /// args; the result comes back untyped, so callers cast it (to bool for sendDataToHO).
        /// </summary>
        private static object Run(ServerSlave slave, string job, params object[] args) =>
            Jobs.Run(Jobs.Manager(new ServerConfigModel { ServerType = ServerType.Slave, ServerSlaveID = slave.ID }), job, args);

        // A head office with a ServerConfig row, an enabled slave owning the warehouse, and a branch whose
        // warehouse is that one (same id on both sides).
        private static (DatabaseEntities, DatabaseEntities, ServerSlave, Master) Databases(string name, long? lastImport = 1)
        {
            var ho = TestDatabase.HeadOffice(name + "_ho");
            ho.ServerConfig.Add(new ServerConfig { ServerType = 1 });
            // lastImport becomes the slave's LastImport: 1 by default, null for a slave that never
            // imported.
            var slave = ho.ServerSlave.Add(new ServerSlave { Name = "shop", Enabled = true, LastImport = lastImport }).Entity;
            // Callers later read ho.Warehouses.Single(), which needs this to be the head office's
            // only warehouse.
            new Master(ho).Warehouse.ServerSlaveID = slave.ID;
            ho.SaveChanges();
            var bo = TestDatabase.Branch(name + "_bo");
            var master = new Master(bo);
            // Set after the head office's SaveChanges, so the id copied is the stored one.
            master.Warehouse.ServerID = ho.Warehouses.Single().ID;
            bo.SaveChanges();
            return (ho, bo, slave, master);
        }

        private static Customers Customer(DatabaseEntities bo, string name)
        {
            var account = bo.AccountingAccounts.Add(new AccountingAccounts { AccountingAccount = "411", Description = name }).Entity;
            // Saved first so account.ID holds the stored id the customer refers to.
            bo.SaveChanges();
            var customer = bo.Customers.Add(new Customers { Customer = name, AccountingAccountID = account.ID }).Entity;
            bo.SaveChanges();
            return customer;
        }
    }
}
