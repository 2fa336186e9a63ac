using dorsaZo.Desktop.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Tests.Desktop;

/// <summary>The desktop's schema in an in-memory SQLite database that lives as long as the context.</summary>
internal static class TestDb
{
    public static DesktopDbContext Create()
    {
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var db = new DesktopDbContext(new DbContextOptionsBuilder<DesktopDbContext>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        return db;
    }
}
