/*
 * Builds the ledger rows produced by confirming a document, and pulls data from the HO database
 * into a slave server. The confirm methods walk the document lines not yet confirmed. They turn
 * each line type into item movement, item value, fidelity point or accounting entries through the
 * shared init helpers, mark the line confirmed, and hand the new rows back as out arrays for the
 * caller to store. The process methods run a database routine that consumes the pending accounting
 * and fidelity entries. manageDataFromHO does nothing until manageItemsFromHO has returned a tick
 * and set the shared _canImportOtherData flag.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Common.Enum;
using Common.FunctionsHelper;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using DbManager.DbOperatons;
using static Common.GlobalProperties.GlobalStaticMethods;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
        /// <summary>
        /// Funzione per la conferma delle fatture emesse ad un cliente
        /// </summary>
        /// <param name="documents"> Documento fattura </param>
        /// <param name="itemLeadgerEntries"> Registro movimenti dei prodotti </param>
        /// <param name="itemValueLeadgerEntries"> Registro valori </param>
        /// <param name="packingSlipLineToUpdate"> Aggiornare le righe nei documenti di vendita (Packing List) </param>
        /// <param name="packingSlipToUpdate"> Aggiornare i documenti di vendita (Packing List) </param>
        /// <param name="accountingLeadgerEntries"> Correggere le entry di conto del cliente nella tabella AccountingLeadgerEntry </param>
        private void confirmDocCustInvoice(DatabaseEntities db, Documents documents, out ItemLeadgerEntry[] itemLeadgerEntries, out ItemValueLeadgerEntry[] itemValueLeadgerEntries, out DocumentLines[] packingSlipLineToUpdate, out Documents[] packingSlipToUpdate, out AccountingLeadgerEntry[] accountingLeadgerEntries)
        {
            // Any failure is logged with the invoice ID and code and then thrown again, so the
            // caller sees the error and never receives partly filled out arrays.
            try 
            {
                // Packing slips and their lines are collected separately because they are loaded
                // without change tracking below. Edits made to them reach the database only
                // through the returned arrays.
                var packingSlipToUpdateList = new List<Documents>();
                var packingSlipLineToUpdateList = new List<DocumentLines>();

                // These lists gather the entries from every line before they are turned into the
                // out arrays at the end.
                var itemLeadgerEntryList = new List<ItemLeadgerEntry>();
                var itemValueLeadgerEntryList = new List<ItemValueLeadgerEntry>();

                // Already confirmed lines are skipped, so confirming the same invoice again adds
                // no duplicate ledger rows for them.
                foreach (var currLine in documents.DocumentLines)
                {
                    if (currLine.Confirmed)
                        continue;

                    switch (currLine.LineType.ToEnum<DocumentLineType>())
                    {
                        // An associated line points through RefDocId to a packing slip. The slip's
                        // lines produce value entries only, with no item movement entries, and
                        // those entries take the invoice's ID, date, supplier and warehouse, not
                        // the slip's.
                        case DocumentLineType.LineAssociated:
                            // Load Packing Slip
                            var packingSlip = db.Documents.AsNoTracking().Where(w => w.ID == currLine.RefDocId).Include(i => i.DocumentLines).FirstOrDefault();

                            // A missing referenced slip aborts the whole invoice confirmation,
                            // including lines already handled earlier in this loop, because the
                            // exception reaches the catch below.
                            if (packingSlip == null)
                                throw new Exception(string.Format("Cust. packing slip {0} in invoice {1} is corrupted.", currLine.RefDocId, documents.Code));

                            // set packing slip like closed
                            foreach (var packingLine in packingSlip.DocumentLines)
                            {
                                // A slip with two sale lines and one comment line adds two value
                                // entries, closes the comment line, and sends all three lines to
                                // the update list.
                                switch (packingLine.LineType.ToEnum<DocumentLineType>())
                                {
                                    case DocumentLineType.LineSale:
                                        itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, packingLine, EntryType.Sales));
                                        break;
                                    case DocumentLineType.LineReso:
                                        itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, packingLine, EntryType.Reso));
                                        break;
                                    // Gift lines on the slip are valued with the Sales type, like
                                    // sale lines.
                                    case DocumentLineType.LineGift:
                                        itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, packingLine, EntryType.Sales));
                                        break;
                                    // Any slip line type without a ledger meaning here is closed
                                    // instead of producing an entry.
                                    default:
                                        packingLine.Closed = true;
                                        break;
                                }
                            }

                            // The slip is flagged as associated and queued with all its lines,
                            // whether or not each line produced an entry.
                            packingSlip.Associated = true;
                            packingSlipToUpdateList.Add(packingSlip);

                            packingSlipLineToUpdateList.AddRange(packingSlip.DocumentLines);
                            break;
                        // Sale and return lines written directly on the invoice produce both a
                        // quantity movement and a value entry, each tied to this invoice line.
                        case DocumentLineType.LineSale:
                            itemLeadgerEntryList.Add(initItemLeadgerEntry(documents, currLine, EntryType.Sales));
                            itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, currLine, EntryType.Sales));
                            break;
                        case DocumentLineType.LineReso:
                            itemLeadgerEntryList.Add(initItemLeadgerEntry(documents, currLine, EntryType.Reso));
                            itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, currLine, EntryType.Reso));
                            break;
                        // Gift lines on the invoice are booked as Sales for both quantity and
                        // value.
                        case DocumentLineType.LineGift:
                            itemLeadgerEntryList.Add(initItemLeadgerEntry(documents, currLine, EntryType.Sales));
                            itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, currLine, EntryType.Sales));
                            break;
                        // Any other line type produces no entry and is closed.
                        default:
                            currLine.Closed = true;
                            break;
                    }

                    // Every line that reaches this point is confirmed and stamped with the current
                    // local time in ticks, including associated and closed lines.
                    currLine.Confirmed = true;
                    currLine.UpdateDate = DateTime.Now.Ticks;
                }

                // One accounting entry carries the full invoice total against the customer's
                // account. It needs documents.Customers to be loaded, otherwise the access throws
                // and is logged by the catch below.
                var accountingLeadgerEntry = new AccountingLeadgerEntry
                {
                    AccountingId = documents.Customers.CustomerAccount,
                    Closed = false,
                    DocumentId = documents.ID,
                    EntryDate = documents.Date,
                    ValueLine = documents.Total
                };

                // The out parameters are assigned only here, after the whole loop has succeeded.
                itemLeadgerEntries = itemLeadgerEntryList.ToArray();
                itemValueLeadgerEntries = itemValueLeadgerEntryList.ToArray();
                accountingLeadgerEntries = new[] { accountingLeadgerEntry };
                packingSlipLineToUpdate = packingSlipLineToUpdateList.ToArray();
                packingSlipToUpdate = packingSlipToUpdateList.ToArray();
            }
            catch(Exception ex) 
            {
                Logger.Warning(string.Format(@"Document ID '{0}', Code = '{1}'", documents.ID, documents.Code), 2000, "confirmDocCustInvoice");
                Logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Funzione per la conferma delle riordino di magazzino (Inventario, trasferimenti ecc.)
        /// </summary>
        /// <param name="documents">Documento riordino di magazzino</param>
        /// <param name="itemLeadgerEntries"> Registro movimenti dei prodotti </param>
        /// <param name="itemValueLeadgerEntries">Registro dei valori relativi ai prodotti</param>
        private void confirmDocWarehouseAdj(Documents documents, out ItemLeadgerEntry[] itemLeadgerEntries, out ItemValueLeadgerEntry[] itemValueLeadgerEntries)
        {
            // Positive and negative lines map to the matching adjustment type. A transfer line
            // produces two pairs: a negative pair on the source warehouse and a positive pair on
            // the destination.
            var itemLeadgerEntryList = new List<ItemLeadgerEntry>();
            var itemValueLeadgerEntryList = new List<ItemValueLeadgerEntry>();

            foreach (var currLine in documents.DocumentLines)
            {
                if (currLine.Confirmed)
                    continue;
                    
                // Line types not listed here fall through the switch without any entry and stay
                // open, yet they are still marked confirmed below.
                switch (currLine.LineType.ToEnum<DocumentLineType>())
                {
                    case DocumentLineType.LinePos:
                        itemLeadgerEntryList.Add(initItemLeadgerEntry(documents, currLine, EntryType.PositiveInventoryAdjustment));
                        itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, currLine, EntryType.PositiveInventoryAdjustment));
                        break;
                    case DocumentLineType.LineNeg:
                        itemLeadgerEntryList.Add(initItemLeadgerEntry(documents, currLine, EntryType.NegativeInventoryAdjustment));
                        itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, currLine, EntryType.NegativeInventoryAdjustment));
                        break;
                    // Both pairs use the same line quantity. Following initItemValueLeadgerEntry,
                    // the negative side is valued at TotalCost, and the positive side at TotalLine
                    // when that is nonzero.
                    case DocumentLineType.LineTrasf:
                        itemLeadgerEntryList.Add(initItemLeadgerEntry(documents, currLine, EntryType.NegativeInventoryAdjustment));
                        itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, currLine, EntryType.NegativeInventoryAdjustment));

                        // The true flag switches the warehouse to WarehouseDestinationID. In the
                        // value call, default passes a null cost override, so the value follows
                        // the entry type.
                        itemLeadgerEntryList.Add(initItemLeadgerEntry(documents, currLine, EntryType.PositiveInventoryAdjustment, true));
                        itemValueLeadgerEntryList.Add(initItemValueLeadgerEntry(documents, currLine, EntryType.PositiveInventoryAdjustment, default, true));
                        break;
                    // Note lines add nothing and are only closed.
                    case DocumentLineType.LineNote:
                        currLine.Closed = true;
                        break;
                }

                currLine.Confirmed = true;
            }

            itemLeadgerEntries = itemLeadgerEntryList.ToArray();
            itemValueLeadgerEntries = itemValueLeadgerEntryList.ToArray();
        }

        /// <summary>
        /// Funzione per la conferma delle vendite cassa
        /// </summary>
        /// <param name="documents">Documento vendita</param>
        /// <param name="itemLeadgerEntries">Registro movimenti dei prodotti</param>
        /// <param name="itemValueLeadgerEntries">Registro dei valori relativi ai prodotti</param>
        /// <param name="pointFidelityLeadgerEntry">Registro dei punti fedeltà</param>
        private void confirmDocSellCash(Documents documents, out ItemLeadgerEntry[] itemLeadgerEntries, out ItemValueLeadgerEntry[] itemValueLeadgerEntries, out PointFidelityLeadgerEntry[] pointFidelityLeadgerEntry)
        {
            // Every line of one cash sale document goes to the shared per-line helper along with
            // that document. The helper fills the three lists, and this loop marks each handled
            // line confirmed.
            var itemLeadgerEntryList = new List<ItemLeadgerEntry>();
            var itemValueLeadgerEntryList = new List<ItemValueLeadgerEntry>();
            var pointFidelityLeadgerEntryList = new List<PointFidelityLeadgerEntry>();

            foreach (var currLine in documents.DocumentLines)
            {
                if (currLine.Confirmed)
                    continue;

                // The same lists are shared across all lines, so the out arrays hold entries in
                // line order.
                confirmDocLineSellCash(itemLeadgerEntryList, itemValueLeadgerEntryList, pointFidelityLeadgerEntryList, currLine, documents);

                currLine.Confirmed = true;
            }

            itemLeadgerEntries = itemLeadgerEntryList.ToArray();
            itemValueLeadgerEntries = itemValueLeadgerEntryList.ToArray();
            pointFidelityLeadgerEntry = pointFidelityLeadgerEntryList.ToArray();
        }

        /// <summary>
        /// Funzione per la conferma delle vendite cassa
        /// </summary>
        /// <param name="documentLines"> Righe documento vendita </param>
        /// <param name="itemLeadgerEntries"> Registro movimenti dei prodotti </param>
        /// <param name="itemValueLeadgerEntries"> Registro dei valori relativi ai prodotti </param>
        /// <param name="pointFidelityLeadgerEntry">Registro dei punti fedeltà</param>
        private void confirmDocSellCash(DocumentLines[] documentLines, out ItemLeadgerEntry[] itemLeadgerEntries, out ItemValueLeadgerEntry[] itemValueLeadgerEntries, out PointFidelityLeadgerEntry[] pointFidelityLeadgerEntry)
        {
            // This overload takes loose lines and hands each one its own Documents navigation, so
            // lines from different documents can be confirmed together. That navigation must be
            // loaded, otherwise reading the document ID inside the init helpers throws.
            var itemLeadgerEntryList = new List<ItemLeadgerEntry>();
            var itemValueLeadgerEntryList = new List<ItemValueLeadgerEntry>();
            var pointFidelityLeadgerEntryList = new List<PointFidelityLeadgerEntry>();

            foreach (var currLine in documentLines)
            {
                if (currLine.Confirmed)
                    continue;

                // Only the document passed to the helper differs from the other overload. The
                // per-line rules are identical.
                confirmDocLineSellCash(itemLeadgerEntryList, itemValueLeadgerEntryList, pointFidelityLeadgerEntryList, currLine, currLine.Documents);

                currLine.Confirmed = true;
            }

            itemLeadgerEntries = itemLeadgerEntryList.ToArray();
            itemValueLeadgerEntries = itemValueLeadgerEntryList.ToArray();
            pointFidelityLeadgerEntry = pointFidelityLeadgerEntryList.ToArray();
        }

        /// <summary>
        /// Funzione per la conferma di una riga di vendita cassa
        /// </summary>
        /// <param name="leadgerEntries">Registro dei movimenti prodotti</param>
        /// <param name="leadgerValueEntries">Registro dei valori dei prodotti</param>
        /// <param name="pointFidelityLeadgerEntries">Registro dei movimenti punti fedeltà</param>
        /// <param name="currLine">Riga del documento</param>
        /// <param name="doc">Documento</param>
        private void confirmDocLineSellCash(List<ItemLeadgerEntry> leadgerEntries, List<ItemValueLeadgerEntry> leadgerValueEntries, List<PointFidelityLeadgerEntry> pointFidelityLeadgerEntries, DocumentLines currLine, Documents doc)
        {
            // Adds entries to the caller's lists but does not mark the line confirmed; both
            // confirmDocSellCash overloads do that after the call.
            switch (currLine.LineType.ToEnum<DocumentLineType>())
            {
                // Sale lines produce a movement and a value entry, with the value taken from the
                // absolute TotalCost.
                case DocumentLineType.LineSale:
                    leadgerEntries.Add(initItemLeadgerEntry(doc, currLine, EntryType.Sales));
                    leadgerValueEntries.Add(initItemValueLeadgerEntry(doc, currLine, EntryType.Sales));
                    break;
                case DocumentLineType.LineReso:
                    leadgerEntries.Add(initItemLeadgerEntry(doc, currLine, EntryType.Reso));
                    leadgerValueEntries.Add(initItemValueLeadgerEntry(doc, currLine, EntryType.Reso));
                    break;
                // LineRestRet lines are booked with the RestReturnCash type and valued at
                // TotalCost, like sales.
                case DocumentLineType.LineRestRet:
                    leadgerEntries.Add(initItemLeadgerEntry(doc, currLine, EntryType.RestReturnCash));
                    leadgerValueEntries.Add(initItemValueLeadgerEntry(doc, currLine, EntryType.RestReturnCash));
                    break;
                // These types, comments and any unlisted type get their cost zeroed and are
                // closed, so they carry no value into later totals.
                case DocumentLineType.LineRestHave:
                case DocumentLineType.LineDisc:
                case DocumentLineType.LineMove:
                    currLine.TotalCost = 0;
                    currLine.Closed = true;
                    break;
                case DocumentLineType.LineComment:
                    currLine.TotalCost = 0;
                    currLine.Closed = true;
                    break;
                case DocumentLineType.LineFidelity:
                    // A point entry is added only when the line names a customer and has nonzero
                    // points. Otherwise nothing is added, and unlike the other skipped types, the
                    // line is neither closed nor has its cost zeroed.
                    if (currLine.CustomerID.HasValue && currLine.Points.HasValue && currLine.Points.Value != 0)
                        pointFidelityLeadgerEntries.Add(initPointFidelityLeadgerEntry(doc, currLine));
                    break;
                default:
                    currLine.TotalCost = 0;
                    currLine.Closed = true;
                    break;
            }
        }

        /// <summary>
        /// Inizializza punti fedeltà
        /// </summary>
        /// <param name="documents">Documento vendita</param>
        /// <param name="currLine">Riga del documento</param>
        /// <returns>Oggetto da inserire nel database</returns>
        private PointFidelityLeadgerEntry initPointFidelityLeadgerEntry(Documents documents, DocumentLines currLine)
        {
            // Quantity is the absolute point count, and the sign goes into PointEntryType. Points
            // of -20 give Quantity 20 with type 4, and points of 15 give Quantity 15 with type 3.
            // A missing warehouse throws with the document code.
            var returnValue = new PointFidelityLeadgerEntry
            {
                DocumentId = documents.ID,
                DocumentLineId = currLine.ID,
                CustomerId = currLine.CustomerID,
                EntryDate = documents.Date,
                WarehouseId = documents.WarehouseId ?? throw new Exception("Invalid warehouse in Document " + documents.Code + "."),
                Quantity = Math.Abs(currLine.Points.Value),
                Processed = false,
                PointEntryType = currLine.Points.Value > 0 ? 3 : 4 // Chargement-Déchargement
            };

            return returnValue;
        }

        /// <summary>
        /// Inizializza movimenti prodotti
        /// </summary>
        /// <param name="documents">Documento</param>
        /// <param name="currLine">Riga del documento</param>
        /// <param name="entryType">Tipologia di registrazione: si veda Common.Enum.EntryType, converiti da intero i tipi: 1,2,4,6,7,8,10</param>
        /// <param name="warehouseDestination">Determina se la registrazione deve usare il magazzino di destinazione se presente</param>
        /// <returns>Oggetto da inserire nel database</returns>
        private ItemLeadgerEntry initItemLeadgerEntry(Documents documents, DocumentLines currLine, EntryType entryType, bool warehouseDestination = false)
        {
            // ItemId and WarehouseId are required: a missing value throws, naming the document
            // code. Quantity is copied from the line exactly as stored.
            var returnValue = new ItemLeadgerEntry
            {
                DocumentId = documents.ID,
                DocumentLineId = currLine.ID,
                ItemId = currLine.ItemId ?? throw new Exception($"Invalid item id in Document {documents.Code} row {currLine.ID}."),
                EntryDate = documents.Date,
                SupplierId = documents.SupplierId,
                WarehouseId = documents.WarehouseId ?? throw new Exception("Invalid warehouse in Document " + documents.Code + "."),
                Quantity = currLine.Quantity,
                EntryType = entryType.ToInt(),
                Processed = false,
                Expirations = currLine.Expiration,
                Lot = currLine.Lot,
                Variant1 = currLine.Variant1,
                Variant2 = currLine.Variant2,
            };

            // The initializer has already required the source warehouse, so a destination entry
            // needs both warehouses set. Here the value is replaced by the destination when asked.
            if (warehouseDestination)
                returnValue.WarehouseId = documents.WarehouseDestinationID ?? throw new Exception("Invalid warehouse destination in Document " + documents.Code + ".");
            else
                returnValue.WarehouseId = documents.WarehouseId ?? throw new Exception("Invalid warehouse in Document " + documents.Code + ".");

            return returnValue;
        }

        /// <summary>
        /// Inizializza movimenti prodotti valori
        /// </summary>
        /// <param name="documents">Documento</param>
        /// <param name="currLine">Riga del documento</param>
        /// <param name="entryType">Tipologia di registrazione: si veda Common.Enum.EntryType, converiti da intero i tipi: 1,2,4,6,7,8,10,12</param>
        /// <param name="costAdj">Costo da usare invece che da documento</param>
        /// <param name="warehouseDestination">Determina se la registrazione deve usare il magazzino di destinazione se presente</param>
        /// <returns>Oggetto da inserire nel database</returns>
        private ItemValueLeadgerEntry initItemValueLeadgerEntry(Documents documents, DocumentLines currLine, EntryType entryType, double? costAdj = null, bool warehouseDestination = false)
        {
            // Unlike the movement entry, WarehouseId is set only after construction. So with the
            // destination flag, a missing source warehouse does not throw here.
            var returnValue = new ItemValueLeadgerEntry
            {
                DocumentId = documents.ID,
                DocumentLineId = currLine.ID,
                ItemId = currLine.ItemId ?? throw new Exception($"Invalid item id in Document {documents.Code} row {currLine.ID}."),
                EntryDate = documents.Date,
                SupplierId = documents.SupplierId,
                Quantity = currLine.Quantity,
                EntryValueType = entryType.ToInt(),
                Processed = false
            };

            if (warehouseDestination)
                returnValue.WarehouseId = documents.WarehouseDestinationID ?? throw new Exception("Invalid warehouse destination in Document " + documents.Code + ".");
            else
                returnValue.WarehouseId = documents.WarehouseId ?? throw new Exception("Invalid warehouse in Document " + documents.Code + ".");

            // Every branch stores an absolute amount, so a negative line total or cost is recorded
            // as a positive value.
            switch (entryType)
            {
                case EntryType.Sales:
                case EntryType.Reso:
                case EntryType.RestReturnCash:
                    returnValue.Value = Math.Abs(currLine.TotalCost);
                    break;
                // Incoming stock prefers the line total and falls back to cost. TotalLine -50
                // gives 50, while TotalLine 0 with TotalCost 30 gives 30.
                case EntryType.PositiveInventoryAdjustment:
                case EntryType.PurchaseInvoice:
                    if (currLine.TotalLine != 0)
                        returnValue.Value = Math.Abs(currLine.TotalLine);
                    else
                        returnValue.Value = Math.Abs(currLine.TotalCost);
                    break;
                // Outgoing stock, including the source side of a transfer, is valued at cost.
                case EntryType.NegativeInventoryAdjustment:
                    returnValue.Value = Math.Abs(currLine.TotalCost);
                    break;
                // Types not listed above use costAdj when given, otherwise the absolute
                // TotalLineNoVat.
                default:
                    returnValue.Value = costAdj.HasValue ? Math.Abs(costAdj.Value) : Math.Abs(currLine.TotalLineNoVat);
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Processa l'entry leadger del conto
        /// </summary>
        private void processAccountingLeadgerEntry()
        {
            try
            {
                // The accounting routine runs through ExecuteTransaction on a fresh context. Any
                // exception is logged and not rethrown, so the caller carries on.
                using (var db = new DatabaseEntities(true, 60))
                {
                    db.ExecuteTransaction(transaction => db.ProcessAccountingAccountLeadgerEntry());
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Processa l'entry leadger dei punti fedeltà
        /// </summary>
        private void processPointFidelityLeadgerEntry()
        {
            try
            {
                // Same pattern as the accounting processing, with its own context settings.
                using (var db = new DatabaseEntities(true, 120))
                {
                    // The current time in ticks is passed to the routine, the same tick format
                    // used for UpdateDate on confirmed lines.
                    db.ExecuteTransaction(transaction => db.ProcessPointFidelityLeadgerEntry(DateTime.Now.Ticks));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        // genera movimenti dei prodotti per gli articoli in arrivo da HO al negozio
        // worker type: Documents
        private void manageItemsFromHO()
        {
            // Only a slave server with an HO address and a slave ID pulls from HO. Any missing
            // setting makes the method return without doing anything.
            if (_serverConfig.ServerType != ServerType.Slave)
                return;

            if (_serverConfig.AddressHO.IsNullOrEmpties())
                return;

            if (!_serverConfig.ServerSlaveID.HasValue)
                return;

            // The run's start time is captured before any import, so it can cap the mark saved
            // below.
            var initTime = DateTime.Now;
            // The connection goes to the HO database. Its address and name come from the server
            // config or their defaults, and the credentials come from app settings.
            using (var db = new DatabaseEntities(true, 1800, _serverConfig.DbAddressHO.DbAddressOrDefault(_serverConfig.AddressHO), _serverConfig.DbNameHO.DbNameOrDefault(), AppSettings.Get("HoDbUser"), AppSettings.Get("HoDbPassword")))
            {
                // serverSlave is null when this slave's row is missing or disabled, and it is
                // passed on as it is.
                var serverSlave = db.ServerSlave.AsNoTracking().Where(w => w.Enabled && w.ID == _serverConfig.ServerSlaveID).FirstOrDefault();
                var stationConfig = db.ServerConfig.First();

                try
                {
                    // Returns a tick when items were processed, or null when there is nothing to
                    // record.
                    var newLastSentData = getItemsFromHOToBO(db, stationConfig, serverSlave);

                    if (newLastSentData.HasValue)
                    {
                        // The saved mark is the smaller of the run start and the returned tick. A
                        // start of 1000 and a return of 1200 store 1000, and a return of 800
                        // stores 800. The update then runs only for a positive mark greater than
                        // the stored LastSentData, so the mark only moves forward, and
                        // UpdateFromQuery writes it without loading the row.
                        newLastSentData = new long?[] { initTime.Ticks, newLastSentData }.Min();

                        // Aggiorna lastSentTick per ogni negozio richiedente
                        if (newLastSentData > 0)
                            db.ServerSlave.Where(w => w.ID == _serverConfig.ServerSlaveID && w.LastSentData < newLastSentData).UpdateFromQuery(u => new DbManager.DbOperatons.ServerSlave()
                            {
                                LastSentData = newLastSentData
                            });

                        // The flag is set whenever a tick came back, even one that was not stored,
                        // and it lets manageDataFromHO proceed.
                        _canImportOtherData = true;
                    }

                }
                catch(Exception ex)
                {
                    // If the call above throws, the error is logged and the flag keeps its
                    // previous value.
                    Logger.Error(ex);
                }
            }
        }

        // worker type: Documents
        private void manageDataFromHO()
        {
            // The same guards as manageItemsFromHO apply, plus the flag check below.
            if (_serverConfig.ServerType != ServerType.Slave)
                return;

            if (_serverConfig.AddressHO.IsNullOrEmpties())
                return;

            if (!_serverConfig.ServerSlaveID.HasValue)
                return;

            // Returns until manageItemsFromHO has set the flag.
            if (!_canImportOtherData)
                return;

            var initTime = DateTime.Now;
            using (var db = new DatabaseEntities(true, 1800, _serverConfig.DbAddressHO.DbAddressOrDefault(_serverConfig.AddressHO), _serverConfig.DbNameHO.DbNameOrDefault(), AppSettings.Get("HoDbUser"), AppSettings.Get("HoDbPassword")))
            {
                var serverSlave = db.ServerSlave.AsNoTracking().Where(w => w.Enabled && w.ID == _serverConfig.ServerSlaveID).FirstOrDefault();
                var stationConfig = db.ServerConfig.First();
                
                try
                {
                    // Three steps run in order, and each must return true before the next. First
                    // documents come from HO, then item data from lastTick or the run start, then
                    // local data is sent to HO.
                    if (getDocumentFromHOToBO(db, serverSlave, out long? lastTick))
                    {
                        if (getDataItemFromHOToBO(db, serverSlave, lastTick ?? initTime.Ticks, out bool canSentData))
                        {                            
                            if (sendDataToHO(db, serverSlave))
                            {
                                // The import mark is written only when the document step gave a
                                // tick or the item step reports data that can be sent.
                                if (lastTick != null || canSentData)
                                {
                                    // The stored value is the earlier of lastTick and the run
                                    // start, using the run start when lastTick is null. A lastTick
                                    // of 900 with a start of 1000 gives 900, and 1200 gives 1000.
                                    lastTick = (lastTick ?? initTime.Ticks) <= initTime.Ticks ? lastTick ?? initTime.Ticks : initTime.Ticks;
                                    Logger.Info(string.Format("Update LastImportData{0}", lastTick.ToDatetimeOrNull()));
                                    // Only a stored LastImport lower than the new value is
                                    // overwritten, so the mark does not go back.
                                    db.ServerSlave.Where(w => w.ID == _serverConfig.ServerSlaveID && w.LastImport < lastTick).UpdateFromQuery(u => new DbManager.DbOperatons.ServerSlave()
                                    {
                                        LastImport = lastTick
                                    });
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Any failure ends the run after logging. LastImport keeps its old value
                    // unless the update above has already run.
                    Logger.Error(ex);
                }
            }
        }
    }
}
