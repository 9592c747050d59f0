/*
 * Builds a delegate, taking a database transaction, that copies one head-office coupon into the
 * branch-office database. The delegate finds the branch coupon by ServerID or creates one, maps
 * the producer and consumer ticket references from head-office line IDs to branch line IDs, copies
 * the coupon fields and merges the row. On any failure it logs and rewrites the head-office
 * coupon's UpdateDate instead of rethrowing.
 */
using Common.FunctionsHelper;
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Linq;
using Common.Helper;
using DbManager.DbOperatons;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
        /// <summary>
        /// No work happens until the returned action is invoked; dbHo, dbBo and coupon are captured
        /// by the closure.
        /// </summary>
        private Action<IDbContextTransaction> getCouponFromHOToBO(DatabaseEntities dbHo, DatabaseEntities dbBo, Coupons coupon)
        {
            return transaction =>
            {
                try
                {
                    // AsNoTracking leaves the found row detached, so it is written only through
                    // SingleMerge at the end.
                    Coupons boCoupon = dbBo.Coupons.AsNoTracking().Where(w => w.ServerID == coupon.ID).FirstOrDefault();
                    if (boCoupon == null)
                    {
                        boCoupon = new Coupons
                        {
                            ServerID = coupon.ID
                        };

                        // The producer is resolved only when the branch coupon is new; an existing
                        // branch coupon keeps its producer.
                        if (coupon.TicketProducer.HasValue)
                        {
                            try
                            {
                                // First throws when no branch DocumentLines row has that ServerID;
                                // the catch logs and rethrows into the outer catch.
                                boCoupon.TicketProducer = dbBo.DocumentLines.AsNoTracking()
                                    .Where(w => w.ServerID == coupon.TicketProducer)
                                    .Select(s => s.ID)
                                    .First();
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(string.Format("Ticket Producer with SERVERID {0} not found.", coupon.TicketProducer));
                                throw ex;
                            }
                        }
                    }

                    // Unlike the producer, the consumer is remapped on every run, for new and
                    // existing coupons alike.
                    if (coupon.TicketConsumer.HasValue)
                    {
                        try
                        {
                            boCoupon.TicketConsumer = dbBo.DocumentLines.AsNoTracking()
                                .Where(w => w.ServerID == coupon.TicketConsumer)
                                .Select(s => s.ID)
                                .First();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(string.Format("Ticket Consumer with SERVERID {0} not found.", coupon.TicketConsumer));
                            throw ex;
                        }
                    }

                    boCoupon.Consumed = coupon.Consumed;
                    boCoupon.Expired = coupon.Expired;
                    boCoupon.Code = coupon.Code;
                    boCoupon.Value = coupon.Value;
                    boCoupon.Expired = coupon.Expired;
                    boCoupon.ValueConsumed = coupon.ValueConsumed;
                    boCoupon.UpdateDate = coupon.UpdateDate;
                    boCoupon.ValidFrom = coupon.ValidFrom;
                    boCoupon.ValidTo = coupon.ValidTo;

                    // Inserts or updates this single entity.
                    dbBo.Coupons.SingleMerge(boCoupon);
                }
                catch (Exception)
                {
                    // Any failure ends here without rethrowing, including a missing ticket line.
                    long updateDate;
                    Logger.Error("Code not found: '" + coupon.Code + "'");
                    updateDate = DateTime.Now.Ticks;

                    // UpdateFromQuery runs directly against the database without loading the
                    // head-office entity.
                    dbHo.Coupons
                        .Where(w => w.ID == coupon.ID)
                        .UpdateFromQuery(u => new Coupons { UpdateDate = updateDate });
                }
            };
        }
    }
}
