/*
 * Copies accounting accounts, VAT rates, price groups and top-level item categories from source
 * rows into the dbBo database, matching each one to a local row through ServerID, which holds the
 * source row's ID. Every method follows the same steps: load a ServerID to local ID map, build
 * fresh entities from the source rows, insert those the map lacks and record their new IDs, then
 * bulk update the whole batch by ID. Each returns the largest UpdateDate of the rows it wrote, or
 * 0 for an empty batch. vatToSend upserts the VAT accounts before the VAT rows, because the VAT
 * rows need the accounts' local IDs.
 */
using Common.FunctionsHelper;
using DbManager.DbOperatons;
using Common.Helper.Extention;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Z.EntityFramework.Extensions;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
        private long mainAccountToSend(DatabaseEntities dbBo, IEnumerable<AccountingAccounts> accountToSend)
        {
            // Only top-level local accounts (MainAccountID 0) are matched, so a sub-account with
            // the same ServerID is not found here and would be inserted again. ToDictionary throws
            // if two such rows share a ServerID.
            var bk = dbBo.AccountingAccounts.AsNoTracking().Where(w => w.ServerID != null && w.MainAccountID == 0).ToDictionary(k => (long)k.ServerID, v => v.ID);

            var accounts = accountToSend.AsEnumerable().Select(s => new AccountingAccounts
            {
                ServerID = s.ID,
                CreatedBy = s.CreatedBy,
                CreationDate = s.CreationDate,
                AccountingAccount = s.AccountingAccount,
                AccountingAccountShort = s.AccountingAccountShort,
                BySystem = s.BySystem,
                Description = s.Description,
                IsSubAccount = s.IsSubAccount,
                MainAccountID = s.MainAccountID,
                Value = s.Value,
                UpdateBy = s.UpdateBy,
                UpdateDate = s.UpdateDate,
            }).ToArray();

            // Example: the map holds 7→3, so an incoming account with ID 7 takes ID 3 and is
            // updated. ID 9 is missing, so it is inserted and added to the map, and a second 9 in
            // the same batch reuses that row instead of inserting twice.
            foreach (var item in accounts)
            {
                if (bk.ContainsKey((long)item.ServerID))
                {
                    item.ID = bk[(long)item.ServerID];
                }
                else
                {
                    dbBo.AccountingAccounts.SingleInsert(item);
                    bk.Add((long)item.ServerID, item.ID);
                    item.ID = bk[(long)item.ServerID];
                }
            }

            // Rows inserted just above are updated again here with the same values, so each row in
            // the batch is written by ID whatever branch it took.
            dbBo.AccountingAccounts.BulkUpdate(accounts, op => op.ColumnPrimaryKeyExpression = op => op.ID);
            return accounts.Length == 0 ? 0 : accounts.Max(s => s.UpdateDate);
        }
        private long vatToSend(DatabaseEntities dbBo, IEnumerable<VAT> vatToSend, ServerSlave serverSlave, long vatMainAccountId)
        {
            // Accounts already linked to a VAT row are matched as well as top-level ones, so VAT
            // sub-accounts from earlier syncs are found by their ServerID.
            var bk = dbBo.AccountingAccounts.AsNoTracking().Where(w => w.ServerID != null && (w.VAT.Any() || w.MainAccountID == 0)).ToDictionary(k => (long)k.ServerID, v => v.ID);

            long mainAccID = 0;
            // If the VAT main account has not been synced yet, mainAccID stays 0 and the VAT
            // accounts are stored as top-level accounts.
            if (bk.ContainsKey(vatMainAccountId))
            {
                mainAccID = bk[vatMainAccountId];
            }

            // Every VAT's account is upserted, including VATs that the slave filter below leaves
            // out. Each one is placed under the local VAT main account, whatever its source parent
            // was.
            var acc = vatToSend.AsEnumerable().Select(s => new AccountingAccounts
            {
                ServerID = s.AccountingAccounts.ID,
                CreatedBy = s.AccountingAccounts.CreatedBy,
                CreationDate = s.AccountingAccounts.CreationDate,
                AccountingAccount = s.AccountingAccounts.AccountingAccount,
                AccountingAccountShort = s.AccountingAccounts.AccountingAccountShort,
                BySystem = s.AccountingAccounts.BySystem,
                Description = s.AccountingAccounts.Description,
                IsSubAccount = s.AccountingAccounts.IsSubAccount,
                MainAccountID = mainAccID,
                Value = s.AccountingAccounts.Value,
                UpdateBy = s.AccountingAccounts.UpdateBy,
                UpdateDate = s.AccountingAccounts.UpdateDate,
            }).ToArray();

            foreach (var item in acc)
            {
                if (bk.ContainsKey(item.ServerID.Value))
                {
                    item.ID = bk[item.ServerID.Value];
                }
                else
                {
                    dbBo.AccountingAccounts.SingleInsert(item);
                    bk.Add(item.ServerID.Value, item.ID);
                    item.ID = bk[item.ServerID.Value];
                }
            }

            dbBo.AccountingAccounts.BulkUpdate(acc, op => op.ColumnPrimaryKeyExpression = op => op.ID);

            var bv = dbBo.VAT.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => (long)k.ServerID, v => v.ID);

            // Only VATs mapped to this serverSlave are written. The returned UpdateDate also comes
            // from this filtered set only.
            var vats = vatToSend.Where(w=>w.VatServerMap.Any(a=>a.ServerSlaveID== serverSlave.ID)).AsEnumerable().Select(s => new VAT
            {
                ServerID = s.ID,
                VatCode = s.VatCode,
                VatValue = s.VatValue,
                SubAccountingAccount = bk[s.SubAccountingAccount],
                CreatedBy = s.CreatedBy,
                CreationDate = s.CreationDate,
                UpdateBy = s.UpdateBy,
                UpdateDate = s.UpdateDate,
            }).ToArray();

            foreach (var item in vats)
            {
                if (bv.ContainsKey(item.ServerID.Value))
                {
                    item.ID = bv[item.ServerID.Value];
                }
                else
                {
                    dbBo.VAT.SingleInsert(item);
                    bv.Add(item.ServerID.Value, item.ID);
                    item.ID = bv[item.ServerID.Value];
                }
            }

            dbBo.VAT.BulkUpdate(vats, op => op.ColumnPrimaryKeyExpression = op => op.ID);
            return vats.Length == 0 ? 0 : vats.Max(s => s.UpdateDate);
        }
        private long priceGroupToSend(DatabaseEntities dbBo, IEnumerable<PriceGroups> priceGroupsToSend, ServerSlave serverSlave)
        {
            // Price groups have no hierarchy, so every local row with a ServerID is a match
            // candidate.
            var dp = dbBo.PriceGroups.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => (long)k.ServerID, v => v.ID);
            var priceGroups = priceGroupsToSend.AsEnumerable().Select(s => new PriceGroups
            {
                ServerID = s.ID,
                Blocked = s.Blocked,
                CanDiscount = s.CanDiscount,
                CanPromo = s.CanPromo,
                Currency = s.Currency,
                MaxDiscountPercent = s.MaxDiscountPercent,
                PriceGroup = s.PriceGroup,
                UpdateDate = s.UpdateDate,
                UpdateBy = s.UpdateBy,
                CreatedBy = s.CreatedBy,
                CreationDate = s.CreationDate,
            }).ToArray();

            foreach (var item in priceGroups)
            {
                if (dp.ContainsKey(item.ServerID.Value))
                {
                    item.ID = dp[item.ServerID.Value];
                }
                else
                {
                    dbBo.PriceGroups.SingleInsert(item);
                    dp.Add(item.ServerID.Value, item.ID);
                    item.ID = dp[item.ServerID.Value];
                }
            }

            dbBo.PriceGroups.BulkUpdate(priceGroups, op => op.ColumnPrimaryKeyExpression = op => op.ID);
            return priceGroups.Length == 0 ? 0 : priceGroups.Max(s => s.UpdateDate);
        }
        private long mainItemsCategoryToSend(DatabaseEntities dbHo, DatabaseEntities dbBo, IEnumerable<ItemsCategories> itemCategoriesToSend, ServerSlave serverSlave)
        {

            // Only local top-level categories are loaded. The 0→0 entry lets the parent lookup
            // below resolve MainCategory 0 to 0, so top-level rows keep 0 as their parent.
            var bk = dbBo.ItemsCategories.AsNoTracking().Where(w => w.ServerID != null && w.MainCategory == 0).ToDictionary(k => (long)k.ServerID, v => v.ID);
            bk.Add(0, 0);
            // ID starts as the source ID, which the matched branch overwrites and the merge branch
            // keeps.
            var categories = itemCategoriesToSend.AsEnumerable().Where(w => w.MainCategory == 0).Select(s => new ItemsCategories
            {
                ID = s.ID,
                ServerID = s.ID,
                Category = s.Category,
                CreatedBy = s.CreatedBy,
                CreationDate = s.CreationDate,
                Description = s.Description,
                ImportAlias = s.ImportAlias,
                IsSubCategory = s.IsSubCategory,
                MainCategory = s.MainCategory,
                UpdateBy = s.UpdateBy,
                UpdateDate = s.UpdateDate,
            }).ToArray();

            foreach (var item in categories)
            {
                if (item.MainCategory != null)
                {
                    // Since the indexer below throws on an unknown key, the parent has to be in bk
                    // by then. addMainCategory is given bk so that it can add the parent.
                    if (!bk.ContainsKey((long)item.MainCategory))
                    {
                        addMainCategory(dbHo, dbBo, item, bk);
                    }
                }

                if (item.MainCategory != null)
                {
                    item.MainCategory = bk[(long)item.MainCategory];
                }

                if (bk.ContainsKey((long)item.ServerID))
                {
                    item.ID = bk[(long)item.ServerID];
                }
                else
                {
                    // A row with source ID 0 and no category, description or import alias is
                    // merged with MergeKeepIdentity, so it is stored with ID 0 and not given a new
                    // identity value. Other rows are inserted normally.
                    if (item.ID == 0 && item.Category.IsNullOrEmpties() && item.Description.IsNullOrEmpties() && item.ImportAlias == null)
                    {
                        dbBo.ItemsCategories.SingleMerge(item, op => op.MergeKeepIdentity = true);
                    }
                    else
                    {
                        dbBo.ItemsCategories.SingleInsert(item);
                    }
                    // Recording the new ID lets a repeated source ID later in the batch map to
                    // this row instead of being inserted again.
                    bk.Add((long)item.ServerID, item.ID);
                    item.ID = bk[(long)item.ServerID];
                }
            }

            dbBo.ItemsCategories.BulkUpdate(categories, op => op.ColumnPrimaryKeyExpression = op => op.ID);
            return categories.Length == 0 ? 0 : categories.Max(s => s.UpdateDate);
        }
    }
}
