using Common.Model;

namespace DbManager.Interfaces
{
    public interface IDbServerConfig
    {
        /// <summary>
        /// Reads the server configuration as a ServerConfigModel.
        /// </summary>
        ServerConfigModel GetServerConfig();
    }
}
