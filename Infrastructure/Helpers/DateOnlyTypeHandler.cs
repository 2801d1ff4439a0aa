/*
 * Dapper type handler that reads database DateTime values as DateOnly, dropping the time part, and
 * sends DateOnly parameters typed as DbType.Date.
 */
using System.Data;
using Dapper;

namespace Infrastructure.Helpers
{
    internal sealed class DateOnlyTypeHandler : SqlMapper.TypeHandler<DateOnly>
    {
        public override DateOnly Parse(object value) => DateOnly.FromDateTime((DateTime)value);
        public override void SetValue(IDbDataParameter parameter, DateOnly value)
        {
            parameter.DbType = DbType.Date;
            parameter.Value = value;
        }
    }
}
