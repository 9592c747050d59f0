/*
 * Reads the back office's server configuration into a ServerConfigModel, mapping its stored server
 * type to the ServerType enum.
 */
using System;
using System.Linq;
using Common.Enum;
using Common.Model;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace DbManager.Interfaces
{
    public class DbServerConfig : IDbServerConfig
    {
        // The back office's ServerConfig row (the first one); throws when there is none.
        public ServerConfigModel GetServerConfig()
        {
            using (var bo = DbHelper.BackOffice())
            {
                // When there are several rows, the one with the lowest ID is used.
                var row = bo.ServerConfig.AsNoTracking().OrderBy(o => o.ID).FirstOrDefault()
                          ?? throw new InvalidOperationException("No ServerConfig row in the back-office database");
                var model = DbHelper.CopyColumns(row, new ServerConfigModel());
                model.ServerType = (ServerType)row.ServerType;
                return model;
            }
        }
    }
}
