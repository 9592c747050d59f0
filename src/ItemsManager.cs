/*
 * Runs background loops that keep item stock and lot/expiration records in step with ledger
 * entries. On startup it fills the database accessors, reads the server configuration once and
 * picks a branch: a Slave server starts two loops that pull items and data from HO every 2.5
 * seconds, and any other server first voids sale quantities for stocked sale products and then
 * cycles through document, item ledger, value ledger, accounting and fidelity processing with
 * one-second pauses. Stop clears a volatile flag that every loop checks. The helpers turn a ledger
 * line into a signed quantity change, find or create the matching stock row in an in-memory list,
 * and open or consume lots ordered by expiration.
 */
using DbManager.DbOperatons;
using DbManager.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Enum;
using Common.FunctionsHelper;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using Microsoft.EntityFrameworkCore;

namespace Server.SF_ItemsManager
{
    /// <summary>
    /// Esta Función se encarga de recibir las operaciones de la coleccion item_Summary y procesar verificar el estado de los articulos.
        /// </summary>
        public partial class ItemsManager : ServerFunction
    {
        /// <summary>
        /// Volatile so that a Stop call from another thread is seen by the loop tasks without
        /// caching; each loop exits only after finishing its current iteration.
        /// </summary>
        private volatile bool _continue;

        private IDbAccountingLeadgerEntry _dbAccountingLeadgerEntry;
        private IDbServerConfig _dbServerConfig;
        private IDbWarehouse _dbWarehouses;
        private IDbEvents _dbEvent;
        private DbManager.Interfaces.IDbServerSlave _dbServerSlave;
        private DbManager.Interfaces.IDbDocuments _dbDoc;
        private IDbItems _dbItems;

        private ServerConfigModel _serverConfig;
        private bool _canImportOtherData;
        /// <summary>
        /// Starts as true, so stock may go below zero; when false, processItemLeadgerEntry rejects
        /// any entry that would leave a negative quantity.
        /// </summary>
        private bool _canNegativeQuantity = true;

        public ItemsManager() : base(Functions.SF_ItemsManager, new[] { MsgType.Item })
        {
            _continue = true;
        }

        protected override void OnStartup()
        {
            // Fills every accessor field by reference; this must happen before runProcess, which
            // reads _dbServerConfig at once.
            DbManager.DbManager.Instance(ref _dbAccountingLeadgerEntry, ref _dbServerConfig,
                                                         ref _dbWarehouses, ref _dbEvent, ref _dbServerSlave,
                                                         ref _dbDoc,
                                                         ref _dbItems
                                                         );

            runProcess();
        }

        protected override void IncomingMsg(MsgModels msg)
        {

        }

        public override void Stop() { _continue = false; }

        protected override void dispose() { }

