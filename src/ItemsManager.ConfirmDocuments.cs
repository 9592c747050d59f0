/*
 * Builds stock and value ledger rows when an inventory count, a supplier packing slip, a supplier
 * invoice or a customer packing slip is confirmed. Most methods walk the document's lines, pick an
 * EntryType for each line type, and fill local lists that are handed back as out arrays, so saving
 * is left to the caller; lines are flagged Confirmed or Closed in place on the passed entities.
 * The supplier flow is split in two: a packing slip records only quantities, while the invoice
 * that later references it records the slip's item values, can spread heading costs over item
 * lines, and adds one accounting row for the supplier.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Common.Enum;
using Common.Helper.Extention;
using DbManager.DbOperatons;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : Common.FunctionsHelper.ServerFunction
    {

        /// <summary>
        /// Rebuilds stock for an inventory count at the count's date in its warehouse. For each
        /// counted item it writes a Regularization row with the counted quantity and an adjustment
        /// row for the gap between counted and book stock, plus matching value rows priced at the
        /// line's unit price. Throws if the document has no warehouse.
        /// </summary>
        private void confirmDocInventary(DatabaseEntities db, Documents documents, out ItemLeadgerEntry[] itemLeadgerEntries,
            out ItemValueLeadgerEntry[] itemValueLeadgerEntries)
        {
            var itemLeadgerEntryList=new List<ItemLeadgerEntry>();
            var itemValueLeadgerEntryList=new List<ItemValueLeadgerEntry>();

            List<long> itemsToInventary = new List<long>();
            // Component lines are not counted themselves; their bill of materials is expanded
            // below so their materials add to the counted quantities.
            var docLinesComponents = documents.DocumentLines.Where(w=>w.ItemId.HasValue && w.Items.Type==(int)ItemType.Component).ToList();

            // Maps a material item id to the quantity of it implied by the counted component
            // lines.
            Dictionary<long,double> itemsTotal = new Dictionary<long, double>();

            // A partial count only touches items that have a line on the document; a full count
            // touches every non-component item.
            if (documents.PartialInventory ?? false)
            {
                itemsToInventary =
                    documents.DocumentLines.Where(w=> w.ItemId.HasValue && w.Items.Type!=(int)ItemType.Component)
                        .Select(s => s.ItemId)
                        .Cast<long>()
                        .ToList();
            }
            else
            {
                // In a full count, items with no line on the document end up counted as zero, so
                // their whole book stock is adjusted away.
                itemsToInventary =
                    db.Items.AsNoTracking()
                        .Where(w => w.Type != (int) ItemType.Component)
                        .Select(s => s.ID)
                        .ToList();
            }

            // For example, a component line of 2 whose bill lists 1.5 of a material adds 3 to that
            // material's total; several components sharing a material add up.
            foreach (var itp in docLinesComponents)
            {
                //----------------Get componentes inventario------------
                foreach(var itmComponent in db.BillOfMaterials.AsNoTracking().Where(w=> w.ItemId==itp.ItemId).ToArray())
                {
                    // The first time a material is seen it starts at zero so the additions below
                    // can read it.
                    if (!itemsTotal.ContainsKey(itmComponent.ItemIdMaterials))
                    {
                        itemsTotal.Add(itmComponent.ItemIdMaterials,0);
                    }
                    // The running total is rounded after each addition: to whole units for
                    // Material types, to two decimals otherwise.
                    if (itmComponent.MaterialType == (int) MaterialType.Material)
                    {
                        itemsTotal[itmComponent.ItemIdMaterials] = Math.Round(itemsTotal[itmComponent.ItemIdMaterials]+itp.Quantity*itmComponent.Quantity,0);
                    }
                    else
                    {
                        itemsTotal[itmComponent.ItemIdMaterials] =
                            Math.Round(itemsTotal[itmComponent.ItemIdMaterials] + itp.Quantity*itmComponent.Quantity,2);
                    }
                }
                //----------------
            }


            //-----------gen lines
            
            foreach (var itemId in itemsToInventary)
            {

                // Read only for its unit of measure, which picks the rounding of the counted
                // quantity.
                var item = db.Items.AsNoTracking().Where(w => w.ID == itemId).FirstOrDefault();
                
                // FirstOrDefault yields 0 when the item has no stock row in this warehouse.
                double currQuantity = db.ItemStocks.AsNoTracking()
                    .Where(w => w.ItemId == itemId && w.WarehouseId == documents.WarehouseId)
                    .Select(s => s.Quantity)
                    .FirstOrDefault();

                // These are later movements for the item in the count's warehouse. Undoing them
                // rolls the current stock back to the count date. For example, stock 10 with a
                // later BuyInvoice of 4 and a later SellInvoice of 1 gives vex 3, so 7 on the
                // count date.
                var currItemLeadgers = db.ItemLeadgerEntry.AsNoTracking().Where(w=> w.ItemId==itemId && w.WarehouseId==documents.WarehouseId && w.EntryDate>documents.Date).ToArray();

                // Net effect of the later movements on stock; subtracting it gives the book
                // quantity on the count date.
                double vex = 0;
                foreach (var currItemLeadger in currItemLeadgers)
                {
                    // Entry types not listed here, Regularization among them, leave vex unchanged.
                    switch (currItemLeadger.EntryType.ToEnum<EntryType>())
                    {
                        case EntryType.PositiveAdjustment:
                            vex += currItemLeadger.Quantity;
                            break;
                        case EntryType.NegativeAdjustment:
                            vex -= currItemLeadger.Quantity;
                            break;
                        case EntryType.BuyInvoice:
                            vex += currItemLeadger.Quantity;
                            break;
                        case EntryType.SellInvoice:
                            vex -= currItemLeadger.Quantity;
                            break;
                        case EntryType.ComponentBuy:
                            vex -= currItemLeadger.Quantity;
                            break;
                        case EntryType.ComponentSell:
                            vex += currItemLeadger.Quantity;
                            break;
                        case EntryType.ComponentProd:
                            vex += currItemLeadger.Quantity;
                            break;
                    }
                }

                // currQuantity now holds the book stock as of the count date, the baseline for the
                // adjustment below.
                currQuantity-=vex;
                //----Obtengo la linea inventariada
                var docLineInventary = documents.DocumentLines.Where(f => f.ItemId == itemId).FirstOrDefault();

                // Defaults for an item with no line: counted 0, no line id, cost 0, so its value
                // rows carry a value of 0.
                double invQuantity = 0;
                long? lineOfDocumentId = null;
                double costOfItem = 0;

                if (docLineInventary != null)
                {
                    invQuantity = docLineInventary.Quantity;
                    docLineInventary.Confirmed = true;
                    lineOfDocumentId = docLineInventary.ID;
                    costOfItem = docLineInventary.PriceUnit;

                    double compQuantity;
                    // Component-derived quantities are only added when the material also has its
                    // own line on the count.
                    if (itemsTotal.TryGetValue(itemId, out compQuantity))
                    {
                        invQuantity += compQuantity;
                    }

                    // Weighed items keep three decimals; other items are rounded to whole units.
                    if (item.UM.ToEnum<UMs>().GetUMsAttribute().IsWeight)
                    {
                        invQuantity = Math.Round(invQuantity,3);
                    }
                    else
                    {
                        invQuantity = Math.Round(invQuantity,0);
                    }   
                }


                

                // Records the counted quantity itself, already marked Processed, unlike the
                // adjustment rows below which are left unprocessed.
                itemLeadgerEntryList.Add(new ItemLeadgerEntry()
                {
                    DocumentId = documents.ID,
                    DocumentLineId = lineOfDocumentId,
                    ItemId = itemId,
                    WarehouseId = (documents.WarehouseId == null ? throw new Exception("Invalid warehouse in inventary "+documents.Code+".") : (long)documents.WarehouseId),
                    Quantity = invQuantity,
                    EntryType = EntryType.Regularization.ToInt(),
                    Processed = true,
                    EntryDate = documents.Date,
                });


                //--Anotaciones para el cambio de articulo
                itemValueLeadgerEntryList.Add(new ItemValueLeadgerEntry()
                {
                    DocumentId = documents.ID,
                    DocumentLineId = lineOfDocumentId,
                    ItemId = itemId,
                    WarehouseId = (documents.WarehouseId == null ? throw new Exception("Invalid warehouse in inventary "+documents.Code) : (long)documents.WarehouseId),
                    Quantity = Math.Abs(invQuantity),
                    Value = Math.Abs(Math.Round(costOfItem*invQuantity,3)),
                    EntryValueType = EntryType.Regularization.ToInt(),
                    Processed = true,
                    EntryDate = documents.Date,
                });


                // Book 7 and counted 5 gives a negative adjustment of 2 valued at 2 times the
                // cost; counted 9 gives a positive one of 2. Equal quantities fall to the else
                // branch and write a positive adjustment of 0.
                if (invQuantity < currQuantity)
                {
                    itemLeadgerEntryList.Add(new ItemLeadgerEntry()
                    {
                        DocumentId = documents.ID,
                        DocumentLineId = lineOfDocumentId,
                        ItemId = itemId,
                        WarehouseId = (documents.WarehouseId == null ? throw new Exception("Invalid warehouse in inventary "+documents.Code+".") : (long)documents.WarehouseId),
                        Quantity = Math.Abs(Math.Round(currQuantity-invQuantity,3)),
                        EntryType = EntryType.NegativeAdjustment.ToInt(),
                        Processed = false,
                        EntryDate = documents.Date,
                    });
                    itemValueLeadgerEntryList.Add(new ItemValueLeadgerEntry()
                    {
                        DocumentId = documents.ID,
                        DocumentLineId = lineOfDocumentId,
                        ItemId = itemId,
                        WarehouseId = (documents.WarehouseId == null ? throw new Exception("Invalid warehouse in inventary "+documents.Code) : (long)documents.WarehouseId),
                        Quantity = Math.Abs(Math.Round(currQuantity - invQuantity,3)),
                        Value = Math.Abs(Math.Round(currQuantity-invQuantity,3) * costOfItem),
                        EntryValueType = EntryType.NegativeAdjustment.ToInt(),
                        Processed = false,
                        EntryDate = documents.Date,
                    });
                }
                else
                {
                    itemLeadgerEntryList.Add(new ItemLeadgerEntry()
                    {
                        DocumentId = documents.ID,
                        DocumentLineId = lineOfDocumentId,
                        ItemId = itemId,
                        WarehouseId = (documents.WarehouseId == null ? throw new Exception("Invalid warehouse in inventary "+documents.Code+".") : (long)documents.WarehouseId),
                        Quantity = Math.Abs(Math.Round(invQuantity - currQuantity,3)),
                        EntryType = EntryType.PositiveAdjustment.ToInt(),
                        Processed = false,
                        EntryDate = documents.Date,
                    });
                    itemValueLeadgerEntryList.Add(new ItemValueLeadgerEntry()
                    {
                        DocumentId = documents.ID,
                        DocumentLineId = lineOfDocumentId,
                        ItemId = itemId,
                        WarehouseId = (documents.WarehouseId == null ? throw new Exception("Invalid warehouse in inventary "+documents.Code) : (long)documents.WarehouseId),
                        Quantity = Math.Abs(Math.Round(invQuantity - currQuantity,3)),
                        Value = Math.Abs(Math.Round(invQuantity - currQuantity,3) * costOfItem),
                        EntryValueType = EntryType.PositiveAdjustment.ToInt(),
                        Processed = false,
                        EntryDate = documents.Date,
                    });
                }

            }

            // The out arrays are filled only here, so an exception thrown earlier leaves them
            // unassigned.
            itemLeadgerEntries = itemLeadgerEntryList.ToArray();
            itemValueLeadgerEntries = itemValueLeadgerEntryList.ToArray();
            
        }

        /// <summary>
        /// Records stock arrivals from a supplier packing slip as ledger rows with no value rows;
        /// the values are written when an invoice takes the slip in. Every line is processed,
        /// whether or not it is already Confirmed.
        /// </summary>
        private void confirmDocSuppPackingSlip(Documents documents, out ItemLeadgerEntry[] itemLeadgerEntries)
        {
            var itemLeadgerEntryList=new List<ItemLeadgerEntry>();
            foreach (var currLine in documents.DocumentLines)
            {
                switch (currLine.LineType.ToEnum<DocumentLineType>())
                {
                    case DocumentLineType.Item:
                        // Each row is created with its processed flag false.
                        itemLeadgerEntryList.Add(initItemLeadgerEntry(documents,currLine, EntryType.BuyInvoice, false));
                        break;
                    case DocumentLineType.Component:
                        itemLeadgerEntryList.Add(initItemLeadgerEntry(documents, currLine, EntryType.ComponentBuy, false));
                        break;
                    case DocumentLineType.ComponentProd:
                        // Produced components enter stock as a normal purchase, not as
                        // ComponentBuy.
                        itemLeadgerEntryList.Add(initItemLeadgerEntry(documents,currLine, EntryType.BuyInvoice, false));
                        break;
                    //Close Lines Ab-Rf
                    case DocumentLineType.Heading:
                        // Heading, comment and subscription lines move no stock and are only
                        // closed.
                        currLine.Closed = true;
                        break;
                    case DocumentLineType.Comment:
                        currLine.Closed = true;
                        break;
                    case DocumentLineType.Subscription:
                        currLine.Closed = true;
                        break;
                    default:
                        // Other line types skip the Confirmed flag below and stay unconfirmed.
                        continue;
                }
                currLine.Confirmed = true;
            }
            itemLeadgerEntries = itemLeadgerEntryList.ToArray();
        }

        /// <summary>
        /// Confirms a supplier invoice: direct item lines get both stock and value rows, referenced
        /// packing slips get value rows only, since their stock was already booked, and one
        /// accounting row is made for the supplier with the document total. Slips taken in are
        /// returned for the caller to save.
        /// </summary>
        private void confirmDocSuppInvoice(DatabaseEntities db,Documents documents, out ItemLeadgerEntry[] itemLeadgerEntries, out ItemValueLeadgerEntry[] itemValueLeadgerEntries,
            out DocumentLines[] packingSlipLineToUpdate, out Documents[] packingSlipToUpdate, out AccountingLeadgerEntry[] accountingLeadgerEntries)
        {

            var lstDocsToUpdate=new List<Documents>();
            var lstDocLinesToUpdate=new List<DocumentLines>();
            var itemLeadgerEntryList=new List<ItemLeadgerEntry>();
            var itemValueLeadgerEntryList=new List<ItemValueLeadgerEntry>();

            // Total of the invoice's heading lines, the extra cost to spread over item lines when
            // BreakdownBuyCosts is on.
            var docLinesPrices = documents.DocumentLines.Where(w => w.LineType == (int) DocumentLineType.Heading).Sum(s => s.TotalLineNoVat);
            // Base the heading cost is shared against: direct item lines plus packing lines, each
            // packing line counting by its own total.
            var docLinesItemPrices = documents.DocumentLines.Where(w => w.LineType == (int) DocumentLineType.Item || w.LineType == (int) DocumentLineType.Packing).Sum(s => s.TotalLineNoVat);

            foreach (var currLine in documents.DocumentLines)
            {
                // Lines already confirmed are skipped, so a second pass over the same invoice does
                // not book them again.
                if (!currLine.Confirmed)
                {
                    //---Marco las remision de compras que paso a factura
                    switch (currLine.LineType.ToEnum<DocumentLineType>())
                    {
                        // A packing line points through RefDocId to an earlier supplier packing
                        // slip whose lines get priced here.
                        case DocumentLineType.Packing://Albaran
                            //---------obtengo la remision
                            var packingSlip =
                                db.Documents.AsNoTracking()
                                    .Where(w => w.ID == currLine.RefDocId)
                                    .Include(i=>i.DocumentLines)
                                    .FirstOrDefault();

                            // A packing line whose slip cannot be found stops the whole
                            // confirmation.
                            if (packingSlip == null)
                            {
                                throw new Exception($"Supp. packing slip {currLine.RefDocId} in invoice {documents.Code} is corrupted.");
                            }


                            // Slip totals: its own heading costs, and its Item lines only, the
                            // base for sharing within the slip.
                            var docPackPrices = packingSlip.DocumentLines.Where(w => w.LineType == (int) DocumentLineType.Heading).Sum(s => s.TotalLineNoVat);
                            var docPackItemPrices = packingSlip.DocumentLines.Where(w => w.LineType == (int) DocumentLineType.Item).Sum(s => s.TotalLineNoVat);

                            // Only value rows are written for slip lines; their stock rows came
                            // from the slip's own confirmation.
                            foreach (var docLine in packingSlip.DocumentLines)
                            {
                                switch (docLine.LineType.ToEnum<DocumentLineType>())
                                {
                                    case DocumentLineType.Item:
                                        //Distrubuyo los costos de envio entre las lineas item
                                        double distFee = 0;
                                        double distCompFee = 0;

                                        if (_serverConfig.BreakdownBuyCosts)
                                        {
                                            // Both totals are checked so neither ratio divides by
                                            // zero; with either at 0 the line gets no invoice
                                            // heading share.
                                            if (docLinesItemPrices > 0 && docPackItemPrices > 0)
                                            {
                                                // Invoice heading cost is split first by the slip's
                                                // share of the invoice, then by the line's share of
                                                // the slip. With heading 30, invoice base 300, slip
                                                // items 100 and a line of 40: 30 times 100/300 times
                                                // 40/100 gives 4.
                                                distFee = (docLinesPrices*(docPackItemPrices/docLinesItemPrices))*(docLine.TotalLineNoVat/docPackItemPrices);
                                            }
                                            if (docPackItemPrices > 0)
                                            {
                                                distCompFee = docPackPrices*(docLine.TotalLineNoVat/docPackItemPrices);
                                            }   
                                        }


                                        // The passed price is the line total with its shares
                                        // added, rounded to cents; component lines below pass null
                                        // instead.
                                        double newPrice = Math.Round(docLine.TotalLineNoVat+distFee+ distCompFee,2);

                                        itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, docLine, EntryType.BuyInvoice,newPrice,false));
                                        break;
                                    case DocumentLineType.Component:
                                        itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, docLine, EntryType.ComponentBuy,null, false));
                                        break;
                                    case DocumentLineType.ComponentProd:
                                        itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, docLine, EntryType.BuyInvoice,null, false));
                                        break;
                                    //Close Lines Ab-Rf
                                    case DocumentLineType.Heading:
                                        docLine.Closed = true;
                                        break;
                                    case DocumentLineType.Comment:
                                        docLine.Closed = true;
                                        break;
                                    case DocumentLineType.Subscription:
                                        docLine.Closed = true;
                                        break;
                                    default:
                                        break;
                                }
                            }
                            // The slip is loaded with AsNoTracking, so these changes are not
                            // tracked by db; the slip and all its lines are handed back through
                            // the out arrays to be saved.
                            packingSlip.Associated = true;
                            lstDocsToUpdate.Add(packingSlip);
                            lstDocLinesToUpdate.AddRange(packingSlip.DocumentLines);
                            break;
                        // A direct item line on the invoice writes both a stock row and a value
                        // row.
                        case DocumentLineType.Item:
                        {
                            double distComponent = 0;
                            if (_serverConfig.BreakdownBuyCosts)
                            {
                                // Only the invoice base is checked here since it is the only
                                // divisor.
                                if (docLinesItemPrices > 0)
                                {
                                    // Heading 30 over an invoice base of 300 gives a line of 60 a
                                    // share of 6, valued at 66.
                                    distComponent = docLinesPrices*(currLine.TotalLineNoVat/docLinesItemPrices);
                                }
                                
                            }

                            double newItemPrice = Math.Round(currLine.TotalLineNoVat + distComponent,2);
                            itemLeadgerEntryList.Add(initItemLeadgerEntry(documents, currLine, EntryType.BuyInvoice,false));
                            itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, currLine, EntryType.BuyInvoice,newItemPrice, false));
                            break;
                        }
                        // Components are bought as ComponentBuy rows with no price passed.
                        case DocumentLineType.Component:
                            itemLeadgerEntryList.Add(initItemLeadgerEntry(documents,currLine,EntryType.ComponentBuy,false));
                            itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, currLine, EntryType.ComponentBuy,null, false));
                            break;
                        // Produced components enter as BuyInvoice rows, as on supplier packing
                        // slips.
                        case DocumentLineType.ComponentProd:
                            itemLeadgerEntryList.Add(initItemLeadgerEntry(documents, currLine, EntryType.BuyInvoice, false));
                            itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, currLine, EntryType.BuyInvoice, null, false));
                            break;
                        //Close Lines Ab-Rf
                        case DocumentLineType.Heading:
                            currLine.Closed = true;
                            break;
                        case DocumentLineType.Comment:
                            currLine.Closed = true;
                            break;
                        case DocumentLineType.Subscription:
                            currLine.Closed = true;
                            break;
                    }
                    // Every unconfirmed line is confirmed, including types not handled by the
                    // switch, since it has no default that skips this.
                    currLine.Confirmed = true;
                }
            }

            // One open accounting row on the supplier's subaccount for the invoice total, written
            // even when the invoice has no stock lines.
            AccountingLeadgerEntry accLeadgerEntry = new AccountingLeadgerEntry()
            {
                AccountingId = documents.Suppliers.SubAccountingAccount,
                Closed = false,
                DocumentId = documents.ID,
                EntryDate = documents.Date,
                ValueLine = documents.Total,
            };

            itemLeadgerEntries = itemLeadgerEntryList.ToArray();
            itemValueLeadgerEntries = itemValueLeadgerEntryList.ToArray();
            packingSlipToUpdate = lstDocsToUpdate.ToArray();
            packingSlipLineToUpdate = lstDocLinesToUpdate.ToArray();
            accountingLeadgerEntries = new AccountingLeadgerEntry[] {accLeadgerEntry};
        }

        /// <summary>
        /// Records stock leaving for a customer packing slip as ledger rows only, processing only
        /// lines not yet Confirmed.
        /// </summary>
        private void confirmDocCustPackingSlip(Documents documents, out ItemLeadgerEntry[] itemLeadgerEntries)
        {
            var itemLeadgerEntryList=new List<ItemLeadgerEntry>();
            foreach (var currLine in documents.DocumentLines)
            {
                if (!currLine.Confirmed)
                {
                    switch (currLine.LineType.ToEnum<DocumentLineType>())
                    {
                        // Customer items leave stock as SellInvoice rows with their processed flag
                        // false.
                        case DocumentLineType.CustItem:
                            itemLeadgerEntryList.Add(initItemLeadgerEntry(documents,currLine,EntryType.SellInvoice,false));
                            break;
                        case DocumentLineType.CustComponent:
                            itemLeadgerEntryList.Add(initItemLeadgerEntry(documents,currLine,EntryType.ComponentSell,false));
                            break;
                        // Produced components sold to a customer use SellInvoice, while plain
                        // customer components use ComponentSell.
                        case DocumentLineType.CustComponentProd:
                            itemLeadgerEntryList.Add(initItemLeadgerEntry(documents,currLine,EntryType.SellInvoice,false));
                            break;
                        //Close Lines Ab-Rf
                        case DocumentLineType.CustComment:
                            // Customer comment and subscription lines move no stock and are only
                            // closed.
                            currLine.Closed = true;
                            break;
                        case DocumentLineType.Subscription:
                            currLine.Closed = true;
                            break;
                        default:
                            // Other line types, headings among them, are skipped and stay
                            // unconfirmed, so a later call will see them again.
                            continue;
                    }
                    currLine.Confirmed = true;
                }

            }
            // Only the stock rows are returned; no value or accounting rows are built for customer
            // packing slips here.
            itemLeadgerEntries = itemLeadgerEntryList.ToArray();
        }


    }
}
