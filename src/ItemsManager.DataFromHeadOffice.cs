/*
 * Copies data from the head-office database into one branch database. It sends confirmed documents
 * with their lines, meat-control rows and cash operations, then rates, gift cards and coupons
 * changed since the branch's LastImport. Each head-office row is read untracked from dbHo and
 * written through a new branch context inside its own ExecuteTransaction call, so rows commit one
 * by one. Head-office warehouse and item ids are turned into branch ids by finding the branch row
 * whose ServerID equals them. The method returns the AND of the transaction results, and its out
 * value carries a change tick picked from documents, rates or gift cards.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Common.Helper.Extention;
using Z.EntityFramework.Plus;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : Common.FunctionsHelper.ServerFunction
    {
        /// <summary>
        /// Returns true when nothing was sent or every transaction it ran returned true. maxTick
        /// stays null when no document, rate or gift card qualifies.
        /// </summary>
        private bool getDocumentFromHOToBO(DbManager.DbOperatons.DatabaseEntities dbHo, DbManager.DbOperatons.ServerSlave serverSlave, out long? maxTick)
        {
            // Starts true and is ANDed with each transaction result. Because && short-circuits,
            // once one call yields false, no later ExecuteTransaction in any section runs at all.
            // Rows already committed stay written.
            var notSend = true;
            maxTick = null;

            // Finds the oldest UpdateDate among confirmed documents newer than LastImport whose
            // source warehouse (Warehouses) or destination warehouse (Warehouses1) belongs to this
            // branch. A null LastImport takes every date. With no match, FirstOrDefault gives the
            // default value, which the checks below treat as "no documents".
            var updateDateSet = dbHo.Documents
                .AsNoTracking()
                .Where(w => w.Confirmed && (serverSlave.LastImport == null || w.UpdateDate > serverSlave.LastImport)
                            && (w.Warehouses.ServerSlaveID == serverSlave.ID || w.Warehouses1.ServerSlaveID == serverSlave.ID))
                .OrderBy(o => o.UpdateDate).Select(s => s.UpdateDate).FirstOrDefault();

            // Only documents sharing this one oldest tick are sent per call. Documents with later
            // ticks are left for a later call. Example: pending ticks 300, 300 and 450 send the
            // two at 300, and maxTick becomes 300.
            if (updateDateSet > 0)
            {
                maxTick = updateDateSet;

                // Loads that tick's documents with their three child collections in one query, so
                // the copy below needs no further reads from the head office.
                var documentLocal = dbHo.Documents
                    .Include(i => i.DocumentLines)
                    .Include(i => i.MeatControl)
                    .Include(i => i.CashOperations)
                    .AsNoTracking()
                    .Where(w => w.Confirmed && w.UpdateDate == updateDateSet
                                            && (w.Warehouses.ServerSlaveID == serverSlave.ID || w.Warehouses1.ServerSlaveID == serverSlave.ID))
                    .OrderBy(o => o.UpdateDate)
                    .ToArray();

                foreach (var docServer in documentLocal)
                {
                    // A fresh branch context per document keeps each document in its own
                    // transaction. A document that fails does not undo those already written.
                    using (var dbBo = new DbManager.DbOperatons.DatabaseEntities(commandTimeout: 1800))
                    {
                        // Logs the document code, its date in short "g" form and its update tick
                        // in full "G" form, both first passed through ToDateTime.
                        Common.Helper.Logger.Info("Send doc " + docServer.Code + " of  " + docServer.Date.ToDateTime().ToString("g") + " updated: " + docServer.UpdateDate.ToDateTime().ToString("G"));

                        notSend = notSend && dbBo.ExecuteTransaction(execute: () =>
                         {
                             // Local searches only entities this context already tracks; it does
                             // not query the database. This decides between the bulk-delete branch
                             // and the tracked-delete branch.
                             var ds = dbBo.Documents.Local.FirstOrDefault(f => f.Code == docServer.Code
                                                                              && f.RetailStoreID == docServer.RetailStoreID);
                             if (ds == null)
                             {
                                 // Bulk Delete from Z.EntityFramework.Plus runs directly against
                                 // the branch database without loading rows. It removes any
                                 // earlier copy of this document by Code and RetailStoreID, so the
                                 // resend replaces it instead of duplicating it.
                                 dbBo.DocumentLines.Where(d => d.Code == docServer.Code && d.RetailStoreID == docServer.RetailStoreID)
                                     .Delete();

                                 dbBo.MeatControl.Where(d => d.Code == docServer.Code && d.RetailStoreID == docServer.RetailStoreID)
                                      .Delete();

                                 dbBo.CashOperations.Where(d => d.Code == docServer.Code && d.RetailStoreID == docServer.RetailStoreID)
                                      .Delete();


                                 // The document header is deleted after its lines, meat-control
                                 // rows and cash operations, which share the same Code and
                                 // RetailStoreID.
                                 dbBo.Documents.Where(d => d.Code == docServer.Code && d.RetailStoreID == docServer.RetailStoreID)
                                     .Delete();

                                 // A new entity is filled below and added, so the document is
                                 // always written as a new branch row.
                                 ds = new DbManager.DbOperatons.Documents();
                             }
                             else
                             {
                                 // When the document is tracked, its tracked children and header
                                 // are marked Deleted in the context. They are then removed when
                                 // the transaction saves, not at once as in the bulk branch.
                                 dbBo.DocumentLines.Local.Where(d => d.Code == docServer.Code && d.RetailStoreID == docServer.RetailStoreID)
                                     .ToList()
                                     .ForEach(d => dbBo.Entry(d).State = EntityState.Deleted);

                                 dbBo.MeatControl.Local.Where(d => d.Code == docServer.Code && d.RetailStoreID == docServer.RetailStoreID)
                                     .ToList()
                                     .ForEach(d => dbBo.Entry(d).State = EntityState.Deleted);

                                 dbBo.CashOperations.Local.Where(d => d.Code == docServer.Code && d.RetailStoreID == docServer.RetailStoreID)
                                     .ToList()
                                     .ForEach(d => dbBo.Entry(d).State = EntityState.Deleted);


                                 dbBo.Documents.Local.Where(d => d.Code == docServer.Code && d.RetailStoreID == docServer.RetailStoreID)
                                     .ToList()
                                     .ForEach(d => dbBo.Entry(d).State = EntityState.Deleted);
                             }

                             // Always true here, because the query above keeps only confirmed
                             // documents.
                             if (docServer.Confirmed)
                             {
                                 // ServerID keeps the head-office id; the branch row gets its own
                                 // key.
                                 ds.ServerID = docServer.ID;
                                 ds.Code = docServer.Code;
                                 ds.RetailStoreID = docServer.RetailStoreID;

                                 ds.TimeZone = docServer.TimeZone;
                                 ds.Date = docServer.Date;
                                 ds.Confirmed = true;
                                 ds.PosID = docServer.PosID;
                                 ds.ZKey = docServer.ZKey;

                                 ds.UpdateDate = docServer.UpdateDate;
                                 // Each warehouse is kept only on the side that belongs to this
                                 // branch, as the branch's own id, and the other becomes null. Example: a transfer from a
                                 // warehouse of branch A to one of branch B reaches A with only
                                 // WarehouseId set and B with only WarehouseDestinationID set.
                                 ds.WarehouseId = (((docServer.Warehouses.ServerSlaveID == serverSlave.ID) ? dbBo.Warehouses.AsNoTracking().Where(w => w.ServerID == docServer.WarehouseId).Select(s => (long?)s.ID).First() : default(long?)));
                                 // Unlike the source side, Warehouses1 is read with ?., so a
                                 // document without a destination warehouse maps it to null. In
                                 // both lookups First() needs a branch warehouse whose ServerID
                                 // matches; without one it throws inside the transaction delegate.
                                 ds.WarehouseDestinationID = ((docServer.Warehouses1?.ServerSlaveID == serverSlave.ID) ? dbBo.Warehouses.AsNoTracking().Where(w => w.ServerID == docServer.WarehouseDestinationID).Select(s => (long?)s.ID).First() : default(long?));
                                 ds.ClientsTrdrForm = docServer.ClientsTrdrForm;

                                 ds.Serie = docServer.Serie;

                                 // Children are added as separate entities keyed by Code,
                                 // RetailStoreID and LineId, not through a navigation property, so
                                 // they match the header only by those values.
                                 dbBo.Documents.Add(ds);

                                 // Meat-control rows are copied field for field; they carry no ids
                                 // that need mapping.
                                 if (docServer?.MeatControl?.Any() ?? false)
                                     foreach (var dl in docServer.MeatControl)
                                         dbBo.MeatControl.Add(new DbManager.DbOperatons.MeatControl()
                                         {
                                             Code = dl.Code,
                                             RetailStoreID = dl.RetailStoreID,
                                             LineId = dl.LineId,
                                             Width = dl.Width,
                                             Height = dl.Height,
                                             BoxesNumber = dl.BoxesNumber,
                                             Quantity = dl.Quantity,
                                             Weight = dl.Weight
                                         });

                                 // Each line's ItemId is mapped to the branch item whose ServerID
                                 // equals it, and null stays null. First() throws when no such
                                 // branch item exists. SupItemID, PaymentMethodID and the other
                                 // ids are copied unchanged.
                                 if (docServer?.DocumentLines?.Any() ?? false)
                                     foreach (var dl in docServer.DocumentLines)
                                         dbBo.DocumentLines.Add(new DbManager.DbOperatons.DocumentLines()
                                         {
                                             Code = dl.Code,
                                             RetailStoreID = dl.RetailStoreID,
                                             LineId = dl.LineId,
                                             Barcode = dl.Barcode,
                                             ItemId = dl.ItemId is null ? null : (long?)dbBo.Items.AsNoTracking().Where(w => w.ServerID == dl.ItemId).Select(s => s.ID).First(),
                                             Qty = dl.Qty,
                                             Value = dl.Value,
                                             MUValue = dl.MUValue,
                                             PriceType = dl.PriceType,
                                             VAT = dl.VAT,
                                             NetValue = dl.NetValue,
                                             DiscountValue = dl.DiscountValue,
                                             TaxesValue = dl.TaxesValue,
                                             FinalValue = dl.FinalValue,
                                             CheckDigitBarcode = dl.CheckDigitBarcode,
                                             Serie = dl.Serie,
                                             DiscountType = dl.DiscountType,
                                             Notes = dl.Notes,
                                             IsCanceled = dl.IsCanceled,
                                             SupItemID = dl.SupItemID,
                                             SupMUID = dl.SupMUID,
                                             SupQuantity = dl.SupQuantity,
                                             SupValue = dl.SupValue,
                                             SupPercentage = dl.SupPercentage,
                                             SupDay = dl.SupDay,
                                             DtTime = dl.DtTime,
                                             ResturantLevel = dl.ResturantLevel,
                                             PaymentMethodID = dl.PaymentMethodID,
                                             MU = dl.MU,
                                             MainMU = dl.MainMU,
                                             MainQty = dl.MainQty,
                                             MainBarcode = dl.MainBarcode,
                                             MainSupMU = dl.MainSupMU,
                                             MainSupQty = dl.MainSupQty,
                                             BonusQty = dl.BonusQty,
                                             DscValue = dl.DscValue,
                                             DscPerc = dl.DscPerc,
                                             CouponCode = dl.CouponCode,
                                             PointValue = dl.PointValue,
                                             SupPointValue = dl.SupPointValue,
                                         });

                                 // Cash operations are copied field for field, with
                                 // PaymentMethodID unmapped.
                                 if (docServer?.CashOperations?.Any() ?? false)
                                     foreach (var co in docServer.CashOperations)
                                         dbBo.CashOperations.Add(new DbManager.DbOperatons.CashOperations()
                                         {
                                             Code = co.Code,
                                             RetailStoreID = co.RetailStoreID,
                                             LineId = co.LineId,
                                             PaymentMethodID = co.PaymentMethodID,
                                             NetValue = co.NetValue,
                                             TaxesValue = co.TaxesValue,
                                             FinalValue = co.FinalValue,
                                             PaidValue = co.PaidValue
                                         });

                             }
                         });
                    }
                }
            }

            // ******************************************************************************
            // Rates
            // ******************************************************************************
            var rates = dbHo.Rates
                .AsNoTracking()
                .Where(w => (serverSlave.LastImport == null || w.UpdateDate > serverSlave.LastImport) && (w.Documents.Warehouses.ServerSlaveID == serverSlave.ID 
                                                                      || w.Documents.Warehouses1.ServerSlaveID == serverSlave.ID))
                .OrderBy(o => o.UpdateDate).ToArray();

            // As in the document query, a null LastImport (a branch that never imported) takes
            // every rate. All rates newer than LastImport go, not only those of the document batch
            // just sent.
            long? maxRate = null;
            if (rates.Any())
            {
                // maxRate is the newest rate tick. It becomes maxTick only when no document was
                // sent.
                maxRate = rates.Select(s => s.UpdateDate).Max();
                foreach (var rate in rates)
                {
                    // Rates are written one per context and transaction, in ascending UpdateDate
                    // order.
                    using (var dbBo = new DbManager.DbOperatons.DatabaseEntities(commandTimeout: 1800))
                    {
                        notSend = notSend && dbBo.ExecuteTransaction(execute: () =>
                        {
                            // Unlike documents, an existing branch rate is found by a database
                            // query on Code, RetailStoreID and ItemID, then updated in place.
                            var ds = dbBo.Rates.FirstOrDefault(f => f.Code == rate.Code
                                                                    && f.RetailStoreID == rate.RetailStoreID
                                                                    && f.ItemID == rate.ItemID);
                            if (ds == null)
                                ds = new DbManager.DbOperatons.Rates();

                            // The branch must already hold the rate's document. Rates whose
                            // document is not there yet are skipped without error and without
                            // changing anything.
                            var docLocale = dbBo.Documents
                                .FirstOrDefault(f => f.Code == rate.Code && f.RetailStoreID == rate.RetailStoreID);
                            // Returning from the delegate only leaves this rate unwritten. The
                            // transaction's result still feeds notSend.
                            if (docLocale == null)
                                return;

                            ds.Code = rate.Code;
                            ds.RetailStoreID = rate.RetailStoreID;
                            ds.ItemID = rate.ItemID;
                            ds.UpdateDate = rate.UpdateDate;
                            ds.CollaboratorId = rate.CollaboratorId;
                            ds.InOutRate = rate.InOutRate;
                            ds.Rate = rate.Rate;
                            ds.RateNotes = rate.RateNotes;
                            ds.Date = rate.Date;
                            ds.UserCode = rate.UserCode;

                            // Update starts tracking both a found row and a newly created one, and
                            // the transaction writes it.
                            dbBo.Rates.Update(ds);
                        });
                    }
                }

                // Example: no documents and rate ticks 500 and 700 give maxTick 700. A document
                // batch at 300 would keep maxTick at 300 whatever the rate ticks are.
                if (updateDateSet == 0 && maxRate > 0)
                    maxTick = maxRate;
            }

            // ******************************************************************************
            // ΔΩΡΟΕΠΙΤΑΓΕΣ
            // ******************************************************************************
            var giftCards = dbHo.GiftCards.AsNoTracking()
                .Where(w => serverSlave.LastImport == null || w.UpdateDate > serverSlave.LastImport).OrderBy(o => o.UpdateDate).ToArray();

            // The name stands as is: it holds the largest gift-card UpdateDate, not the smallest.
            long? minTick = null;
            if (giftCards.Any())
            {
                // Gift cards have no warehouse filter: every card newer than LastImport goes to
                // each branch.
                minTick = giftCards.Select(s => s.UpdateDate).Max();

                foreach (var giftCard in giftCards)
                {
                    using (var dbBo = new DbManager.DbOperatons.DatabaseEntities(commandTimeout: 1800))
                    {
                        notSend = notSend && dbBo.ExecuteTransaction(execute: () =>
                        {
                            // Matches on GiftCardsTypeID alone. Several head-office cards of one
                            // type land on the same branch row, and the one with the latest
                            // UpdateDate, written last, wins.
                            var gc = dbBo.GiftCards.FirstOrDefault(f => f.GiftCardsTypeID == giftCard.GiftCardsTypeID);
                            if (gc == null)
                                gc = new DbManager.DbOperatons.GiftCards();

                            gc.ServerID = giftCard.ID;
                            gc.GiftCardsTypeID = giftCard.GiftCardsTypeID;
                            gc.UpdateDate = giftCard.UpdateDate;
                            gc.ItemID = giftCard.ItemID;
                            gc.Value = giftCard.Value;
                            gc.RedeemMonths = giftCard.RedeemMonths;
                            gc.UsageType = giftCard.UsageType;

                            // ServerID is overwritten with the head-office id of whichever card
                            // was written last.
                            dbBo.GiftCards.Update(gc);
                        });
                    }
                }

                // Repeats the rate rule, so the gift-card rule below compares against the same
                // starting point.
                if (updateDateSet == 0 && maxRate > 0)
                    maxTick = maxRate;

                // A lifted > against a null maxRate is false, so the explicit HasValue check lets
                // gift cards set the tick when no rates came. Example: no documents, maxRate 700
                // and minTick 900 give 900; minTick 600 keeps 700.
                if (updateDateSet == 0 && minTick > 0 && (minTick > maxRate || !maxRate.HasValue))
                    maxTick = minTick;
            }

            // ******************************************************************************
            // Coupons
            // ******************************************************************************
            var coupons = dbHo.Coupons.AsNoTracking()
                .Where(w => serverSlave.LastImport == null || w.UpdateDate > serverSlave.LastImport).OrderBy(o => o.UpdateDate).ToArray();
            // Coupons have no warehouse filter either, and they are matched on Code alone.
            if (coupons.Length > 0)
            {
                foreach (var coupon in coupons)
                {
                    using (var dbBo = new DbManager.DbOperatons.DatabaseEntities(commandTimeout: 1800))
                    {
                        notSend = notSend && dbBo.ExecuteTransaction(execute: () =>
                        {
                            // An existing coupon with the same Code is overwritten, including its
                            // ServerID.
                            var cp = dbBo.Coupons.FirstOrDefault(f => f.Code == coupon.Code);
                            if (cp == null)
                                cp = new DbManager.DbOperatons.Coupons();

                            cp.ServerID = coupon.ID;
                            cp.Code = coupon.Code;
                            cp.UpdateDate = coupon.UpdateDate;
                            cp.Description = coupon.Description;
                            cp.DiscountType = coupon.DiscountType;
                            cp.DiscountValue = coupon.DiscountValue;
                            cp.Mandatory = coupon.Mandatory;
                            cp.ItemJournalID = coupon.ItemJournalID;
                            cp.ValidFrom = coupon.ValidFrom;
                            cp.ValidTo = coupon.ValidTo;
                            cp.UsageType = coupon.UsageType;

                            dbBo.Coupons.Update(cp);
                        });
                    }
                }

                // maxTick is taken only from documents, rates and gift cards. Coupon UpdateDate
                // values never feed it, and minTick stays null here when no gift cards came.
                if (updateDateSet == 0 && maxRate > 0)
                    maxTick = maxRate;

                if (updateDateSet == 0 && minTick > 0 && (minTick > maxRate || !maxRate.HasValue))
                    maxTick = minTick;
            }

            // False means some transaction returned false and the sections after it were skipped.
            // The rows written before it remain.
            return notSend;
        }
    }
}
