/*
 * Reads one customer from the back-office database into a CustomerModel, with its price group,
 * accounting account and other locations, and writes such a model into a database context the
 * caller gives. GetCustomer opens its own back-office context and reads without tracking.
 * AddOrUpdateCustomerDb runs inside DbHelper.Save, which throws when db.ExecuteTransaction reports
 * failure. It writes the account first so the customer row can point at it, then the customer,
 * then the locations once the customer has an ID. The caller's model is updated in place with the
 * new ids and returned.
 */
using System;
using System.Linq;
using Common.Model;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace DbManager.Interfaces
{
    public class DbCustomers : IDbCustomers
    {
        // The back-office customer with its account, price group and other locations (back-office keys).
        public CustomerModel GetCustomer(long id)
        {
            using (var bo = DbHelper.BackOffice())
            {
                // A missing customer throws instead of giving null.
                var row = bo.Customers.AsNoTracking().FirstOrDefault(w => w.ID == id)
                          ?? throw new InvalidOperationException($"Customer {id} not found");
                var model = DbHelper.CopyColumns(row, new CustomerModel());
                model.DefaultPayment = row.PaymentTypeID;
                model.PriceGroup = bo.PriceGroups.AsNoTracking().Where(w => w.ID == row.PriceGroupID)
                    .Select(s => new PriceGroupModel { ID = s.ID, PriceGroup = s.PriceGroup }).FirstOrDefault();
                // AccountingAccountID is used first; CustomerAccount is read only when it is null.
                model.AccountingAccounts = DbHelper.Account(bo, row.AccountingAccountID ?? row.CustomerAccount);
                // 0 when no account row matches.
                model.AccountId = model.AccountingAccounts?.ID ?? 0;
                model.OtherLocations = DbHelper.Locations(bo, w => w.CustID == id);
                return model;
            }
        }

        // Writes the customer, its account and its other locations into db (keys already those of db,
        // 0 = none); the returned model carries the customer's and the account's ids there.
        public CustomerModel AddOrUpdateCustomerDb(DatabaseEntities db, CustomerModel model)
        {
            DbHelper.Save(db, "Customer " + model.Customer, () =>
            {
                // Only an existing customer passes its current account id, so UpsertAccount
                // updates that account rather than adding one when the model's account has no
                // ServerID.
                var current = model.ID > 0 ? db.Customers.Find(model.ID) : null;
                var account = DbHelper.UpsertAccount(db, model.AccountingAccounts, current?.AccountingAccountID);
                var row = DbHelper.Upsert<CustomerModel, Customers>(db, model.ID, model);
                row.AccountingAccountID = account.ID;
                // Both account columns get the same account id.
                row.CustomerAccount = account.ID;
                // A value of 0 or less is stored as null.
                row.PaymentTypeID = model.DefaultPayment > 0 ? model.DefaultPayment : null;
                row.PriceGroupID = model.PriceGroup?.ID > 0 ? model.PriceGroup.ID : null;
                // Saving here gives a new customer its ID before the locations' owner is set to
                // it.
                db.SaveChanges();
                DbHelper.UpsertLocations(db, model.OtherLocations, l => l.CustID = row.ID);
                model.ID = row.ID;
                model.AccountId = account.ID;
            });
            return model;
        }
    }
}
