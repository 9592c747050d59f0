using System;
using System.Linq;
using Common.Model;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace DbManager.Interfaces
{
    public class DbCoupons : IDbCoupons
    {
        public CouponModel GetCoupon(long id)
        {
            using (var bo = DbHelper.BackOffice())
            {
                var row = bo.Coupons.AsNoTracking().FirstOrDefault(w => w.ID == id)
                          ?? throw new InvalidOperationException($"Coupon {id} not found");
                return DbHelper.CopyColumns(row, new CouponModel());
            }
        }

        // Writes the coupon into db; with mapBackOfficeKeys its producer and consumer lines are back-office
        // ids and are replaced by their head-office keys (null when they have none yet).
        public CouponModel AddOrUpdateCouponDb(DatabaseEntities db, CouponModel model, bool mapBackOfficeKeys)
        {
            DbHelper.Save(db, "Coupon " + model.Code, () =>
            {
                var row = DbHelper.Upsert<CouponModel, Coupons>(db, model.ID, model);
                if (mapBackOfficeKeys)
                {
                    row.TicketProducer = DbHelper.HeadOfficeKey<DocumentLines>(model.TicketProducer);
                    row.TicketConsumer = DbHelper.HeadOfficeKey<DocumentLines>(model.TicketConsumer);
                }
                db.SaveChanges();
                model.ID = row.ID;
            });
            return model;
        }
    }
}
