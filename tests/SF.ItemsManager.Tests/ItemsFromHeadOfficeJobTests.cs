/*
 * Builds a head-office database and a branch database side by side and runs the slave's
 * manageItemsFromHO job against them. It checks that mapped head-office rows arrive in the branch
 * with branch ids of their own, with the head-office id kept in ServerID. HeadOffice seeds master
 * data, three items and their child rows, and maps most of it to one slave. Branch pre-fills local
 * rows so branch ids cannot match head-office ids by chance, and Manager configures the job as
 * that slave. After each pass the slave row's LastSentData shows how far the send got, and the
 * private _canImportOtherData flag and the branch Events table show whether the items batch was
 * stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Common.Enum;
using Common.GlobalProperties;
using Common.Service.ServiceHelper;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace SF.ItemsManager.Tests
{
    /// <summary>manageItemsFromHO: a slave imports master data, items, groups and promotions from the head office.</summary>
    public class ItemsFromHeadOfficeJobTests
    {
        /// <summary>
        /// Head-office database name; both Manager and the branch ServerConfig row point the job at
        /// it.
        /// </summary>
        private const string HoName = "sf_t8_ho";

        /// <summary>Head-office rows mapped to one slave: master data and two items, B made of A; C belongs to another shop.</summary>
        private sealed class HeadOffice
        {
            /// <summary>
            /// One hour in the past and used as UpdateDate for most seeded rows, so a full first
            /// pass is expected to leave LastSentData equal to it, and any later UpdateDate marks a
            /// change.
            /// </summary>
            public readonly long Stamp = DateTime.Now.AddHours(-1).Ticks;
            public ServerSlave Slave;
            public AccountingAccounts Account, SubAccount;
            public VAT Vat;
            public ItemsCategories Category, Parent;
            public Departments Department;
            public Warehouses Warehouse;
            public Suppliers Supplier;
            public PriceGroups PriceGroup;
            public Balances Balance;
            public Items A, B, C;

            public HeadOffice(DatabaseEntities ho, bool mapDepartment = true, bool mapA = true)
            {
                // Item C is mapped only to this second slave and must not reach the shop's branch.
                var other = ho.ServerSlave.Add(new ServerSlave { Name = "other", Enabled = true, LastSentData = 0 }).Entity;
                Slave = ho.ServerSlave.Add(new ServerSlave { Name = "shop", Enabled = true, LastSentData = 0 }).Entity;
                Account = ho.AccountingAccounts.Add(new AccountingAccounts { AccountingAccount = "60", UpdateDate = Stamp }).Entity;
                // The child category comes before its parent, so the parent is fetched for it.
                Category = ho.ItemsCategories.Add(new ItemsCategories { Category = "bread", IsSubCategory = true, UpdateDate = Stamp }).Entity;
                // Saved here because SubAccount needs Account.ID.
                ho.SaveChanges();
                // VAT, warehouse and supplier all point at this sub-account, so the branch must
                // import it with its main account relinked to a branch id.
                SubAccount = ho.AccountingAccounts.Add(new AccountingAccounts { AccountingAccount = "6001", IsSubAccount = true, MainAccountID = Account.ID, UpdateDate = Stamp }).Entity;
                Parent = ho.ItemsCategories.Add(new ItemsCategories { Category = "food", UpdateDate = Stamp }).Entity;
                ho.SaveChanges();
                ho.ServerConfig.Add(new ServerConfig { ServerType = (int)ServerType.HO, VatsAccount = Account.ID });
                Vat = ho.VAT.Add(new VAT { VatCode = "22", VatValue = 22, SubAccountingAccount = SubAccount.ID, UpdateDate = Stamp }).Entity;
                Department = ho.Departments.Add(new Departments { Department = "grocery", UpdateDate = Stamp }).Entity;
                Warehouse = ho.Warehouses.Add(new Warehouses { Warehouse = "shop", SubAccountingAccount = SubAccount.ID, ServerSlaveID = Slave.ID, UpdateDate = Stamp }).Entity;
                Supplier = ho.Suppliers.Add(new Suppliers { Society = "mill", SubAccountingAccount = SubAccount.ID, UpdateDate = Stamp }).Entity;
                PriceGroup = ho.PriceGroups.Add(new PriceGroups { PriceGroup = "retail", UpdateDate = Stamp }).Entity;
                ho.SaveChanges();
                // Set only once Parent has an id; the final SaveChanges stores it.
                Category.MainCategory = Parent.ID;
                Balance = ho.Balances.Add(new Balances { Balance = "scale", WarehouseID = Warehouse.ID, UpdateDate = Stamp }).Entity;
                // Map rows decide which head-office rows the slave receives; the department map is
                // left out when mapDepartment is false.
                ho.VatServerMap.Add(new VatServerMap { VATID = Vat.ID, ServerSlaveID = Slave.ID });
                if (mapDepartment) ho.DepartmentsServerMap.Add(new DepartmentsServerMap { DepartmentsID = Department.ID, ServerSlaveID = Slave.ID });
                ho.WarehousesServerMap.Add(new WarehousesServerMap { WarehousesID = Warehouse.ID, ServerSlaveID = Slave.ID });
                ho.SuppliersServerMap.Add(new SuppliersServerMap { SuppliersID = Supplier.ID, ServerSlaveID = Slave.ID });
                ho.PriceGroupServerMap.Add(new PriceGroupServerMap { PriceGroupsID = PriceGroup.ID, ServerSlaveID = Slave.ID });
                // C comes first, so head-office item ids differ from the branch's.
                C = Item(ho, "C", other);
                // With mapA false, A gets no map row, so B's bill-of-materials link points at an
                // item the slave does not receive.
                A = Item(ho, "A", mapA ? Slave : null);
                B = Item(ho, "B", Slave);
                B.ImagePath = "b.png";
                // B carries one row of each child kind that Rows prints: a supplier reference, a
                // PLU on the balance, and a bill of materials using 2 of A.
                B.SuppliersReference.Add(new SuppliersReference { Supplier = Supplier.ID, SupplierID = Supplier.ID });
                B.PLUTable.Add(new PLUTable { BalanceID = Balance.ID, PLU = 7 });
                B.BillOfMaterials.Add(new BillOfMaterials { ItemIdMaterials = A.ID, MaterialType = 1, Quantity = 2 });
                ho.SaveChanges();
            }

            /// <summary>
            /// Each item gets the barcode "800" plus its code and one price row for the price
            /// group. It is saved before its map row because the map needs item.ID, and a null
            /// slave leaves it unmapped.
            /// </summary>
            private Items Item(DatabaseEntities ho, string code, ServerSlave slave)
            {
                var item = ho.Items.Add(new Items { ItemCode = code, Description = code, Type = 1, UM = 1, VAT = Vat.ID, Category = Category.ID, Department = Department.ID, UpdateDate = Stamp }).Entity;
                item.Barcodes.Add(new Barcodes { Barcode = "800" + code });
                item.PriceTable.Add(new PriceTable { PriceGroupID = PriceGroup.ID });
                ho.SaveChanges();
                if (slave != null) ho.ItemsServerMap.Add(new ItemsServerMap { ItemsID = item.ID, ServerSlaveID = slave.ID });
                ho.SaveChanges();
                return item;
            }
        }

        /// <summary>A fresh branch with rows of its own, so that branch ids differ from the head office's.</summary>
        private static DatabaseEntities Branch()
        {
            // The local rows take the first ids in each branch table, so imported rows get ids
            // that differ from the head office's, which the NotEqual assertions rely on.
            var bo = TestDatabase.Branch("sf_t8_bo");
            var account = bo.AccountingAccounts.Add(new AccountingAccounts { AccountingAccount = "local" }).Entity;
            bo.SaveChanges();
            // VAT and supplier need the account's id, hence the save before them.
            bo.VAT.Add(new VAT { VatCode = "local", SubAccountingAccount = account.ID });
            bo.ItemsCategories.Add(new ItemsCategories { Category = "local" });
            bo.Departments.Add(new Departments { Department = "local" });
            bo.Suppliers.Add(new Suppliers { Society = "local", SubAccountingAccount = account.ID });
            bo.PriceGroups.Add(new PriceGroups { PriceGroup = "local" });
            bo.Balances.Add(new Balances { Balance = "local" });
            bo.SaveChanges();
            return bo;
        }

        private static Server.SF_ItemsManager.ItemsManager Manager(HeadOffice h)
        {
            var manager = Jobs.Manager(new Common.Model.ServerConfigModel { ServerType = ServerType.Slave, AddressHO = TestDatabase.Address, DbNameHO = HoName, ServerSlaveID = h.Slave.ID });
            // The manager's private event field is set by reflection before any pass; the event
            // test then reads what was stored from the branch Events table.
            Field("_dbEvent").SetValue(manager, new DbManager.Interfaces.DbEvents());
            return manager;
        }

        private static FieldInfo Field(string name) => typeof(Server.SF_ItemsManager.ItemsManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Read fresh from the head office on every call, since polling and assertions compare it
        /// against update stamps.
        /// </summary>
        private static long? LastSentData(DatabaseEntities ho) => ho.ServerSlave.AsNoTracking().Single(w => w.Name == "shop").LastSentData;

        [Fact]
        public void A_slave_imports_master_data_items_and_images_from_the_head_office()
        {
            using var ho = TestDatabase.HeadOffice(HoName);
            using var bo = Branch();
            var h = new HeadOffice(ho);
            // The started manager below gets no config object, so the slave settings are stored in
            // the branch ServerConfig row.
            bo.ServerConfig.Add(new ServerConfig { ServerType = (int)ServerType.Slave, AddressHO = TestDatabase.Address, DbNameHO = HoName, ServerSlaveID = h.Slave.ID });
            bo.SaveChanges();

            // A unique temp folder acts as the file server's root and holds b.png, which matches
            // B's ImagePath; its items subfolder receives the copies.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sf_t8_" + Guid.NewGuid().ToString("N"))).FullName;
            var images = Directory.CreateDirectory(Path.Combine(folder, "items")).FullName;
            File.WriteAllBytes(Path.Combine(folder, "b.png"), new byte[] { 1, 2, 3 });
            // Binding to port 0 lets the system pick a free port, and the listener is stopped at
            // once so the file server can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            using var files = new HeadOfficeFiles.FileServer(url, folder);
            files.Start();
            // Client and ItemsImageFolder are process-wide settings, saved here and restored in
            // finally so later tests see the old values.
            var property = GlobalServerProperty.Instance();
            var (client, itemsFolder) = (property.Client, property.ItemsImageFolder);
            property.Client = new HeadOfficeClient(url);
            property.ItemsImageFolder = images;

            var manager = new Server.SF_ItemsManager.ItemsManager();
            string rows = null;
            manager.Start();
            try
            {
                // Waits up to 120 for the first full send, seen as LastSentData reaching the seed
                // Stamp.
                Assert.True(Jobs.Within(120, () => LastSentData(ho) == h.Stamp));
                // After the items got through, the flag for importing other data is set.
                Assert.True((bool)Field("_canImportOtherData").GetValue(manager));
                // Snapshot of each item's child rows after the first pass; it is compared again at
                // the end to show nothing was duplicated.
                rows = Rows(bo);
                // A later pass carries A alone and leaves B's rows as they were.
                h.A.Description = "A2";
                // A new UpdateDate later than Stamp makes A eligible again, and the wait ends when
                // LastSentData reaches it.
                h.A.UpdateDate = DateTime.Now.Ticks;
                ho.SaveChanges();
                Assert.True(Jobs.Within(60, () => LastSentData(ho) == h.A.UpdateDate));
            }
            finally
            {
                manager.Stop();
                (property.Client, property.ItemsImageFolder) = (client, itemsFolder);
            }
            Assert.True(manager.WaitForLoops(30000));

            // The head-office main account must exist exactly once in the branch as a main
            // account.
            Assert.Single(bo.AccountingAccounts.AsNoTracking().Where(w => w.ServerID == h.Account.ID && !w.IsSubAccount));
            // Links are checked with Contains against every branch row carrying this ServerID
            // rather than assuming a single one.
            var account = bo.AccountingAccounts.AsNoTracking().Where(w => w.ServerID == h.SubAccount.ID).Select(s => s.ID).ToList();
            var vat = bo.VAT.AsNoTracking().Single(w => w.ServerID == h.Vat.ID);
            Assert.Contains(vat.SubAccountingAccount, account);
            var parent = bo.ItemsCategories.AsNoTracking().Single(w => w.ServerID == h.Parent.ID);
            var category = bo.ItemsCategories.AsNoTracking().Single(w => w.ServerID == h.Category.ID);
            // The category was seeded before its parent, yet its MainCategory holds the parent's
            // branch id.
            Assert.Equal(parent.ID, category.MainCategory);
            var department = bo.Departments.AsNoTracking().Single(w => w.ServerID == h.Department.ID);
            Assert.Contains(bo.Warehouses.AsNoTracking().Single(w => w.ServerID == h.Warehouse.ID).SubAccountingAccount, account);
            Assert.Contains(bo.Suppliers.AsNoTracking().Single(w => w.ServerID == h.Supplier.ID).SubAccountingAccount, account);
            Assert.NotEqual(h.Vat.ID, vat.ID);
            Assert.NotEqual(h.Department.ID, department.ID);

            // Items are found by ServerID, their head-office id, because their branch ids differ.
            var a = bo.Items.AsNoTracking().Single(w => w.ServerID == h.A.ID);
            var b = bo.Items.AsNoTracking().Single(w => w.ServerID == h.B.ID);
            Assert.Equal("A2", a.Description);
            Assert.NotEqual(h.B.ID, b.ID);
            // C is mapped only to the other slave.
            Assert.False(bo.Items.Any(w => w.ServerID == h.C.ID));
            Assert.Equal((category.ID, department.ID, vat.ID), (b.Category.Value, b.Department.Value, b.VAT));
            // The image path is rewritten into the configured items folder, and the bytes served
            // from the head-office folder are copied there.
            Assert.Equal(Path.Combine(images, "b.png"), b.ImagePath);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(b.ImagePath));
            // The only bill of materials links the branch ids of B and A.
            var bom = bo.BillOfMaterials.AsNoTracking().Single();
            Assert.Equal((b.ID, a.ID, 2.0), (bom.ItemId, bom.ItemIdMaterials, bom.Quantity));
            var supplier = bo.Suppliers.AsNoTracking().Single(w => w.ServerID == h.Supplier.ID).ID;
            var priceGroup = bo.PriceGroups.AsNoTracking().Single(w => w.ServerID == h.PriceGroup.ID).ID;
            var balance = bo.Balances.AsNoTracking().Single(w => w.ServerID == h.Balance.ID).ID;
            // Layout per item: branch id, barcode, price group; B then adds its supplier twice,
            // its balance and PLU 7, and A has no supplier or PLU rows.
            Assert.Equal($"{a.ID} 800A {priceGroup}|{b.ID} 800B {priceGroup} {supplier} {supplier} {balance} 7", rows);
            // Unchanged after A's second pass: A's child rows were not added again and B's stayed
            // as they were.
            Assert.Equal(rows, Rows(bo));
            Directory.Delete(folder, true);
        }

        /// <summary>Each branch item with its barcodes, price groups, suppliers and PLUs.</summary>
        private static string Rows(DatabaseEntities bo) => string.Join("|", bo.Items.AsNoTracking().Where(w => w.ServerID != null).OrderBy(o => o.ServerID).ToList().Select(i => string.Join(" ",
            new object[] { i.ID }.Concat(bo.Barcodes.AsNoTracking().Where(w => w.ItemId == i.ID).Select(s => s.Barcode).ToList())
                .Concat(bo.PriceTable.AsNoTracking().Where(w => w.ItemID == i.ID).Select(s => s.PriceGroupID).ToList().Cast<object>())
                .Concat(bo.SuppliersReference.AsNoTracking().Where(w => w.Item == i.ID).ToList().SelectMany(s => new object[] { s.Supplier, s.SupplierID }))
                .Concat(bo.PLUTable.AsNoTracking().Where(w => w.ItemID == i.ID).ToList().SelectMany(s => new object[] { s.BalanceID, s.PLU })))));

        [Fact]
        public void Master_data_links_take_branch_ids_and_an_unmapped_link_leaves_only_its_row_out()
        {
            using var ho = TestDatabase.HeadOffice(HoName);
            using var bo = Branch();
            var h = new HeadOffice(ho);
            var s = h.Stamp;
            // The text list hangs on the mapped balance and the variant carries one line; both are
            // expected with the branch parent's id and their own head-office id as ServerID.
            var textList = ho.BalancesTextList.Add(new BalancesTextList { BalancesID = h.Balance.ID, TextListID = 1, TextList = "t" }).Entity;
            var variant = ho.ItemVariant.Add(new ItemVariant { Code = "size", UpdateDate = s, ItemVariantLine = { new ItemVariantLine { VariantCode = "L" } } }).Entity;
            // otherSupplier, otherVat and the payment method get no map row, so links to them are
            // the unmapped links under test.
            var otherSupplier = ho.Suppliers.Add(new Suppliers { Society = "other", SubAccountingAccount = h.SubAccount.ID }).Entity;
            var otherVat = ho.VAT.Add(new VAT { VatCode = "4", SubAccountingAccount = h.SubAccount.ID }).Entity;
            var method = ho.PaymentMethods.Add(new PaymentMethods { PaymentMethod = "card" }).Entity;
            // The child category's parent and its own parent are older than the send: they are fetched for it.
            var grand = ho.ItemsCategories.Add(new ItemsCategories { Category = "all" }).Entity;
            ho.SaveChanges();
            (h.Parent.MainCategory, h.Parent.UpdateDate) = (grand.ID, 0);
            // The rebilled supplier is mapped but points at otherSupplier, which is not; its
            // branch copy is expected with RebillingFor cleared rather than left out.
            var rebilling = ho.Suppliers.Add(new Suppliers { Society = "rebilled", SubAccountingAccount = h.SubAccount.ID, RebillingFor = otherSupplier.ID, UpdateDate = s }).Entity;
            var customer = ho.Customers.Add(new Customers { Customer = "Rossi", AccountingAccountID = h.SubAccount.ID, CustomerAccount = h.SubAccount.ID, UpdateDate = s }).Entity;
            // One cash category per VAT: the one on the mapped VAT is expected in the branch, and
            // only the one on otherVat is left out.
            var categories = new[] { h.Vat.ID, otherVat.ID }.Select(v => ho.CashCategories.Add(new CashCategories { Name = "c" + v, VatID = v, UpdateDate = s }).Entity).ToArray();
            // The payment type links a method the slave does not receive, and no payment type is
            // expected in the branch.
            var payment = ho.PaymentTypes.Add(new PaymentTypes { PaymentType = "card", PaymentMethods = method.ID, UpdateDate = s }).Entity;
            ho.SaveChanges();
            ho.SuppliersServerMap.Add(new SuppliersServerMap { SuppliersID = rebilling.ID, ServerSlaveID = h.Slave.ID });
            customer.CustomersServerMap.Add(new CustomersServerMap { ServerSlaveID = h.Slave.ID });
            foreach (var c in categories) c.CashCategoriesServerMap.Add(new CashCategoriesServerMap { ServerSlaveID = h.Slave.ID });
            payment.PaymentTypesServerMap.Add(new PaymentTypesServerMap { ServerSlaveID = h.Slave.ID });
            ho.SaveChanges();
            var manager = Manager(h);

            // The second pass runs after the variant gets a current UpdateDate, so LastSentData is
            // expected to move to that value.
            Jobs.Run(manager, "manageItemsFromHO");
            variant.UpdateDate = DateTime.Now.Ticks;
            ho.SaveChanges();
            Jobs.Run(manager, "manageItemsFromHO");

            Assert.Equal(variant.UpdateDate, LastSentData(ho));
            var subAccounts = bo.AccountingAccounts.AsNoTracking().Where(w => w.ServerID == h.SubAccount.ID).ToList();
            // The parent's MainCategory resolves to the grand category's branch id, although both
            // were older than the send.
            Assert.Equal(bo.ItemsCategories.AsNoTracking().Single(w => w.ServerID == grand.ID).ID, bo.ItemsCategories.AsNoTracking().Single(w => w.ServerID == h.Parent.ID).MainCategory);
            var vat = bo.VAT.AsNoTracking().Single(w => w.ServerID == h.Vat.ID);
            // The VAT's sub-account in the branch points at the branch copy of the head-office
            // main account.
            Assert.Equal(bo.AccountingAccounts.AsNoTracking().Single(w => w.ServerID == h.Account.ID).ID, subAccounts.Single(w => w.ID == vat.SubAccountingAccount).MainAccountID);
            var textLine = bo.BalancesTextList.AsNoTracking().Single();
            // BalancesID takes the branch balance id, while ServerID keeps the text list's
            // head-office id.
            Assert.Equal((bo.Balances.AsNoTracking().Single(w => w.ServerID == h.Balance.ID).ID, (long?)textList.ID), (textLine.BalancesID, textLine.ServerID));
            var line = bo.ItemVariantLine.AsNoTracking().Single();
            Assert.Equal((bo.ItemVariant.AsNoTracking().Single().ID, (long?)variant.ItemVariantLine.Single().ID), (line.ItemVariantID, line.ServerID));
            var supplier = bo.Suppliers.AsNoTracking().Single(w => w.ServerID == rebilling.ID);
            Assert.Null(supplier.RebillingFor);
            Assert.Contains(subAccounts, a => a.ID == supplier.SubAccountingAccount);
            var boCustomer = bo.Customers.AsNoTracking().Single(w => w.ServerID == customer.ID);
            Assert.Equal("Rossi", boCustomer.Customer);
            Assert.Contains(subAccounts, a => a.ID == boCustomer.AccountingAccountID);
            // Only the category whose VAT was mapped arrives, linked to the branch VAT id.
            Assert.Equal(vat.ID, bo.CashCategories.AsNoTracking().Single().VatID);
            Assert.Empty(bo.PaymentTypes.AsNoTracking());
        }

        [Theory]
        [InlineData("Department")]
        [InlineData("Item material")]
        public void An_unmapped_link_stores_an_event_and_stops_the_items_batch(string missing)
        {
            using var ho = TestDatabase.HeadOffice(HoName);
            using var bo = Branch();
            // Drops one map. Without the department map the stored event names item A; without A's
            // map, B's material link is the one reported.
            var h = new HeadOffice(ho, mapDepartment: missing != "Department", mapA: missing != "Item material");
            var manager = Manager(h);

            Jobs.Run(manager, "manageItemsFromHO");

            var item = missing == "Department" ? "A" : "B";
            // Exactly one event is stored; its header params join table, item code and missing
            // link with newlines, and the body params add the slave name.
            var ev = bo.Events.AsNoTracking().Single();
            Assert.Equal(("ImpossibleSendForMissing", $"Item\n{item}\n{missing}", (int)Priority.Danger), (ev.HeaderKey, ev.HeaderParams, ev.Priority));
            Assert.Equal($"Item\n{item}\n{missing}\nshop", ev.BodyParams);
            // The whole items batch is left out, while master data sent before it, such as the
            // VAT, stays.
            Assert.Empty(bo.Items.AsNoTracking());
            Assert.True(bo.VAT.AsNoTracking().Any(w => w.ServerID == h.Vat.ID));
            // LastSentData stays at its seeded 0 because the batch did not complete.
            Assert.Equal(0, LastSentData(ho));
            // The flag for importing other data stays false after a stopped batch.
            Assert.False((bool)Field("_canImportOtherData").GetValue(manager));
        }

        [Fact]
        public void A_second_pass_sends_only_what_changed_and_LastSentData_stays_within_the_run()
        {
            using var ho = TestDatabase.HeadOffice(HoName);
            using var bo = Branch();
            var h = new HeadOffice(ho);
            var manager = Manager(h);
            var property = GlobalServerProperty.Instance();
            var client = property.Client;
            // A null client leaves no head-office url for images; the old value is restored in
            // finally.
            property.Client = null;

            try { Jobs.Run(manager, "manageItemsFromHO"); }
            finally { property.Client = client; }
            Assert.Equal(h.Stamp, LastSentData(ho));
            // Without a head-office url the send goes on and keeps the head office's image path.
            Assert.Equal("b.png", bo.Items.AsNoTracking().Single(w => w.ServerID == h.B.ID).ImagePath);

            h.A.Description = "A2";
            // A gets an UpdateDate a day ahead, while B changes its description but keeps its old
            // UpdateDate, so only A is expected to be resent.
            h.A.UpdateDate = DateTime.Now.AddDays(1).Ticks;
            h.B.Description = "B2";
            ho.SaveChanges();
            // Ticks taken just before and after the pass bound the LastSentData it writes.
            var before = DateTime.Now.Ticks;
            Jobs.Run(manager, "manageItemsFromHO");
            var after = DateTime.Now.Ticks;

            Assert.Equal("A2", bo.Items.AsNoTracking().Single(w => w.ServerID == h.A.ID).Description);
            Assert.Equal("B", bo.Items.AsNoTracking().Single(w => w.ServerID == h.B.ID).Description);
            // LastSentData lands within the run's own time rather than on A's future UpdateDate.
            Assert.InRange(LastSentData(ho).Value, before, after);
        }
    }
}
