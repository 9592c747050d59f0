/*
 * Copies item categories, cash categories, payment methods, payment types and departments from
 * dbHo into dbBo, matching rows through ServerID, the dbBo column that holds the dbHo ID. Each
 * method reads dbBo's ServerID-to-ID map and projects the incoming rows into new entities. It then
 * gives each row its dbBo ID, inserting unknown rows one at a time so the new ID can go into the
 * map, and rewrites foreign keys from dbHo IDs to dbBo IDs. All rows are then written in one bulk
 * update or merge keyed on ID. Each method returns the largest UpdateDate among the rows it
 * received, or 0 when it received none.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Common.Enum;
using Common.FunctionsHelper;
using Common.GlobalProperties;
using Common.Helper;
using Common.Helper.Extention;
using Common.Model;
using DbManager.DbOperatons;
using StandardHelper.MessageDictionary._LR_Message;
using StandardHelper.MessageDictionary._LR_Properties;
using Z.EntityFramework.Extensions;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
        /// <summary>
        /// Item categories reference a parent through MainCategory, so parents missing at dbBo are
        /// pulled from dbHo and inserted before any child that points at them.
        /// </summary>
        private long itemsCategoryToSend(DatabaseEntities dbHo, DatabaseEntities dbBo, IEnumerable<ItemsCategories> itemCategoriesToSend, ServerSlave serverSlave)
        {
            #region "Create dictionary"

            // Maps dbHo category ID to dbBo ID; for example, a dbBo row with ID 5 and ServerID 12
            // gives keys[12] = 5.
            var keys = dbBo.ItemsCategories.AsNoTracking()
                .Where(w => w.ServerID != null)
                .ToDictionary(k=>k.ServerID.Value,v=>v.ID);
            #endregion

            // ID starts as the dbHo ID, but the loop below replaces it on every row with the dbBo
            // ID.
            var cats = itemCategoriesToSend.AsEnumerable().Select(s => new ItemsCategories()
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
                UpdateDate = s.UpdateDate
                                                   }).ToArray();

            #region "Set Foreign Key"
            // A parent inserted here through addMainCategory is already in keys when the loop
            // reaches its own row, so that row takes the update path and is not inserted a second
            // time.
            foreach (var curr in cats.OrderBy(o=>o.ID))
            {
                #region MainCategory
                // The parent must have a dbBo row before the child's MainCategory can be
                // translated on the next step.
                if (curr.MainCategory.HasValue)
                {
                    if (!keys.ContainsKey(curr.MainCategory.Value))
                    {
                        addMainCategory(dbHo,dbBo, curr, keys);
                    }
                }
                // Rewrites the parent reference to dbBo's ID; with keys[12] = 5, MainCategory 12
                // becomes 5.
                if (curr.MainCategory.HasValue)
                    curr.MainCategory=keys[curr.MainCategory.Value];
                #endregion 
                if (keys.ContainsKey(curr.ServerID.Value))
                {
                    curr.ID = keys[curr.ServerID.Value];
                }
                else
                {
                    // The ID read back after SingleInsert is what gets recorded in keys for later
                    // children and the bulk update.
                    dbBo.ItemsCategories.SingleInsert(curr);
                    keys.Add(curr.ServerID.Value, curr.ID);
                    curr.ID = keys[curr.ServerID.Value];
                }
            }
            #endregion


            // Every row now carries a dbBo ID, including the ones just inserted, so all rows are
            // updated by ID.
            dbBo.ItemsCategories.BulkUpdate(cats,
                                            operation => { operation.ColumnPrimaryKeyExpression = op => op.ID; });
            // On empty input Max would throw, so 0 is returned instead.
            if (cats.Count() == 0)
                return 0;
            return cats.Select(s => s.UpdateDate).Max();
        }

        /// <summary>
        /// Inserts into dbBo the dbHo parent named by curr.MainCategory, after first inserting that
        /// parent's own missing ancestors through recursion, and records the new row in keys.
        /// </summary>
        private void addMainCategory(DatabaseEntities dbHo, DatabaseEntities dbBo, ItemsCategories curr,
                                     Dictionary<long, long> keys)
        {
            if (curr.MainCategory.HasValue)
            {
                if (!keys.ContainsKey(curr.MainCategory.Value))
                {
                    // Single throws when dbHo has no category with that ID.
                    var mainCat =
                            dbHo.ItemsCategories.AsNoTracking().Where(w => w.ID == (curr.MainCategory ?? 0)).Single();
                    if (mainCat.MainCategory.HasValue)
                    {
                        if (!keys.ContainsKey(mainCat.MainCategory.Value))
                        {
                            // Recursion puts the grandparent into keys first, so the parent's own
                            // MainCategory can be translated below.
                            addMainCategory(dbHo,dbBo,mainCat,keys);
                        }
                    }
                    var cat = new ItemsCategories()
                    {
                        ServerID = mainCat.ID,
                        Category = mainCat.Category,
                        CreatedBy = mainCat.CreatedBy,
                        CreationDate = mainCat.CreationDate,
                        Description = mainCat.Description,
                        ImportAlias = mainCat.ImportAlias,
                        IsSubCategory = mainCat.IsSubCategory,
                        UpdateBy = mainCat.UpdateBy,
                        UpdateDate = mainCat.UpdateDate,
                        // The parent's own parent is in keys by now, added above when missing.
                        MainCategory = mainCat.MainCategory.HasValue ? keys[mainCat.MainCategory.Value] : null
                    };
                    // A parent row with no category text, no description and no import alias is
                    // written with SingleMerge keeping identity; any other is inserted normally.
                    if (cat.ID == 0 && cat.Category.IsNullOrEmpties() && cat.Description.IsNullOrEmpties() && cat.ImportAlias == null)
                    {
                        dbBo.ItemsCategories.SingleMerge(cat, op =>
                        {
                            op.MergeKeepIdentity = true;
                        });
                    }
                    else
                    {
                        dbBo.ItemsCategories.SingleInsert(cat);
                    }
                    // Recording the new row lets later children, and the parent's own row in the
                    // caller's loop, find it without another insert.
                    keys.Add(cat.ServerID.Value, cat.ID);
                    return;
                }
            }
            curr.MainCategory = keys[curr.ServerID.Value];
        }

        /// <summary>
        /// Cash categories depend on VAT rows already present at dbBo; after the key pass, each
        /// category's image is fetched through the service client and stored in a local folder
        /// before the merge.
        /// </summary>
        private long cashCategoryToSend(DatabaseEntities dbBo, IEnumerable<CashCategories> cashCategoriesToSend,
                                        ServerSlave serverSlave)
        {
            // Maps dbHo cash category ID to dbBo ID, the same way as for item categories.
            var keys = dbBo.CashCategories.AsNoTracking()
               .Where(w => w.ServerID != null)
               .ToDictionary(k => k.ServerID.Value, v => v.ID);
            // No ID is set here, so a row skipped for a missing VAT keeps ID 0.
            var ccs = cashCategoriesToSend.AsEnumerable().Select(s => new CashCategories()
            {
                ServerID = s.ID,
                CashOrder = s.CashOrder,
                Color = s.Color,
                ImagePath = s.ImagePath,
                Name = s.Name,
                VatID = s.VatID,
                UpdateDate = s.UpdateDate
            }
                                                   ).ToArray();
            if (ccs.Any())
            {
                //Get exists key
                var vats = dbBo.VAT.AsNoTracking()
                    .Where(w => w.ServerID != null)
                    .ToDictionary(k => k.ServerID.Value, v => v.ID);
                #region "Check foreign relations"
                // VatID arrives as a dbHo VAT ID and is looked up in vats to find the dbBo VAT
                // row.
                foreach (var cc in ccs)
                {
                    if (!vats.ContainsKey(cc.VatID))
                    {
                        // An unchecked event naming the category, the VAT and serverSlave.Name is
                        // recorded alongside the log warning.
                        _dbEvent.AddOrUpdateEvent(new EventModel()
                        {
                            HeaderKey = "ImpossibleSendForMissing",
                            HeaderParams = new[] { LR_Properties.CashCategories, cc.Name, LR_Properties.Vat },
                            BodyKey = "ImpossibleSendForMissingWithServer",
                            BodyParams = new[] { LR_Properties.CashCategories, cc.Name, LR_Properties.Vat, serverSlave.Name },
                            Priority = Priority.Normal,
                            Checked = false,
                            Timestamp = DateTime.Now,
                        });
                        Logger.Warning(string.Format(LR_Message.ImpossibleSendForMissing, "CashCategories", cc.Name, "VAT"));
                        // The category is left out of this send; the others go on.
                        continue;
                    }
                    // From here VatID holds dbBo's VAT ID.
                    cc.VatID = vats[cc.VatID];
                    if (keys.ContainsKey(cc.ServerID.Value))
                    {
                        cc.ID = keys[cc.ServerID.Value];
                    }
                    else
                    {
                        // A new row is inserted alone so its dbBo ID is known before the bulk
                        // merge.
                        dbBo.CashCategories.SingleInsert(cc);
                      keys.Add(cc.ServerID.Value, cc.ID);
                      cc.ID = keys[cc.ServerID.Value];
                    }
                }
                #endregion

                // Without the client no images are fetched and every ImagePath keeps the value
                // sent from dbHo.
                if (GlobalServerProperty.Instance().Client != null)
                {
                    try
                    {
                        var client = GlobalServerProperty.Instance().Client;
                        // Rows with a null or empty ImagePath have nothing to download; rows
                        // skipped for a missing VAT are still fetched here.
                        foreach (var item in ccs.Where(w=>w.ImagePath!=null && w.ImagePath!=""))
                        {
                            try
                            {
                                // Each image is requested separately and wrapped in its own try,
                                // so one failed download leaves the other categories' images
                                // unaffected.
                                var req = client.Post(new Common.Service.ServiceModel.File.GetFileRequest(item.ImagePath));
                                if (req.Result)
                                {
                                    var imageFolder = GlobalServerProperty.Instance().CashCategoryImageFolder;
                                    // Path.Combine returns the second argument alone when it is
                                    // rooted, which is why the result is checked against the
                                    // folder next.
                                    var iP = System.IO.Path.Combine(imageFolder, req.FileName);
                                    // The file is written only when the combined path resolves
                                    // inside CashCategoryImageFolder; otherwise ImagePath keeps
                                    // the dbHo value.
                                    if (isInsideFolder(imageFolder, iP))
                                    {
                                        // Writes the bytes and then stores the local path, so the
                                        // merge below saves the local location.
                                        System.IO.File.WriteAllBytes(iP, req.Content);
                                        item.ImagePath = iP;
                                    }
                                    else Logger.Error("Invalid image file name from HO: " + req.FileName);
                                }
                                else Logger.Error(req.Ex);
                            }
                            catch (Exception ex)
                            {
                                // Errors for a single image are logged and the loop moves to the
                                // next category.
                                Logger.Error(ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures outside the per-item loop so the merge below still
                        // runs.
                        Logger.Error(ex);
                    }
                }
                else
                {
                    Logger.Error("Cannnot get image from HO");
                }
                // The merge runs after the image step so the stored ImagePath is the local one
                // wherever a download succeeded. Categories left out above have no branch ID.
                dbBo.CashCategories.BulkMerge(ccs.Where(w => w.ID != 0), operation =>
                                                   {
                                                       operation.ColumnPrimaryKeyExpression = op => op.ID;
                                                   });
            }

            // Counts every received row, including skipped ones, so the returned maximum covers
            // them too.
            if (ccs.Length == 0)
                return 0;
            // UpdateDate is nullable here; when every row's value is null the result is 0.
            return ccs.Select(s => s.UpdateDate).Max().GetValueOrDefault();
        }

        /// <summary>
        /// Returns whether path, once made absolute, lies under folder; an empty or null folder
        /// means the current directory.
        /// </summary>
        private static bool isInsideFolder(string folder, string path)
        {
            // Trailing separators are trimmed and exactly one is appended, so folder "C:\img"
            // becomes "C:\img\" and does not match "C:\img2\a.png".
            var baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar;
            var full = System.IO.Path.GetFullPath(path);
            // Comparison ignores case; for example "C:\img\..\x.png" resolves to "C:\x.png" and
            // returns false.
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Payment methods have no foreign keys to translate, so each row only needs its dbBo ID
        /// before the merge.
        /// </summary>
        private long paymentMethodToSend(DatabaseEntities dbBo, IEnumerable<PaymentMethods> paymentMethodsToSend,ServerSlave serverSlave)
        {
            // Maps dbHo payment method ID to dbBo ID.
            var keys = dbBo.PaymentMethods.AsNoTracking()
               .Where(w => w.ServerID != null)
               .ToDictionary(k => k.ServerID.Value, v => v.ID);
            var pms = paymentMethodsToSend.AsEnumerable().Select(s => new PaymentMethods()
            {
                ServerID = s.ID,
                FattElettPaymentType = s.FattElettPaymentType,
                PaymentMethod = s.PaymentMethod,
                UpdateDate = s.UpdateDate
            }
                                                                 ).ToArray();
            // Every row ends the loop with a dbBo ID, either found in keys or produced by the
            // insert.
            foreach (var pm in pms)
            {
                if (keys.ContainsKey(pm.ServerID.Value))
                {
                    pm.ID = keys[pm.ServerID.Value];
                }
                else
                {
                    // Inserting first gives the row an ID; the merge below then writes it again by
                    // that ID.
                    dbBo.PaymentMethods.SingleInsert(pm);
                    keys.Add(pm.ServerID.Value, pm.ID);
                    pm.ID = keys[pm.ServerID.Value];
                }
            }
            // Merges all rows by ID, with no row left out.
            dbBo.PaymentMethods.BulkMerge(pms, operation =>
                                               {
                                                   operation.ColumnPrimaryKeyExpression = op => op.ID;
                                               });
            // On empty input 0 is returned; otherwise the nullable maximum falls back to 0 when
            // every UpdateDate is null.
            if (pms.Length == 0)
                return 0;
            return pms.Select(s => s.UpdateDate).Max().GetValueOrDefault();
        }

        /// <summary>
        /// Payment types reference a payment method by dbHo ID, which must already have a dbBo copy
        /// or the payment type is skipped.
        /// </summary>
        private long paymentTypeToSend(DatabaseEntities dbBo, IEnumerable<PaymentTypes> paymentTypesToSend, ServerSlave serverSlave)
        {
            var keys = dbBo.PaymentTypes.AsNoTracking()
                .Where(w => w.ServerID != null)
                .ToDictionary(k => k.ServerID.Value, v => v.ID);
            var pts = paymentTypesToSend.AsEnumerable().Select(s => new PaymentTypes()
            {
                ServerID = s.ID,
                AutoClosed = s.AutoClosed,
                BeforeFirstRate = s.BeforeFirstRate,
                BetweenRate = s.BetweenRate,
                EndMonth = s.EndMonth,
                NumberRates = s.NumberRates,
                PaymentMethods = s.PaymentMethods,
                PaymentType = s.PaymentType,
                UpdateDate = s.UpdateDate
            }
                                                   ).ToList();
            // With no incoming rows neither the lookup nor the merge runs.
            if (pts.Any())
            {
                //Get exists key
                var pms = dbBo.PaymentMethods.AsNoTracking().Where(w => w.ServerID != null)
                    .ToDictionary(k => k.ServerID.Value, v => v.ID);
                #region "Check foreign relation"
                // PaymentMethods arrives as a dbHo payment method ID and is checked against the
                // dbBo map read above.
                foreach (var pt in pts)
                {
                    // An event and a warning, both naming the payment type and method, are raised
                    // before the row is skipped.
                    if (!pms.ContainsKey(pt.PaymentMethods))
                    {
                        _dbEvent.AddOrUpdateEvent(new EventModel()
                        {
                            HeaderKey = "ImpossibleSendForMissing",
                            HeaderParams = new[] { LR_Properties.PaymentType, pt.PaymentType, LR_Properties.PaymentMethods },
                            BodyKey = "ImpossibleSendForMissingWithServer",
                            BodyParams = new[] { LR_Properties.PaymentType, pt.PaymentType, LR_Properties.PaymentMethods, serverSlave.Name },
                            Priority = Priority.Normal,
                            Checked = false,
                            Timestamp = DateTime.Now,
                        });
                        Logger.Warning(string.Format(LR_Message.ImpossibleSendForMissing, LR_Properties.PaymentType, pt.PaymentType, LR_Properties.PaymentMethods));
                        // The payment type is left out of this send; the others go on.
                        continue;
                    }
                    // From here PaymentMethods holds dbBo's payment method ID.
                    pt.PaymentMethods = pms[pt.PaymentMethods];
                    if (keys.ContainsKey(pt.ServerID.Value))
                    {
                        pt.ID = keys[pt.ServerID.Value];
                    }
                    else
                    {
                    dbBo.PaymentTypes.SingleInsert(pt);
                    keys.Add(pt.ServerID.Value, pt.ID);
                    pt.ID = keys[pt.ServerID.Value];
                    }
                }
                #endregion
               

                // Rows skipped above still have ID 0 and are filtered out of the merge.
                dbBo.PaymentTypes.BulkMerge(pts.Where(w => w.ID != 0),
                                               operation =>
                                               {
                                                   operation.ColumnPrimaryKeyExpression = op => op.ID;
                                               });
            }
            // The count includes skipped rows, so their UpdateDate can still be the returned
            // maximum.
            if (pts.Count <= 0)
                return 0;
            return pts.Select(s => s.UpdateDate).Max().GetValueOrDefault();
        }


        /// <summary>
        /// Departments have no foreign keys here and follow the same key-then-merge pass as payment
        /// methods.
        /// </summary>
        private long departmentToSend(DatabaseEntities dbBo, IEnumerable<Departments> departmentToSend,
                                      ServerSlave serverSlave)
        {
            var keys=dbBo.Departments.AsNoTracking().Where(w=>w.ServerID!=null).ToDictionary(k=>k.ServerID.Value,v=>v.ID);
            var dpts=departmentToSend.AsEnumerable().Select(s => new Departments()
            {
                ServerID = s.ID,
                CostEnhancement = s.CostEnhancement,
                CostEnhancementParam = s.CostEnhancementParam,
                Department = s.Department,
                DepartmentId = s.DepartmentId,
                EnabledTicket = s.EnabledTicket,
                EnabledTicketDiscount = s.EnabledTicketDiscount,
                ItemSellType = s.ItemSellType,
                ItemType = s.ItemType,
                UpdateDate = s.UpdateDate
            }).ToArray();
            // Each department ends the loop with a dbBo ID from keys or from its insert.
            foreach (var dpt in dpts)
            {
                if (keys.ContainsKey(dpt.ServerID.Value))
                {
                    dpt.ID = keys[dpt.ServerID.Value];
                }
                else
                {
                   dbBo.Departments.SingleInsert(dpt);
                    keys.Add(dpt.ServerID.Value, dpt.ID);
                    dpt.ID = keys[dpt.ServerID.Value];
                }
            }
            // Every department is merged by ID, including rows inserted in the loop.
            dbBo.Departments.BulkMerge(dpts, operation =>
                                              {
                                                  operation.ColumnPrimaryKeyExpression = op => op.ID;
                                              });

            if (dpts.Length == 0)
                return 0;
            // Returns the largest nullable UpdateDate, or 0 when all are null.
            return dpts.Select(s => s.UpdateDate).Max().GetValueOrDefault();
        }
    }
}
