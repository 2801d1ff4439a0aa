/*
 * Creates a uniquely named PostgreSQL database, loads the schema script into it, and drops it when
 * disposed. It is used as an xUnit fixture and can run single scalar or update statements with
 * parameters against the test database.
 */
using Npgsql;

namespace PaymentsOnline.Tests.Support;

/// <summary>
/// A new database made from Infrastructure/Database/PaymentsOnline.sql for one test class, on
/// the PostgreSQL server that scripts/database starts (PAYMENTS_TEST_POSTGRES overrides where).
/// </summary>
public sealed class PaymentsDatabase : IAsyncLifetime
{
    /// <summary>
    /// This connection targets the postgres maintenance database, because CREATE and DROP DATABASE
    /// for the test database must run from another database.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("PAYMENTS_TEST_POSTGRES")
        ?? "Host=localhost;Port=5432;Username=payments;Password=payments;Database=postgres";

    /// <summary>
    /// A Guid in "N" format is 32 lowercase hex digits, so the name is a valid unquoted identifier
    /// for the interpolated CREATE and DROP statements.
    /// </summary>
    private readonly string _name = $"payments_test_{Guid.NewGuid():N}";

    /// <summary>
    /// Pooling is off, so connections to the test database really close when they are disposed
    /// instead of staying open in a pool.
    /// </summary>
    public string ConnectionString => new NpgsqlConnectionStringBuilder(Server) { Database = _name, Pooling = false }.ConnectionString;

    public async Task InitializeAsync()
    {
        await using (var server = new NpgsqlConnection(Server))
        {
            await server.OpenAsync();
            await new NpgsqlCommand($"CREATE DATABASE {_name}", server).ExecuteNonQueryAsync();
        }

        await using var database = new NpgsqlConnection(ConnectionString);
        await database.OpenAsync();
        // The schema script is read from the test output folder and sent as one command.
        var schema = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Database", "PaymentsOnline.sql"));
        await new NpgsqlCommand(schema, database).ExecuteNonQueryAsync();
    }

    public async Task DisposeAsync()
    {
        await using var server = new NpgsqlConnection(Server);
        await server.OpenAsync();
        // WITH (FORCE) ends any sessions still connected, so the drop succeeds even if the API
        // left connections open.
        await new NpgsqlCommand($"DROP DATABASE IF EXISTS {_name} WITH (FORCE)", server).ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Turns every payment gateway of the merchant on or off.
    /// </summary>
    public Task SetGatewaysActiveAsync(bool active) =>
        ScalarAsync<object>("UPDATE \"Settings\".\"PaymentProvider\" SET \"IsActive\" = @active", ("active", active));

    public async Task<T?> ScalarAsync<T>(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        var result = await command.ExecuteScalarAsync();
        // A statement that returns no value, such as an UPDATE, gives null, and SQL NULL gives
        // DBNull; both become default(T). Any other result is cast directly, so T must match the
        // returned type.
        return result is null or DBNull ? default : (T)result;
    }
}
