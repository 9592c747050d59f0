namespace DbManager.Interfaces
{
    // The items manager holds these without calling any member.
    public class DbAccountingLeadgerEntry : IDbAccountingLeadgerEntry
    {
    }

    public class DbWarehouse : IDbWarehouse
    {
    }

    public class DbServerSlave : IDbServerSlave
    {
    }

    public class DbDocuments : IDbDocuments
    {
    }
}
