/*
 * Stand-in for the maker's Lorvivio.Tuxedo SQL mapper, which no registry serves. It holds only the
 * members the server calls and hands each one on to the Dapper package, which does the mapping.
 */
using System.Data;

namespace Lorvivio.Tuxedo;

public static class SqlMapper
{
    /// <summary>
    /// The handler serves parameters as well as columns: Dapper's built-in mapping of the type
    /// (and of its nullable form) is removed first, since Dapper would otherwise bind it itself.
    /// </summary>
    public static void AddTypeHandler<T>(Dapper.SqlMapper.TypeHandler<T> handler)
    {
        Dapper.SqlMapper.RemoveTypeMap(typeof(T));
        if (typeof(T).IsValueType) Dapper.SqlMapper.RemoveTypeMap(typeof(Nullable<>).MakeGenericType(typeof(T)));
        Dapper.SqlMapper.AddTypeHandler(handler);
    }

    public static Task<IEnumerable<T>> QueryAsync<T>(this IDbConnection connection, string sql, object? param = null) =>
        Dapper.SqlMapper.QueryAsync<T>(connection, sql, param);

    public static Task<T?> QueryFirstOrDefaultAsync<T>(this IDbConnection connection, string sql, object? param = null) =>
        Dapper.SqlMapper.QueryFirstOrDefaultAsync<T?>(connection, sql, param);

    public static Task<int> ExecuteAsync(this IDbConnection connection, string sql, object? param = null) =>
        Dapper.SqlMapper.ExecuteAsync(connection, sql, param);
}
