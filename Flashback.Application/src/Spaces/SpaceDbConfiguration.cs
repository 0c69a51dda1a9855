// The program's EF settings: every context of this assembly stores its data through the SQL Server Compact provider.
namespace Flashback.Application.Spaces
{
    using System.Data.Entity;
    using System.Data.SqlServerCe;

    /// <summary>
    /// Found by EF because it lives in the assembly of the DbContexts. Connection strings given to a context
    /// ("Data Source=…") become SqlCeConnections, and migrations get SQL from the provider's generator.
    /// </summary>
    public class SpaceDbConfiguration : DbConfiguration
    {
        public SpaceDbConfiguration()
        {
            const string Provider = SqlCeProviderServices.ProviderInvariantName;
            SetProviderFactory(Provider, SqlCeProviderFactory.Instance);
            SetProviderServices(Provider, SqlCeProviderServices.Instance);
            SetDefaultConnectionFactory(new SqlCeConnectionFactory(Provider));
            SetMigrationSqlGenerator(Provider, () => new SqlCeMigrationSqlGenerator());
        }
    }
}
