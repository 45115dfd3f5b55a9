/*
 * Stores Guid values in SQLite TEXT columns as lowercase hyphenated strings (the form the CLI's
 * quickstart writes) and parses them back when rows are read.
 */
using System.Data;

namespace PelveRo.Server.Database;

public class GuidTypeHandler : Dapper.SqlMapper.TypeHandler<Guid>
{
    public override void SetValue(IDbDataParameter parameter, Guid value)
    {
        parameter.DbType = DbType.String;
        parameter.Value = value.ToString();
    }

    public override Guid Parse(object value) => value is byte[] bytes ? new Guid(bytes) : Guid.Parse(value.ToString()!);
}
