using System;
using System.Linq;
using Common.Model;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace DbManager.Interfaces
{
    public class DbGiftCards : IDbGiftCards
    {
        public GiftCardsModel GetGiftCard(long id)
        {
            using (var bo = DbHelper.BackOffice())
            {
                var row = bo.GiftCards.AsNoTracking().FirstOrDefault(w => w.ID == id)
                          ?? throw new InvalidOperationException($"Gift card {id} not found");
                return DbHelper.CopyColumns(row, new GiftCardsModel());
            }
        }

        // Writes the card into db; with mapBackOfficeKeys its customer and item are back-office ids and
        // are replaced by their head-office keys (null when they have none yet).
        public GiftCardsModel AddOrUpdateGiftCardDb(DatabaseEntities db, GiftCardsModel model, bool mapBackOfficeKeys)
        {
            DbHelper.Save(db, "Gift card " + model.CardCode, () =>
            {
                var row = DbHelper.Upsert<GiftCardsModel, GiftCards>(db, model.ID, model);
                if (mapBackOfficeKeys)
                {
                    row.CustomerID = DbHelper.HeadOfficeKey<Customers>(model.CustomerID);
                    row.ItemID = DbHelper.HeadOfficeKey<Items>(model.ItemID);
                }
                db.SaveChanges();
                model.ID = row.ID;
            });
            return model;
        }
    }
}
