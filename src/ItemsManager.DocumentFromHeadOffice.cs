/*
 * Copies one document received from the head office into the back-office database (dbBo),
 * inserting it or updating the copy already there, together with its lines, meat-control records
 * and cash operations. Records are matched by ServerID, which holds the head-office ID. Links
 * between records are rewritten from head-office IDs to the local IDs found by ServerID lookups.
 * The header is merged first because every child record needs its local ID, and plain lines are
 * merged before ticket-linked lines so that the latter can find their targets. All work runs
 * inside one dbBo.ExecuteTransaction callback, and a missing reference is logged and thrown out of
 * it.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Linq;
using Common.FunctionsHelper;
using Common.Helper;
using DbManager.DbOperatons;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Plus;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
        /// <summary>
        /// docServer is the head-office copy; its ID and the IDs in its lines, MeatControl and
        /// CashOperations collections are matched against ServerID columns, never against local
        /// IDs. Its DocumentLines, MeatControl and CashOperations are enumerated without a null
        /// check, so each must be non-null, though any may be empty.
        /// </summary>
        public void getDocumentFromHOToBO(Documents docServer)
        {
            // Every read and merge below runs in the same dbBo transaction callback; an exception
            // from any step leaves the callback through the rethrow at the end.
            dbBo.ExecuteTransaction(transaction =>
            {
                try
                {
                    // The document is read untracked, so changes are written by the merge calls
                    // below rather than by SaveChanges. Include loads the local lines, so existing
                    // lines can be matched by ServerID without a query per line.
                    var doc = dbBo.Documents.AsNoTracking().Include(i => i.DocumentLines).FirstOrDefault(w => w.ServerID == docServer.ID);
                    // Only a document seen for the first time gets its type, creator and foreign
                    // keys. An existing copy keeps these local values, and only the fields copied
                    // after this block are refreshed.
                    if (doc is null)
                    {
                        doc = new Documents
                        {
                            Type = docServer.Type,
                            ServerID = docServer.ID,
                            CreatedBy = docServer.CreatedBy,
                            CreationDate = docServer.CreationDate
                        };
                        try {
                            // Each key is translated the same way. A null head-office key stays
                            // null and runs no query; otherwise the row whose ServerID equals the
                            // key gives its local ID. For example, head-office customer 42 stored
                            // locally as ID 7 makes CustomerId 7. First throws when no row
                            // matches, which lands in the catch. FromCache keeps the lookup result
                            // in the query cache, so later documents for the same customer reuse
                            // it instead of querying again.
                            doc.CustomerId = docServer.CustomerId is null ? null : (long?)dbBo.Customers.AsNoTracking().Where(w => w.ServerID == docServer.CustomerId).Select(s => new { s.ID }).FromCache().First().ID;
                        } catch (Exception e) { 
                            this.dbHo.ExecuteTransaction(delegate (IDbContextTransaction hoTransaction) { });
                            // Expiring the whole query cache, not just this query, keeps a cached
                            // empty result for this key from being reused by the next copy
                            // attempt, which then reads the table again.
                            QueryCacheManager.ExpireAll();
                            // The head-office key is logged before rethrowing, so the log names
                            // the missing reference; the outer catch logs the exception a second
                            // time.
                            Logger.Error($"Customer with SERVERID {docServer.CustomerId} not found.");
                            throw e;
                        }
                        try
                        {
                            // Suppliers are translated like the customer. A supplier missing
                            // locally stops the whole copy, so referenced suppliers must be in
                            // dbBo before their documents arrive.
                            doc.SupplierId = docServer.SupplierId is null ? null : (long?)dbBo.Suppliers.AsNoTracking().Where(w => w.ServerID == docServer.SupplierId).Select(s => new { s.ID }).FromCache().First().ID;
                        }
                        catch (Exception e) {
                            this.dbHo.ExecuteTransaction(delegate (IDbContextTransaction hoTransaction) { });
                            QueryCacheManager.ExpireAll();
                            Logger.Error($"Supplier with SERVERID {docServer.SupplierId} not found.");
                            throw e;
                        }
                        try 
                        {
                            // Warehouses follow the same rule, and this catch also expires the
                            // cache so the next attempt re-reads the table.
                            doc.WarehouseId = docServer.WarehouseId is null ? null : (long?)dbBo.Warehouses.AsNoTracking().Where(w => w.ServerID == docServer.WarehouseId).Select(s => new { s.ID }).FromCache().First().ID;
                        }
                        catch (Exception e) {
                            this.dbHo.ExecuteTransaction(delegate (IDbContextTransaction hoTransaction) { });
                            QueryCacheManager.ExpireAll();
                            Logger.Error($"Warehouse with SERVERID {docServer.WarehouseId} not found.");
                            throw e;
                        }
                        try
                        {
                            doc.OtherLocationID = docServer.OtherLocationID is null ? null : (long?)dbBo.OtherLocations.AsNoTracking().Where(w => w.ServerID == docServer.OtherLocationID).Select(s => new { s.ID }).FromCache().First().ID;
                        }
                        catch (Exception e) {
                            this.dbHo.ExecuteTransaction(delegate (IDbContextTransaction hoTransaction) { });
                            QueryCacheManager.ExpireAll();
                            Logger.Error($"Other Location with SERVERID {docServer.OtherLocationID} not found.");
                            throw e;
                        }
                        try {
                            // PaymentType holds the ID of a PaymentTypes row and is translated
                            // like the other keys, even though its name does not end in Id.
                            doc.PaymentType = docServer.PaymentType is null ? null : (long?)dbBo.PaymentTypes.AsNoTracking().Where(w => w.ServerID == docServer.PaymentType).Select(s => new { s.ID }).FromCache().First().ID;
                        } catch (Exception e) {
                            this.dbHo.ExecuteTransaction(delegate (IDbContextTransaction hoTransaction) { });
                            QueryCacheManager.ExpireAll();
                            Logger.Error($"PaymentType with SERVERID {docServer.PaymentType} not found.");
                            throw e;
                        }
                    }

                    // These values are copied on every call, whether the document is new or
                    // already present, so a later head-office change to totals, payments or status
                    // overwrites the local copy.
                    doc.Associated = docServer.Associated;
                    doc.CashIn = docServer.CashIn;
                    doc.CashOut = docServer.CashOut;
                    doc.Closed = docServer.Closed;
                    doc.Code = docServer.Code;
                    doc.Confirmed = docServer.Confirmed;
                    doc.Credits = docServer.Credits;
                    doc.Date = docServer.Date;
                    doc.Info = docServer.Info;
                    doc.Paid = docServer.Paid;
                    doc.PartialInventory = docServer.PartialInventory;
                    doc.PaymentBankCheck = docServer.PaymentBankCheck;
                    doc.PaymentCash = docServer.PaymentCash;
                    doc.PaymentCoupon = docServer.PaymentCoupon;
                    doc.PaymentFidelity = docServer.PaymentFidelity;
                    doc.PaymentPos = docServer.PaymentPos;
                    doc.PaymentTicket = docServer.PaymentTicket;
                    doc.Quotations = docServer.Quotations;
                    doc.Rates = docServer.Rates;
                    doc.Revenue = docServer.Revenue;
                    doc.Reverted = docServer.Reverted;
                    doc.TicketForInvoice = docServer.TicketForInvoice;
                    doc.Total = docServer.Total;
                    doc.TotalCost = docServer.TotalCost;
                    doc.TotalDiscount = docServer.TotalDiscount;
                    doc.TotalDiscountHeader = docServer.TotalDiscountHeader;
                    doc.TotalDiscountRow = docServer.TotalDiscountRow;
                    doc.TotalItems = docServer.TotalItems;
                    doc.TotalNoVat = docServer.TotalNoVat;
                    doc.TotalPoint = docServer.TotalPoint;
                    doc.TotalRow = docServer.TotalRow;
                    doc.TotalTicketInvoice = docServer.TotalTicketInvoice;
                    doc.TotalToPaid = docServer.TotalToPaid;
                    doc.Quotations = docServer.Quotations;
                    doc.UpdateBy = docServer.UpdateBy;
                    doc.UpdateDate = docServer.UpdateDate;

                    // SingleMerge inserts the document when it is new and updates it otherwise. It
                    // must run before the lines, because new lines, meat controls and cash
                    // operations take doc.ID as their parent key.
                    dbBo.Documents.SingleMerge(doc);

                    // Lines are split into two batches, ticket-linked and plain, so that the plain
                    // lines are in dbBo before the ticket links are translated.
                    var docLines = new List<DocumentLines>();
                    var docLinesTicket = new List<DocumentLines>();
                    // Lines with a DocLineDetId are skipped entirely here: they are neither
                    // inserted nor updated.
                    foreach (var docLineServer in docServer.DocumentLines.Where(x => x.DocLineDetId is null))
                    {
                        // Each line is matched against the local lines loaded with the document.
                        // SingleOrDefault throws if two local lines share the ServerID, and the
                        // outer catch then logs and rethrows.
                        var docLine = doc.DocumentLines.Where(x => x.ServerID == docLineServer.ID).SingleOrDefault();
                        if (docLine is null)
                        {
                            // Creation data and foreign keys are set only for new lines; an
                            // existing line keeps its item, reference, referenced document and
                            // cash register.
                            docLine = new DocumentLines
                            {
                                DocumentId = doc.ID,
                                ServerID = docLineServer.ID,
                                CreatedBy = docLineServer.CreatedBy,
                                CreationDate = docLineServer.CreationDate
                            };
                            try 
                            {
                                // Items, supplier references and referenced documents are looked
                                // up without FromCache, so their catch blocks have no cache to
                                // expire.
                                docLine.ItemId = docLineServer.ItemId is null ? null : (long?)dbBo.Items.AsNoTracking().Where(w => w.ServerID == docLineServer.ItemId).Select(s => s.ID).First();
                            } catch (Exception e) {
                                this.dbHo.ExecuteTransaction(delegate (IDbContextTransaction hoTransaction) { });
                                Logger.Error($"Item with SERVERID {docLineServer.ItemId} not found.");
                                throw e;
                            }
                            try
                            {
                                docLine.ReferenceId = docLineServer.ReferenceId is null ? null : (long?)dbBo.SuppliersReference.AsNoTracking().Where(w => w.ServerID == docLineServer.ReferenceId).Select(s => s.ID).First();
                            }
                            catch (Exception e)
                            {
                                this.dbHo.ExecuteTransaction(delegate (IDbContextTransaction hoTransaction) { });
                                Logger.Error($"Supp ref with SERVERID {docLineServer.ReferenceId} not found.");
                                throw e;
                            }
                            try {
                                // RefDocId points to another document. That document must already
                                // be in dbBo with its head-office ID as ServerID, or the copy
                                // stops.
                                docLine.RefDocId = docLineServer.RefDocId is null ? null : (long?)dbBo.Documents.AsNoTracking().Where(w => w.ServerID == docLineServer.RefDocId).Select(s => s.ID).First();
                            } catch (Exception e) {
                                this.dbHo.ExecuteTransaction(delegate (IDbContextTransaction hoTransaction) { });
                                Logger.Error($"DocLine with SERVERID {docLineServer.RefDocId} not found.");
                                throw e;
                            }
                            try {
                                // The cash register lookup is cached like the header keys, so its
                                // catch expires the cache as they do.
                                docLine.CashId = docLineServer.CashId is null ? null : (long?)dbBo.CashBarrier.AsNoTracking().Where(w => w.ServerID == docLineServer.CashId).Select(s => new { s.ID }).FromCache().First().ID;
                            } catch (Exception e) {
                                this.dbHo.ExecuteTransaction(delegate (IDbContextTransaction hoTransaction) { });
                                QueryCacheManager.ExpireAll();
                                Logger.Error($"Cash with SERVERID {docLineServer.CashId} not found.");
                                throw e;
                            }
                        }

                        docLine.CashIn = docLineServer.CashIn;
                        docLine.CashOut = docLineServer.CashOut;
                        docLine.Closed = docLineServer.Closed;
                        docLine.Confirmed = docLineServer.Confirmed;
                        docLine.Credits = docLineServer.Credits;
                        // The customer comes from the local document, not from the line, so every
                        // line carries the header's already translated customer.
                        docLine.CustomerID = doc.CustomerId;
                        docLine.DateTimeTicket = docLineServer.DateTimeTicket;
                        docLine.Description = docLineServer.Description;
                        docLine.LineType = docLineServer.LineType;
                        docLine.Expiration = docLineServer.Expiration;
                        docLine.FidelityCard = docLineServer.FidelityCard;
                        docLine.Info = docLineServer.Info;
                        docLine.IsVoid = docLineServer.IsVoid;
                        docLine.Lot = docLineServer.Lot;
                        docLine.PaymentBankCheck = docLineServer.PaymentBankCheck;
                        docLine.PaymentCash = docLineServer.PaymentCash;
                        docLine.PaymentFidelity = docLineServer.PaymentFidelity;
                        docLine.PaymentPos = docLineServer.PaymentPos;
                        docLine.PaymentTicket = docLineServer.PaymentTicket;
                        docLine.PriceUnit = docLineServer.PriceUnit;
                        docLine.Quantity = docLineServer.Quantity;
                        docLine.Quotations = docLineServer.Quotations;
                        docLine.TicketNo = docLineServer.TicketNo;
                        docLine.TotalCost = docLineServer.TotalCost;
                        docLine.TotalDiscount = docLineServer.TotalDiscount;
                        docLine.TotalItemTicket = docLineServer.TotalItemTicket;
                        docLine.TotalLine = docLineServer.TotalLine;
                        docLine.TotalLineNoVat = docLineServer.TotalLineNoVat;
                        docLine.TotalRowTicket = docLineServer.TotalRowTicket;
                        docLine.TotalTicketInvoice = docLineServer.TotalTicketInvoice;
                        docLine.UpdateBy = docLineServer.UpdateBy;
                        docLine.UpdateDate = docLineServer.UpdateDate;
                        docLine.VatValue = docLineServer.VatValue;
                        docLine.BaseUnitPrice = docLineServer.BaseUnitPrice;
                        docLine.DiscountApplyed = docLineServer.DiscountApplyed;
                        // At this point a ticket link still holds a head-office line ID. Such
                        // lines wait in docLinesTicket until their target can be found by
                        // ServerID.
                        if (docLineServer.DocLineTicketId != null) {
                            docLine.DocLineTicketId = docLineServer.DocLineTicketId;
                            docLinesTicket.Add(docLine);
                        } else {
                            docLines.Add(docLine);
                        }
                    }
                    // BulkMerge inserts new lines and updates existing ones in one call; the Any
                    // check skips the call when there is nothing to write.
                    if (docLines.Any())
                    {
                        dbBo.DocumentLines.BulkMerge(docLines);
                    }

                    if (docLinesTicket.Any())
                    {
                        foreach (var documentLine in docLinesTicket)
                        {
                            try 
                            {
                                // The target must already exist in dbBo, either from an earlier
                                // copy or from the batch merged above; First throws otherwise.
                                documentLine.DocLineTicketId = dbBo.DocumentLines.AsNoTracking().Where(w => w.ServerID == documentLine.DocLineTicketId).Select(s => s.ID).First();
                            } 
                            catch (Exception e) 
                            {
                                // This lookup is uncached, so unlike the header lookups nothing is
                                // expired before the rethrow.
                                Logger.Error($"DocumentLine with SERVERID {documentLine.DocLineTicketId} not found.");
                                throw e;
                            }
                        }
                        dbBo.DocumentLines.BulkMerge(docLinesTicket);
                    }

                    // Meat-control records need no key translation apart from the document: new
                    // ones are tied to doc.ID, and existing ones keep their document.
                    var MeatControlModel = new List<MeatControl>();
                    foreach (var meatControlServer in docServer.MeatControl)
                    {
                        // Each record is looked up by ServerID with its own query, one query per
                        // record, and then inserted or updated by the single BulkMerge after the
                        // loop.
                        var meatControl = dbBo.MeatControl.AsNoTracking().Where(w => w.ServerID == meatControlServer.ID).FirstOrDefault();
                        if (meatControl is null)
                        {
                            // A new record gets the document link and the head-office key it is
                            // found by. All other values come from the assignments below.
                            meatControl = new MeatControl
                            {
                                ServerID = meatControlServer.ID,
                                DocumentId = doc.ID,
                            };
                        }

                        meatControl.BreedingCode = meatControlServer.BreedingCode;
                        meatControl.DateOfSlaughter = meatControlServer.DateOfSlaughter;
                        meatControl.EarTag = meatControlServer.EarTag;
                        meatControl.Lot = meatControlServer.Lot;
                        meatControl.MeatType = meatControlServer.MeatType;
                        meatControl.ProductDescription = meatControlServer.ProductDescription;
                        meatControl.Quantity = meatControlServer.Quantity;
                        meatControl.Slaughterhouse = meatControlServer.Slaughterhouse;

                        MeatControlModel.Add(meatControl);
                    }
                    if (MeatControlModel.Any())
                    {
                        dbBo.MeatControl.BulkMerge(MeatControlModel);
                    }

                    // Cash operations follow the same insert-or-update pattern, but a new one also
                    // needs its cash register translated to a local ID.
                    var CashOperationsModel = new List<CashOperations>();
                    foreach (var cashOperationsServer in docServer.CashOperations)
                    {
                        // An existing operation keeps its DocumentID and CashID; only the fields
                        // below are refreshed.
                        var cashOperations = dbBo.CashOperations.AsNoTracking().Where(w => w.ServerID == cashOperationsServer.ID).FirstOrDefault();
                        if (cashOperations is null)
                        {
                            try 
                            {
                                // The register is resolved through the cached lookup; First throws
                                // when the register has no local copy, and the copy stops.
                                var cashId = dbBo.CashBarrier.AsNoTracking().Where(w => w.ServerID == cashOperationsServer.CashID).Select(s => new { s.ID }).FromCache().First().ID;
                                cashOperations = new CashOperations
                                {
                                    ServerID = cashOperationsServer.ID,
                                    DocumentID = doc.ID,
                                    CashID = cashId
                                };
                            } 
                            catch (Exception e) 
                            {
                                // The miss is not kept: a later copy finds the register once it is there.
                                QueryCacheManager.ExpireAll();
                                Logger.Error($"Cash Barrier with SERVERID {cashOperationsServer.CashID} not found.");
                                throw e;
                            }
                        }

                        cashOperations.AdditionalInfo = cashOperationsServer.AdditionalInfo;
                        cashOperations.CouponVariation = cashOperationsServer.CouponVariation;
                        cashOperations.CashOperationID = cashOperationsServer.CashOperationID;
                        cashOperations.CashVariation = cashOperationsServer.CashVariation;
                        // CreationDate is overwritten on every call, unlike documents and lines,
                        // where it is set only on insert.
                        cashOperations.CreationDate = cashOperationsServer.CreationDate;
                        cashOperations.CreditVariation = cashOperationsServer.CreditVariation;
                        cashOperations.FidelityVariation = cashOperationsServer.FidelityVariation;
                        cashOperations.OperationType = cashOperationsServer.OperationType;
                        cashOperations.Operator = cashOperationsServer.Operator;
                        cashOperations.PosVariation = cashOperationsServer.PosVariation;
                        cashOperations.TicketVariation = cashOperationsServer.TicketVariation;
                        cashOperations.TotalVariation = cashOperationsServer.TotalVariation;

                        CashOperationsModel.Add(cashOperations);
                    }

                    // The merge is skipped when the head-office document carries no cash
                    // operations.
                    if (CashOperationsModel.Any())
                    {
                        dbBo.CashOperations.BulkMerge(CashOperationsModel);
                    }
                }
                catch (Exception ex)
                {
                    // Every failure is logged here as an exception and rethrown, including those
                    // already logged above with a specific message, so it leaves
                    // ExecuteTransaction and reaches the caller.
                    Logger.Error(ex);
                    throw ex ;
                }
            });
        }
    }
}
