/*
 * Copies head-office warehouses with their accounting accounts, cash barriers, scales with their
 * text lists, and users into the branch database, and returns for each set the highest UpdateDate
 * sent. Warehouses, accounts, cash barriers and scales follow one pattern: untracked lookups map
 * each head-office ID, stored locally in ServerID, to the local ID; detached copies get that local
 * ID; rows not yet present are inserted singly so the database assigns their ID; then one
 * BulkMerge keyed on ID writes every copy. Warehouses must be synchronized before cash barriers
 * and scales, whose warehouse references are translated through the local Warehouses.ServerID map.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Common.FunctionsHelper;
using DbManager.DbOperatons;
using Z.EntityFramework.Extensions;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
        /// <summary>
        /// Runs in two phases, accounts first and then warehouses, because each warehouse's
        /// SubAccountingAccount must be rewritten to the local account ID that the first phase
        /// resolves or creates. It returns the largest warehouse UpdateDate, or 0 when nothing was
        /// sent.
        /// </summary>
        private Int64 warehouseToSend(DbManager.DbOperatons.DatabaseEntities dbBo, IEnumerable<Warehouses> warehousesToSend, ServerSlave serverSlave)
        {
            //Carica magazzini
            var currServerAccountIds = dbBo.AccountingAccounts.AsNoTracking().Where(w => w.ServerID.HasValue && w.Warehouses.Any()).ToDictionary(k => k.ServerID.Value, v => v.ID);
            
            // Builds one account copy per warehouse, so two warehouses sharing an account produce
            // two copies with the same ServerID. ServerID holds the head-office account ID, and
            // UpdateDate comes from the warehouse.
            AccountingAccounts[] warehousesAccountingAccounts = warehousesToSend.AsEnumerable().Select(s => new AccountingAccounts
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
                UpdateDate = s.UpdateDate
            }).ToArray();
            
            foreach (var warehousesAccountingAccount in warehousesAccountingAccounts)
            {
                // The second copy of a shared account finds the ServerID added by the first copy's
                // insert, so it reuses that ID instead of inserting again.
                if (currServerAccountIds.ContainsKey(warehousesAccountingAccount.ServerID.Value))
                {
                    warehousesAccountingAccount.ID = currServerAccountIds[warehousesAccountingAccount.ServerID.Value];
                }
                else
                {
                    // A single insert fills in the new identity ID on the copy, which is then
                    // recorded under its ServerID for the lookups that follow.
                    dbBo.AccountingAccounts.SingleInsert(warehousesAccountingAccount);
                    currServerAccountIds.Add(warehousesAccountingAccount.ServerID.Value, warehousesAccountingAccount.ID);
                    warehousesAccountingAccount.ID = currServerAccountIds[warehousesAccountingAccount.ServerID.Value];
                }
            }
            // The merge also covers rows that were just inserted, which rewrites them with the
            // same values. An account shared by several warehouses is merged once.
            dbBo.AccountingAccounts.BulkMerge(warehousesAccountingAccounts.DistinctBy(d => d.ID), operation => operation.ColumnPrimaryKeyExpression = op => op.ID);
            
            
            // This is read only after the account phase, but it covers every local warehouse with
            // a ServerID, including warehouses from earlier runs.
            var currServerWhsIds = dbBo.Warehouses.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, v => v.ID);

            Warehouses[] warehousesArray = warehousesToSend.AsEnumerable().Select(s => new Warehouses
            {
                ServerID = s.ID,
                Warehouse = s.Warehouse,
                SubAccountingAccount = s.SubAccountingAccount,
                CreatedBy = s.CreatedBy,
                CreationDate = s.CreationDate,
                UpdateBy = s.UpdateBy,
                UpdateDate = s.UpdateDate
            }).ToArray();

            foreach (var warehouse in warehousesArray)
            {
                
                // This translates the head-office account ID into the local one. A value missing
                // from currServerAccountIds throws KeyNotFoundException and stops the method
                // before any warehouse is written.
                warehouse.SubAccountingAccount = currServerAccountIds[warehouse.SubAccountingAccount];
                
                if (currServerWhsIds.ContainsKey(warehouse.ServerID.Value))
                {
                    warehouse.ID = currServerWhsIds[warehouse.ServerID.Value];
                }
                else
                {
                    dbBo.Warehouses.SingleInsert(warehouse);
                    currServerWhsIds.Add(warehouse.ServerID.Value, warehouse.ID);
                    warehouse.ID = currServerWhsIds[warehouse.ServerID.Value];
                
                }
            }
            // Existing warehouses are updated by local ID, and the rows just inserted are
            // rewritten with the same values.
            dbBo.Warehouses.BulkMerge(warehousesArray , operation => operation.ColumnPrimaryKeyExpression = op => op.ID);

            // Max() throws on an empty sequence, so the empty case returns 0 explicitly.
            if (warehousesArray.Length == 0)
            {
                return 0;
            }

            return warehousesArray.Select(s => s.UpdateDate).Max();
        }
        /// <summary>
        /// The branch keeps its own State: existing rows keep the local value, and new rows end
        /// with State 0. For example, head-office barrier 7 with State 2 inserts with State 2, then
        /// State is set to 0 and the merge stores 0. If the branch already has ServerID 7 as local
        /// ID 15 with State 1, the merge writes ID 15 with State 1.
        /// </summary>
        private Int64 cashBarrierToSend(DbManager.DbOperatons.DatabaseEntities dbBo, IEnumerable<CashBarrier> cashBarriersToSend, ServerSlave serverSlave)
        {
            //Carica cash barrier
            var currServerIds = dbBo.CashBarrier.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, v => new { v.ID, v.State });
            // This maps head-office warehouse IDs to local ones. A barrier whose Warehouse is
            // missing here throws during the projection below, before anything is written.
            Dictionary<Int64, Int64> warehouseKeys = dbBo.Warehouses.AsNoTracking()
                .Where(w => w.ServerID.HasValue)
                .ToDictionary(k => k.ServerID.Value, v => v.ID);


            CashBarrier[] cashBarriersArray = cashBarriersToSend.AsEnumerable().Select(s => new CashBarrier
            {
                ServerID = s.ID,
                Address = s.Address,
                CashCode = s.CashCode,
                CashName = s.CashName,
                CashType = s.CashType,
                CreatedBy = s.CreatedBy,
                CreationDate = s.CreationDate,
                Description = s.Description,
                Enabled = s.Enabled,
                SerialNo = s.SerialNo,
                State = s.State,
                UpdateBy = s.UpdateBy,
                Warehouse = warehouseKeys[s.Warehouse],
                UpdateDate = s.UpdateDate
            }).ToArray();
            foreach (var cashBarrier in cashBarriersArray)
            {
                
                // The stored State overrides the one sent from head office.
                if (currServerIds.ContainsKey(cashBarrier.ServerID.Value))
                {
                    cashBarrier.ID = currServerIds[cashBarrier.ServerID.Value].ID;
                    cashBarrier.State = currServerIds[cashBarrier.ServerID.Value].State;
                }
                else
                {
                    dbBo.CashBarrier.SingleInsert(cashBarrier);
                    // The (int?) cast makes this anonymous object match the type of the dictionary
                    // values, whose State is nullable.
                    currServerIds.Add(cashBarrier.ServerID.Value, new { cashBarrier.ID, State = (int?)0 });
                    cashBarrier.ID = currServerIds[cashBarrier.ServerID.Value].ID;
                    cashBarrier.State = currServerIds[cashBarrier.ServerID.Value].State;
                }
            }
            // The merge writes every column of the copies, including the remapped Warehouse and
            // the State chosen above.
            dbBo.CashBarrier.BulkMerge(cashBarriersArray, operation => operation.ColumnPrimaryKeyExpression = op => op.ID);

            if (cashBarriersArray.Length == 0)
            {
                return 0;
            }

            return cashBarriersArray.Select(s => s.UpdateDate).Max();
        }
        /// <summary>
        /// This works like cashBarrierToSend, but it also synchronizes each scale's text lists, and
        /// all database work is skipped when no scales are sent.
        /// </summary>
        private Int64 balanceToSend(DatabaseEntities dbBo, IEnumerable<Balances> balancesToSend, ServerSlave serverSlave)
        {
            if (balancesToSend.Any())
            {
                //ID e stato nella bilancia
                var currServerIds = dbBo.Balances.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, v => new { v.ID, v.State });

                // A scale with a null WarehouseID keeps it null. A non-null ID missing from this
                // map throws KeyNotFoundException.
                Dictionary<Int64, Int64> warehouseKeys = dbBo.Warehouses.AsNoTracking()
                    .Where(w => w.ServerID.HasValue)
                    .ToDictionary(k => k.ServerID.Value, v => v.ID);
                // This maps head-office text-list IDs to local IDs. It is not refreshed after the
                // synchronizations inside the loop.
                Dictionary<Int64, Int64> balancesTextListKeys = dbBo.BalancesTextList.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, v => v.ID);
                //Bilance
                var balancesArray = balancesToSend.AsEnumerable().Select(s => new Balances
                {
                    ServerID = s.ID,
                    Active = s.Active,
                    Balance = s.Balance,
                    BalanceBrand = s.BalanceBrand,
                    BalanceGroup = s.BalanceGroup,
                    IpBalance = s.IpBalance,
                    Mask = s.Mask,
                    MaskOnBag = s.MaskOnBag,
                    PathBag = s.PathBag,
                    PluMax = s.PluMax,
                    PriceGroupId = s.PriceGroupId,
                    SlaveBalance = s.SlaveBalance,
                    TypeOperation = s.TypeOperation,
                    CreatedBy = s.CreatedBy,
                    CreationDate = s.CreationDate,
                    State = s.State,
                    UpdateBy = s.UpdateBy,
                    UpdateDate = s.UpdateDate,
                    WarehouseID = s.WarehouseID,
                }).ToArray();

                // Each scale is inserted or resolved before its text lists are written, so
                // BalancesID always holds a local scale ID.
                foreach (var balance in balancesArray)
                {
                    //Associa warehouseID effettivo
                    if (balance.WarehouseID != null)
                        balance.WarehouseID = warehouseKeys != null ? (Int64?)warehouseKeys[balance.WarehouseID.Value] : null;

                    // As with cash barriers, an existing scale keeps its local State and a new one
                    // gets 0.
                    if (currServerIds.ContainsKey(balance.ServerID.Value))
                    {
                        balance.ID = currServerIds[balance.ServerID.Value].ID;
                        balance.State = currServerIds[balance.ServerID.Value].State;
                    }
                    else
                    {
                        dbBo.Balances.SingleInsert(balance);
                        currServerIds.Add(balance.ServerID.Value, new { balance.ID, State = (int?)0 });
                        balance.ID = currServerIds[balance.ServerID.Value].ID;
                        balance.State = currServerIds[balance.ServerID.Value].State;
                    }

                    //Sincronizza liste di testo valide
                    List<BalancesTextList> currentBalancesTextList = new List<BalancesTextList>();
                    // The head-office scale's lists; one the branch does not hold yet gets ID 0 and is inserted.
                    foreach (var balancesTextList in balancesToSend.First(f => f.ID == balance.ServerID).BalancesTextList)
                    {
                        currentBalancesTextList.Add(new BalancesTextList
                        {
                            ID = balancesTextListKeys.TryGetValue(balancesTextList.ID, out var textListId) ? textListId : 0,
                            ServerID = balancesTextList.ID,
                            BalancesID = balance.ID,
                            TextList = balancesTextList.TextList,
                            TextListID = balancesTextList.TextListID,
                            TextListDescription = balancesTextList.TextListDescription
                        });
                    }

                    // The synchronize call matches rows on ID and deletes only those rows in the
                    // BalancesID subset that are absent from the list. The other scales' lists are
                    // untouched.
                    if (currentBalancesTextList.Any())
                    {
                        // A list with ID 0 has no local row yet and is inserted. Known IDs are
                        // updated, and this scale's other rows are deleted.
                        dbBo.BalancesTextList.BulkSynchronize(currentBalancesTextList, operation => operation.ColumnSynchronizeDeleteKeySubsetExpression = op => op.BalancesID);
                    }
                    else
                    {
                        //Elimina eventuali liste di testo non valide
                        dbBo.BalancesTextList.Where(w => w.BalancesID == balance.ID).DeleteFromQuery();
                    }
                }
                //Bilance
                dbBo.Balances.BulkMerge(balancesArray, operation => operation.ColumnPrimaryKeyExpression = op => op.ID);
            }

            // The maximum is taken over the head-office scales, which carry the same UpdateDate
            // values as the copies.
            if (balancesToSend.Count() > 0)
            {
                return balancesToSend.Max(s => s.UpdateDate);
            }

            return 0;
        }
        /// <summary>
        /// Users are copied with their head-office IDs, not remapped. Every local user without a
        /// ServerID is deleted first, even when no users are sent.
        /// </summary>
        private Int64 userToSend(DbManager.DbOperatons.DatabaseEntities dbBo, IEnumerable<Users> usersToSend, ServerSlave serverSlave)
        {

            //elimino tutti gli utenti inseriti in locale SERVERSLAVE
            dbBo.Users.Where(w => w.ServerID == null).DeleteFromQuery();
            // ID and ServerID both receive the head-office ID, so a local user's key equals its
            // head-office key.
            Users[] usersArray = usersToSend.AsEnumerable().Select(s => new Users
            {
                ID = s.ID,
                CashPriviledges = s.CashPriviledges,
                Cell = s.Cell ,
                Email = s.Email,
                Info = s.Info,
                MaxDiscountOperator = s.MaxDiscountOperator,
                MaxIncrementOperator = s.MaxIncrementOperator,
                Name = s.Name,
                Password  = s.Password ,
                Surname = s.Surname ,
                UserLevel = s.UserLevel ,
                Username = s.Username,
                CreatedBy = s.CreatedBy,
                CreationDate = s.CreationDate,
                UpdateBy = s.UpdateBy,
                ServerID = s.ID,
                UpdateDate = s.UpdateDate
            }).ToArray();


            dbBo.Users.BulkMerge(usersArray, operation =>
            {
                operation.ColumnPrimaryKeyExpression = op => op.ID;
                // MergeKeepIdentity makes inserted rows store the supplied ID instead of a
                // generated one. This keeps later merges, which match on ID, aligned with the head
                // office.
                operation.MergeKeepIdentity = true;
            });

            // With no users sent, the method returns 0 after the deletion above has already run.
            if (usersArray.Length == 0)
            {
                return 0;
            }

            return usersArray.Select(s => s.UpdateDate).Max();
        }
    }
}
