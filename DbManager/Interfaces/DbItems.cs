using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace DbManager.Interfaces
{
    public class DbItems : IDbItems
    {
        // Zeroes the stock rows of these (sale-only) items; returns the number of rows changed.
        public int ToVoidQuantityOnSalesNoStock(long[] itemIds)
        {
            if (itemIds == null || itemIds.Length == 0) return 0;
            var tick = DateTime.Now.Ticks;
            using (var bo = DbHelper.BackOffice())
            {
                return bo.ItemStocks.Where(w => itemIds.Contains(w.ItemId) && w.Quantity != 0)
                    .ExecuteUpdate(s => s.SetProperty(p => p.Quantity, 0d).SetProperty(p => p.UpdateDate, tick));
            }
        }
    }
}
