using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Common.FunctionsHelper;
using Common.Helper;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using IsolationLevel = System.Data.IsolationLevel;

namespace Server.SF_ItemsManager
{
    /// <summary>
    /// ItemsManager's own members that the other parts use and none of them declares.
    /// </summary>
    public partial class ItemsManager : ServerFunction
    {
        // The id the master (head office) server passes for its own uploads.
        private const long MasterServerId = 0;

        private readonly List<Task> _loops = new List<Task>();
        private readonly DbManager.DbManager dbManager = new DbManager.DbManager();
        private DatabaseEntities _dbBo, _dbHo;
        private DatabaseEntities dbBo => _dbBo ??= DatabaseEntities.BackOffice();
        private DatabaseEntities dbHo => _dbHo ??= DatabaseEntities.HeadOffice();

        // The value ledger run (ValueLedgerRunAndDocuments.cs) and its posting (ValueLedger.cs) share these; the lists are new for each batch.
        private DatabaseEntities db;
        private int processed;
        private List<ItemValueLeadgerEntry> listProcessed;
        private List<AccountingLeadgerEntry> listAccLedgerEntryToAdd;
        private List<ItemValueLeadgerEntry> listToAdd;
        private List<DocumentLines> docLineToUpdate;
        private List<SuppliersReference> suppRefToUpdate;
        private List<ItemValueStocks> listItemValueStockToUpdate;
        private List<ItemsCost> listItemCostToUpdate;

        /// <summary>
        /// Waits until the loops started by OnStartup have seen Stop() and ended.
        /// </summary>
        public bool WaitForLoops(int millisecondsTimeout = Timeout.Infinite) => Task.WaitAll(_loops.ToArray(), millisecondsTimeout);

        private static string GetCurrentMethod([CallerMemberName] string method = null) => method;

