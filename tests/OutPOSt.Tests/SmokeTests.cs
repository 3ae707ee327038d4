using Microsoft.Data.Sqlite;
using Xunit;

namespace OutPOSt.Tests;

public class SmokeTests
{
    [Fact]
    public void SqliteOpensUnderTheTestRunner()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 40 + 2";
        Assert.Equal(42L, (long)command.ExecuteScalar());
    }
}
