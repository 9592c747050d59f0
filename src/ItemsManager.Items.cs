/*
 * Copies head office items into a branch database, rewriting each link from a head office ID to a
 * branch ID through the ServerID column of the branch tables. An item whose category, department,
 * VAT, variant or material is not at the branch raises a Danger event and an exception that ends
 * the whole call. Each item is matched to a branch row or inserted, and its barcodes, prices,
 * supplier references, bills of materials and PLU rows are gathered into lists, while conflicting
 * or emptied branch rows are deleted item by item. After the loop, item images are fetched through
 * the global client, the items are bulk updated and each child table is bulk synchronized.
 */
using Common.FunctionsHelper;
using Common.GlobalProperties;
using Common.Helper;
using Common.Service.ServiceModel.File;
using DbManager.DbOperatons;
using StandardHelper.MessageDictionary._LR_Message;
using StandardHelper.MessageDictionary._LR_Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Z.EntityFramework.Extensions;

namespace Server.SF_ItemsManager {
    public partial class ItemsManager : ServerFunction
    {
        /// <summary>
        /// Changes the passed Items in place: ID, ServerID and every mapped link column end up
        /// holding branch values, and child rows get the branch item ID.
        /// </summary>
        private void itemToSend(DatabaseEntities dbHo, DatabaseEntities dbBo, IEnumerable<Items> itemsToSend, ServerSlave serverSlave)
        {
            // Each map goes from a head office ID (the branch row's ServerID) to the branch ID.
            // The maps are built once before the loop, and ToDictionary throws if two branch rows
            // share a ServerID.
            var itemsCashCategory = dbBo.CashCategories.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, k => k.ID);
            var itemsCategories = dbBo.ItemsCategories.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, k => k.ID);
            var departments = dbBo.Departments.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, k => k.ID);
            var Vat = dbBo.VAT.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, k => k.ID);
            var keyPriceGroup = dbBo.PriceGroups.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, k => k.ID);
            var keySupp = dbBo.Suppliers.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, k => k.ID);
            var keyBalance = dbBo.Balances.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, k => k.ID);
            var Variant = dbBo.ItemVariant.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, k => k.ID);

            // These lists collect rows for the bulk writes after the loop. Nothing in them is
            // saved until then.
            var toUpdates = new List<Items>();
            var barcodesItems = new List<Barcodes>();
            var priceTableItems = new List<PriceTable>();
            var suppliersReferenceItems = new List<SuppliersReference>();
            var bomItems = new List<BillOfMaterials>();
            var pluItems = new List<PLUTable>();

            // Materialized once so that the count and the loop enumerate the same items.
            var curr = itemsToSend.ToArray();

            var totCurr = curr.Count();
            var currIter = 0;
            foreach (var t in curr) {
                currIter++;
                Logger.Info($"Prepare item ({currIter}/{totCurr}) ID:{t.ID}, {t.ItemCode}-{t.Description}");
                // Unlike the other links, a main item not yet at the branch does not stop the
                // send. The link is then left empty.
                if (t.MainItem != null)
                    t.MainItem = dbBo.Items.AsNoTracking().Where(w => w.ServerID == t.MainItem.Value).Select(s => (long?)s.ID).FirstOrDefault();

                // A cash category missing at the branch is cleared rather than treated as an
                // error, unlike category, department, VAT and variants.
                if (t.CashCategory != null) {
                    if (!itemsCashCategory.ContainsKey(t.CashCategory.Value))
                        t.CashCategory = null;
                    else
                        t.CashCategory = itemsCashCategory[t.CashCategory.Value];
                }

                if (t.Category != null) {
                    if (!itemsCategories.ContainsKey(t.Category.Value)) {
                        // The event records the branch name for the user. The exception then stops
                        // the loop, so the bulk writes at the end are not reached for any item.
                        _dbEvent.AddOrUpdateEvent(new Common.Model.EventModel()
                        {
                            HeaderKey = "ImpossibleSendForMissing",
                            HeaderParams = new[] { LR_Properties.Item, t.ItemCode, LR_Properties.CategoryItem },
                            BodyKey = "ImpossibleSendForMissingWithServer",
                            BodyParams = new[] { LR_Properties.Item, t.ItemCode, LR_Properties.CategoryItem, serverSlave.Name },
                            Priority = Common.Enum.Priority.Danger,
                            Checked = false,
                            Timestamp = DateTime.Now
                        });
                        throw new Exception(string.Format(LR_Message.ImpossibleSendForMissing, LR_Properties.Item, t.ItemCode, LR_Properties.CategoryItem));
                    }
                    t.Category = itemsCategories[t.Category.Value];
                }

                if (t.Department != null) {
                    if (!departments.ContainsKey(t.Department.Value)) {
                        _dbEvent.AddOrUpdateEvent(new Common.Model.EventModel()
                        {
                            HeaderKey = "ImpossibleSendForMissing",
                            HeaderParams = new[] { LR_Properties.Item, t.ItemCode, LR_Properties.Department },
                            BodyKey = "ImpossibleSendForMissingWithServer",
                            BodyParams = new[] { LR_Properties.Item, t.ItemCode, LR_Properties.Department, serverSlave.Name },
                            Priority = Common.Enum.Priority.Danger,
                            Checked = false,
                            Timestamp = DateTime.Now
                        });
                        throw new Exception(string.Format(LR_Message.ImpossibleSendForMissing, LR_Properties.Item, t.ItemCode, LR_Properties.Department));
                    }
                    t.Department = departments[t.Department.Value];
                }

                // VAT is not nullable, so every item must have its VAT rate at the branch.
                if (!Vat.ContainsKey(t.VAT)) {
                    _dbEvent.AddOrUpdateEvent(new Common.Model.EventModel()
                    {
                        HeaderKey = "ImpossibleSendForMissing",
                        HeaderParams = new[] { LR_Properties.Item, t.ItemCode, LR_Properties.Vat },
                        BodyKey = "ImpossibleSendForMissingWithServer",
                        Timestamp = DateTime.Now,
                        BodyParams = new[] { LR_Properties.Item, t.ItemCode, LR_Properties.Vat, serverSlave.Name },
                        Priority = Common.Enum.Priority.Danger,
                        Checked = false
                    });
                    throw new Exception(string.Format(LR_Message.ImpossibleSendForMissing, LR_Properties.Item, t.ItemCode, LR_Properties.Vat));
                }
                // For example, head office VAT 4 whose branch row has ServerID 4 and ID 9 leaves
                // t.VAT = 9.
                t.VAT = Vat[t.VAT];

                // Both variant slots use the same variant map.
                if (t.Variant1 != null) {
                    if (!Variant.ContainsKey(t.Variant1.Value)) {
                        _dbEvent.AddOrUpdateEvent(new Common.Model.EventModel()
                        {
                            HeaderKey = "ImpossibleSendForMissing",
                            HeaderParams = new[] { LR_Properties.Item, t.ItemCode, LR_Properties.Variant },
                            BodyKey = "ImpossibleSendForMissingWithServer",
                            BodyParams = new[] { LR_Properties.Item, t.ItemCode, LR_Properties.Variant, serverSlave.Name },
                            Priority = Common.Enum.Priority.Danger,
                            Checked = false,
                            Timestamp = DateTime.Now
                        });
                        throw new Exception(string.Format(LR_Message.ImpossibleSendForMissing, LR_Properties.Item, t.ItemCode, LR_Properties.Variant));
                    }
                    t.Variant1 = Variant[t.Variant1.Value];
                }

                if (t.Variant2 != null) {
                    if (!Variant.ContainsKey(t.Variant2.Value)) {
                        _dbEvent.AddOrUpdateEvent(new Common.Model.EventModel()
                        {
                            HeaderKey = "ImpossibleSendForMissing",
                            HeaderParams = new[] { LR_Properties.Item, t.ItemCode, LR_Properties.Variant },
                            BodyKey = "ImpossibleSendForMissingWithServer",
                            BodyParams = new[] { LR_Properties.Item, t.ItemCode, LR_Properties.Variant, serverSlave.Name },
                            Priority = Common.Enum.Priority.Danger,
                            Checked = false,
                            Timestamp = DateTime.Now
                        });
                        throw new Exception(string.Format(LR_Message.ImpossibleSendForMissing, LR_Properties.Item, t.ItemCode, LR_Properties.Variant));
                    }
                    t.Variant2 = Variant[t.Variant2.Value];
                }

                // Keeps the head office ID as ServerID and replaces the ID with the branch ID. A new
                // item is inserted at once so that it has a branch ID before the child rows below use t.ID.
                t.ServerID = t.ID;
                // FirstOrDefault yields 0 when no branch item has this ServerID, and that 0
                // selects the insert.
                t.ID = dbBo.Items.AsNoTracking().Where(w => w.ServerID == t.ServerID.Value).Select(s => s.ID).FirstOrDefault();
                if (t.ID == 0)
                    dbBo.Items.SingleInsert(t);

                // Both new and existing items are listed, so a newly inserted item is written
                // again with its final data by the BulkUpdate below.
                toUpdates.Add(t);

                var barcodes = t.Barcodes.ToList();
                // Barcodes are moved onto the branch item ID before they are compared or
                // synchronized.
                barcodes.ForEach(f => f.ItemId = t.ID);

                var barcodeToCheck = barcodes.Select(s => s.Barcode).ToArray();
                if (barcodeToCheck.Any())
                {
                    // A barcode belongs to one item. If barcode X sits on branch item 7 and now
                    // arrives with item 12, the row on item 7 is deleted here so the synchronize
                    // below can attach X to item 12.
                    dbBo.Barcodes.Where(w => barcodeToCheck.Contains(w.Barcode) && w.ItemId != t.ID).DeleteFromQuery();
                    barcodesItems.AddRange(barcodes);
                }
                else
                    dbBo.Barcodes.Where(w => w.ItemId == t.ID).DeleteFromQuery();

                // Price rows without a price group are dropped. A group that is not at the branch
                // makes the indexer throw KeyNotFoundException.
                var priceTable = t.PriceTable.Where(w => w.PriceGroupID != null).ToList();
                priceTable.ForEach(f => { f.ItemID = t.ID; f.PriceGroupID = keyPriceGroup[f.PriceGroupID.Value]; });
                if (priceTable.Any())
                    priceTableItems.AddRange(priceTable);
                else
                {
                    // An item with no prices is not in the synchronize list, which only touches
                    // listed items, so its branch prices are deleted directly.
                    dbBo.PriceTable.Where(w => w.ItemID == t.ID).DeleteFromQuery();
                }

                var suppliersRef = t.SuppliersReference.Where(w => w.SupplierID != null).ToList();
                // SupplierID is required for a row to be kept, while Supplier is optional and
                // mapped only when present. An unmapped supplier makes the indexer throw.
                suppliersRef.ForEach(f => { f.Item = t.ID; f.SupplierID = keySupp[f.SupplierID.Value]; f.Supplier = f.Supplier.HasValue ? keySupp[f.Supplier.Value] : null; });
                if (suppliersRef.Any())
                    suppliersReferenceItems.AddRange(suppliersRef);
                else
                {
                    // The log names the item before the error is passed on to the caller.
                    try
                    {
                        dbBo.SuppliersReference.Where(w => w.Item == t.ID).DeleteFromQuery();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Impossibile cancellare SupplierReference per articolo '{t.ItemCode}' ");
                        throw ex;
                    }

                }

                if (t.BillOfMaterials.Any())
                {
                    foreach (var billOfMaterial in t.BillOfMaterials) // ItemId = Articolo principale della distinta ecc.
                    {
                        // The material is looked up by its head office ID in branch Items. Items
                        // are inserted in list order, so a material that is new in this same call
                        // is found only if it comes earlier in itemsToSend.
                        var itemIdMaterials = dbBo.Items.AsNoTracking().Where(w => w.ServerID == billOfMaterial.ItemIdMaterials).Select(s => s.ID).FirstOrDefault();
                        if (itemIdMaterials == 0)
                        {
                            _dbEvent.AddOrUpdateEvent(new Common.Model.EventModel()
                            {
                                HeaderKey = "ImpossibleSendForMissing",
                                HeaderParams = new[] { LR_Properties.Item, t.ItemCode, LR_Properties.ItemMaterial },
                                BodyKey = "ImpossibleSendForMissingWithServer",
                                BodyParams = new[] { LR_Properties.Item, t.ItemCode, LR_Properties.ItemMaterial, serverSlave.Name },
                                Priority = Common.Enum.Priority.Danger,
                                Checked = false,
                                Timestamp = DateTime.Now
                            });
                            throw new Exception(string.Format(LR_Message.ImpossibleSendForMissing, LR_Properties.Item, t.ItemCode, LR_Properties.ItemMaterial));
                        }

                        // Only the item, the mapped material, the type and the quantity are copied
                        // into the new row.
                        bomItems.Add(new BillOfMaterials()
                        {
                            ItemId = t.ID,
                            ItemIdMaterials = itemIdMaterials,
                            MaterialType = billOfMaterial.MaterialType,
                            Quantity = billOfMaterial.Quantity
                        });
                    }
                }
                else
                {
                    dbBo.BillOfMaterials.Where(w => w.ItemId == t.ID).DeleteFromQuery();
                }

                // PLU rows without a scale are dropped. The scale is mapped before the delete
                // query, because that query compares branch scale IDs.
                var plu = t.PLUTable.Where(w => w.BalanceID != null).ToList();
                if (plu.Any()) {
                    foreach (var p in plu) {
                        p.ItemID = t.ID;
                        p.BalanceID = keyBalance[p.BalanceID.Value];
                        // A PLU number on a scale belongs to one item, so the same PLU on the same
                        // scale is removed from any other branch item.
                        dbBo.PLUTable.Where(w => w.PLU == p.PLU && w.BalanceID == p.BalanceID && w.ItemID != t.ID).DeleteFromQuery();
                    }
                    pluItems.AddRange(plu);
                }
                else {
                    // Same reason as for prices: an item with no PLU rows is cleared directly.
                    dbBo.PLUTable.Where(w => w.ItemID == t.ID).DeleteFromQuery();
                }
            }

            // Without a client no image is fetched, but the items are still saved, keeping the
            // head office ImagePath.
            if (GlobalServerProperty.Instance().Client != null)
            {
                try
                {
                    var client = GlobalServerProperty.Instance().Client;
                    // Only items with an image path are requested.
                    foreach (var it in toUpdates.Where(w => !string.IsNullOrEmpty(w.ImagePath)))
                    {
                        // The per-image try lets one failed download be logged without stopping
                        // the others.
                        try
                        {
                            var itemImageResp = client.Post(new GetFileRequest(it.ImagePath));
                            if (itemImageResp.Result)
                            {
                                var imageFolder = GlobalServerProperty.Instance().ItemsImageFolder;
                                // Path.Combine returns FileName unchanged when it is rooted, and a
                                // name with ".." can climb out of the folder. The check below
                                // rejects both, and the item keeps its head office path.
                                var fName = Path.Combine(imageFolder, itemImageResp.FileName);
                                if (!isInsideFolder(imageFolder, fName))
                                {
                                    Logger.Error($"Image file name '{itemImageResp.FileName}' is outside the items image folder");
                                    continue;
                                }
                                // An existing file with the same name is overwritten.
                                File.WriteAllBytes(fName, itemImageResp.Content);
                                // The local path replaces the head office one before BulkUpdate,
                                // so the branch stores where the image now is.
                                it.ImagePath = fName;
                            }
                            else
                            {
                                Logger.Error(itemImageResp.Ex);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

            }
            else {
                Logger.Error("Cannnot get image from HO");
            }
            // Runs after the image loop so that the rewritten image paths are saved with the rest
            // of the item.
            dbBo.Items.BulkUpdate(toUpdates);
            // Rows are matched on the item and their own link, never on the head office ID, and
            // BulkSynchronize also deletes the branch rows of the listed items that are absent from
            // the list; the delete-key subset leaves the rows of other items untouched.
            if (barcodesItems.Any()) dbBo.Barcodes.BulkSynchronize(barcodesItems, operation => { operation.ColumnPrimaryKeyExpression = op => new { op.ItemId, op.Barcode }; operation.ColumnSynchronizeDeleteKeySubsetExpression = op => op.ItemId; });
            // Example: item 12 is sent with prices for groups 1 and 2 while the branch holds
            // groups 1, 2 and 3. Groups 1 and 2 are updated or inserted, group 3 of item 12 is
            // deleted, and rows of item 15 stay as they are.
            dbBo.PriceTable.BulkSynchronize(priceTableItems, operation => { operation.ColumnPrimaryKeyExpression = op => new { op.ItemID, op.PriceGroupID }; operation.ColumnSynchronizeDeleteKeySubsetExpression = op => op.ItemID; });
            dbBo.SuppliersReference.BulkSynchronize(suppliersReferenceItems, operation => { operation.ColumnPrimaryKeyExpression = op => new { op.Item, op.SupplierID }; operation.ColumnSynchronizeDeleteKeySubsetExpression = op => op.Item; });
            // No column key is given here, so rows are matched on the entity's own key, while
            // deletes are still limited to the listed items.
            dbBo.BillOfMaterials.BulkSynchronize(bomItems, operation => operation.ColumnSynchronizeDeleteKeySubsetExpression = op => op.ItemId);
            // PLU rows are matched on item, scale and PLU number, so the same item may have one
            // PLU on several scales.
            dbBo.PLUTable.BulkSynchronize(pluItems, operation => { operation.ColumnPrimaryKeyExpression = op => new { op.ItemID, op.BalanceID, op.PLU }; operation.ColumnSynchronizeDeleteKeySubsetExpression = op => op.ItemID; });
        }



    }
}
