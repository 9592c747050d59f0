/*
 * Drains unprocessed item ledger entries into warehouse stock and lot balances, and holds helpers
 * for valuing the value ledger. processItemLeadgerEntries loads pending entries oldest first and
 * preloads the stock and open lot rows of their warehouses into in-memory lists. It applies each
 * line through those lists, expands kit lines into one entry per component, then writes every list
 * back inside one transaction. The value helpers share one lookup pattern: a list acting as a
 * cache is checked first, then the database, then a zeroed row is created and appended, so
 * repeated calls for one item and warehouse reuse one object that the caller later persists.
 * calcDvDq turns a value ledger line into signed quantity and value deltas, and updateItemCost
 * folds such deltas into last and average cost.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Common.Enum;
using Common.Helper;
using Common.Helper.Extention;
using DbManager.DbOperatons;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : Common.FunctionsHelper.ServerFunction
    {
        /// <summary>
        /// Runs one batch: every pending entry is read, at most 10000 are flagged processed, and
        /// nothing is returned.
        /// </summary>
        private void processItemLeadgerEntries()
        {
            try
            {
                var processed = 0;

                using (var db = new DatabaseEntities(true, 600))
                {
                    long[] warehouseIds;
                    var listToAdd = new List<ItemLeadgerEntry>();

                    // The rows are loaded with AsNoTracking, so changes to them reach the database
                    // only through the bulk writes at the end. Ordering by EntryDate moves stock
                    // in date order, which matters when negative stock is refused.
                    var listToProcess = db.ItemLeadgerEntry
                        .Include(i => i.Items).AsNoTracking()
                        .Where(w => w.Processed == false)
                        .OrderBy(o => o.EntryDate).ToList();
                    // Distinct warehouse ids of the batch, used to preload only the stock and open
                    // lot rows those lines can touch.
                    warehouseIds = listToProcess.GroupBy(g => g.WarehouseId).Select(c => c.Key).ToArray();
                    var listItemStock = db.ItemStocks.AsNoTracking().Where(w => warehouseIds.Contains(w.WarehouseId))
                        .ToList();
                    // Only lots with Closed false are loaded, so closed lots are never updated
                    // here.
                    var listLotsAndExp =
                        db.ItemLotsAndExpirations.AsNoTracking()
                            .Where(w => w.Closed == false && warehouseIds.Contains(w.WarehouseId))
                            .ToList();

                    // Stock factors are fetched once for the document lines of kit items and read
                    // per line through formatStockFactor below.
                    var stockFactors = formatStockFactors(db,
                        listToProcess
                            .Where(w => (ItemsType) w.Items.Type == ItemsType.Kit || (ItemsType) w.Items.Type == ItemsType.KitAuto)
                            .Select(s => s.DocumentLineId));
                    
                    // With no pending entries no transaction is opened.
                    if (listToProcess.Any())
                    {
                        DbManager.DbManager.ExecuteTransaction(db, executeTransaction =>
                        {
                            foreach (var line in listToProcess)
                            {
                                // Lines with negative Quantity are skipped and left unprocessed,
                                // so they stay pending on every later run.
                                if (line.Quantity < 0) continue;
                                // A null result from calculateDq leaves the line pending.
                                var dq = calculateDq(line);
                                if (dq == null) continue;

                                
                                switch (IntExtender.ToEnum<ItemsType>(line.Items.Type))
                                {
                                        // Goods, labor, auto goods and fixed items move stock
                                        // directly. A false result skips the Processed flag, so
                                        // the line stays pending.
                                        case ItemsType.Good:
                                        case ItemsType.Labor:
                                        case ItemsType.GoodAuto:
                                        case ItemsType.Fixed:
                                            if (!processItemLeadgerEntry(listItemStock,
                                                listLotsAndExp,
                                                line,
                                                dq
                                                ))
                                                continue;
                                            break;
                                    case ItemsType.Kit:
                                    case ItemsType.KitAuto:
                                        // BOM rows are queried once per kit line inside the loop,
                                        // not preloaded.
                                        var billoms = db.BillOfMaterials.AsNoTracking()
                                            .Where(w => w.ItemId == line.ItemId).ToArray();
                                        // Component quantities scale by the kit's stock factor: dq
                                        // 3 with factor 2 gives dqa 6.
                                        var dqa = dq * formatStockFactor(stockFactors, line.DocumentLineId);
                                        var listItemQuantity = new Dictionary<long, double>();
                                        foreach (var bom in billoms)
                                        {
                                            double? dqi;
                                            switch (IntExtender.ToEnum<MaterialType>(bom.MaterialType))
                                            {
                                                case MaterialType.Static:
                                                    // Static materials scale linearly: dqa 6 with
                                                    // Quantity 0.25 gives 1.5 units.
                                                    dqi = dqa * bom.Quantity;
                                                    break;
                                                case MaterialType.Dinamic:
                                                    // Dinamic materials round to whole units away from
                                                    // zero: 6 × 0.25 = 1.5 becomes 2, and -1.5 becomes
                                                    // -2.
                                                    dqi = Math.Round(dqa.Value * bom.Quantity, 0,
                                                        MidpointRounding.AwayFromZero);
                                                    break;
                                                default:
                                                    // Unknown material types contribute nothing.
                                                    dqi = null;
                                                    break;
                                            }

                                            // A material listed twice in the bill adds up.
                                            if (dqi != null)
                                                listItemQuantity[bom.ItemIdMaterials] = listItemQuantity.GetValueOrDefault(bom.ItemIdMaterials) + dqi.Value;
                                        }

                                        // When one component lacks the stock, the kit line moves
                                        // nothing and stays unprocessed, like a good's line.
                                        if (_canNegativeQuantity == false && listItemQuantity.Any(iqu =>
                                                checkAndCreateItemStock(listItemStock, iqu.Key, line.WarehouseId, null, null).Quantity + iqu.Value < 0))
                                            continue;
                                        foreach (var iqu in listItemQuantity)
                                        {
                                            // Stock and lots are updated per component, not for
                                            // the kit item itself.
                                            var itemStock = checkAndCreateItemStock(listItemStock, iqu.Key,
                                                line.WarehouseId,
                                                null, null);
                                            updateLotAndExp(iqu.Value, itemStock, line, iqu.Key, listLotsAndExp);

                                            // Stock adds the signed change, while the generated
                                            // entry stores only its magnitude; the direction is
                                            // carried by the EntryType copied from the kit line.
                                            itemStock.Quantity = itemStock.Quantity + iqu.Value;
                                            // Generated entries are created already processed and
                                            // flagged BillOfMaterial, so a later run does not pick
                                            // them up as pending; they are inserted after the
                                            // loop.
                                            var ile = new ItemLeadgerEntry()
                                            {
                                                ItemId = iqu.Key,
                                                DocumentId = line.DocumentId,
                                                DocumentLineId = line.DocumentLineId,
                                                EntryDate = line.EntryDate,
                                                Quantity = Math.Abs(iqu.Value),
                                                WarehouseId = line.WarehouseId,
                                                SupplierId = line.SupplierId,
                                                EntryType = line.EntryType,
                                                Processed = true,
                                                BillOfMaterial=true,
                                                Variant1 = null,
                                                Variant2 = null
                                            };
                                            listToAdd.Add(ile);
                                        }

                                        break;
                                    case ItemsType.Service:
                                        // Only sales and sales returns move stock for a service. Any
                                        // other service line is flagged without touching stock.
                                        if ((line.EntryType == (int)EntryType.Sales || line.EntryType == (int)EntryType.SalesReturn) &&
                                            !processItemLeadgerEntry(listItemStock,
                                                listLotsAndExp,
                                                line,
                                                dq
                                            ))
                                            continue;

                                        break;
                                    default:
                                        // Other item types are left pending.
                                        continue;
                                }
                                // Only lines that reach here are flagged. BulkUpdate later writes
                                // all loaded lines, so skipped ones keep Processed false.
                                line.Processed = true;
                                // Caps a run at 10000 flagged lines; lines after the cap stay
                                // pending for the next run.
                                if (++processed >= 10000)
                                    break;
                            }

                            // Every loaded lot row gets the same timestamp and is merged, whether
                            // or not this run changed it.
                            if (listLotsAndExp.Any())
                            {
                                var update = DateTime.Now.Ticks;
                                listLotsAndExp.ForEach(f => { f.UpdateDate = update; });
                                db.ItemLotsAndExpirations.BulkMerge(listLotsAndExp);
                            }

                            // Stock rows are likewise stamped and merged together, changed or not.
                            if (listItemStock.Any())
                            {
                                var update = DateTime.Now.Ticks;
                                listItemStock.ForEach(f => { f.UpdateDate = update; });
                                db.ItemStocks.BulkMerge(listItemStock);
                            }

                            // The whole loaded list is written back, so Processed in the database
                            // reflects only what the loop flagged.
                            if (listToProcess.Any())
                            {
                                db.ItemLeadgerEntry.BulkUpdate(listToProcess);
                            }
                            if (listToAdd.Any())
                            {
                                db.ItemLeadgerEntry.BulkInsert(listToAdd);
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so the caller sees no failure.
                Logger.Error(e);
            }
        }


        /// <summary>
        /// Returns the value stock row for the item and warehouse, looking in the list, then the
        /// database, then creating a zeroed row. Found or created rows are appended, so the next
        /// call returns the same object.
        /// </summary>
        private ItemValueStocks checkAndCreateItemValueStock(DatabaseEntities db,
            List<ItemValueStocks> listItemValueStock, long itemId, long warehouseId)
        {
            var itemValueStock = listItemValueStock.FirstOrDefault(f => f.ItemId == itemId && f.WarehouseId == warehouseId);
            if (itemValueStock == null)
            {
                // The row is loaded untracked, so changes persist only when the caller writes the
                // list.
                itemValueStock =
                    db.ItemValueStocks.AsNoTracking().FirstOrDefault(w => w.WarehouseId == warehouseId && w.ItemId == itemId);
                if (itemValueStock != null) listItemValueStock.Add(itemValueStock);
            }

            if (itemValueStock == null)
            {
                itemValueStock = new ItemValueStocks()
                    {Quantity = 0, Value = 0, ItemId = itemId, WarehouseId = warehouseId};
                listItemValueStock.Add(itemValueStock);
            }

            // Stamped on every lookup, even when nothing changes.
            itemValueStock.UpdateDate = DateTime.Now.Ticks;
            return itemValueStock;
        }
        /// <summary>
        /// Sets costVariations true only for NonConsumable and Transfer entries; every other type
        /// leaves it false.
        /// </summary>
        private void calcCostVar(ItemValueLeadgerEntry line, out bool costVariations)
        {
            costVariations = false;
            switch (IntExtender.ToEnum<EntryType>(line.EntryValueType))
            {
                case EntryType.NonConsumable:
                    costVariations = true;
                    break;
                case EntryType.Transfer:
                    costVariations = true;
                    break;

            }
        }
        /// <summary>
        /// Returns false to reject the line. On true, dq and dv are the signed quantity and value
        /// changes relative to currItemValueStock. sellNoStock lifts most of the stock checks.
        /// </summary>
        private bool calcDvDq(ItemValueLeadgerEntry line, ItemValueStocks currItemValueStock,
            BillOfMaterials billOfMaterial, out double dq, out double dv, bool sellNoStock = false, double stockFactor=1)
        {
            dq = line.Quantity;
            dv = 0;

            // Without a stock row the line is rejected, with dq still holding the raw quantity and
            // dv 0.
            if (currItemValueStock == null) return false;
            if (billOfMaterial != null)
            {
                dq = dq * stockFactor;
                switch (IntExtender.ToEnum<MaterialType>(billOfMaterial.MaterialType))
                {
                    case MaterialType.Static:
                        dq = dq * billOfMaterial.Quantity;
                        break;
                    case MaterialType.Dinamic:
                        dq = Math.Round(dq * billOfMaterial.Quantity, 0, MidpointRounding.AwayFromZero);
                        break;
                }
            }

            switch (IntExtender.ToEnum<EntryType>(line.EntryValueType))
            {
                
                // Sell is priced at average cost: 10 units worth 50 and a line of 4 give dq -4 and
                // dv round(50/10 × -4, 3) = -20. Without sellNoStock, the line is rejected when
                // stock is empty or would drop below zero.
                case EntryType.Sell:
                    if (currItemValueStock.Quantity <= 0 && !sellNoStock) return false;
                    dq = -dq;
                    dv = currItemValueStock.Quantity > 0
                        ? Math.Round(currItemValueStock.Value / currItemValueStock.Quantity * dq, 3)
                        : 0;
                    if (!sellNoStock && currItemValueStock.Quantity + dq < 0) return false;
                    break;
                case EntryType.Transfer:
                    // Transfer takes its value from the line and accepts only non-negative
                    // quantity and value.
                    dv = line.Value;
                    if (dq < 0 || dv < 0) return false;
                    break;
                case EntryType.NonConsumable:

                    // A zero line value means the quantity is priced at current average cost;
                    // otherwise the line value is used.
                    if (line.Value == 0)
                        dv = currItemValueStock.Quantity > 0
                            ? Math.Round(currItemValueStock.Value / currItemValueStock.Quantity * dq, 3)
                            : 0;
                    else
                        dv = line.Value;
                    if (!sellNoStock && (dq < 0 || dv < 0)) return false;
                    break;
                case EntryType.NonConsumableReturn:
                    // The return reduces stock at average cost. When the remainder, rounded to two
                    // decimals, is exactly zero, dv becomes -Value so the stock value ends at
                    // exactly zero. A result that would make the value negative is rejected even
                    // with sellNoStock.
                    dq = -dq;
                    dv = currItemValueStock.Quantity > 0
                        ? Math.Round(currItemValueStock.Value / currItemValueStock.Quantity * dq, 3)
                        : 0;
                    if (!sellNoStock && Math.Round(currItemValueStock.Quantity + dq, 2) < 0) return false;
                    if (!sellNoStock && Math.Round(currItemValueStock.Quantity + dq, 2) == 0)
                        dv = -currItemValueStock.Value;
                    if (Math.Round(currItemValueStock.Value + dv, 3) < 0) return false;
                    break;
                case EntryType.Settlement:
                case EntryType.RightConsumption:
                    // Settlement and RightConsumption add quantity priced at current average cost,
                    // which is 0 when stock is empty.
                    dv = currItemValueStock.Quantity > 0
                        ? Math.Round(currItemValueStock.Value / currItemValueStock.Quantity * dq, 3)
                        : 0;
                    if (!sellNoStock && (dq < 0 || dv < 0)) return false;
                    break;
                case EntryType.RightConsumptionReturn:
                    dq = -dq;
                    // Without sellNoStock, the line is rejected when stock is empty or smaller
                    // than line.Quantity.
                    if (!sellNoStock && currItemValueStock.Quantity <= 0) return false;
                    if (!sellNoStock && currItemValueStock.Quantity < line.Quantity) return false;
                    if (!sellNoStock && Math.Round(currItemValueStock.Quantity + dq, 2) < 0) return false;
                    dv = currItemValueStock.Quantity > 0
                        ? Math.Round(currItemValueStock.Value / currItemValueStock.Quantity * dq, 3)
                        : 0;
                    // Same zero-remainder rule as NonConsumableReturn.
                    if (!sellNoStock && Math.Round(currItemValueStock.Quantity + dq, 2) == 0)
                        dv = -currItemValueStock.Value;
                    if (Math.Round(currItemValueStock.Value + dv, 3) < 0) return false;
                    break;
                // SellNoItemStock is accepted with dq as computed above and dv 0.
                case EntryType.SellNoItemStock:
                    break;
                default:
                    // Unknown entry types are rejected.
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Updates the running cost for the item and warehouse, using the same
        /// list-then-database-then-new lookup as checkAndCreateItemValueStock. q and v are the
        /// quantity and value deltas.
        /// </summary>
        private ItemsCost updateItemCost(DatabaseEntities db, long warehouseId, long itemId, double q, double v,
            List<ItemsCost> listItemCost)
        {
            var itemCost = listItemCost.FirstOrDefault(f => f.ItemId == itemId && f.WarehouseId == warehouseId);
            if (itemCost == null)
            {
                itemCost = db.ItemsCost.AsNoTracking().FirstOrDefault(w => w.WarehouseId == warehouseId && w.ItemId == itemId);
                if (itemCost != null) listItemCost.Add(itemCost);
            }

            if (itemCost == null)
            {
                itemCost = new ItemsCost()
                {
                    ItemId = itemId,
                    WarehouseId = warehouseId,
                    AvgCost = 0,
                    LastCost = 0,
                    ListCost = 0,
                    TotalQuantity = 0
                };
                listItemCost.Add(itemCost);
            }

            // LastCost is set only by an inflow with positive quantity and value: q 10 with v 70
            // gives 7.
            if (q > 0 && v > 0)
            {
                itemCost.LastCost = Math.Round(v / q, 3);
            }

            // Weighted average: avg 5 over 10 units plus q 10 worth 70 gives (50 + 70) / 20 = 6.
            // The guard skips the update when the new quantity or total value would be zero or
            // negative, which also prevents division by zero.
            if (itemCost.TotalQuantity + q > 0 && itemCost.AvgCost * itemCost.TotalQuantity + v > 0)
            {
                itemCost.AvgCost = Math.Round((itemCost.AvgCost * itemCost.TotalQuantity + v) / (itemCost.TotalQuantity + q), 3);
            }

            // TotalQuantity moves by q even when the cost fields are left unchanged.
            itemCost.TotalQuantity += q;
            itemCost.UpdateDate = DateTime.Now.Ticks;

            return itemCost;
        }

    }
}
