/*
 * Copies stock data from a branch database up to the head office, and sends gift cards and coupons
 * from the head office down to a branch. For stocks, the code takes the branch's newest UpdateDate
 * across five tables and stops if it equals the slave's stored stamp. Otherwise it pulls only the
 * newer rows, swaps branch ids for head-office ids through ServerID maps, and bulk-merges
 * everything inside one upload transaction. For cards and coupons, it finds the branch row by
 * ServerID, copies the head-office fields onto it and merges it. Each upload hands
 * executeUploadTransaction a tracking callback that can restamp related rows with the current
 * ticks.
 */
using Common.FunctionsHelper;
using Common.Helper;
using DbManager.DbOperatons;
using Z.EntityFramework.Extensions;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
        #region Fetch data from BackOffice

        long getItemsStocksLastUpdatedBackOffice(DatabaseEntities dbBo)
        {
            // Casting to long? makes Max over an empty table return null instead of throwing, and
            // ?? turns that null into 0.
            long update = dbBo.ItemStocks.Max(i1 => (long?)i1.UpdateDate) ?? 0;
            long update1 = dbBo.ItemValueStocks.Max(i1 => (long?)i1.UpdateDate) ?? 0;
            long update2 = dbBo.ItemPriceHistory.Max(i1 => (long?)i1.UpdateDate) ?? 0;
            long update3 = dbBo.ItemsCost.Max(i1 => (long?)i1.UpdateDate) ?? 0;
            long update4 = dbBo.ItemLotsAndExpirations.Max(i1 => (long?)i1.UpdateDate) ?? 0;

            // The combined stamp is the newest UpdateDate across stocks, value stocks, price
            // history, cost and lots, so a change in any one of them counts. When all are empty
            // the result is 0.
            update = Math.Max(Math.Max(Math.Max(Math.Max(update, update1), update2), update3), update4);

            return update;
        }

        public void getItemsStocksFromBOToHO(ServerSlave serverSlave = null)
        {
            // With no serverSlave both null-conditional reads give null, so maxUpdate is 0 and the
            // full tables are copied below.
            long maxUpdate = serverSlave?.ItemStocksUpdateTime ?? serverSlave?.ItemValueStocksUpdateTime ?? 0;
            long update;
            Logger.Debug(GetCurrentMethod() + ": *** Fetching Items stocks from BackOffice database ***");

            List<ItemStocks> itemStockBO; List<ItemValueStocks> itemValueStocksBO;
            List<ItemPriceHistory> itemPriceHistoryBO; List<ItemsCost> itemsCostBO;
            List<ItemLotsAndExpirations> itemLotsAndExpirationsBO;
            using (DatabaseEntities dbBo = DatabaseEntities.BackOffice())
            {
                #region Fetch data

                update = getItemsStocksLastUpdatedBackOffice(dbBo);

                // Nothing changed since the last pass; for example, a stored stamp of 500 and a
                // branch maximum of 500 end the method here. With no slave, the method returns
                // here only when all five tables are empty, since update is then 0.
                if (maxUpdate == update) return;
                // With a slave, each table is filtered by its own stored time rather than by
                // maxUpdate, and rows come back oldest first.
                itemStockBO = serverSlave == null ? dbBo.ItemStocks.ToList() :
                    dbBo.ItemStocks.Where(i1 => i1.UpdateDate > serverSlave.ItemStocksUpdateTime).OrderBy(i1 => i1.UpdateDate).ToList();
                itemValueStocksBO = serverSlave == null ? dbBo.ItemValueStocks.ToList() :
                    dbBo.ItemValueStocks.Where(i1 => i1.UpdateDate > serverSlave.ItemValueStocksUpdateTime).OrderBy(i1 => i1.UpdateDate).ToList();
                itemPriceHistoryBO = serverSlave == null ? dbBo.ItemPriceHistory.ToList() :
                    dbBo.ItemPriceHistory.Where(i1 => i1.UpdateDate > serverSlave.ItemPriceHistoryUpdateTime).OrderBy(i1 => i1.UpdateDate).ToList();
                itemsCostBO = serverSlave == null ? dbBo.ItemsCost.ToList() :
                    dbBo.ItemsCost.Where(i1 => i1.UpdateDate > serverSlave.ItemsCostUpdateTime).OrderBy(i1 => i1.UpdateDate).ToList();
                itemLotsAndExpirationsBO = serverSlave == null ? dbBo.ItemLotsAndExpirations.ToList() :
                    dbBo.ItemLotsAndExpirations.Where(i1 => i1.UpdateDate > serverSlave.ItemLotsAndExpirationsUpdateTime).OrderBy(i1 => i1.UpdateDate).ToList();

                // The method returns before any id mapping or transaction when no table has a
                // newer row.
                if (itemStockBO.Count == 0 && itemValueStocksBO.Count == 0 && itemPriceHistoryBO.Count == 0 && itemsCostBO.Count == 0 && itemLotsAndExpirationsBO.Count == 0) return;

                // At the head office the rows carry its item, warehouse and variant ids (the branch rows'
                // ServerID). They are detached first, so the branch never saves them with these ids.
                var items = dbBo.Items.AsNoTracking().Where(w => w.ServerID != null).ToDictionary(k => k.ID, v => v.ServerID.Value);
                var warehouses = dbBo.Warehouses.AsNoTracking().Where(w => w.ServerID != null).ToDictionary(k => k.ID, v => v.ServerID.Value);
                var variants = dbBo.ItemVariantLine.AsNoTracking().Where(w => w.ServerID != null).ToDictionary(k => k.ID, v => v.ServerID.Value);
                // A null variant stays null, and any other value goes through the variants map.
                long? variant(long? id) => id.HasValue ? variants[id.Value] : null;
                dbBo.ChangeTracker.Clear();
                // The tuple assignment replaces all four ids in one step. Price history rows are
                // not remapped and keep their ids as read.
                itemStockBO.ForEach(s => (s.ItemId, s.WarehouseId, s.Variant1, s.Variant2) = (items[s.ItemId], warehouses[s.WarehouseId], variant(s.Variant1), variant(s.Variant2)));
                itemValueStocksBO.ForEach(s => (s.ItemId, s.WarehouseId) = (items[s.ItemId], warehouses[s.WarehouseId]));
                itemsCostBO.ForEach(s => (s.ItemId, s.WarehouseId) = (items[s.ItemId], warehouses[s.WarehouseId]));
                itemLotsAndExpirationsBO.ForEach(s => (s.ItemId, s.WarehouseId) = (items[s.ItemId], warehouses[s.WarehouseId]));

                #endregion
                #region Massive write

                Logger.Debug(GetCurrentMethod() + ": *** Writing Items stocks to HeadOffice database ***");

                // All merges run in one RepeatableRead transaction of the head office, so the tables are
                // written together. Stocks, value stocks and costs update the head-office row of their item
                // and warehouse (and variants), else are inserted; a stock takes that row's ID (0 for none)
                // instead of a key of columns, as a null variant would match no row.
                executeUploadTransaction("ItemStocks", MasterServerId, trackItemsStocksDependencies, (transaction) => dbHo.PerformTransactionWithinRepeatableReadAndTimeout(hoTransaction =>
                {
                    // Each stock row costs one head-office query. FirstOrDefault yields 0 when no
                    // row matches, and that value feeds the BulkMerge on the next line.
                    itemStockBO.ForEach(s => s.ID = dbHo.ItemStocks.Where(w => w.ItemId == s.ItemId && w.WarehouseId == s.WarehouseId && w.Variant1 == s.Variant1 && w.Variant2 == s.Variant2).Select(x => x.ID).FirstOrDefault());
                    if (itemStockBO.Any()) dbHo.ItemStocks.BulkMerge(itemStockBO);
                    if (itemValueStocksBO.Any()) dbHo.ItemValueStocks.BulkMerge(itemValueStocksBO, operation => operation.ColumnPrimaryKeyExpression = op => new { op.ItemId, op.WarehouseId });
                    // Price history is merged on its own primary key, with no column key given.
                    if (itemPriceHistoryBO.Any()) dbHo.ItemPriceHistory.BulkMerge(itemPriceHistoryBO);
                    if (itemsCostBO.Any()) dbHo.ItemsCost.BulkMerge(itemsCostBO, operation => operation.ColumnPrimaryKeyExpression = op => new { op.ItemId, op.WarehouseId });
                    if (itemLotsAndExpirationsBO.Any())
                    {
                        // A branch lot takes the ID of the head-office lot of its item, warehouse and lot
                        // (0 for none). Rows with ID 0 are inserted as new, and rows with a positive ID are
                        // updated. Rows with a negative ID are neither inserted nor updated.
                        itemLotsAndExpirationsBO.Where(w => w.ID > 0).ToList().ForEach(s => s.ID = dbHo.ItemLotsAndExpirations.Where(w => w.ItemId == s.ItemId && w.WarehouseId == s.WarehouseId && w.Lot == s.Lot).Select(x => x.ID).FirstOrDefault());
                        // The inserted and updated sets don't overlap, because they are split on
                        // ID == 0 and ID > 0 after the lookup above.
                        dbHo.ItemLotsAndExpirations.BulkInsert(itemLotsAndExpirationsBO.Where(w => w.ID == 0));
                        dbHo.ItemLotsAndExpirations.BulkUpdate(itemLotsAndExpirationsBO.Where(w => w.ID > 0));
                    }
                }), serverSlave?.ServerId ?? 0, isolationLevel: System.Data.IsolationLevel.RepeatableRead);

                #endregion
            }
        }

        /// <summary>
        /// Runs only when the change list has entries. For every branch document whose ServerSrvID
        /// equals docServerSrvId, it sets UpdateDate to the current ticks on the document, its
        /// lines, warehouse and payment type, and on its customer and supplier when those are set.
        /// Those rows then carry a newer stamp than any stored earlier.
        /// </summary>
        void trackItemsStocksDependencies(DatabaseEntities dbBackOffice, Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction, long docServerSrvId, List<Optional<DocumentLines>> documentChanges)
        {
            if (documentChanges.Count == 0) return;

            // ToList loads the documents first, so the UpdateFromQuery calls inside the loop don't
            // run while this query is still being read.
            foreach (Documents docServer in dbBackOffice.Documents.Where(d1 => d1.ServerSrvID == docServerSrvId).ToList())
            {
                // A document may have no customer or no supplier, so those two updates are
                // guarded. Warehouse and payment type are updated unconditionally.
                if (docServer.CustomerId != null)
                {
                    dbBackOffice.Customers
                        .Where(w => w.ID == docServer.CustomerId)
                        .UpdateFromQuery(u => new DbManager.DbOperatons.Customers { UpdateDate = DateTime.Now.Ticks });
                }

                if (docServer.SupplierId != null)
                {
                    dbBackOffice.Suppliers
                        .Where(w => w.ID == docServer.SupplierId)
                        .UpdateFromQuery(u => new DbManager.DbOperatons.Suppliers { UpdateDate = DateTime.Now.Ticks });
                }

                dbBackOffice.Warehouses
                    .Where(w => w.ID == docServer.WarehouseId)
                    .UpdateFromQuery(u => new DbManager.DbOperatons.Warehouses { UpdateDate = DateTime.Now.Ticks });

                dbBackOffice.PaymentTypes
                    .Where(w => w.ID == docServer.PaymentType)
                    .UpdateFromQuery(u => new DbManager.DbOperatons.PaymentTypes { UpdateDate = DateTime.Now.Ticks });

                dbBackOffice.DocumentLines
                    .Where(w => w.DocumentId == docServer.ID)
                    .UpdateFromQuery(u => new DbManager.DbOperatons.DocumentLines { UpdateDate = DateTime.Now.Ticks });

                dbBackOffice.Documents
                    .Where(w => w.ID == docServer.ID)
                    .UpdateFromQuery(u => new DbManager.DbOperatons.Documents { UpdateDate = DateTime.Now.Ticks });
            }
        }

        #endregion
        #region Upload Cards
        /// <summary>
        /// Mirrors one head-office gift card into the branch, matched by the branch row's ServerID.
        /// A new branch card gets its CustomerID from the branch customer whose ServerID equals the
        /// card's CustomerID. A card that already exists keeps its CustomerID. Any failure inside
        /// is caught below rather than leaving the transaction lambda.
        /// </summary>
        public void uploadGiftCardFromHOtoBO(DbManager.DbOperatons.GiftCards giftCard, ServerSlave serverSlave)
        {
            #region Db operations
            // Both contexts live until the method returns. The head-office one is only used by the
            // failure path.
            using var dbHo = DatabaseEntities.HeadOffice();
            using var dbBo = DatabaseEntities.BackOffice();
            executeUploadTransaction("GiftCards", 0, trackGiftCardsDependencies, (transaction) =>
                {
                    try
                    {
                        var boGiftCard = dbBo.GiftCards.AsNoTracking().Where(w => w.ServerID == giftCard.ID).FirstOrDefault();
                        if (boGiftCard == null)
                        {
                            boGiftCard = new DbManager.DbOperatons.GiftCards() { ServerID = giftCard.ID };
                            try
                            {
                                // First throws when no branch customer carries that ServerID. The
                                // exception is logged and rethrown into the outer catch.
                                boGiftCard.CustomerID = dbBo.Customers.AsNoTracking().Where(w => w.ServerID == giftCard.CustomerID).Select(s => s.ID).First();
                            }
                            catch (Exception exc)
                            {
                                Logger.Error("Gift card Customer with SERVERID " + giftCard.CustomerID + " not found.", 1000, "getDocumentFromHOToBO", "E:\\Nerp\\SF.ItemsManager\\ItemsManager.cs", 2900);

                                throw exc;
                            }

                        }
                        boGiftCard.Closed = giftCard.Closed;
                        boGiftCard.Expired = giftCard.Expired;
                        boGiftCard.CardCode = giftCard.CardCode;
                        boGiftCard.Amount = giftCard.Amount;
                        boGiftCard.Expired = giftCard.Expired;
                        boGiftCard.Info = giftCard.Info;
                        boGiftCard.Spent = giftCard.Spent;
                        boGiftCard.UpdateDate = giftCard.UpdateDate;
                        boGiftCard.ValidityFrom = giftCard.ValidityFrom;
                        boGiftCard.ValidityTo = giftCard.ValidityTo;
                        // The card is merged by its key, so an existing branch card is updated and
                        // a new one is added.
                        dbBo.GiftCards.SingleMerge(boGiftCard);
                    }
                    catch (Exception)
                    {
                        // On failure the head-office card's UpdateDate is moved to the current
                        // ticks, giving it a newer stamp than the one just processed.
                        Logger.Error("CardCode not found: '" + giftCard.CardCode + "'", 1000, "getDocumentFromHOToBO", "E:\\Nerp\\SF.ItemsManager\\ItemsManager.cs", 2921);
                        var ut = DateTime.Now.Ticks;
                        dbHo.GiftCards
                            .Where(w => w.ID == giftCard.ID)
                            .UpdateFromQuery(u => new DbManager.DbOperatons.GiftCards
                            {
                                UpdateDate = ut
                            });
                    }
                });
            #endregion
        }

        /// <summary>
        /// Runs only when the change list has entries. It then sets UpdateDate to the current ticks
        /// on the head-office Customers row whose ID equals srvGiftCardId.
        /// </summary>
        void trackGiftCardsDependencies(DatabaseEntities dbHeadOffice, Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction, long srvGiftCardId, List<Optional<DocumentLines>> giftCardChanges)
        {
            if (giftCardChanges.Count == 0) return;

            #region per identificar registres modificats en GiftCard
            dbHeadOffice.Customers.Where(w => w.ID == srvGiftCardId)
                    .UpdateFromQuery(u => new DbManager.DbOperatons.Customers
                    {
                        UpdateDate = DateTime.Now.Ticks

                    });
            #endregion
        }
        /// <summary>
        /// Mirrors one head-office coupon into the branch, matched by ServerID. A coupon with no
        /// branch row gets a new one carrying that ServerID. The branch Value is filled from the
        /// head-office Amount. There is no catch here, so a failure leaves the lambda and reaches
        /// executeUploadTransaction.
        /// </summary>
        public void uploadCouponFromHOtoBO(Coupons coupon, ServerSlave serverSlave)
        {
            #region Db operations
            using var dbBo = DatabaseEntities.BackOffice();
            executeUploadTransaction("Coupon", 0, trackCouponDependencies, (transaction) =>
                {
                    var boCoupon = dbBo.Coupons.AsNoTracking().Where(w => w.ServerID == coupon.ID).FirstOrDefault();
                    if (boCoupon == null)
                    {
                        boCoupon = new Coupons()
                        {
                            ServerID = coupon.ID
                        };
                    }

                    boCoupon.Value = coupon.Amount;
                    boCoupon.Active = coupon.Active;
                    boCoupon.VoucherCode = coupon.VoucherCode;
                    boCoupon.UpdateDate = coupon.UpdateDate;
                    boCoupon.ValidityFrom = coupon.ValidityFrom;
                    boCoupon.ValidityTo = coupon.ValidityTo;

                    dbBo.Coupons.SingleMerge(boCoupon);
                    // Commit runs right after the merge, inside the upload transaction's lambda.
                    dbBo.Commit();
                });
            #endregion
        }
        #endregion

    }
}
