/*
 * Turns pending ledger work into new ledger rows. One routine reads unprocessed item value ledger
 * entries in batches of up to 10000, ordered by entry date and then value type. For each entry it
 * creates a main entry and, where the item has a parent, a parent-item entry, then passes the
 * batch and its stock factors to the overload of the same name inside a transaction. The other
 * routine closes documents first. It then confirms each confirmed but open document that still has
 * unconfirmed lines, using the confirm routine for the document's type, gathers every resulting
 * row in memory and writes them all with bulk operations in one final transaction. Both log any
 * exception and do not rethrow it.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Common.Enum;
using Common.FunctionsHelper;
using Common.Helper;
using Common.Helper.Extention;
using static DbManager.DbManager;
using DbManager.DbOperatons;
using Z.EntityFramework.Extensions;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
        /// <summary>
        /// Runs batches until one comes back empty; an exception in any batch is logged and ends
        /// the whole run, leaving the remaining entries unprocessed.
        /// </summary>
        private void processItemValueLeadgerEntries()
        {
            try
            {
                processed = 0;
                
                using (db = new DatabaseEntities(true, 120))
                {
                    // Lowest ID among unprocessed entries, taken once per run; with none pending
                    // it is long.MaxValue, so the first batch is empty and the loop ends at once.
                    // Entries added later with a smaller ID are not read in this run.
                    long? minID = (db.ItemValueLeadgerEntry.AsNoTracking().Where(w => w.Processed == false).Select(s=>(long?)s.ID).Min() ?? long.MaxValue);
                    // A batch is taken in date order, so its IDs are no range: the entries read in
                    // this run are left out of the later batches instead.
                    var readIDs = new List<long>();

                    bool goon = true;
                    while (goon)
                    {
                        // These batch lists are fields of the class, reset for every batch so rows
                        // gathered for one batch are not carried into the next.
                        listProcessed = new List<ItemValueLeadgerEntry>();
                        listAccLedgerEntryToAdd = new List<AccountingLeadgerEntry>();
                        listToAdd = new List<ItemValueLeadgerEntry>();
                        docLineToUpdate = new List<DocumentLines>();
                        suppRefToUpdate = new List<SuppliersReference>();
                        listItemValueStockToUpdate = new List<ItemValueStocks>();
                        listItemCostToUpdate = new List<ItemsCost>();
                        // Example: with IDs 5 (earlier date) and 3 (later date) pending, minID is
                        // 3 and 5 is read first; both then sit in readIDs and are excluded from
                        // the next query.
                        var listToProcess = db.ItemValueLeadgerEntry.AsNoTracking()
                            .Include(i => i.DocumentLines)
                            .Include(i => i.Items)
                            .Include(i => i.Items.VAT1)
                            .Include(i => i.Warehouses)
                            .Where(w => w.Processed == false && w.ID >= minID && !readIDs.Contains(w.ID))
                            .OrderBy(o => o.EntryDate)
                            .ThenBy(o => o.EntryValueType)
                            .Take(10000)
                            .ToList();
                        // Stock factors are fetched only for the document lines of production and
                        // assembly items in the batch.
                        var stockFactors = formatStockFactors(db, listToProcess.Where(w => w.Items.Type == (int)ItemsType.Production || w.Items.Type == (int)ItemsType.Assembly).Select(s => s.DocumentLineId));

                        var maxID = listToProcess.Select(s => (long?)s.ID).Max();

                        // An empty batch has no maximum; this pass still finishes with nothing to
                        // do, and the while test then stops.
                        if (maxID == null)
                        {
                            goon = false;
                        }
                        // No entry is read twice in a run, so none gets its entries created twice.
                        // The loop stops when a batch is empty.
                        readIDs.AddRange(listToProcess.Select(s => s.ID));

                        if (listToProcess.Count > 0)
                        {
                            // All main and parent entries of one batch and the overload call share
                            // one transaction.
                            ExecuteTransaction(db, transaction =>
                            {
                                foreach (var leadgerEntry in listToProcess)
                                {
                                    var docLine = leadgerEntry.DocumentLines;
                                    var i = leadgerEntry.Items;
                                    // divider starts from the item's own main group and is
                                    // replaced by the parent's main group for the parent entry.
                                    var divider = i.MainGroups.Divider;

                                    // A main entry is made only when the document line exists and
                                    // is not yet confirmed; entries without a line get none.
                                    if (docLine != null && docLine.Confirmed == false)
                                    {
                                        // listToAdd is new for each batch, so the running value
                                        // passed here is the sum of the entries created so far in
                                        // this batch. processed is incremented before each call, so
                                        // numbering starts at 1 and continues across batches and
                                        // across main and parent entries.
                                        ItemValueLeadgerEntry ivleEntry = leadgerEntry.createItemValueLedgerEntry(++processed, db, listToAdd.Sum(s => s.Value), leadgerEntry.Warehouses, IVLType.Main, i.MainGroups, divider, false, i);
                                        if(ivleEntry != null)
                                            listToAdd.Add(ivleEntry);
                                    }
                                    // A parent entry is made for any item whose ParentID is
                                    // non-zero and differs from its own ID, whatever the document
                                    // line's state.
                                    if ((i.ID != i.ParentID) && (i.ParentID != 0))
                                    {
                                        // The parent is read once per entry, with its sub group's
                                        // main group and its VAT; a missing parent gives no parent
                                        // entry.
                                        var parentItem = db.Items.AsNoTracking().Include(f => f.SubGroups.MainGroups).Include(f => f.VAT1).FirstOrDefault(f => f.ID == i.ParentID);
                                        if (parentItem != null)
                                        {
                                            divider = parentItem.MainGroups.Divider;
                                            
                                            // Example: with processed at 0, an entry with an
                                            // unconfirmed line and a parent gets number 1 for its
                                            // main entry and 2 for this one, and this call's
                                            // running value includes the main entry's Value.
                                            ItemValueLeadgerEntry ivleEntry = leadgerEntry.createItemValueLedgerEntry(++processed, db, listToAdd.Sum(s => s.Value), leadgerEntry.Warehouses, IVLType.Parent, parentItem.MainGroups, divider, false, parentItem);
                                            if (ivleEntry != null)
                                                listToAdd.Add(ivleEntry);
                                        }
                                    }
                                }
                                // Runs after every main and parent entry for the batch has been
                                // built, still inside the same transaction.
                                processItemValueLeadgerEntries(listToProcess, stockFactors);
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logged; the caller is not told that the run stopped.
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Confirms pending documents and writes every result at the end; nothing gathered by the
        /// confirm routines is saved if any exception occurs before the final transaction.
        /// </summary>
        private void processDocManager()
        {
            try
            {
                using (var db = new DatabaseEntities(true, 600))
                {
                    // Closing documents runs in its own transaction, before and apart from the
                    // final writes.
                    ExecuteTransaction(db, transaction =>
                    {
                        db.CheckDocumentToClose();
                    });
                    // Only IDs are loaded here; each document is read again in full inside the
                    // loop.
                    var docList = db.Documents.AsNoTracking().Where(w => w.Confirmed == true && w.Closed == false && w.DocumentLines.Any(a => a.Confirmed == false)).Select(s => s.ID).ToList();
                    var leadgerEntries = new List<ItemLeadgerEntry>();
                    var leadgerValueEntries = new List<ItemValueLeadgerEntry>();
                    var accountingLeadgerEntries = new List<AccountingLeadgerEntry>();
                    var pointFidelityLeadgerEntryList = new List<PointFidelityLeadgerEntry>();

                    var documentsToUpdate = new List<Documents>();
                    var docLinesToUpdate = new List<DocumentLines>();
                    // With auto-confirm on, cash sale lines are confirmed whose line and document
                    // are both unconfirmed and whose line is not closed; unlike the documents
                    // below, these lines are read with tracking.
                    if (_serverConfig.SellImportAutoConfirm)
                    {
                        var docLines = db.DocumentLines.Where(w => w.Documents.Type == (int)DocumentType.SellCash && w.Confirmed == false && w.Closed == false && w.Documents.Confirmed == false).Include(i=>i.Documents).ToArray();
                        confirmDocSellCash(docLines, out ItemLeadgerEntry[] leadgerEntriesArr, out ItemValueLeadgerEntry[] leadgerValueEntriesArr, out PointFidelityLeadgerEntry[] pointFidelityLeadgerEntry);
                        leadgerEntries.AddRange(leadgerEntriesArr);
                        leadgerValueEntries.AddRange(leadgerValueEntriesArr);
                        docLinesToUpdate.AddRange(docLines);
                        pointFidelityLeadgerEntryList.AddRange(pointFidelityLeadgerEntry);
                    }

                    foreach (var docId in docList)
                    {
                        var doc = db.Documents.AsNoTracking().Include(i => i.DocumentLines).Include(i => i.Suppliers).Include(i=>i.Customers).Where(w => w.ID == docId).FirstOrDefault();
                        if (doc != null)
                        {
                            // Empty defaults keep the AddRange calls valid for document types the
                            // switch does not handle; such a document and its lines are still
                            // stamped and updated.
                            ItemLeadgerEntry[] leadgerEntriesArr = (new ItemLeadgerEntry[0]);
                            ItemValueLeadgerEntry[] leadgerValueEntriesArr = (new ItemValueLeadgerEntry[0]);
                            DocumentLines[] docLinesToUpdateArr = (new DocumentLines[0]);
                            Documents[] documentsArr = (new Documents[0]);
                            AccountingLeadgerEntry[] accountingLeadgerEntriesArr = (new AccountingLeadgerEntry[0]);
                            PointFidelityLeadgerEntry[] pointFidelityLeadgerEntry = (new PointFidelityLeadgerEntry[0]);
                            // Only the invoice types return extra lines, documents and accounting
                            // rows, and only cash sales return fidelity point rows; packing slips
                            // return item ledger rows alone.
                            switch (doc.Type.ToEnum<DocumentType>())
                            {
                                case DocumentType.Inventory:
                                    confirmDocInventary(db, doc, out leadgerEntriesArr, out leadgerValueEntriesArr);
                                    break;
                                case DocumentType.SupplierPackingSlip:
                                    confirmDocSuppPackingSlip(doc, out leadgerEntriesArr);
                                    break;
                                case DocumentType.SupplierInvoice:
                                    confirmDocSuppInvoice(db, doc, out leadgerEntriesArr, out leadgerValueEntriesArr, out docLinesToUpdateArr, out documentsArr, out accountingLeadgerEntriesArr);
                                    break;
                                case DocumentType.CustomerPackingSlip:
                                    confirmDocCustPackingSlip(doc, out leadgerEntriesArr);
                                    break;
                                case DocumentType.CustomerInvoice:
                                    confirmDocCustInvoice(db, doc, out leadgerEntriesArr, out leadgerValueEntriesArr, out docLinesToUpdateArr, out documentsArr, out accountingLeadgerEntriesArr);
                                    break;
                                case DocumentType.WarehouseAdjustment:
                                    confirmDocWarehouseAdj(doc, out leadgerEntriesArr, out leadgerValueEntriesArr);
                                    break;
                                case DocumentType.SellCash:
                                    confirmDocSellCash(doc, out leadgerEntriesArr, out leadgerValueEntriesArr, out pointFidelityLeadgerEntry);
                                    break;
                            }
                            var tick = DateTime.Now.Ticks;

                            leadgerEntries.AddRange(leadgerEntriesArr);
                            leadgerValueEntries.AddRange(leadgerValueEntriesArr);
                            accountingLeadgerEntries.AddRange(accountingLeadgerEntriesArr);
                            pointFidelityLeadgerEntryList.AddRange(pointFidelityLeadgerEntry);
                            documentsToUpdate.AddRange(documentsArr);
                            docLinesToUpdate.AddRange(docLinesToUpdateArr);
                            // The document and all its loaded lines are queued for update whatever
                            // its type.
                            documentsToUpdate.Add(doc);
                            docLinesToUpdate.AddRange(doc.DocumentLines);
                            // Each pass stamps the whole accumulated lists, so every line and
                            // document, the auto-confirmed cash sale lines included, ends with the
                            // tick of the last document handled; if docList is empty, no
                            // UpdateDate is set.
                            docLinesToUpdate.ForEach(f => { f.UpdateDate = tick; });
                            documentsToUpdate.ForEach(f => { f.UpdateDate = tick; });
                        }
                    }

                    // Updates run before inserts, all in one call to ExecuteTransaction; the bulk
                    // operations write the given objects directly, so untracked documents and
                    // lines can be updated.
                    ExecuteTransaction(db, transaction =>
                    {
                        db.DocumentLines.BulkUpdate(docLinesToUpdate);
                        db.Documents.BulkUpdate(documentsToUpdate);
                        db.ItemValueLeadgerEntry.BulkInsert(leadgerValueEntries);
                        db.ItemLeadgerEntry.BulkInsert(leadgerEntries);
                        db.AccountingLeadgerEntry.BulkInsert(accountingLeadgerEntries);
                        db.PointFidelityLeadgerEntry.BulkInsert(pointFidelityLeadgerEntryList);
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged, and the rows gathered so far are lost with the
                // method's local lists.
                Logger.Error(ex);
            }
        }
    }
}
