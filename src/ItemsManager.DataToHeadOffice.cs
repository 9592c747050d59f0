/*
 * Copies data from a back-office database to the head-office database, then stores in the back
 * office the IDs that head office gave each row. Customers, gift cards, coupons and suppliers go
 * first, each through its Db manager's AddOrUpdate method, and each sent row gets its head-office
 * ID written into its own ServerID. Confirmed documents are then rebuilt with head-office foreign
 * keys, inserted one by one in a transaction, confirmed with retries, and removed again on
 * failure. Last, the State of cash barriers and balances known on both sides is pushed to head
 * office, and any exception ends the run with false.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Common.FunctionsHelper;
using Common.Helper;
using Common.Model;
using DbManager.DbOperatons;
using DbManager.Interfaces;
using Z.EntityFramework.Plus;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
        /// <summary>
        /// Returns true when every step finishes and false when any step throws, after logging the
        /// exception. Work done before a failure stays written, since each ServerID update runs as
        /// its own statement and each document has its own transactions.
        /// </summary>
        private bool sendDataToHO(DatabaseEntities dbHo, ServerSlave serverSlave)
        {
            try
            {
                // lastImport is read from head office for the slave row whose ID is
                // _serverConfig.ServerSlaveID. It is null when that row is missing or has no
                // value, and then the date test in the gift card and coupon filters is never true,
                // so only rows without a ServerID are picked.
                long? lastImport = dbHo.ServerSlave.Where(w => w.ID == _serverConfig.ServerSlaveID)
                        .Select(s => s.LastImport)
                    .FirstOrDefault();

                // The back-office context is used for the whole run and disposed when the using
                // block ends, also when an exception leaves it.
                using (var dbBo = new DatabaseEntities(true, 1800))
                {
                    //Customers
                    IDbCustomers dbCustomers = null;
                    // Only customers never sent, with no ServerID, are taken; customers already
                    // sent are not resent here, unlike gift cards and coupons below.
                    var customers = dbBo.Customers.Where(w => !w.ServerID.HasValue).ToArray();
                    foreach (var cts in customers)
                    {
                        DbManager.DbManager.Instance(ref dbCustomers);
                        // The customer is loaded as a model through the Db manager, and that
                        // model, not the entity, is what goes to head office.
                        CustomerModel c_BO = dbCustomers.GetCustomer(cts.ID);
                        // The model's ID becomes the head-office ID, or 0 when it has none, so
                        // AddOrUpdateCustomerDb works with head-office keys instead of back-office
                        // ones.
                        c_BO.ID = c_BO.ServerID ?? 0;
                        if (c_BO.PriceGroup != null && c_BO.PriceGroup.ID > 0)
                        {
                            // The price group reference is translated to that price group's
                            // ServerID, or 0 when it has none or is not found. For example, price
                            // group 4 with ServerID 12 is sent as 12.
                            c_BO.PriceGroup.ID = dbBo.PriceGroups.AsNoTracking()
                                .Where(w => w.ID == c_BO.PriceGroup.ID).Select(s => s.ServerID)
                                .FirstOrDefault() ?? 0;
                        }

                        if (c_BO.DefaultPayment != null)
                        {
                            // The default payment type is translated the same way, to the payment
                            // type's ServerID or 0.
                            c_BO.DefaultPayment = dbBo.PaymentTypes.AsNoTracking()
                                .Where(w => w.ID == c_BO.DefaultPayment).Select(s => s.ServerID)
                                .FirstOrDefault() ?? 0;
                        }

                        // Location IDs are set to 0, so no back-office key of an extra location
                        // goes to head office with the customer.
                        if (c_BO.OtherLocations.Any())
                        {
                            for (int i = 0; i < c_BO.OtherLocations.Length; i++)
                            {
                                c_BO.OtherLocations[i].ID = 0;
                            }
                        }

                        //fix customer information and save on ho database
                        CustomerModel c_ho = dbCustomers.AddOrUpdateCustomerDb(dbHo, c_BO);
                        
                        //save serverid on bo database
                        dbBo.Customers
                        .Where(w => w.ID == cts.ID)
                        .UpdateFromQuery(u => new Customers
                        {
                            ServerID = c_ho.ID
                        });
                        
                        // UpdateFromQuery from Z.EntityFramework.Plus runs an UPDATE straight in
                        // the database without loading or tracking rows, so the customer's
                        // ServerID set just above is stored at once and later queries in this run
                        // see it. The customer's accounting account then gets the head-office
                        // account ID returned in c_ho.
                        dbBo.AccountingAccounts
                        .Where(w => w.ID == cts.AccountingAccounts.ID)
                        .UpdateFromQuery(u => new AccountingAccounts
                        {
                            ServerID = c_ho.AccountId
                        });
                    }
                    //GiftCards
                    IDbGiftCards dbGiftCards = null;
                    // Gift cards are resent when changed after the last import, and sent when they
                    // never were. For example, with lastImport 100, a card with UpdateDate 150 and
                    // ServerID 7 goes out with ID 7 and updates head-office row 7, while a card
                    // with UpdateDate 90 and ServerID 7 is skipped.
                    var giftCards = dbBo.GiftCards.Where(w =>
                            w.UpdateDate > lastImport || !w.ServerID.HasValue)
                        .ToArray();
                    foreach (var gcts in giftCards)
                    {
                        DbManager.DbManager.Instance(ref dbGiftCards);
                        GiftCardsModel gc_BO = dbGiftCards.GetGiftCard(gcts.ID);
                        // As for customers, the model carries the head-office ID, or 0 for a new
                        // card, before AddOrUpdateGiftCardDb is called; the ID it returns is then
                        // written back as ServerID.
                        gc_BO.ID = gc_BO.ServerID ?? 0;

                        //fix object and save on ho database
                        GiftCardsModel gc_ho = dbGiftCards.AddOrUpdateGiftCardDb(dbHo, gc_BO, true);
                        //save serverid on bo database

                        dbBo.GiftCards
                            .Where(w => w.ID == gcts.ID)
                            .UpdateFromQuery(u => new GiftCards()
                            {
                                ServerID = gc_ho.ID
                            });
                    }

                    //Coupons 
                    IDbCoupons dbCoupons = null;
                    // Coupons use the same filter and the same flow as gift cards: changed since
                    // lastImport, or never sent.
                    var coupons = dbBo.Coupons.Where(w =>
                            w.UpdateDate > lastImport || !w.ServerID.HasValue)
                        .ToArray();
                    foreach (var cpts in coupons)
                    {
                        DbManager.DbManager.Instance(ref dbCoupons);
                        CouponModel coup_BO = dbCoupons.GetCoupon(cpts.ID);
                        coup_BO.ID = coup_BO.ServerID ?? 0;

                        //fix object and save on ho database
                        CouponModel coup_ho = dbCoupons.AddOrUpdateCouponDb(dbHo, coup_BO, true);
                        //save serverid on bo database

                        dbBo.Coupons
                            .Where(w => w.ID == cpts.ID)
                            .UpdateFromQuery(u => new Coupons()
                            {
                                ServerID = coup_ho.ID
                            });
                    }

                    //Suppliers
                    IDbSuppliers dbSuppliers = null;
                    // Suppliers follow the customer flow: only rows without ServerID, references
                    // translated to head-office IDs, location IDs zeroed, then the supplier's and
                    // its accounting account's ServerID written back.
                    var suppliers = dbBo.Suppliers.Where(w => !w.ServerID.HasValue).ToArray();
                    foreach (var sts in suppliers)
                    {
                        DbManager.DbManager.Instance(ref dbSuppliers);
                        SupplierModel s_BO = dbSuppliers.GetSupplier(sts.ID);
                        s_BO.ID = s_BO.ServerID ?? 0;
                        if (s_BO.RebillingForId.HasValue)
                        {
                            // The supplier this one rebills for is translated to its ServerID with
                            // no fallback, so the value becomes null when that supplier has none.
                            // The lookup reads the database, so a target sent earlier in this loop
                            // already has its ServerID, while one later in the loop has not yet
                            // been sent.
                            s_BO.RebillingForId = dbBo.Suppliers.AsNoTracking()
                                .Where(w => w.ID == s_BO.RebillingForId).Select(s => s.ServerID)
                                .FirstOrDefault();
                        }

                        if (s_BO.DefaultPayment != null)
                        {
                            // Same translation of the default payment type as for customers: its
                            // ServerID, or 0.
                            s_BO.DefaultPayment = dbBo.PaymentTypes.AsNoTracking()
                                .Where(w => w.ID == s_BO.DefaultPayment).Select(s => s.ServerID)
                                .FirstOrDefault() ?? 0;
                        }

                        if (s_BO.OtherLocations.Any())
                        {
                            for (int i = 0; i < s_BO.OtherLocations.Length; i++)
                            {
                                s_BO.OtherLocations[i].ID = 0;
                            }
                        }

                        //fix supplier information and save on ho database
                        SupplierModel s_ho = dbSuppliers.AddOrUpdateSupplierDb(dbHo, s_BO);
                        //save serverid on bo database
                        dbBo.Suppliers
                            .Where(w => w.ID == sts.ID)
                            .UpdateFromQuery(u => new Suppliers
                            {
                                ServerID = s_ho.ID
                            });
                        // The supplier's accounting account gets the head-office account ID
                        // returned in s_ho, as for customers.
                        dbBo.AccountingAccounts
                            .Where(w => w.ID == sts.AccountingAccounts.ID)
                            .UpdateFromQuery(u => new AccountingAccounts
                            {
                                ServerID = s_ho.AccountId
                            });
                    }


                    //select all documents to be send to HO database 
                    var documents = dbBo.Documents
                        .AsNoTracking()
                        .Include(i => i.DocumentLines)
                        .Include(i => i.DocumentLines).ThenInclude(ii => ii.CashBarrier)
                        .Include(i => i.DocumentLines).ThenInclude(ii => ii.Customers)
                        .Include(i => i.DocumentLines).ThenInclude(ii => ii.Items)
                        .Include(i => i.DocumentLines).ThenInclude(ii => ii.SuppliersReference)
                        .Include(i => i.DocumentLines).ThenInclude(ii => ii.TicketsType)
                        .Include(i => i.DocumentLines).ThenInclude(ii => ii.ItemVariantLine)
                        .Include(i => i.DocumentLines).ThenInclude(ii => ii.ItemVariantLine1)
                        .Include(i => i.MeatControl)
                        .Include(i => i.CashOperations)
                        .Include(i => i.CashOperations).ThenInclude(ii => ii.CashBarrier)
                        .Include(i => i.Warehouses)
                        .Include(i => i.Customers)
                        .Include(i => i.Suppliers)
                        .Include(i => i.PaymentTypes)
                        .Where(w => w.ServerID == null && w.Confirmed).ToArray();
                    // The query above takes confirmed documents whose ServerID is null, with their
                    // lines, cash operations, meat control and referenced rows, loaded untracked.
                    // It runs after the customer and supplier loops, so ServerIDs written there
                    // are already in the Customers and Suppliers rows it loads. When it finds
                    // nothing, the fallback below is tried.
                    if (!documents.Any())
                    {
                        // The fallback takes at most one confirmed document whose ServerID is 0,
                        // the one with the lowest Type, with the same related data. The main query
                        // never returns such rows, since it asks for null, so one of them is sent
                        // per run and only when no null-ServerID document is waiting.
                        var document = dbBo.Documents
                            .AsNoTracking()
                            .Include(i => i.DocumentLines)
                            .Include(i => i.DocumentLines).ThenInclude(ii => ii.CashBarrier)
                            .Include(i => i.DocumentLines).ThenInclude(ii => ii.Customers)
                            .Include(i => i.DocumentLines).ThenInclude(ii => ii.Items)
                            .Include(i => i.DocumentLines).ThenInclude(ii => ii.SuppliersReference)
                            .Include(i => i.DocumentLines).ThenInclude(ii => ii.TicketsType)
                            .Include(i => i.DocumentLines).ThenInclude(ii => ii.ItemVariantLine)
                            .Include(i => i.DocumentLines).ThenInclude(ii => ii.ItemVariantLine1)
                            .Include(i => i.MeatControl)
                            .Include(i => i.CashOperations)
                            .Include(i => i.CashOperations).ThenInclude(ii => ii.CashBarrier)
                            .Include(i => i.Warehouses)
                            .Include(i => i.Customers)
                            .Include(i => i.Suppliers)
                            .Include(i => i.PaymentTypes)
                            .Where(w => w.ServerID == 0 && w.Confirmed).OrderBy(o => o.Type)
                            .FirstOrDefault();
                        
                        // When neither query finds a document, documents stays empty and the loop
                        // below does nothing.
                        if (document != null)
                        {
                            //enter doc to list 
                            documents = new[] { document };
                        }
                    }

                    // These two values feed only the progress log, as in "Send doc to HO 2/5 with
                    // code ...".
                    var qtdDocSend = documents.Length;
                    long countSendDoc = 0;

                    // Documents are sent one at a time. A throw for any document ends the loop and
                    // skips the remaining documents and the cash barrier and balance updates,
                    // while documents finished before it stay sent.
                    foreach (var docBo in documents)
                    {
                        ++countSendDoc;
                        Logger.Info($"Send doc to HO {countSendDoc}/{qtdDocSend} with code: {docBo.Code}");

                        //insert document on ho
                        var docHo = new Documents()
                        {
                            Associated = docBo.Associated,
                            CashIn = docBo.CashIn,
                            CashOut = docBo.CashOut,
                            Closed = docBo.Closed,
                            Code = docBo.Code,
                            Confirmed = false,
                            CreatedBy = docBo.CreatedBy,
                            CreationDate = docBo.CreationDate,
                            Credits = docBo.Credits,
                            Date = docBo.Date,
                            Info = docBo.Info,
                            Paid = docBo.Paid,
                            PartialInventory = docBo.PartialInventory,
                            PaymentBankCheck = docBo.PaymentBankCheck,
                            PaymentCash = docBo.PaymentCash,
                            PaymentCoupon = docBo.PaymentCoupon,
                            PaymentFidelity = docBo.PaymentFidelity,
                            PaymentPos = docBo.PaymentPos,
                            PaymentTicket = docBo.PaymentTicket,
                            Quotations = docBo.Quotations,
                            Revenue = docBo.Revenue,
                            Reverted = docBo.Reverted,
                            TicketForInvoice = docBo.TicketForInvoice,
                            Total = docBo.Total,
                            TotalCost = docBo.TotalCost,
                            TotalDiscount = docBo.TotalDiscount,
                            TotalDiscountHeader = docBo.TotalDiscountHeader,
                            TotalDiscountRow = docBo.TotalDiscountRow,
                            TotalItems = docBo.TotalItems,
                            TotalNoVat = docBo.TotalNoVat,
                            TotalRow = docBo.TotalRow,
                            TotalPoint = docBo.TotalPoint,
                            TotalTicketInvoice = docBo.TotalTicketInvoice,
                            TotalToPaid = docBo.TotalToPaid,
                            Type = docBo.Type,
                            UpdateBy = docBo.UpdateBy,
                            UpdateDate = docBo.UpdateDate,
                            WarehouseId = docBo.Warehouses.ServerID,
                            WarehouseDestinationID = docBo.Warehouses1?.ServerID,
                            CustomerId = docBo?.Customers?.ServerID,
                            SupplierId = docBo?.Suppliers?.ServerID,
                            PaymentType = docBo?.PaymentTypes?.ServerID,
                            OtherLocationID = docBo.OtherLocations?.ServerID
                        };

                        // The header above is a new, unsaved row: its ID is generated on insert,
                        // Confirmed is false so confirmation is a separate later step, and
                        // warehouse, customer, supplier, payment type and location are head-office
                        // IDs taken from each referenced row's ServerID.
                        List<CashOperations> cashOpList = new List<CashOperations>();
                        // Cash operations are copied in ascending back-office ID order.
                        foreach (var cashOp in docBo.CashOperations.OrderBy(o => o.ID))
                        {
                            // Each cash operation points at its cash barrier's ServerID; when that
                            // barrier has none, .Value throws and the run ends with false.
                            // DocumentID is still 0 here because docHo is not saved yet; it is set
                            // inside the insert transaction.
                            var cashOpIns = new CashOperations()
                            {
                                AdditionalInfo = cashOp.AdditionalInfo,
                                CashOperationID = cashOp.CashOperationID,
                                CashVariation = cashOp.CashVariation,
                                CouponVariation = cashOp.CouponVariation,
                                CreationDate = cashOp.CreationDate,
                                CreditVariation = cashOp.CreditVariation,
                                FidelityVariation = cashOp.FidelityVariation,
                                OperationType = cashOp.OperationType,
                                Operator = cashOp.Operator,
                                PosVariation = cashOp.PosVariation,
                                TicketVariation = cashOp.TicketVariation,
                                TotalVariation = cashOp.TotalVariation,
                                CashID = cashOp.CashBarrier.ServerID.Value,
                                DocumentID = docHo.ID
                            };
                            cashOpList.Add(cashOpIns);
                        }

                        List<MeatControl> meatControlList = new List<MeatControl>();
                        // Meat control rows are copied the same way, in ID order, with DocumentId
                        // set later once the head-office document ID exists.
                        foreach (var meat in docBo.MeatControl.OrderBy(o => o.ID))
                        {
                            var meatHo = new MeatControl()
                            {
                                BreedingCode = meat.BreedingCode,
                                DateOfSlaughter = meat.DateOfSlaughter,
                                EarTag = meat.EarTag,
                                Lot = meat.Lot,
                                MeatType = meat.MeatType,
                                ProductDescription = meat.ProductDescription,
                                Quantity = meat.Quantity,
                                Slaughterhouse = meat.Slaughterhouse,
                                DocumentId = docHo.ID
                            };
                            meatControlList.Add(meatHo);
                        }

                        // Lines without DocLineTicketId are copied first, in ascending back-office
                        // ID. This order must match docLinesNoRefBo inside the transaction, since
                        // the two lists are paired by index to map back-office line IDs to
                        // head-office ones.
                        List<DocumentLines> docLineNoRef = new List<DocumentLines>();
                        foreach (var docLn in docBo.DocumentLines.Where(w => w.DocLineTicketId == null)
                                     .OrderBy(o => o.ID).ToArray())
                        {
                            // Each copy has Closed and Confirmed false, and each reference is a
                            // head-office ID taken from the loaded row's ServerID, or null when
                            // the row or its ServerID is missing. DocumentId is left unset here.
                            var docLinesIns = new DocumentLines()
                            {
                                CashId = docLn.CashBarrier?.ServerID,
                                CashIn = docLn.CashIn,
                                CashOut = docLn.CashOut,
                                Closed = false,
                                Confirmed = false,
                                CreatedBy = docLn.CreatedBy,
                                CreationDate = docLn.CreationDate,
                                Credits = docLn.Credits,
                                CustomerID = docLn.Customers?.ServerID,
                                DateTimeTicket = docLn.DateTimeTicket,
                                Description = docLn.Description,
                                DocLineTicketId = docLn.DocLineTicketId,
                                RefDocId = docLn.Documents1?.ServerID,
                                Expiration = docLn.Expiration,
                                Info = docLn.Info,
                                IsVoid = docLn.IsVoid,
                                ItemId = docLn.Items?.ServerID,
                                LineType = docLn.LineType,
                                Lot = docLn.Lot,
                                Quantity = docLn.Quantity,
                                Quotations = docLn.Quotations,
                                ReferenceId = docLn.SuppliersReference?.ServerID,
                                TicketNo = docLn.TicketNo,
                                TotalCost = docLn.TotalCost,
                                TotalDiscount = docLn.TotalDiscount,
                                TotalLine = docLn.TotalLine,
                                TotalItemTicket = docLn.TotalItemTicket,
                                TotalLineNoVat = docLn.TotalLineNoVat,
                                TotalRowTicket = docLn.TotalRowTicket,
                                TotalTicketInvoice = docLn.TotalTicketInvoice,
                                UpdateBy = docLn.UpdateBy,
                                UpdateDate = docLn.UpdateDate,
                                VatValue = docLn.VatValue,
                                FidelityCard = docLn.FidelityCard,
                                PaymentBankCheck = docLn.PaymentBankCheck,
                                PaymentCash = docLn.PaymentCash,
                                PaymentFidelity = docLn.PaymentFidelity,
                                PaymentPos = docLn.PaymentPos,
                                PaymentTicket = docLn.PaymentTicket,
                                PriceUnit = docLn.PriceUnit,
                                Points = docLn.Points,
                                TicketsTypeID = docLn?.TicketsType?.ServerID,
                                Variant1 = docLn?.ItemVariantLine?.ServerID,
                                Variant2 = docLn?.ItemVariantLine1?.ServerID,
                                DiscountApplyed = docLn.DiscountApplyed,
                                BaseUnitPrice = docLn.BaseUnitPrice
                            };
                            docLineNoRef.Add(docLinesIns);
                        }

                        // Lines with DocLineTicketId point at another line of the document by its
                        // back-office ID. They are copied with that ID unchanged and remapped to a
                        // head-office line ID only after the lines they point at are saved.
                        List<DocumentLines> docLineWithRef = new List<DocumentLines>();
                        foreach (var docLn in docBo.DocumentLines.Where(w => w.DocLineTicketId != null)
                                     .OrderBy(o => o.ID).ToArray())
                        {
                            // Built field by field the same way as the lines without a reference.
                            var docLinesIns = new DocumentLines()
                            {
                                CashId = docLn.CashBarrier?.ServerID,
                                CashIn = docLn.CashIn,
                                CashOut = docLn.CashOut,
                                Closed = false,
                                Confirmed = false,
                                CreatedBy = docLn.CreatedBy,
                                CreationDate = docLn.CreationDate,
                                Credits = docLn.Credits,
                                CustomerID = docLn.Customers?.ServerID,
                                DateTimeTicket = docLn.DateTimeTicket,
                                Description = docLn.Description,
                                DocLineTicketId = docLn.DocLineTicketId,
                                RefDocId = docLn.Documents1?.ServerID,
                                Expiration = docLn.Expiration,
                                Info = docLn.Info,
                                IsVoid = docLn.IsVoid,
                                ItemId = docLn.Items?.ServerID,
                                LineType = docLn.LineType,
                                Lot = docLn.Lot,
                                Quantity = docLn.Quantity,
                                Quotations = docLn.Quotations,
                                ReferenceId = docLn.SuppliersReference?.ServerID,
                                TicketNo = docLn.TicketNo,
                                TotalCost = docLn.TotalCost,
                                TotalDiscount = docLn.TotalDiscount,
                                TotalLine = docLn.TotalLine,
                                TotalItemTicket = docLn.TotalItemTicket,
                                TotalLineNoVat = docLn.TotalLineNoVat,
                                TotalRowTicket = docLn.TotalRowTicket,
                                TotalTicketInvoice = docLn.TotalTicketInvoice,
                                UpdateBy = docLn.UpdateBy,
                                UpdateDate = docLn.UpdateDate,
                                VatValue = docLn.VatValue,
                                FidelityCard = docLn.FidelityCard,
                                PaymentBankCheck = docLn.PaymentBankCheck,
                                PaymentCash = docLn.PaymentCash,
                                PaymentFidelity = docLn.PaymentFidelity,
                                PaymentPos = docLn.PaymentPos,
                                PaymentTicket = docLn.PaymentTicket,
                                PriceUnit = docLn.PriceUnit,
                                Points = docLn.Points,
                                TicketsTypeID = docLn?.TicketsType?.ServerID,
                                Variant1 = docLn?.ItemVariantLine?.ServerID,
                                Variant2 = docLn?.ItemVariantLine1?.ServerID,
                                BaseUnitPrice = docLn.BaseUnitPrice,
                                DiscountApplyed = docLn.DiscountApplyed
                            };
                            docLineWithRef.Add(docLinesIns);
                        }

                        // documentIDHO stays 0 until the header is saved; removeHoCopy reads it
                        // through the closure, so it targets the header saved by the insert
                        // transaction.
                        long documentIDHO = 0;
                        // removeHoCopy deletes, in one head-office transaction, what the insert
                        // wrote for this document: lines, cash operations and meat control first,
                        // then the header. Delete from Z.EntityFramework.Plus runs as a DELETE in
                        // the database without loading rows.
                        void removeHoCopy() => dbHo.ExecuteTransaction(con =>
                            {
                                //update do ho database for delete imported row 
                                dbHo.DocumentLines.Where(w => w.DocumentId == documentIDHO)
                                    .Delete();
                                dbHo.CashOperations.Where(w => w.DocumentID == documentIDHO)
                                    .Delete();
                                dbHo.MeatControl.Where(w => w.DocumentId == documentIDHO).Delete();
                                dbHo.Documents.Where(w => w.ID == documentIDHO).Delete();
                            });
                        // The boolean result of ExecuteTransaction picks the branch: true goes on
                        // to the back-office update, false to the "Insert on HO failed" branch.
                        if (dbHo.ExecuteTransaction(con =>
                        {
                            //first insert document on ho and then doclines without references
                            dbHo.Documents.Add(docHo);
                            // The header is saved alone first so that the database assigns
                            // docHo.ID, which every child row needs as its document ID.
                            dbHo.SaveChanges();
                            documentIDHO = docHo.ID;

                            foreach (var cashOp in cashOpList)
                            {
                                cashOp.DocumentID = documentIDHO;
                                dbHo.CashOperations.Add(cashOp);
                            }

                            foreach (var meatControl in meatControlList)
                            {
                                meatControl.DocumentId = documentIDHO;
                                dbHo.MeatControl.Add(meatControl);
                            }

                            // Reloads the back-office lines without a reference with the same
                            // filter and ID order as docLineNoRef, so index i in both arrays is
                            // the same line.
                            var docLinesNoRefBo = docBo.DocumentLines.Where(w => w.DocLineTicketId == null)
                                .OrderBy(o => o.ID).ToArray();

                            foreach (var docLines in docLineNoRef)
                            {
                                docLines.DocumentId = documentIDHO;
                                dbHo.DocumentLines.Add(docLines);
                            }
                            // This save assigns head-office IDs to the cash operations, meat
                            // control rows and lines without a reference.
                            dbHo.SaveChanges();

                            var setServerIDNoRef = new List<KeyValuePair<long, long>>();
                            for (int i = 0; i < docLineNoRef.Count; i++)
                            {
                                setServerIDNoRef.Add(new KeyValuePair<long, long>(docLinesNoRefBo[i].ID, docLineNoRef[i].ID));
                            }

                            //second save doclines with references
                            foreach (var docLines in docLineWithRef)
                            {
                                // With the pairs above, a line whose DocLineTicketId is 502 is
                                // saved with DocLineTicketId 9002. Only lines without a reference
                                // are in the list, so a line that points at another referencing
                                // line, or at a line outside this document, gets the default pair.
                                var keyPairDocLine =
                                    setServerIDNoRef.FirstOrDefault(f => f.Key == docLines.DocLineTicketId);
                                // The default KeyValuePair has Key 0, meaning no match; throwing
                                // here ends the insert transaction, header included, and the run
                                // then ends with false.
                                if (keyPairDocLine.Key == 0)
                                {
                                    throw new Exception(
                                        $"Document import not found doc line id: : {docLines.DocLineTicketId} on doc: {docHo.ID}");
                                }

                                docLines.DocLineTicketId = keyPairDocLine.Value;
                                docLines.DocumentId = documentIDHO;
                                dbHo.DocumentLines.Add(docLines);
                            }
                            // The second save stores the referencing lines; the transaction
                            // succeeds only when every save in it does.
                            dbHo.SaveChanges();
                        }))
                        {
                            // Writes the head-office ID into the back-office document's ServerID
                            // with a batch Update in its own back-office transaction; once stored,
                            // the main document query no longer selects this document.
                            if (dbBo.ExecuteTransaction(con =>
                            {
                                //update serverId with returns values
                                dbBo.Documents.Where(w => w.ID == docBo.ID)
                                    .Update(u => new Documents()
                                    {
                                        ServerID = documentIDHO
                                    });
                            }))
                            {
                                //if success confirm document on ho
                                var counter = 3;
                                // confirmed records whether any attempt succeeded, since counter
                                // reaches 0 both on success and after three failures.
                                var confirmed = false;
                                // The confirmation is tried up to three times, and each failure is
                                // logged. If all three fail, the head-office copy is removed and the
                                // back office's ServerID cleared, so the document is sent again on a
                                // later run, and this run ends with false.
                                while (counter > 0)
                                {
                                    try
                                    {
                                        // ConfirmDocument runs on head office for the new document
                                        // ID; on success counter is set to 0 to end the loop.
                                        new DbManager.DbManager().ConfirmDocument(dbHo, docHo.ID,
                                            false);
                                        counter = 0;
                                        confirmed = true;
                                    }
                                    catch (Exception)
                                    {
                                        // The logged message names the document by code and date;
                                        // the exception thrown by ConfirmDocument itself is not
                                        // logged.
                                        Logger.Error(new Exception(
                                            $"Confirm on HO failed for doc {docHo.Code} of {docHo.Date} "));
                                        --counter;
                                    }
                                }
                                if (!confirmed)
                                {
                                    removeHoCopy();
                                    // ServerID goes back to null, not 0, so the main document
                                    // query selects this document again rather than the
                                    // single-document fallback. This update runs outside any
                                    // transaction.
                                    dbBo.Documents.Where(w => w.ID == docBo.ID).Update(u => new Documents() { ServerID = null });
                                    throw new Exception("Confirm on HO failed");
                                }
                            }
                            else
                            {
                                //if not success to update on offline rollback transaction
                                if (documentIDHO > 0)
                                {
                                    // removeHoCopy runs only when the header got an ID; the throw
                                    // below then ends the run with false.
                                    removeHoCopy();
                                }

                                throw new Exception("Update on BO failed");
                            }
                        }
                        else
                        {
                            // The head-office insert was rolled back: the run stops here and ends
                            // with false, as for a failed back-office update.
                            throw new Exception("Insert on HO failed");
                        }
                    }

                    //update cashBarrier on different databases HO BO
                    var cashBarrierBO = dbBo.CashBarrier.AsNoTracking()
                        .Select(s => new { ServerID = s.ServerID, State = s.State }).ToArray();
                    // Back-office cash barriers without a ServerID give null entries, which match
                    // no head-office ID.
                    long?[] serverIDs = cashBarrierBO.Select(s => s.ServerID).ToArray();
                    // Loads only the head-office cash barriers whose ID is among the back-office
                    // ServerIDs, so the existence check below runs in memory.
                    var cashBarrierHO = dbHo.CashBarrier.AsNoTracking().Where(w => serverIDs.Contains(w.ID))
                        .Select(s => new { ID = s.ID, State = s.State }).ToArray();
                    foreach (var cb in cashBarrierBO)
                    {
                        // For each back-office cash barrier known at head office, one UPDATE
                        // copies its State to the head-office row; no other column changes, and
                        // head-office rows not referenced from the back office are left as they
                        // are.
                        if (cashBarrierHO.Where(w => w.ID == cb.ServerID).Any())
                        {
                            dbHo.CashBarrier
                                .Where(w => w.ID == cb.ServerID).UpdateFromQuery(u =>
                                    new CashBarrier()
                                    {
                                        State = cb.State,
                                    });
                        }
                    }
                    
                    //update balances on different databases HO BO
                    var balancesBO = dbBo.Balances.AsNoTracking()
                        .Select(s => new { ServerID = s.ServerID, State = s.State }).ToArray();
                    // serverIDs is reused for balances, which follow the same flow as cash
                    // barriers: State is copied to each head-office balance whose ID matches a
                    // back-office ServerID.
                    serverIDs = balancesBO.Select(s => s.ServerID).ToArray();
                    var balancesHO = dbHo.Balances.AsNoTracking().Where(w => serverIDs.Contains(w.ID))
                        .Select(s => new { ID = s.ID, State = s.State }).ToArray();
                    foreach (var bal in balancesBO)
                    {
                        if (balancesHO.Where(w => w.ID == bal.ServerID).Any())
                        {
                            dbHo.Balances
                                .Where(w => w.ID == bal.ServerID).UpdateFromQuery(u =>
                                    new Balances()
                                    {
                                        State = bal.State,
                                    });
                        }
                    }
                    
                    // Reached only when every step above ran without throwing.
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Logging and returning false is how every failure surfaces; no exception leaves
                // this method.
                Logger.Error(ex);
                return false;
            }
        }
    }
}
