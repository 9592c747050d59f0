using Common.FunctionsHelper;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
    }
}
