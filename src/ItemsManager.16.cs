using Common.FunctionsHelper;
using DbManager.DbOperatons;
using DbManager;
using ServiceStack;
using ServiceStack.Logging;
using Z.EntityFramework.Extensions;
using System.Data.Entity;
using System.Linq.Expressions;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;
using Z.BulkOperations;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
    }
}
