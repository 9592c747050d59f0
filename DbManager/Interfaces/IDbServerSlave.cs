namespace DbManager.Interfaces
{
    // No member of it is called: the items manager only holds the instance.
    public interface IDbServerSlave
    {
    }
}
