/*
 * Copies a batch of sell promotions from another database into the local one, translating every
 * server-side key into the matching local key. Local promos and suppliers are indexed by their
 * ServerID, then each incoming promo gets its supplier remapped and a local ID, inserting a bare
 * row first when none exists. Its discount, extra-point, take-buy and trigger rows are then
 * rebuilt against local item IDs and synchronized per promo. A final bulk merge writes all promo
 * header fields. A promo whose supplier is missing locally logs a warning event and aborts the
 * rest of the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using DbManager.DbOperatons;
using StandardHelper.MessageDictionary._LR_Message;
using StandardHelper.MessageDictionary._LR_Properties;
using Z.EntityFramework.Extensions;
namespace Server.SF_ItemsManager
{
    partial class ItemsManager
    {
        /// <summary>
        /// The caller's promo and child objects are only read; the local tables in dbBo are
        /// written, and serverSlave is used just to name the source in the warning event.
        /// </summary>
        void sellPromoToSend(DatabaseEntities dbBo, IEnumerable<SellPromo> sellPromoToSend, ServerSlave serverSlave)
        {
            // Both maps go from server ID to local ID; a ServerID repeated in either local table
            // makes ToDictionary throw before anything is written.
            var promoByServer = dbBo.SellPromo.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, v => v.ID);
            var supplierByServer = dbBo.Suppliers.AsNoTracking().Where(w => w.ServerID.HasValue).ToDictionary(k => k.ServerID.Value, v => v.ID);
            // Copies are built in memory and materialized with ToArray, so the ID and SupplierId
            // changes made in the loop stay on these same objects when they reach the final
            // BulkMerge. Each copy arrives with Active and Expired set to false, so every send
            // resets those flags locally. The child collections are the caller's own collections
            // and still hold server item IDs.
            var toLoad = sellPromoToSend.AsEnumerable().Select(s => new SellPromo
            {
                ServerID = s.ID,
                SellPromoCode = s.SellPromoCode, 
                Confirmed = s.Confirmed, 
                CreatedBy = s.CreatedBy, 
                CreationDate = s.CreationDate, 
                Description = s.Description, 
                Expired = false, 
                FromDateTime = s.FromDateTime, 
                SellPromoType = s.SellPromoType, 
                SupplierId = s.SupplierId, 
                ToDateTime = s.ToDateTime, 
                UpdateBy = s.UpdateBy,
                Active = false,
                UpdateDate = s.UpdateDate,
                SellPromoDiscount = s.SellPromoDiscount,
                SellPromoExtraPoint = s.SellPromoExtraPoint,
                SellPromoTakeBuy = s.SellPromoTakeBuy,
                SellPromoTrigger = s.SellPromoTrigger,
                FromAge = s.FromAge,
                Gender = s.Gender,
                MinPoint = s.MinPoint,
                OnlyFidelity = s.OnlyFidelity,
                ToAge = s.ToAge,
                ValidityPeriods = s.ValidityPeriods
            }).ToArray();
            // Each promo is written one at a time, so a throw partway leaves earlier promos'
            // inserts and child syncs in place but skips the closing merge for the whole batch.
            foreach (var curr in toLoad)
            {
                if (curr.SupplierId != null)
                {
                    // A supplier that has not been sent to the local database yet cannot be
                    // remapped, so the promo cannot be stored.
                    if (!supplierByServer.ContainsKey(curr.SupplierId.Value))
                    {
                        // The event is recorded before throwing so the missing supplier and the
                        // source server's name stay visible after the exception aborts the batch.
                        _dbEvent.AddOrUpdateEvent(new Common.Model.EventModel
                        {
                            HeaderKey = nameof(LR_Message.ImpossibleSendForMissing),
                            HeaderParams = new string[] { LR_Properties.Promo, curr.SellPromoCode, LR_Properties.Supplier },
                            BodyKey = "ImpossibleSendForMissingWithServer",
                            BodyParams = new string[] { LR_Properties.Promo, curr.SellPromoCode, LR_Properties.Supplier, serverSlave.Name },
                            Priority = Common.Enum.Priority.Warning,
                            Checked = false,
                            Timestamp = DateTime.Now,
                        });
                        throw new Exception(string.Format(LR_Message.ImpossibleSendForMissing, LR_Properties.Promo, curr.SellPromoCode, LR_Properties.Supplier));
                    }
                    // From here SupplierId holds the local supplier key, which the discount
                    // reference lookup below depends on.
                    curr.SupplierId = supplierByServer[curr.SupplierId.Value];
                }
                // The ServerID-keyed map decides insert versus update, e.g. server promo 42
                // already stored as local 7 gives curr.ID = 7.
                if (promoByServer.ContainsKey(curr.ServerID.Value))
                    curr.ID = promoByServer[curr.ServerID.Value];
                else
                {
                    // Inserting right away gives a local ID that the child rows need as their
                    // ID_SellPromo. Recording it in the map means a second copy of the same server
                    // promo in this batch reuses that row.
                    dbBo.SellPromo.SingleInsert(curr);
                    promoByServer.Add(curr.ServerID.Value, curr.ID);
                    curr.ID = promoByServer[curr.ServerID.Value];
                }
                var discount = new List<SellPromoDiscount>();
                // Children whose server item has no local counterpart (lookup gives null) are left
                // out, so they are removed locally if they existed.
                foreach (var o in curr.SellPromoDiscount)
                {
                    var itemId = dbBo.Items.AsNoTracking().Where(w => w.ServerID == o.ID_Item).Select(s => (long?)s.ID).FirstOrDefault();
                    if (itemId != null && itemId > 0)
                        discount.Add(new SellPromoDiscount
                        {
                            ID_SellPromo = curr.ID,
                            ID_Item = itemId.Value,
                            CreatedBy = o.CreatedBy,
                            CreationDate = o.CreationDate,
                            MaxQuantity = o.MaxQuantity,
                            PriceDiscount = o.PriceDiscount,
                            UpdateBy = o.UpdateBy,
                            UpdateDate = o.UpdateDate,
                            ID_Reference = o.ID_Reference == null ? null : (long?)dbBo.SuppliersReference.AsNoTracking().Where(w => w.Item == itemId.Value && w.Supplier == curr.SupplierId.Value).Select(s => s.ID).First(),
                            OnlyFidelity = o.OnlyFidelity
                        });
                }
                // The delete-key subset limits the synchronize to rows with this promo's
                // ID_SellPromo. Rows of this promo that are missing from the list are deleted, and
                // other promos' rows are untouched. With nothing to sync, all of this promo's rows
                // are deleted directly instead.
                if (discount.Any())
                    dbBo.SellPromoDiscount.BulkSynchronize(discount, operation => operation.ColumnSynchronizeDeleteKeySubsetExpression = (op) => op.ID_SellPromo);
                else
                    dbBo.SellPromoDiscount.Where(w => w.ID_SellPromo == curr.ID).DeleteFromQuery();
                var extraPoint = new List<SellPromoExtraPoint>();
                // Same remap and filter as the discounts, with no reference lookup.
                foreach (var o in curr.SellPromoExtraPoint)
                {
                    var itemId = dbBo.Items.AsNoTracking().Where(w => w.ServerID == o.ID_Item).Select(s => (long?)s.ID).FirstOrDefault();
                    if (itemId != null && itemId > 0)
                        extraPoint.Add(new SellPromoExtraPoint
                        {
                            ID_SellPromo = curr.ID,
                            ID_Item = itemId.Value,
                            CreatedBy = o.CreatedBy,
                            CreationDate = o.CreationDate,
                            UpdateBy = o.UpdateBy,
                            UpdateDate = o.UpdateDate,
                            OnlyFidelity = o.OnlyFidelity,
                            ExtraPoint = o.ExtraPoint,
                        });
                }
                if (extraPoint.Any())
                    dbBo.SellPromoExtraPoint.BulkSynchronize(extraPoint, operation => operation.ColumnSynchronizeDeleteKeySubsetExpression = (op) => op.ID_SellPromo);
                else
                    dbBo.SellPromoExtraPoint.Where(w => w.ID_SellPromo == curr.ID).DeleteFromQuery();
                var takeBuy = new List<SellPromoTakeBuy>();
                // Same pattern again, carrying the Buy, Take and OnlyOne values across unchanged.
                foreach (var o in curr.SellPromoTakeBuy)
                {
                    var itemId = dbBo.Items.AsNoTracking().Where(w => w.ServerID == o.ID_Item).Select(s => (long?)s.ID).FirstOrDefault();
                    if (itemId != null && itemId > 0)
                        takeBuy.Add(new SellPromoTakeBuy
                        {
                            ID_SellPromo = curr.ID,
                            ID_Item = itemId.Value,
                            CreatedBy = o.CreatedBy,
                            CreationDate = o.CreationDate,
                            UpdateBy = o.UpdateBy,
                            UpdateDate = o.UpdateDate,
                            OnlyFidelity = o.OnlyFidelity,
                            Buy = o.Buy,
                            OnlyOne = o.OnlyOne,
                            Take = o.Take,
                        });
                }
                if (takeBuy.Any())
                    dbBo.SellPromoTakeBuy.BulkSynchronize(takeBuy, operation => operation.ColumnSynchronizeDeleteKeySubsetExpression = (op) => op.ID_SellPromo);
                else
                    dbBo.SellPromoTakeBuy.Where(w => w.ID_SellPromo == curr.ID).DeleteFromQuery();
                var trigger = new List<SellPromoTrigger>();
                foreach (var o in curr.SellPromoTrigger)
                {
                    var itemId = dbBo.Items.AsNoTracking().Where(w => w.ServerID == o.ID_Item).Select(s => (long?)s.ID).FirstOrDefault();
                    // The trigger item and group are remapped too but never filter the row. An
                    // unmatched trigger item is stored as 0 through GetValueOrDefault, and an
                    // unmatched group is stored as null.
                    var triggerItemId = dbBo.Items.AsNoTracking().Where(w => w.ServerID == o.TriggerItemID).Select(s => (long?)s.ID).FirstOrDefault();
                    var triggerGroupId = dbBo.Groups.AsNoTracking().Where(w => w.ServerID == o.TriggerGroupID).Select(s => (long?)s.ID).FirstOrDefault();
                    if (itemId != null && itemId > 0)
                        trigger.Add(new SellPromoTrigger
                        {
                            ID_SellPromo = curr.ID,
                            ID_Item = itemId.Value,
                            CreatedBy = o.CreatedBy,
                            CreationDate = o.CreationDate,
                            UpdateBy = o.UpdateBy,
                            UpdateDate = o.UpdateDate,
                            OnlyFidelity = o.OnlyFidelity,
                            DiscountPrice = o.DiscountPrice,
                            Quantity = o.Quantity,
                            TriggerValue = o.TriggerValue,
                            TriggerGroupID = triggerGroupId,
                            TriggerItemID = triggerItemId.GetValueOrDefault(),
                        });
                }
                // Synchronized the same per-promo way as the other three child tables.
                if (trigger.Any())
                    dbBo.SellPromoTrigger.BulkSynchronize(trigger, operation => operation.ColumnSynchronizeDeleteKeySubsetExpression = (op) => op.ID_SellPromo);
                else
                    dbBo.SellPromoTrigger.Where(w => w.ID_SellPromo == curr.ID).DeleteFromQuery();
            }
            // Matching on the local ID updates the rows inserted above and any existing rows with
            // the incoming header values. Rows with an ID not yet in the table would be inserted.
            dbBo.SellPromo.BulkMerge(toLoad, operation => operation.ColumnPrimaryKeyExpression = (op) => op.ID);
        }
    }
}