        private void runProcess()
        {
            try
            {
                // The configuration is read once, so the Slave or branch choice below holds for
                // the whole life of the function.
                _serverConfig = _dbServerConfig.GetServerConfig();

                if (_serverConfig.ServerType == ServerType.Slave) //Procesos HO
                {
                    // Each loop task is kept in _loops; an exception is logged and the loop
                    // carries on with its next iteration, skipping that iteration's pause.
                    _loops.Add(Task.Run(() =>
                    {
                        while (_continue)
                        {
                            try
                            {
                                if (Common.GlobalProperties.GlobalServerProperty.Instance().InMaintenance) continue;

                                manageItemsFromHO();

                                Thread.Sleep(2500);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, 1000);
                            }
                        }
                    }));

                    _loops.Add(Task.Run(() =>
                    {
                        while (_continue)
                        {
                            try
                            {
                                if (Common.GlobalProperties.GlobalServerProperty.Instance().InMaintenance) continue;

                                manageDataFromHO();

                                Thread.Sleep(2500);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, 1000);
                            }
                        }
                    }));
                }
                else //Procesos Sucursal
                {
                    _loops.Add(Task.Run(() =>
                    {
                        // Runs once, before the first processing cycle, and its own errors are
                        // caught and logged inside it so the loop still starts.
                        voidQuantityToSellNoStock();

                        while (_continue)
                        {
                            try
                            {
                                if (Common.GlobalProperties.GlobalServerProperty.Instance().InMaintenance) continue;

                                // The steps run in a fixed order with a one-second pause after
                                // each; an exception in one step skips the remaining steps of that
                                // cycle.
                                processDocManager();
                                Thread.Sleep(1000);

                                processItemLeadgerEntries();
                                Thread.Sleep(1000);

                                processItemValueLeadgerEntries();
                                Thread.Sleep(1000);

                                processAccountingLeadgerEntry();
                                Thread.Sleep(1000);

                                processPointFidelityLeadgerEntry();
                                Thread.Sleep(1000);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, 1000);
                            }
                        }
                    }));
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, 1000);
            }
        }

        private void voidQuantityToSellNoStock()
        {
            try
            {
                long[] idItems = new long[] { };

                // The context is disposed before _dbItems is called, so only the plain id array
                // leaves this block.
                using (var db = new DatabaseEntities(false,180))
                {
                    // Takes sale products with nonzero stock in any warehouse; an item stocked in
                    // several warehouses appears once per stock row.
                    idItems = db.ItemStocks.Where(w => w.Items.Type == (int)eItemType.ProductSale && w.Quantity != 0).Select(s => s.ItemId).ToArray();
                }

                if (idItems.Any())
                    _dbItems.ToVoidQuantityOnSalesNoStock(idItems);

            }
            catch (Exception e)
            {
                Logger.Error(e, 1000);
            }
        }

        /// <summary>
        /// Null variants act as wildcards: a null variant1 matches a row with any Variant1. A row
        /// that is not found is created with quantity 0 and appended to the list, so later lines of
        /// the same batch reuse it instead of creating a duplicate.
        /// </summary>
        private ItemStocks checkAndCreateItemStock(List<ItemStocks> listItemStock, long itemId, long warehouseId,
            long? variant1, long? variant2)
        {
            var itemStock = listItemStock.FirstOrDefault(f => f.ItemId == itemId && f.WarehouseId == warehouseId &&
                                                              (variant1 == null || f.Variant1 == variant1) && (variant2 == null || f.Variant2 == variant2));

            if (itemStock != null) return itemStock;

            itemStock = new ItemStocks()
            {
                Quantity = 0,
                ItemId = itemId,
                WarehouseId = warehouseId,
                UpdateDate = DateTime.Now.Ticks,
                Variant1 = variant1,
                Variant2 = variant2
            };

            listItemStock.Add(itemStock);

            return itemStock;
        }

        /// <summary>
        /// Maps each referenced document line to the StockMultiplier of its restaurant format,
        /// keeping only multipliers above 0 and other than 1; lines left out fall back to a factor
        /// of 1. Null ids are dropped, and an empty id set returns an empty map without querying.
        /// </summary>
        private static Dictionary<long, double> formatStockFactors(DatabaseEntities db, IEnumerable<long?> documentLineIds)
        {
            // Solo los pocos DocumentLines referenciados por el batch, sin cargar toda la tabla.
            var ids = documentLineIds.Where(w => w.HasValue).Select(s => s.Value).Distinct().ToArray();

            if (ids.Length == 0)
                return new Dictionary<long, double>();

            return db.DocumentLines.AsNoTracking()
                .Join(db.RestaurantFormats.AsNoTracking(), l => l.FormatId, f => f.ID, (l, f) => new { l, f })
                .Where(w => ids.Contains(w.l.ID) && w.f.StockMultiplier > 0 && w.f.StockMultiplier != 1)
                .Select(s => new { s.l.ID, s.f.StockMultiplier })
                .ToDictionary(k => k.ID, v => v.StockMultiplier);
        }

        private static double formatStockFactor(Dictionary<long, double> factors, long? documentLineId)
        {
            // For example, a line whose format multiplier is 0.5 gives 0.5, while a null id or a
            // line missing from the map gives 1.
            return documentLineId != null && factors.TryGetValue(documentLineId.Value, out var factor)
                ? factor
                : 1;
        }

        /// <summary>
        /// Sales and consumption lower stock; the other listed types apply their stored quantity
        /// with its own sign. Movement changes nothing. Unlisted types return null, and callers
        /// must skip them because processItemLeadgerEntry reads dq.Value.
        /// </summary>
        private double? calculateDq(ItemLeadgerEntry line)
        {
            // For example, a Sales line with Quantity 3 yields -3, while an Adjustment line with
            // Quantity -2 stays -2.
            switch (line.EntryType.ToEnum<EntryType>())
            {
                case EntryType.Sales:
                case EntryType.Consume:
                case EntryType.ConsumeIncidences:
                    return (-line.Quantity);
                case EntryType.Output:
                case EntryType.Adjustment:
                case EntryType.SalesReturn:
                case EntryType.PurchleaseReturn:
                    return line.Quantity;
                case EntryType.Movement:
                    return 0;
            }

            return null;
        }

        private void updateLotAndExp(double dq, ItemStocks currItemStock, ItemLeadgerEntry line, long itemId,
            List<ItemLotsAndExpirations> listLotsAndExp)
        {
            // A positive change opens a new lot. Existing negative stock first absorbs the
            // incoming amount: with stock -4 and dq 10 the lot keeps 6, but with stock -12 and dq
            // 10 the sum is -2, so the lot is created already closed with nothing remaining.
            if (dq > 0)
            {
                var negativeStock = 0.0;

                if (dq > 0 && currItemStock.Quantity < 0)
                {
                    negativeStock = currItemStock.Quantity;
                }

                var currItemLotsAndExp = new ItemLotsAndExpirations()
                {
                    WarehouseId = line.WarehouseId,
                    SupplierId = line.SupplierId,
                    Quantity = dq,
                    QuantityRemains = dq,
                    ItemId = itemId,
                    Lot = line.Lot,
                    Expiration = (line.Expirations ?? 0),
                    DocumentLineId = line.DocumentLineId,
                    DateRecived = line.EntryDate,
                    Closed = false,
                    UpdateDate = DateTime.Now.Ticks,
                };

                listLotsAndExp.Add(currItemLotsAndExp);

                if (negativeStock + dq > 0)
                {
                    currItemLotsAndExp.QuantityRemains += negativeStock;
                }
                else
                {
                    currItemLotsAndExp.QuantityRemains = 0;
                    currItemLotsAndExp.Closed = true;
                }
            }
            else if (dq < 0)
            {
                //Salida esta controlada para caducidad
                if (listLotsAndExp.Any(w => !w.Closed && w.ItemId == itemId && w.WarehouseId == line.WarehouseId))
                {
                    // The stock read here is the value before this line's change, because
                    // processItemLeadgerEntry applies dq afterwards; if stock is already negative,
                    // every open lot for this item and warehouse is closed at zero.
                    if (currItemStock.Quantity < 0)
                    {
                        foreach (var f in listLotsAndExp.Where(w => !w.Closed && w.ItemId == itemId && w.WarehouseId == line.WarehouseId))
                        {
                            f.QuantityRemains = 0;
                            f.Closed = true;
                            f.UpdateDate = DateTime.Now.Ticks;
                        }
                    }
                    else
                    {
                        // Consumes open lots earliest expiration first. For example, with lots
                        // holding 5 (earlier expiry) and 8 and dq -7, the first lot gives 5 and
                        // closes, leaving remDq -2, and the second drops to 6.
                        var remDq = dq;

                        do
                        {
                            var currItemLotsAndExp = listLotsAndExp.Where(w => w.ItemId == itemId && w.WarehouseId == line.WarehouseId && !w.Closed).OrderBy(o => o.Expiration).FirstOrDefault();

                            if ((currItemLotsAndExp.QuantityRemains + remDq) >= 0)
                            {
                                currItemLotsAndExp.QuantityRemains += remDq;
                                remDq = 0;
                            }
                            else
                            {
                                remDq += currItemLotsAndExp.QuantityRemains;
                                currItemLotsAndExp.QuantityRemains = 0;
                                currItemLotsAndExp.Closed = true;
                            }

                            if (currItemLotsAndExp.QuantityRemains == 0)
                            {
                                currItemLotsAndExp.Closed = true;
                            }

                            currItemLotsAndExp.UpdateDate = DateTime.Now.Ticks;

                            // The loop ends when the demand is met or no open lot is left for this
                            // item and warehouse; any remainder beyond the open lots is not
                            // recorded on a lot.
                            if (remDq == 0) break;
                        } while (listLotsAndExp.Where(w => !w.Closed && w.ItemId == itemId && w.WarehouseId == line.WarehouseId).Any());
                    }
                }
            }
        }

        /// <summary>
        /// Returns false and changes nothing when negative stock is disallowed and the entry would
        /// push the quantity below zero; otherwise it updates lots and stock and returns true. dq
        /// must not be null.
        /// </summary>
        private bool processItemLeadgerEntry(List<ItemStocks> listItemStock, List<ItemLotsAndExpirations> listLotsAndExp, ItemLeadgerEntry line, double? dq)
        {
            var itemStock = checkAndCreateItemStock(listItemStock, line.ItemId, line.WarehouseId, line.Variant1, line.Variant2);

            if (!_canNegativeQuantity && itemStock.Quantity + dq < 0) return false;

            // Lots are updated before the quantity because updateLotAndExp reads the stock as it
            // was before this entry.
            updateLotAndExp(dq.Value, itemStock, line, line.ItemId, listLotsAndExp);

            // Rounded to three decimals, so 2.1 plus 0.3333 stores 2.433.
            itemStock.Quantity = Math.Round(itemStock.Quantity + dq.Value, 3);

            return true;
        }
    }
}
