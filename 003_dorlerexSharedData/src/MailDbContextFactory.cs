/*
 * Builds a SQLite-backed MailDbContext for design-time tooling, with its connection string derived
 * from AppPaths.DatabasePath.
 */
using dorlerex.Shared.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace dorlerex.Shared.Data;

/// <summary>
/// Supports <c>dotnet ef migrations add</c> without running the app host.
/// </summary>
public sealed class MailDbContextFactory : IDesignTimeDbContextFactory<MailDbContext>
{
    /// <summary>
    /// The tooling's args are ignored, so the database location comes only from AppPaths.
    /// </summary>
    public MailDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<MailDbContext>()
            .UseSqlite(DatabaseConnectionString.For(AppPaths.DatabasePath))
            .Options;

        return new MailDbContext(options);
    }
}