        /// <summary>
        /// Runs the upload in one transaction of the given isolation level, then hands the changes to the
        /// track callback in a transaction of the back-office database. The upload works on contexts of its
        /// own, so the transaction is an ambient scope: the branch connection enlists in it, head-office
        /// connections do not (DatabaseEntities.HeadOffice), so no distributed (prepared) transaction is
        /// needed. A failing upload is rolled back and its exception reaches the caller, untracked.
        /// </summary>
        private void executeUploadTransaction(string table, long serverId,
            Action<DatabaseEntities, IDbContextTransaction, long, List<Optional<DocumentLines>>> track,
            Action<IDbContextTransaction> upload, long slaveServerId = 0, IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
        {
            var changes = new List<Optional<DocumentLines>>();
            var options = new TransactionOptions { IsolationLevel = Enum.Parse<System.Transactions.IsolationLevel>(isolationLevel.ToString()) };
            using (var scope = new TransactionScope(TransactionScopeOption.Required, options))
            {
                upload(null);
                scope.Complete();
            }
            // The upload of one table is one change, not tied to a single document line.
            changes.Add(new Optional<DocumentLines>());
            Logger.Debug($"{table} uploaded by server {serverId} for server {slaveServerId}");
            dbBo.ExecuteTransaction(transaction => track(dbBo, transaction, slaveServerId, changes));
        }

        /// <summary>
        /// Copies the head office's stocks, value stocks and costs of this slave's warehouses changed after
        /// lastTick into the branch, with item, warehouse and variant ids mapped through the branch rows'
        /// ServerID. canSentData tells that something was copied.
        /// </summary>
        private bool getDataItemFromHOToBO(DatabaseEntities dbHo, ServerSlave serverSlave, long lastTick, out bool canSentData)
        {
            canSentData = false;
            using (var dbBo = new DatabaseEntities(false, 1800))
            {
                var items = dbBo.Items.AsNoTracking().Where(w => w.ServerID != null).ToDictionary(k => k.ServerID.Value, v => v.ID);
                var warehouses = dbBo.Warehouses.AsNoTracking().Where(w => w.ServerID != null).ToDictionary(k => k.ServerID.Value, v => v.ID);
                var variants = dbBo.ItemVariantLine.AsNoTracking().Where(w => w.ServerID != null).ToDictionary(k => k.ServerID.Value, v => v.ID);
                long? variant(long? id) => id.HasValue && variants.TryGetValue(id.Value, out var v) ? v : (long?)null;
                var slaveWarehouses = dbHo.Warehouses.AsNoTracking().Where(w => w.ServerSlaveID == serverSlave.ID).Select(s => s.ID).ToArray();
                // Rows of items or warehouses the branch does not know yet are left for a later pass.
                bool known(long itemId, long warehouseId) => items.ContainsKey(itemId) && warehouses.ContainsKey(warehouseId);

                var stocks = dbHo.ItemStocks.AsNoTracking().Where(w => slaveWarehouses.Contains(w.WarehouseId) && w.UpdateDate > lastTick).AsEnumerable().Where(w => known(w.ItemId, w.WarehouseId)).ToList();
                var valueStocks = dbHo.ItemValueStocks.AsNoTracking().Where(w => slaveWarehouses.Contains(w.WarehouseId) && w.UpdateDate > lastTick).AsEnumerable().Where(w => known(w.ItemId, w.WarehouseId)).ToList();
                var costs = dbHo.ItemsCost.AsNoTracking().Where(w => slaveWarehouses.Contains(w.WarehouseId) && w.UpdateDate > lastTick).AsEnumerable().Where(w => known(w.ItemId, w.WarehouseId)).ToList();

                var ok = dbBo.ExecuteTransaction(execute: () =>
                {
                    foreach (var s in stocks)
                    {
                        long itemId = items[s.ItemId], warehouseId = warehouses[s.WarehouseId];
                        long? variant1 = variant(s.Variant1), variant2 = variant(s.Variant2);
                        var row = dbBo.ItemStocks.FirstOrDefault(w => w.ItemId == itemId && w.WarehouseId == warehouseId && w.Variant1 == variant1 && w.Variant2 == variant2)
                            ?? dbBo.ItemStocks.Add(new ItemStocks { ItemId = itemId, WarehouseId = warehouseId, Variant1 = variant1, Variant2 = variant2 }).Entity;
                        row.Quantity = s.Quantity;
                        row.UpdateDate = s.UpdateDate;
                    }
                    foreach (var s in valueStocks)
                    {
                        long itemId = items[s.ItemId], warehouseId = warehouses[s.WarehouseId];
                        var row = dbBo.ItemValueStocks.FirstOrDefault(w => w.ItemId == itemId && w.WarehouseId == warehouseId)
                            ?? dbBo.ItemValueStocks.Add(new ItemValueStocks { ItemId = itemId, WarehouseId = warehouseId }).Entity;
                        row.Quantity = s.Quantity;
                        row.Value = s.Value;
                        row.UpdateDate = s.UpdateDate;
                    }
                    foreach (var s in costs)
                    {
                        long itemId = items[s.ItemId], warehouseId = warehouses[s.WarehouseId];
                        var row = dbBo.ItemsCost.FirstOrDefault(w => w.ItemId == itemId && w.WarehouseId == warehouseId)
                            ?? dbBo.ItemsCost.Add(new ItemsCost { ItemId = itemId, WarehouseId = warehouseId }).Entity;
                        row.AvgCost = s.AvgCost;
                        row.LastCost = s.LastCost;
                        row.ListCost = s.ListCost;
                        row.TotalQuantity = s.TotalQuantity;
                        row.UpdateDate = s.UpdateDate;
                    }
                });
                canSentData = ok && stocks.Count + valueStocks.Count + costs.Count > 0;
                return ok;
            }
        }

        /// <summary>
        /// Bumps UpdateDate on the coupon whose ID equals srvCouponId, and only when there are changes.
        /// </summary>
        void trackCouponDependencies(DatabaseEntities dbHeadOffice, IDbContextTransaction transaction, long srvCouponId, List<Optional<DocumentLines>> couponChanges)
        {
            if (couponChanges.Count == 0) return;

            dbHeadOffice.Coupons.Where(w => w.ID == srvCouponId)
                .UpdateFromQuery(u => new Coupons { UpdateDate = DateTime.Now.Ticks });
        }
    }
}
