using Common.Model;
using DbManager.DbOperatons;

namespace DbManager.Interfaces
{
    public interface IDbCoupons
    {
        CouponModel GetCoupon(long id);
        // mapBackOfficeKeys: the model's references are back-office ids, translated through ServerID.
        CouponModel AddOrUpdateCouponDb(DatabaseEntities db, CouponModel model, bool mapBackOfficeKeys);
    }
}
