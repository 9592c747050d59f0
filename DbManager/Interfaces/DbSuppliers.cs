/*
 * Reads a back-office supplier into a model with its account and other locations, and writes such
 * a model into a given database in one transaction. Reading returns back-office keys; writing
 * expects keys valid in the target database and fills the model's ID and AccountId there.
 */
using System;
using System.Linq;
using Common.Model;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace DbManager.Interfaces
{
    public class DbSuppliers : IDbSuppliers
    {
        // The back-office supplier with its account and other locations (back-office keys).
        public SupplierModel GetSupplier(long id)
        {
            using (var bo = DbHelper.BackOffice())
            {
                var row = bo.Suppliers.AsNoTracking().FirstOrDefault(w => w.ID == id)
                          ?? throw new InvalidOperationException($"Supplier {id} not found");
                var model = DbHelper.CopyColumns(row, new SupplierModel());
                model.RebillingForId = row.RebillingFor;
                model.AccountingAccounts = DbHelper.Account(bo, row.SubAccountingAccount);
                model.AccountId = model.AccountingAccounts?.ID ?? 0;
                model.OtherLocations = DbHelper.Locations(bo, w => w.SuppID == id);
                return model;
            }
        }

        // Writes the supplier, its account and its other locations into db (keys already those of db,
        // 0 = none); the returned model carries the supplier's and the account's ids there.
        public SupplierModel AddOrUpdateSupplierDb(DatabaseEntities db, SupplierModel model)
        {
            DbHelper.Save(db, "Supplier " + model.Society, () =>
            {
                var current = model.ID > 0 ? db.Suppliers.Find(model.ID) : null;
                // The account is saved first so its ID can go on the supplier; without a ServerID
                // on the model's account, an existing supplier's current account is updated.
                var account = DbHelper.UpsertAccount(db, model.AccountingAccounts, current?.SubAccountingAccount);
                var row = DbHelper.Upsert<SupplierModel, Suppliers>(db, model.ID, model);
                row.SubAccountingAccount = account.ID;
                // A DefaultPayment of 0 or less is stored as null.
                row.DefaultPayment = model.DefaultPayment > 0 ? model.DefaultPayment : null;
                row.RebillingFor = model.RebillingForId;
                db.SaveChanges();
                // Locations follow SaveChanges because their SuppID needs the supplier's generated
                // ID.
                DbHelper.UpsertLocations(db, model.OtherLocations, l => l.SuppID = row.ID);
                model.ID = row.ID;
                model.AccountId = account.ID;
            });
            return model;
        }
    }
}
