using Common.Model;
using DbManager.DbOperatons;

namespace DbManager.Interfaces
{
    public interface IDbGiftCards
    {
        GiftCardsModel GetGiftCard(long id);
        // mapBackOfficeKeys: the model's references are back-office ids, translated through ServerID.
        GiftCardsModel AddOrUpdateGiftCardDb(DatabaseEntities db, GiftCardsModel model, bool mapBackOfficeKeys);
    }
}
