/*
 * Values a batch of item ledger entries and turns each eligible entry into a quantity and value
 * movement, chosen by the item's type. Stock-kept items are moved against their per-warehouse
 * value stock through calcDvDq. Services are priced from a cost taken from the item's
 * cost-enhancement rule. Production and assembly items move each bill-of-materials component and
 * get one generated entry per component. Stock rows, supplier references, item costs, document
 * lines and new ledger and accounting rows are collected in class members and saved in bulk only
 * after the loop, followed by a recount of document cost totals.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Z.EntityFramework.Extensions;
using Common.Helper;
using System.Collections.Generic;
using System.Linq;
using DbManager.DbOperatons;
using Common.Helper.Extention;
using Common.FunctionsHelper;
using Common.Enum;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
        /// <summary>
        /// stockFactors is keyed by document line ID and is read only for production and assembly
        /// lines, through formatStockFactor. The method does not reset the shared processed counter
        /// or the collection lists, so whatever they already hold on entry is saved along with this
        /// batch.
        /// </summary>
        private void processItemValueLeadgerEntries(List<ItemValueLeadgerEntry> listToProcess, Dictionary<long, double> stockFactors)
        {
            try
            {
                // Lines that are skipped keep Processed unchanged and are not saved by this call:
                // a negative quantity, an unhandled item type, or a failed calcDvDq for stock
                // goods.
                foreach (var line in listToProcess)
                {
                    try
                    {
                        // Entries with a negative quantity fall through untouched. Only zero or
                        // positive quantities are valued.
                        if (line.Quantity >= 0)
                        {
                            double afterMov = 0;
                            double valueAfterMov = 0;
                            bool updateCostVar = false;
                            ItemValueStocks itemValueStocks;
                            // Each case of this switch sets afterMov (the quantity moved) and
                            // valueAfterMov (the value moved). Only the item types listed here
                            // reach the closing and counting steps after the switch.
                            switch (line.Items.Type.ToEnum<ItemsType>())
                            {
                                case ItemsType.Goods:
                                case ItemsType.NotBatchSupervised:
                                case ItemsType.SNSupervised:
                                case ItemsType.Material:
                                    // checkAndCreateItemValueStock returns the item and warehouse
                                    // stock record that is also held in
                                    // listItemValueStockToUpdate. The changes made to it below are
                                    // therefore the ones merged at the end.
                                    itemValueStocks = checkAndCreateItemValueStock(db, listItemValueStockToUpdate, line.ItemId, line.WarehouseId);

                                    // When calcDvDq returns false, continue skips the
                                    // document-line closing and the processed count. The entry
                                    // stays unprocessed.
                                    if (!calcDvDq(line, itemValueStocks, null, out afterMov, out valueAfterMov))
                                    {
                                        continue;
                                    }

                                    // For stock goods the document line's TotalCost gets the
                                    // negated movement value, while line.Value always holds its
                                    // magnitude.
                                    switch (line.EntryValueType.ToEnum<EntryType>())
                                    {
                                        case EntryType.Revenue:
                                            line.DocumentLines.TotalCost = -valueAfterMov;
                                            line.Value = Math.Abs(valueAfterMov);
                                            break;
                                        case EntryType.Purchase:
                                            // The reference is read without tracking. If an
                                            // earlier line in this batch already queued the same
                                            // reference ID, the queued instance is used instead,
                                            // so several purchases of one item from one supplier
                                            // add up on a single object before the bulk update.
                                            var suppliersReference = db.SuppliersReference.AsNoTracking().Where(w => w.Supplier == line.SupplierId && w.Item == line.ItemId).FirstOrDefault();
                                            if (suppliersReference != null && suppRefToUpdate.Any(a => a.ID == suppliersReference.ID))
                                            {
                                                suppliersReference = suppRefToUpdate.FirstOrDefault(f => f.ID == suppliersReference.ID);
                                            }
                                            else if (suppliersReference != null)
                                            {
                                                suppRefToUpdate.Add(suppliersReference);
                                            }

                                            // Prices change only for a positive quantity and
                                            // value. Example: AvgPrice 10 over TotalQuantity 5,
                                            // with 5 more units bought for 60, gives LastPrice 12,
                                            // AvgPrice (50 + 60) / 10 = 11 and TotalQuantity 10.
                                            if (suppliersReference != null && valueAfterMov > 0 && afterMov > 0)
                                            {
                                                suppliersReference.LastPrice = Math.Round(valueAfterMov / afterMov, 3);
                                                suppliersReference.AvgPrice = Math.Round(((suppliersReference.AvgPrice * suppliersReference.TotalQuantity) + valueAfterMov) / (afterMov + suppliersReference.TotalQuantity), 3);
                                                suppliersReference.TotalQuantity += afterMov;
                                            }

                                            break;
                                        case EntryType.RevenueValue:
                                            if (line.DocumentLines != null)
                                            {
                                                line.DocumentLines.TotalCost = -valueAfterMov;
                                            }
                                            line.Value = Math.Abs(valueAfterMov);
                                            break;
                                        case EntryType.PurchaseValue:
                                        case EntryType.ProductionExit:
                                            line.Value = 0;
                                            line.DocumentLines.TotalCost = -valueAfterMov;
                                            line.Value = Math.Abs(valueAfterMov);
                                            break;
                                        case EntryType.AccountingMovement:
                                            line.Value = Math.Abs(valueAfterMov);
                                            line.DocumentLines.TotalCost = -valueAfterMov;
                                            break;
                                        // A supplier return of a stock item leaves line.Value and
                                        // the document line's TotalCost as they were. The stock
                                        // and accounting updates below still apply.
                                        case EntryType.ReturningSupplier:
                                            break;
                                    }

                                    // The stock record accumulates the signed movement, rounded to
                                    // three decimals after each addition.
                                    itemValueStocks.Quantity = Math.Round(itemValueStocks.Quantity + afterMov, 3);
                                    itemValueStocks.Value = Math.Round(itemValueStocks.Value + valueAfterMov, 3);

                                    // calcCostVar decides from the processed line whether the item
                                    // cost record must also absorb this line's quantity and value.
                                    calcCostVar(line, out updateCostVar);

                                    if (updateCostVar)
                                    {
                                        updateItemCost(db, line.WarehouseId, line.ItemId, line.Quantity, line.Value, listItemCostToUpdate);
                                    }

                                    // One accounting entry per line goes to the warehouse's
                                    // sub-account, carrying the signed movement value.
                                    listAccLedgerEntryToAdd.Add(new AccountingLeadgerEntry()
                                    {
                                        AccountingId = line.Warehouses.SubAccountingAccount,
                                        DocumentId = (long)line.DocumentId,
                                        EntryDate = line.EntryDate,
                                        ValueLine = valueAfterMov,
                                        Closed = false
                                    });

                                    break;
                                case ItemsType.Service:
                                    {
                                        // updateItemCost is called with zero quantity and zero
                                        // value here. Its returned record supplies LastCost, with
                                        // 0 used when the record is null.
                                        var itemsCost = updateItemCost(db, line.WarehouseId, line.ItemId, 0, 0, listItemCostToUpdate);
                                        var cost = itemsCost?.LastCost ?? 0;

                                        // A null CostEnhancement converts to the enum's default
                                        // value. The branches derive a unit cost from the document
                                        // line's unit price after removing VAT as price / (1 +
                                        // VatValue).
                                        switch (line.Items.CostEnhancement.ToEnumOrNull<CostEnhancement>().GetValueOrDefault())
                                        {
                                            // FixedCost uses the item's parameter as the unit
                                            // cost, rounded to two decimals.
                                            case CostEnhancement.FixedCost:
                                                cost = Math.Round(line.Items.CostEnhancementParam.GetValueOrDefault(), 2);
                                                break;
                                            // Example: PriceUnit 122 with VatValue 0.22 gives
                                            // priceNoVat 100. With a parameter of 25, the markup
                                            // is taken back off: 100 * 100 / 125 = 80.
                                            case CostEnhancement.MarkupOnCost:
                                                {
                                                    var priceNoVat = (line.DocumentLines?.PriceUnit ?? 0) / (1 + line.Items.VAT1?.VatValue).GetValueOrDefault();
                                                    cost = Math.Round(priceNoVat * 100 / (100 + line.Items.CostEnhancementParam.GetValueOrDefault()), 2);
                                                    break;
                                                }
                                            // With priceNoVat 100 and a parameter of 60, the cost
                                            // is 60 percent of the net price, which is 60.
                                            case CostEnhancement.PercentageOfPrice:
                                                {
                                                    var priceNoVat = (line.DocumentLines?.PriceUnit ?? 0) / (1 + line.Items.VAT1?.VatValue).GetValueOrDefault();
                                                    cost = Math.Round(priceNoVat * line.Items.CostEnhancementParam.GetValueOrDefault() / 100, 2);
                                                    break;
                                                }
                                            // With priceNoVat 100 and a parameter of 30, the cost
                                            // is the net price less a 30 percent margin, which is
                                            // 70.
                                            case CostEnhancement.MarginOnPrice:
                                                {
                                                    var priceNoVat = (line.DocumentLines?.PriceUnit ?? 0) / (1 + line.Items.VAT1?.VatValue).GetValueOrDefault();
                                                    cost = Math.Round(priceNoVat - priceNoVat * line.Items.CostEnhancementParam.GetValueOrDefault() / 100, 2);
                                                    break;
                                                }
                                            case CostEnhancement.None:
                                            default:
                                                // With no enhancement rule, the list cost is used
                                                // only when the last cost came out as zero.
                                                if (cost == 0 && itemsCost.ListCost.HasValue)
                                                {
                                                    cost = itemsCost.ListCost.Value;
                                                }
                                                break;
                                        }

                                        itemValueStocks = null;

                                        // The return value of this call is ignored, and both
                                        // outputs are overwritten by the next two lines. The
                                        // movement is always the line quantity times the derived
                                        // cost.
                                        calcDvDq(line, itemValueStocks, null, out afterMov, out valueAfterMov, true);
                                        afterMov = line.Quantity;
                                        valueAfterMov = afterMov * cost;

                                        // Unlike the stock-goods branch, service lines write the
                                        // document line's TotalCost with the positive movement
                                        // value.
                                        switch (line.EntryValueType.ToEnum<EntryType>())
                                        {
                                            case EntryType.Revenue:
                                                line.DocumentLines.TotalCost = valueAfterMov;
                                                line.Value = Math.Abs(valueAfterMov);
                                                break;
                                            case EntryType.Purchase:

                                                var suppliersReference = db.SuppliersReference.AsNoTracking().Where(w => w.Supplier == line.SupplierId && w.Item == line.ItemId).FirstOrDefault();
                                                if (suppliersReference != null && suppRefToUpdate.Any(a => a.ID == suppliersReference.ID))
                                                {
                                                    suppliersReference = suppRefToUpdate.FirstOrDefault(f => f.ID == suppliersReference.ID);
                                                }
                                                else if (suppliersReference != null)
                                                {
                                                    suppRefToUpdate.Add(suppliersReference);
                                                }

                                                if (suppliersReference != null && valueAfterMov > 0 && afterMov > 0)
                                                {
                                                    suppliersReference.LastPrice = Math.Round(valueAfterMov / afterMov, 3);
                                                    suppliersReference.AvgPrice = Math.Round(((suppliersReference.AvgPrice * suppliersReference.TotalQuantity) + valueAfterMov) / (afterMov + suppliersReference.TotalQuantity), 3);
                                                    suppliersReference.TotalQuantity += afterMov;
                                                }

                                                break;

                                            // For a supplier return the service's value stock is
                                            // looked up. If calcDvDq fails, the movement empties
                                            // the whole stored quantity and value. Example: stock
                                            // 3 units worth 30 gives afterMov -3 and valueAfterMov
                                            // -30, leaving 0 and 0.
                                            case EntryType.ReturningSupplier:
                                                itemValueStocks = checkAndCreateItemValueStock(db, listItemValueStockToUpdate, line.ItemId, line.WarehouseId);

                                                if (!calcDvDq(line, itemValueStocks, null, out afterMov, out valueAfterMov))
                                                {
                                                    afterMov = -itemValueStocks.Quantity;
                                                    valueAfterMov = -itemValueStocks.Value;
                                                    if (itemValueStocks.Quantity != 0)
                                                    {
                                                        itemValueStocks.Quantity = Math.Round(itemValueStocks.Quantity + afterMov, 3);
                                                        itemValueStocks.Value = Math.Round(itemValueStocks.Value + valueAfterMov, 3);
                                                    }
                                                }
                                                else
                                                {
                                                    // On success the value is recomputed at the derived
                                                    // cost rather than the value from calcDvDq. The
                                                    // stock changes only when its stored quantity is not
                                                    // zero.
                                                    valueAfterMov = afterMov * cost;
                                                    if (itemValueStocks.Quantity != 0)
                                                    {
                                                        itemValueStocks.Quantity = Math.Round(itemValueStocks.Quantity + afterMov, 3);
                                                        itemValueStocks.Value = Math.Round(itemValueStocks.Value + valueAfterMov, 3);
                                                    }
                                                }

                                                break;
                                            // Same stock handling as the supplier return, but the
                                            // resulting value is also written to the document
                                            // line's TotalCost and line.Value.
                                            case EntryType.RevenueValue:
                                                itemValueStocks = checkAndCreateItemValueStock(db, listItemValueStockToUpdate, line.ItemId, line.WarehouseId);

                                                if (!calcDvDq(line, itemValueStocks, null, out afterMov, out valueAfterMov))
                                                {
                                                    afterMov = -itemValueStocks.Quantity;
                                                    valueAfterMov = -itemValueStocks.Value;
                                                    if (itemValueStocks.Quantity != 0)
                                                    {
                                                        itemValueStocks.Quantity = Math.Round(itemValueStocks.Quantity + afterMov, 3);
                                                        itemValueStocks.Value = Math.Round(itemValueStocks.Value + valueAfterMov, 3);
                                                    }
                                                }
                                                else
                                                {
                                                    valueAfterMov = afterMov * cost;
                                                    if (itemValueStocks.Quantity != 0)
                                                    {
                                                        itemValueStocks.Quantity = Math.Round(itemValueStocks.Quantity + afterMov, 3);
                                                        itemValueStocks.Value = Math.Round(itemValueStocks.Value + valueAfterMov, 3);
                                                    }
                                                }

                                                if (line.DocumentLines != null)
                                                {
                                                    line.DocumentLines.TotalCost = valueAfterMov;
                                                }

                                                line.Value = Math.Abs(valueAfterMov);
                                                break;
                                            case EntryType.PurchaseValue:
                                            case EntryType.ProductionExit:
                                                line.Value = 0;
                                                line.DocumentLines.TotalCost = valueAfterMov;
                                                line.Value = Math.Abs(valueAfterMov);
                                                break;

                                            case EntryType.AccountingMovement:
                                                line.Value = Math.Abs(valueAfterMov);
                                                line.DocumentLines.TotalCost = valueAfterMov;
                                                break;
                                        }

                                        // The cost-variation check runs after line.Value has been
                                        // set for the entry type, so updateItemCost receives the
                                        // valued amount.
                                        calcCostVar(line, out updateCostVar);

                                        if (updateCostVar)
                                        {
                                            updateItemCost(db, line.WarehouseId, line.ItemId, line.Quantity, line.Value, listItemCostToUpdate);
                                        }

                                        break;
                                    }
                                case ItemsType.Production:
                                case ItemsType.Assembly:

                                    // Every bill-of-materials row for the produced item is loaded,
                                    // with its material item and VAT. The produced item's own
                                    // value stock is not changed in this branch.
                                    var listMaterials = db.BillOfMaterials.AsNoTracking().Include(i => i.Items).Include(i => i.Items.VAT1).Where(w => w.ItemId == line.ItemId).ToArray();

                                    // updateMovements collects, per material item ID, the summed
                                    // quantity (Item1) and value (Item2). Stock is changed only
                                    // after all materials are valued.
                                    var updateMovements = new Dictionary<long, Tuple<double, double>>();
                                    double totVal = 0;
                                    // toMult is the scaling factor for this document line, taken
                                    // from stockFactors and passed to calcDvDq for every material.
                                    double toMult = formatStockFactor(stockFactors, line.DocumentLineId);
                                    foreach (var bom in listMaterials)
                                    {
                                        itemValueStocks = checkAndCreateItemValueStock(db, listItemValueStockToUpdate, bom.ItemIdMaterials, line.WarehouseId);

                                        // Materials for which calcDvDq returns false add nothing
                                        // to the total and get no movement, ledger entry or
                                        // accounting entry.
                                        if (calcDvDq(line, itemValueStocks, bom, out afterMov, out valueAfterMov, true, toMult))
                                        {
                                            totVal += valueAfterMov;
                                            // A material listed twice in the same bill adds up
                                            // into one movement.
                                            updateMovements[bom.ItemIdMaterials] = updateMovements.TryGetValue(bom.ItemIdMaterials, out var moved)
                                                ? new Tuple<double, double>(moved.Item1 + afterMov, moved.Item2 + valueAfterMov)
                                                : new Tuple<double, double>(afterMov, valueAfterMov);
                                        }
                                    }

                                    // The production line's value is the magnitude of the summed
                                    // material value, and its TotalCost is the negated sum.
                                    line.Value = Math.Abs(totVal);
                                    if (line.DocumentLines != null)
                                    {
                                        line.DocumentLines.TotalCost = -totVal;
                                    }

                                    // Each material's stock is shifted by its summed movement. A
                                    // value that would fall below zero is clamped to 0, while the
                                    // quantity is not clamped.
                                    foreach (var m in updateMovements)
                                    {
                                        itemValueStocks = checkAndCreateItemValueStock(db, listItemValueStockToUpdate, m.Key, line.WarehouseId);
                                        itemValueStocks.Quantity = Math.Round(itemValueStocks.Quantity + m.Value.Item1, 3);
                                        itemValueStocks.Value = Math.Round(itemValueStocks.Value + m.Value.Item2, 3);
                                        if (itemValueStocks.Value < 0)
                                            itemValueStocks.Value = 0;

                                        // A generated ledger entry records the material movement
                                        // in absolute quantity and value. It is created already
                                        // processed and flagged BillOfMaterial, so it is inserted
                                        // rather than valued again.
                                        var itemValueLeadgerEntry = new ItemValueLeadgerEntry()
                                        {
                                            ItemId = m.Key,
                                            DocumentId = line.DocumentId,
                                            DocumentLineId = line.DocumentLineId,
                                            EntryDate = line.EntryDate,
                                            Quantity = Math.Abs(m.Value.Item1),
                                            Value = Math.Abs(m.Value.Item2),
                                            WarehouseId = line.WarehouseId,
                                            SupplierId = line.SupplierId,
                                            EntryValueType = line.EntryValueType,
                                            Processed = true,
                                            BillOfMaterial = true,
                                        };

                                        listToAdd.Add(itemValueLeadgerEntry);
                                        // The accounting entry for a material carries the negated
                                        // material value on the same warehouse sub-account.
                                        listAccLedgerEntryToAdd.Add(new AccountingLeadgerEntry()
                                        {
                                            AccountingId = line.Warehouses.SubAccountingAccount,
                                            DocumentId = (long)line.DocumentId,
                                            EntryDate = line.EntryDate,
                                            ValueLine = -m.Value.Item2,
                                            Closed = false
                                        });
                                    }
                                    break;
                                default:
                                    continue;
                            }
                            // Each document line is closed and queued once per batch, even when
                            // several ledger entries point to it.
                            if (line.DocumentLines != null && line.DocumentLineId != null &&
                                !docLineToUpdate.Any(a => a.ID == line.DocumentLines.ID))
                            {
                                line.DocumentLines.Closed = true;
                                // This timestamp is replaced later by the shared batch timestamp,
                                // just before the bulk update.
                                line.DocumentLines.UpdateDate = DateTime.Now.Ticks;
                                docLineToUpdate.Add(line.DocumentLines);

                            }
                            line.Processed = true;
                            processed++;
                            listProcessed.Add(line);

                            // This break leaves the foreach. After the counter reaches 2000, the
                            // remaining entries keep Processed unchanged for this call.
                            if (processed >= 2000)
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failing entry's ID is logged before rethrowing. Because saving
                        // happens only after the loop, an error on any entry means none of the
                        // batch is written by this call.
                        Logger.Error("Errore on line id  " + line.ID);
                        Logger.Error(ex);
                        throw ex;
                    }
                }



                // Saving happens only when at least one entry was processed. Entries queued by
                // earlier calls are then written as well.
                if (listProcessed.Count > 0)
                {

                    // BulkUpdate writes the Processed flag and value changes back to the existing
                    // ledger rows. BulkInsert adds the generated bill-of-materials rows.
                    db.ItemValueLeadgerEntry.BulkUpdate(listProcessed);

                    if (listToAdd.Any())
                    {
                        db.ItemValueLeadgerEntry.BulkInsert(listToAdd);
                    }

                    if (listAccLedgerEntryToAdd.Any())
                    {
                        db.AccountingLeadgerEntry.BulkInsert(listAccLedgerEntryToAdd);
                    }
                    if (docLineToUpdate.Any())
                    {
                        var update = DateTime.Now.Ticks;
                        docLineToUpdate.ForEach(f => f.UpdateDate = update);
                        // Document lines are written before the totals loop below, so the sums
                        // read from the database include the costs just computed.
                        db.DocumentLines.BulkUpdate(docLineToUpdate);
                    }

                    if (listItemCostToUpdate.Any())
                    {
                        var update = DateTime.Now.Ticks;
                        listItemCostToUpdate.ForEach(f => f.UpdateDate = update);
                        // BulkMerge inserts records that do not exist yet and updates the rest.
                        // Cost and value-stock rows created during this batch are therefore
                        // inserted.
                        db.ItemsCost.BulkMerge(listItemCostToUpdate);
                    }

                    if (listItemValueStockToUpdate.Any())
                    {
                        var update = DateTime.Now.Ticks;
                        listItemValueStockToUpdate.ForEach(f => f.UpdateDate = update);
                        db.ItemValueStocks.BulkMerge(listItemValueStockToUpdate);
                    }

                    if (suppRefToUpdate.Any())
                    {
                        var update = DateTime.Now.Ticks;
                        suppRefToUpdate.ForEach(f => f.UpdateDate = update);
                        // Supplier references are only updated, because every queued reference was
                        // read from the database.
                        db.SuppliersReference.BulkUpdate(suppRefToUpdate);
                    }


                    // Only documents whose lines were closed in this batch have their cost totals
                    // recomputed.
                    var ids = docLineToUpdate.Select(s => s.DocumentId).Distinct();

                    foreach (long docId in ids)
                    {
                        var doc = db.Documents.AsNoTracking().Where(w => w.ID == docId).FirstOrDefault();

                            // A document already closed before its lines is logged as a warning,
                            // and its total is still recomputed.
                            if (doc.Closed == true)
                                Logger.Warning(string.Format("Document with ID:'{0}' is closed before lines.", docId));
                            switch (doc.Type.ToEnum<DocumentType>())
                            {
                                case DocumentType.Sell:
                                case DocumentType.Purchase:
                                case DocumentType.StockMovement:
                                    // For sales, purchases and stock movements, the document's
                                    // TotalCost becomes the sum of all its lines' TotalCost
                                    // rounded to two decimals. UpdateFromQuery writes it directly
                                    // to the database.
                                    var costTot = Math.Round(db.DocumentLines.AsNoTracking().Where(w => w.DocumentId == doc.ID).Sum(s => s.TotalCost), 2);

                                    db.Documents.Where(w => w.ID == docId).UpdateFromQuery(u => new Documents { TotalCost = costTot, UpdateDate = DateTime.Now.Ticks });
                                    break;
                            }
                    }

                }
            }
            catch (Exception ex)
            {
                // Errors from saving or from the recount are logged and rethrown to the caller.
                Logger.Error(ex);
                throw ex;
            }
        }
    }
}
