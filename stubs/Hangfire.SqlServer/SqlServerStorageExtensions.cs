/*
 * Stand-in for Hangfire's SQL Server storage, which needs a SQL Server that can't run here. The
 * connection string is accepted and not used: jobs go to Hangfire.InMemory storage, so they still
 * really run in the Hangfire server of this process.
 */
using Hangfire.InMemory;

namespace Hangfire.SqlServer;

public static class SqlServerStorageExtensions
{
    public static IGlobalConfiguration<InMemoryStorage> UseSqlServerStorage(
        this IGlobalConfiguration configuration,
        string connectionString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        return configuration.UseInMemoryStorage();
    }
}
