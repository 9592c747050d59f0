/*
 * Copies suppliers and customers received from a server into the local database, translating every
 * server id into a local id through the ServerID columns. Each method first upserts the accounting
 * accounts its records point to, so the accountingKeys dictionary holds every referenced server
 * account before the records are mapped. Records unknown locally are inserted one by one to obtain
 * a local ID, and then the whole batch is merged on ID. Each record's other locations are
 * synchronized per owner. Both methods return the largest UpdateDate of the batch, or 0 when it is
 * empty.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Common.FunctionsHelper;
using Common.Helper;
using Common.Helper.Extention;
using DbManager.DbOperatons;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
        /// <summary>
        /// The steps must run in this order: accounts, then suppliers with their locations, then
        /// the bulk merge of suppliers. For UpdateDate values 100, 250 and 180 the method returns
        /// 250.
        /// </summary>
        long supplierToSend(DatabaseEntities dbBo, IEnumerable<Suppliers> suppliersToSend, ServerSlave serverSlave)
        {
            if (suppliersToSend.Any())
            {
                Logger.Info("Send Suppliers: " + suppliersToSend.Select(s => s.Society).ToArray().ToStringable());
            }
            // Maps ServerID to local ID only for accounts already linked to a supplier. An account
            // known locally only through customers is absent here, so a matching server account is
            // inserted as a new row. ToDictionary throws if two rows share a ServerID.
            var accountingKeys = dbBo.AccountingAccounts.AsNoTracking().Where(w => w.ServerID.HasValue && w.Suppliers.Any()).ToDictionary(k => k.ServerID.Value, v => v.ID);
            // Loaded once. The loop below adds each supplier it inserts, so later lookups in the
            // same call find it.
            var suppliersKeys = dbBo.Suppliers.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, v => v.ID);
            // Builds one copy per supplier, with the server id in ServerID and ID still unset. Two
            // suppliers that share an account yield two copies.
            var sfAccountingAccounts = suppliersToSend.AsEnumerable().Select(s => new AccountingAccounts
            {
                ServerID = s.AccountingAccounts.ID,
                CreatedBy = s.AccountingAccounts.CreatedBy,
                CreationDate = s.AccountingAccounts.CreationDate,
                AccountingAccount = s.AccountingAccounts.AccountingAccount,
                AccountingAccountShort = s.AccountingAccounts.AccountingAccountShort,
                BySystem = s.AccountingAccounts.BySystem,
                Description = s.AccountingAccounts.Description,
                IsSubAccount = s.AccountingAccounts.IsSubAccount,
                MainAccountID = s.AccountingAccounts.MainAccountID,
                Value = s.AccountingAccounts.Value,
                UpdateBy = s.AccountingAccounts.UpdateBy,
                UpdateDate = s.AccountingAccounts.UpdateDate
            }).ToArray();
            foreach (var sfAccountingAccount in sfAccountingAccounts)
            {
                // With server account 7 shared by two suppliers, the first copy is inserted and
                // adds 7 to the dictionary. The second copy then takes the same local ID instead
                // of being inserted again.
                if (accountingKeys.ContainsKey(sfAccountingAccount.ServerID.Value))
                {
                    sfAccountingAccount.ID = accountingKeys[sfAccountingAccount.ServerID.Value];
                }
                else
                {
                    // Inserting the copy on its own gives it a local ID. That ID is recorded so
                    // the suppliers below can translate their account references.
                    dbBo.AccountingAccounts.SingleInsert(sfAccountingAccount);
                    accountingKeys.Add(sfAccountingAccount.ServerID.Value, sfAccountingAccount.ID);
                    sfAccountingAccount.ID = accountingKeys[sfAccountingAccount.ServerID.Value];
                }
            }
            // Every account now has a local ID, so merging on ID updates the rows with the server
            // values. An account shared by several suppliers is merged once.
            dbBo.AccountingAccounts.BulkMerge(sfAccountingAccounts.DistinctBy(d => d.ID), operation => operation.ColumnPrimaryKeyExpression = op => op.ID);
            var sfSuppliers = suppliersToSend.AsEnumerable().Select(s => new Suppliers
            {
                ServerID = s.ID,
                AdditionalCostMaxPerc = s.AdditionalCostMaxPerc,
                Address = s.Address,
                AddressNo = s.AddressNo,
                Bank = s.Bank,
                City = s.City,
                Country = s.Country,
                CreatedDate = s.CreatedDate,
                DefaultPayment = s.DefaultPayment,
                Fax = s.Fax,
                IBAN = s.IBAN,
                ImportAsPackingSlip = s.ImportAsPackingSlip,
                ImportsAlias = s.ImportsAlias,
                Lead_Time = s.Lead_Time,
                NO_Rebilling = s.NO_Rebilling,
                PostalCode = s.PostalCode,
                Province = s.Province,
                Rebilling = s.Rebilling,
                RebillingFor = s.RebillingFor,
                Referent = s.Referent,
                Society = s.Society,
                SubAccountingAccount = s.SubAccountingAccount,
                Tel = s.Tel,
                VAT_Number = s.VAT_Number,
                WebSite = s.WebSite,
                Cell = s.Cell,
                Email = s.Email,
                CreatedBy = s.CreatedBy,
                UpdateBy = s.UpdateBy,
                UpdateDate = s.UpdateDate,
                OtherLocations = s.OtherLocations
            }).ToArray();
            // Null RebillingFor values sort first. A rebilling target inserted earlier in this
            // loop is already in suppliersKeys and so can be resolved.
            foreach (var curr in sfSuppliers.OrderBy(o => o.RebillingFor))//to set rebilling first
            {
                // RebillingFor is a server id. A target without a local id yet is cleared, so the
                // supplier itself is still mapped.
                curr.RebillingFor = curr.RebillingFor == null || !suppliersKeys.ContainsKey(curr.RebillingFor.Value) ? null : suppliersKeys[curr.RebillingFor.Value];
                // SubAccountingAccount arrives as a server account id. The indexer throws
                // KeyNotFoundException when that id matches none of the accounts keyed above.
                curr.SubAccountingAccount = accountingKeys[curr.SubAccountingAccount];
                if (suppliersKeys.ContainsKey(curr.ServerID.Value))
                {
                    curr.ID = suppliersKeys[curr.ServerID.Value];
                }
                else
                {
                    // The supplier is inserted before its locations are built, because new
                    // locations need its local ID in SuppID.
                    dbBo.Suppliers.SingleInsert(curr);
                    suppliersKeys.Add(curr.ServerID.Value, curr.ID);
                    curr.ID = suppliersKeys[curr.ServerID.Value];
                }
                var otherLocations = new List<OtherLocations>();
                foreach (var o in curr.OtherLocations)
                {
                    // Locations are matched by ServerID alone, with one query per location. An
                    // existing row keeps its SuppID and only has its address fields overwritten.
                    var other = dbBo.OtherLocations.AsNoTracking().Where(w => w.ServerID == o.ID).FirstOrDefault();
                    if (other == null)
                    {
                        other = new OtherLocations
                        {
                            SuppID = curr.ID,
                            ServerID = o.ID
                        };
                    }
                    other.Location = o.Location;
                    other.Province = o.Province;
                    other.City = o.City;
                    other.Address = o.Address;
                    other.Country = o.Country;
                    other.PostalCode = o.PostalCode;
                    otherLocations.Add(other);
                }
                if (otherLocations.Any())
                {
                    // Inserts new rows, updates matched ones and deletes rows with the same SuppID
                    // that are not in the list, so locations removed on the server also disappear
                    // locally.
                    dbBo.OtherLocations.BulkSynchronize(otherLocations, operation => operation.ColumnSynchronizeDeleteKeySubsetExpression = op => op.SuppID);
                }
                else
                {
                    // When no locations are sent, every local location of this supplier is deleted
                    // directly in the database.
                    dbBo.OtherLocations.Where(w => w.SuppID == curr.ID).DeleteFromQuery();
                }
            }
            // Every supplier now has a local ID, so this updates each row, including those just
            // inserted, with the full copied values and the resolved references.
            dbBo.Suppliers.BulkMerge(sfSuppliers, operation => operation.ColumnPrimaryKeyExpression = op => op.ID); 
            // Max would throw on an empty sequence, so an empty batch returns 0 here.
            if (sfSuppliers.Length == 0) return 0;
            return sfSuppliers.Select(s => s.UpdateDate).Max();
        }

        /// <summary>
        /// Follows the same flow as supplierToSend, but RebillingFor is not translated and the loop
        /// is not ordered.
        /// </summary>
        long customerToSend(DatabaseEntities dbBo, IEnumerable<Customers> customersToSend, ServerSlave serverSlave)
        {
            if (customersToSend.Any())
            {
                Logger.Info("Send customers: " + customersToSend.Select(s => s.Customer).ToArray().ToStringable());
            }
            // Keys only the accounts already linked to a customer, which mirrors the supplier
            // dictionary.
            var accountingKeys = dbBo.AccountingAccounts.AsNoTracking().Where(w => w.ServerID.HasValue && w.Customers.Any()).ToDictionary(k => k.ServerID.Value, v => v.ID);
            var sfAccountingAccounts = customersToSend.AsEnumerable().Select(s => new AccountingAccounts
            {
                ServerID = s.AccountingAccounts.ID,
                CreatedBy = s.AccountingAccounts.CreatedBy,
                CreationDate = s.AccountingAccounts.CreationDate,
                AccountingAccount = s.AccountingAccounts.AccountingAccount,
                AccountingAccountShort = s.AccountingAccounts.AccountingAccountShort,
                BySystem = s.AccountingAccounts.BySystem,
                Description = s.AccountingAccounts.Description,
                IsSubAccount = s.AccountingAccounts.IsSubAccount,
                MainAccountID = s.AccountingAccounts.MainAccountID,
                Value = s.AccountingAccounts.Value,
                UpdateBy = s.AccountingAccounts.UpdateBy,
                UpdateDate = s.AccountingAccounts.UpdateDate
            }).ToArray();
            foreach (var sfAccountingAccount in sfAccountingAccounts)
            {
                if (accountingKeys.ContainsKey(sfAccountingAccount.ServerID.Value))
                {
                    sfAccountingAccount.ID = accountingKeys[sfAccountingAccount.ServerID.Value];
                }
                else
                {
                    dbBo.AccountingAccounts.SingleInsert(sfAccountingAccount);
                    accountingKeys.Add(sfAccountingAccount.ServerID.Value, sfAccountingAccount.ID);
                    sfAccountingAccount.ID = accountingKeys[sfAccountingAccount.ServerID.Value];
                }
            }
            // The merge runs before the customers are built, because their AccountingAccountID
            // lookups need the dictionary to be complete.
            dbBo.AccountingAccounts.BulkMerge(sfAccountingAccounts.DistinctBy(d => d.ID), operation => operation.ColumnPrimaryKeyExpression = op => op.ID);
            // These lookups are loaded after the account merge. customersKeys grows as the loop
            // below inserts customers.
            var customersKeys = dbBo.Customers.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, v => v.ID);
            var paymentTypeKeys = dbBo.PaymentTypes.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, v => v.ID);
            var priceGroupKeys = dbBo.PriceGroups.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, v => v.ID);
            // AccountingAccountID always resolves, because every customer's account went through
            // the loop above. PaymentTypeID and PriceGroupID stay null when the server value is
            // null; otherwise a server id with no local row makes the indexer throw.
            var sfCustomers = customersToSend.AsEnumerable().Select(customer => new Customers
            {
                ServerID = customer.ID,
                Customer = customer.Customer,
                AccountingAccountID = accountingKeys[customer.AccountingAccounts.ID],
                AccountingAccounts = customer.AccountingAccounts,
                AreaMarketing = customer.AreaMarketing,
                City = customer.City,
                MarketingID = customer.MarketingID,
                RagioneSociale = customer.RagioneSociale,
                ComercialDescription = customer.ComercialDescription,
                CreatedDate = customer.CreatedDate,
                Currency = customer.Currency,
                CustomerAccount = customer.CustomerAccount,
                CustomerBlocked = customer.CustomerBlocked,
                CustomerClosed = customer.CustomerClosed,
                Cod = customer.Cod,
                Email = customer.Email,
                Fax = customer.Fax,
                NomeLinguaggio = customer.NomeLinguaggio,
                PaymentTypeID = customer.PaymentTypeID == null || paymentTypeKeys == null ? null : paymentTypeKeys[customer.PaymentTypeID.Value],
                PriceGroupID = customer.PriceGroupID == null || priceGroupKeys == null ? null : priceGroupKeys[customer.PriceGroupID.Value],
                sc_Branch = customer.sc_Branch,
                Addres = customer.Addres,
                SecondaryPhone = customer.SecondaryPhone,
                Sl_Branch = customer.Sl_Branch,
                TelCustomer = customer.TelCustomer,
                UploadDate = customer.UploadDate,
                User = customer.User,
                Website = customer.Website,
                WriteDate = customer.WriteDate,
                AdditionalCostMaxPerc = customer.AdditionalCostMaxPerc,
                AgentCommission = customer.AgentCommission,
                BFB_Business = customer.BFB_Business,
                BFB_Status = customer.BFB_Status,
                CreatedBy = customer.CreatedBy,
                CustomerPaymentCode = customer.CustomerPaymentCode,
                Discounts = customer.Discounts,
                FiscalCode = customer.FiscalCode,
                Language = customer.Language,
                NrProvCompetence = customer.NrProvCompetence,
                Rated = customer.Rated,
                Rebilling = customer.Rebilling,
                RebillingFor = customer.RebillingFor,
                VATNumber = customer.VATNumber,
                Desks = customer.Desks,
                UpdateBy = customer.UpdateBy,
                UpdateDate = customer.UpdateDate,
                OtherLocations = customer.OtherLocations,
                MethodAdditionalCostList = customer.MethodAdditionalCostList
            }).ToArray();
            foreach (var curr in sfCustomers)
            {
                // CustomerAccount arrives as a server account id and is translated like the
                // supplier's SubAccountingAccount. A missing key throws.
                curr.CustomerAccount = accountingKeys[curr.CustomerAccount];
                if (customersKeys.ContainsKey(curr.ServerID.Value))
                {
                    curr.ID = customersKeys[curr.ServerID.Value];
                }
                else
                {
                    // The customer is inserted first so that new locations can carry its local ID
                    // in CustID.
                    dbBo.Customers.SingleInsert(curr);
                    customersKeys.Add(curr.ServerID.Value, curr.ID);
                    curr.ID = customersKeys[curr.ServerID.Value];
                }
                var otherLocations = new List<OtherLocations>();
                foreach (var o in curr.OtherLocations)
                {
                    // Locations are matched by ServerID only. A found row keeps its CustID and
                    // only has its address fields replaced.
                    var other = dbBo.OtherLocations.AsNoTracking().Where(w => w.ServerID == o.ID).FirstOrDefault();
                    if (other == null)
                    {
                        other = new OtherLocations
                        {
                            CustID = curr.ID,
                            ServerID = o.ID
                        };
                    }
                    other.Location = o.Location;
                    other.Province = o.Province;
                    other.City = o.City;
                    other.Address = o.Address;
                    other.Country = o.Country;
                    other.PostalCode = o.PostalCode;
                    otherLocations.Add(other);
                }
                if (otherLocations.Any())
                {
                    // Deletes only the locations with this customer's CustID that are absent from
                    // the list.
                    dbBo.OtherLocations.BulkSynchronize(otherLocations, operation => operation.ColumnSynchronizeDeleteKeySubsetExpression = op => op.CustID);
                }
                else
                {
                    // When no locations are sent, all local locations of the customer are removed.
                    dbBo.OtherLocations.Where(w => w.CustID == curr.ID).DeleteFromQuery();
                }
            }
            // Updates every customer row by its local ID with the translated values.
            dbBo.Customers.BulkMerge(sfCustomers, operation => operation.ColumnPrimaryKeyExpression = op => op.ID);
            // Prevents Max from throwing on an empty batch.
            if (sfCustomers.Length == 0) return 0;
            return sfCustomers.Select(s => s.UpdateDate).Max();
        }
    }
}
