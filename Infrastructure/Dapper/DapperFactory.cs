/*
 * Gives Dapper open PostgreSQL connections built from the "Database" connection string, which is
 * read once at construction. ExecuteAsync opens and disposes its own connection on each call, so
 * it never joins a transaction the caller holds; work that must share a transaction needs
 * CreateConnection and an explicit transaction.
 */
using System.Data;
using Application.Dapper;
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace Infrastructure.Dapper;

/// <summary>
/// Opens Npgsql connections to the "Database" connection string for Dapper.
/// </summary>
public sealed class DapperFactory : IDapperFactory
{
    private readonly string _connectionString;

    public DapperFactory(IConfiguration configuration)
    {
        // A missing connection string fails here, when the factory is built, not at the first
        // query.
        _connectionString = configuration.GetConnectionString("Database")
            ?? throw new ArgumentNullException(nameof(configuration));
    }

    public IDbConnection CreateConnection()
    {
        var connection = new NpgsqlConnection(_connectionString);
        connection.Open();
        return connection;
    }

    public async Task<int> ExecuteAsync(string sql, object? param, CommandType commandType)
    {
        using var connection = CreateConnection();
        return await connection.ExecuteAsync(sql, param, commandType: commandType);
    }

    public void CommitTransaction(IDbTransaction transaction)
    {
        transaction.Commit();
    }
}
