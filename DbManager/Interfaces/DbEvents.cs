using System.Linq;
using Common.Model;
using DbManager.DbOperatons;

namespace DbManager.Interfaces
{
    public class DbEvents : IDbEvents
    {
        // Stores the event in the back office. An unchecked event with the same keys and parameters is
        // updated (priority, checked, time) instead of repeated. Returns the row's ID.
        public long AddOrUpdateEvent(EventModel model)
        {
            var header = model.HeaderParams == null ? null : string.Join("\n", model.HeaderParams);
            var body = model.BodyParams == null ? null : string.Join("\n", model.BodyParams);
            using (var bo = DbHelper.BackOffice())
            {
                var row = bo.Events.FirstOrDefault(w => !w.Checked && w.HeaderKey == model.HeaderKey && w.HeaderParams == header
                                                        && w.BodyKey == model.BodyKey && w.BodyParams == body);
                if (row == null)
                {
                    row = new Events { HeaderKey = model.HeaderKey, HeaderParams = header, BodyKey = model.BodyKey, BodyParams = body };
                    bo.Events.Add(row);
                }
                row.Priority = (int)model.Priority;
                row.Checked = model.Checked;
                row.Timestamp = model.Timestamp;
                bo.SaveChanges();
                return row.ID;
            }
        }
    }
}
