using System.Data;

namespace Application.Dapper
{
    public interface IDapperFactory
    {
        /// <summary>
        /// A new, open connection; the caller disposes it.
        /// </summary>
        IDbConnection CreateConnection();

        Task<int> ExecuteAsync(string sql, object? param, CommandType commandType);

        void CommitTransaction(IDbTransaction transaction);
    }
}
