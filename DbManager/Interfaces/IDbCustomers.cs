/*
 * Reads a customer by id and writes a customer model into a given context.
 */
using Common.Model;
using DbManager.DbOperatons;

namespace DbManager.Interfaces
{
    public interface IDbCustomers
    {
        CustomerModel GetCustomer(long id);
        CustomerModel AddOrUpdateCustomerDb(DatabaseEntities db, CustomerModel model);
    }
}
