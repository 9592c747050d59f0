/*
 * Copies changed head-office data into a second database for one slave server. getItemsFromHOToBO
 * reads, through the source context, the records whose UpdateDate is later than the slave's
 * LastSentData. It then writes them through a second context in up to three transactions: master
 * data, then items, then groups and promotions. The master-data helpers each return a tick that is
 * folded into a running maximum, and the updates of the items, promotions and groups that were
 * read are added at the end. The method returns that maximum, or null when any transaction fails.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

using DbManager.DbOperatons;
using Common.Helper;
using Z.EntityFramework.Plus;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : Common.FunctionsHelper.ServerFunction
    {
        #region HO || BO

        /// <summary>
        /// Returns the highest update tick among the data written, or null on failure. For example,
        /// if the master-data helpers report at most 500, the items peak at 700 and the promotions
        /// at 650, the result is 700. If no helper reports a positive tick and nothing was read,
        /// the result stays 0. The selection filters use serverSlave.LastSentData. Items are
        /// matched to the slave through serverSlave.ID, while most other tables are matched through
        /// the _serverConfig.ServerSlaveID field.
        /// </summary>
        private long? getItemsFromHOToBO(DatabaseEntities db, ServerConfig serverConfig, ServerSlave serverSlave)
        {
            // One list per entity type. Each is filled from the source context before the second
            // context is opened, so all reads finish before any write begins.
            var accountToSend = new List<AccountingAccounts>();
            var vatsToSend = new List<VAT>();
            var priceGroupsToSend = new List<PriceGroups>();
            var itemCategoriesToSend = new List<ItemsCategories>();
            var cashCategoriesToSend = new List<CashCategories>();
            var paymentMethodsToSend = new List<PaymentMethods>();
            var paymentTypesToSend = new List<PaymentTypes>();
            var departmentsToSend = new List<Departments>();
            var warehousesToSend = new List<Warehouses>();
            var cashBarriersToSend = new List<CashBarrier>();
            var balancesToSend = new List<Balances>();
            var usersToSend = new List<Users>();
            var suppliersToSend = new List<Suppliers>();
            var customersToSend = new List<Customers>();
            var groupsToSend = new List<Groups>();
            var sellPromosToSend = new List<SellPromo>();
            var variantsToSend = new List<ItemVariant>();
            var ticketsTypesToSend = new List<TicketsType>();

            // This item query is only built here; it is not executed yet. It selects items that
            // changed since the last send and are mapped to this slave. The IncludeOptimized calls
            // from Z.EntityFramework.Plus load related collections. Each promotion collection is
            // limited to active promotions of the Promotions type, and discounts are ordered by
            // PriceDiscount.
            IQueryable<Items> itemsInSend = db.Items.IncludeOptimized(i => i.Barcodes)
                                        .IncludeOptimized(i => i.SuppliersReference)
                                        .IncludeOptimized(i => i.PLUTable)
                                        .IncludeOptimized(i => i.PLUTable.Select(s => s.Balances))
                                        .IncludeOptimized(i => i.BillOfMaterials)
                                        .IncludeOptimized(i => i.VAT1)
                                        .IncludeOptimized(i => i.SellPromoDiscount.Where(w => w.SellPromo.Active && w.SellPromo.SellPromoType == (short)Common.SellPromoType.Promotions).OrderBy(o => o.PriceDiscount))
                                        .IncludeOptimized(i => i.SellPromoDiscount.Select(s => s.SellPromo))
                                        .IncludeOptimized(i => i.SellPromoTrigger.Where(w => w.SellPromo.Active && w.SellPromo.SellPromoType == (short)Common.SellPromoType.Promotions))
                                        .IncludeOptimized(i => i.SellPromoTrigger.Select(s => s.SellPromo))
                                        .IncludeOptimized(i => i.SellPromoExtraPoint.Where(w => w.SellPromo.Active && w.SellPromo.SellPromoType == (short)Common.SellPromoType.Promotions))
                                        .IncludeOptimized(i => i.SellPromoExtraPoint.Select(s => s.SellPromo))
                                        .IncludeOptimized(i => i.SellPromoTakeBuy.Where(w => w.SellPromo.Active && w.SellPromo.SellPromoType == (short)Common.SellPromoType.Promotions))
                                        .IncludeOptimized(i => i.SellPromoTakeBuy.Select(s => s.SellPromo))
                                        .Where(w => w.UpdateDate > serverSlave.LastSentData && w.ItemsServerMap.Any(a => a.ServerSlaveID == serverSlave.ID))
                                        .OrderBy(o => o.ID);

            // Only main accounts are taken (IsSubAccount false). This table has no per-slave
            // filter, so every changed main account is included.
            accountToSend = db.AccountingAccounts.AsNoTracking()
                                                .Where(w => w.IsSubAccount == false && w.UpdateDate > serverSlave.LastSentData)
                                                .ToList();

            // AccountingAccounts is loaded along with each VAT, so the account data is available
            // to vatToSend together with serverConfig.VatsAccount.
            vatsToSend = db.VAT.AsNoTracking()
                                .Include(i => i.AccountingAccounts)
                                .Where(w => w.UpdateDate > serverSlave.LastSentData && w.VatServerMap.Any(a => a.ServerSlaveID == _serverConfig.ServerSlaveID.Value))
                                .ToList();

            priceGroupsToSend = db.PriceGroups.AsNoTracking()
                                            .Where(w => w.UpdateDate > serverSlave.LastSentData && w.PriceGroupServerMap.Any(a => a.ServerSlaveID == _serverConfig.ServerSlaveID.Value))
                                            .ToList();

            // Item categories have no per-slave filter. The same list later feeds both
            // mainItemsCategoryToSend and itemsCategoryToSend.
            itemCategoriesToSend = db.ItemsCategories.AsNoTracking()
                                                        .Where(w => w.UpdateDate > serverSlave.LastSentData)
                                                        .ToList();

            cashCategoriesToSend = db.CashCategories.AsNoTracking()
                                                    .Where(w => w.UpdateDate > serverSlave.LastSentData && w.CashCategoriesServerMap.Any(a => a.ServerSlaveID == _serverConfig.ServerSlaveID.Value))
                                                    .ToList();

            paymentMethodsToSend = db.PaymentMethods.AsNoTracking()
                                                    .Where(w => w.UpdateDate > serverSlave.LastSentData && w.PaymentMethodsServerMap.Any(a => a.ServerSlaveID == _serverConfig.ServerSlaveID.Value))
                                                    .ToList();

            paymentTypesToSend = db.PaymentTypes.AsNoTracking()
                                                .Where(w => w.UpdateDate > serverSlave.LastSentData && w.PaymentTypesServerMap.Any(a => a.ServerSlaveID == _serverConfig.ServerSlaveID.Value))
                                                .ToList();

            departmentsToSend = db.Departments.AsNoTracking()
                                                .Where(w => w.UpdateDate > serverSlave.LastSentData && w.DepartmentsServerMap.Any(a => a.ServerSlaveID == _serverConfig.ServerSlaveID.Value))
                                                .ToList();

            warehousesToSend = db.Warehouses.AsNoTracking()
                                            .Include(i => i.AccountingAccounts)
                                            .Where(w => w.UpdateDate > serverSlave.LastSentData && w.WarehousesServerMap.Any(a => a.ServerSlaveID == _serverConfig.ServerSlaveID.Value))
                                            .ToList();

            // Cash barriers and balances have no map table. They are selected through their
            // warehouse's ServerSlaveID instead.
            cashBarriersToSend = db.CashBarrier.AsNoTracking()
                                                .Where(w => w.UpdateDate > serverSlave.LastSentData && w.Warehouses.ServerSlaveID == _serverConfig.ServerSlaveID.Value)
                                                .ToList();

            // BalancesTextList is loaded with each balance, so balanceToSend gets the text lines
            // in the same read.
            balancesToSend = db.Balances.AsNoTracking()
                                        .Include(i => i.BalancesTextList)
                                        .Where(w => w.UpdateDate > serverSlave.LastSentData && w.Warehouses.ServerSlaveID == _serverConfig.ServerSlaveID.Value)
                                        .ToList();

            usersToSend = db.Users.AsNoTracking()
                                .Where(w => w.UpdateDate > serverSlave.LastSentData && w.UsersServerMap.Any(a => a.ServerSlaveID == _serverConfig.ServerSlaveID.Value))
                                .ToList();

            suppliersToSend = db.Suppliers.AsNoTracking()
                                            .Include(i => i.AccountingAccounts)
                                            .Include(i => i.OtherLocations)
                                            .Where(w => w.UpdateDate > serverSlave.LastSentData && w.SuppliersServerMap.Any(a => a.ServerSlaveID == _serverConfig.ServerSlaveID.Value))
                                            .ToList();

            customersToSend = db.Customers.AsNoTracking()
                                            .Include(i => i.AccountingAccounts)
                                            .Include(i => i.OtherLocations)
                                            .Where(w => w.UpdateDate > serverSlave.LastSentData && w.CustomersServerMap.Any(a => a.ServerSlaveID == _serverConfig.ServerSlaveID.Value))
                                            .ToList();

            groupsToSend = db.Groups.AsNoTracking()
                                    .Include(i => i.GroupLines)
                                    .Where(w => w.UpdateDate > serverSlave.LastSentData && w.GroupsServerMap.Any(a => a.ServerSlaveID == _serverConfig.ServerSlaveID.Value))
                                    .ToList();

            // Only confirmed promotions that are not expired are taken. All four rule collections
            // are loaded so sellPromoToSend receives complete promotions.
            sellPromosToSend = db.SellPromo.AsNoTracking()
                                            .Include(i => i.SellPromoDiscount)
                                            .Include(i => i.SellPromoExtraPoint)
                                            .Include(i => i.SellPromoTakeBuy)
                                            .Include(i => i.SellPromoTrigger)
                                            .Where(w => w.Confirmed && w.Expired == false && w.UpdateDate > serverSlave.LastSentData && w.SellPromoServerMap.Any(a => a.ServerSlaveID == _serverConfig.ServerSlaveID.Value))
                                            .ToList();

            // Variants carry their ItemVariantLine rows and, like categories, have no per-slave
            // filter.
            variantsToSend = db.ItemVariant.AsNoTracking()
                                            .Include(i => i.ItemVariantLine)
                                            .Where(w => w.UpdateDate > serverSlave.LastSentData)
                                            .ToList();

            ticketsTypesToSend = db.TicketsType.AsNoTracking()
                                                .Where(w => w.UpdateDate > serverSlave.LastSentData && w.TicketsTypeServerMap.Any(a => a.ServerSlaveID == _serverConfig.ServerSlaveID.Value))
                                                .ToList();

            // res is combined with && before each ExecuteTransaction call. Once one transaction
            // returns false, the later ones are skipped by short-circuiting, and the method ends
            // in the null branch.
            bool res = true;
            // Second context, the target of every write below. The source context db stays open
            // and is also handed to the category and item helpers.
            using (var dbBo = new DatabaseEntities(true, 1800))
            {
                // maxTick is captured by the first transaction's lambda and updated inside it. It
                // keeps the largest value returned by the master-data helpers.
                long maxTick = 0;
                long tick = 0;

                // The helpers run in a fixed sequence inside one transaction. Accounts come before
                // the VATs, warehouses, suppliers and customers that were loaded with their
                // AccountingAccounts, and main item categories come before the full category pass.
                // Keep that sequence when inserting a new type.
                res = res && dbBo.ExecuteTransaction(t =>
                {
                    tick = mainAccountToSend(dbBo, accountToSend);
                    if (tick > maxTick) maxTick = tick;

                    tick = vatToSend(dbBo, vatsToSend, serverSlave, serverConfig.VatsAccount);
                    if (tick > maxTick) maxTick = tick;

                    tick = priceGroupToSend(dbBo, priceGroupsToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    // Both category helpers receive the same list. The main pass runs first, then
                    // the general pass.
                    tick = mainItemsCategoryToSend(db, dbBo, itemCategoriesToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    tick = itemsCategoryToSend(db, dbBo, itemCategoriesToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    tick = cashCategoryToSend(dbBo, cashCategoriesToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    tick = paymentMethodToSend(dbBo, paymentMethodsToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    tick = paymentTypeToSend(dbBo, paymentTypesToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    tick = departmentToSend(dbBo, departmentsToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    tick = warehouseToSend(dbBo, warehousesToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    tick = cashBarrierToSend(dbBo, cashBarriersToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    tick = balanceToSend(dbBo, balancesToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    tick = userToSend(dbBo, usersToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    tick = supplierToSend(dbBo, suppliersToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    tick = customerToSend(dbBo, customersToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    tick = variantToSend(dbBo, variantsToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;

                    tick = ticketsTypeToSend(dbBo, ticketsTypesToSend, serverSlave);
                    if (tick > maxTick) maxTick = tick;
                });

                // Items selected:
                var priceGroupsIDsToSend = dbBo.PriceGroups.AsNoTracking().Where(w => w.ServerID.HasValue).Select(s => s.ServerID).ToArray(); //Only receive price groups sent from BO.
                // This runs after the first transaction, so price groups written moments ago
                // already carry a ServerID. The price-table include is limited to price groups
                // whose ServerID is in that list.
                itemsInSend = itemsInSend.IncludeOptimized(i => i.PriceTable.Where(w => priceGroupsIDsToSend.Contains(w.PriceGroupID)));

                // The deferred item query executes here, with the price-table include added above.
                var items = itemsInSend.ToArray();

                // The item transaction is skipped entirely when no item changed. res is then left
                // unchanged by this step.
                if (items.Length > 0)
                {
                    Logger.Info(string.Format("Start get items update ({0}) ", items.Length), 3000, "getItemsFromHOToBO");

                    res = res && dbBo.ExecuteTransaction(t =>
                    {
                        // The item helper gets both contexts and the full item array in a single
                        // transaction. Its return value is not used; the item tick is taken from
                        // the array afterwards.
                        itemToSend(db, dbBo, items, serverSlave);
                    });
                }

                // Groups and promotions
                res = res && dbBo.ExecuteTransaction(t =>
                {
                    // Groups and promotions are written last, after items. Their helpers' return
                    // values are ignored, and their ticks are computed from the lists below.
                    groupToSend(dbBo, groupsToSend, serverSlave);

                    sellPromoToSend(dbBo, sellPromosToSend, serverSlave);
                });

                //-------------------------------------------
                if (res)
                {
                    // Item UpdateDate is compared directly with maxTick. An empty array
                    // contributes 0, which never raises the maximum.
                    tick = items.Any() ? items.Max(m => m.UpdateDate) : 0;
                    if (tick > maxTick) maxTick = tick;

                    // The promotion tick is the latest UpdateDate among the promotions that were
                    // read, whether or not any item refers to them.
                    tick = sellPromosToSend.Any() ? sellPromosToSend.Max(m => m.UpdateDate) : 0;
                    if (tick > maxTick) maxTick = tick;

                    // Group UpdateDate is nullable, so only groups that have a value take part in
                    // the maximum.
                    tick = groupsToSend.Any() ? groupsToSend.Where(w => w.UpdateDate.HasValue).Max(m => m.UpdateDate.Value) : 0;
                    if (tick > maxTick) maxTick = tick;

                    // maxTick now covers the master-data ticks plus the item, promotion and group
                    // updates.
                    return maxTick;
                }
                else
                {
                    // Reached when any of the transactions returned false. Control then falls
                    // through to return null.
                    Logger.Error("Res False");
                }
            }

            // Null signals a failed run. A successful run returns a number, even when that number
            // is 0.
            return null;
        }

        #endregion HO || BO
    }
}
