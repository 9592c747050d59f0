/*
 * Stores an event model and gives back its row ID.
 */
using Common.Model;

namespace DbManager.Interfaces
{
    public interface IDbEvents
    {
        long AddOrUpdateEvent(EventModel model);
    }
}
