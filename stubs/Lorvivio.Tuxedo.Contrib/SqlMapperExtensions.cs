/*
 * Stand-in for the maker's Lorvivio.Tuxedo.Contrib, which no registry serves: entity insert, update
 * and delete by convention. The table is the [Table] name, else the class name plus "s"; the key
 * is the [ExplicitKey] property, else one named Id. Every other public read-write property not
 * marked [Write(false)] is a column. The statements are built here and run through Dapper with the
 * entity as the parameter object.
 */
using System.Data;
using System.Reflection;

namespace Lorvivio.Tuxedo.Contrib;

[AttributeUsage(AttributeTargets.Class)]
public sealed class TableAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class ExplicitKeyAttribute : Attribute;

[AttributeUsage(AttributeTargets.Property)]
public sealed class WriteAttribute(bool write) : Attribute
{
    public bool Write { get; } = write;
}

public static class SqlMapperExtensions
{
    public static Task<int> InsertAsync<T>(this IDbConnection connection, T entity) where T : class
    {
        var columns = Columns(typeof(T)).Select(p => p.Name).ToList();
        var sql = $"INSERT INTO {Table(typeof(T))} ({string.Join(", ", columns.Select(Quote))}) " +
                  $"VALUES ({string.Join(", ", columns.Select(c => "@" + c))})";
        return Dapper.SqlMapper.ExecuteAsync(connection, sql, entity);
    }

    public static async Task<bool> UpdateAsync<T>(this IDbConnection connection, T entity) where T : class
    {
        var key = Key(typeof(T));
        var sets = Columns(typeof(T)).Where(p => p != key).Select(p => $"{Quote(p.Name)} = @{p.Name}");
        var sql = $"UPDATE {Table(typeof(T))} SET {string.Join(", ", sets)} WHERE {Quote(key.Name)} = @{key.Name}";
        return await Dapper.SqlMapper.ExecuteAsync(connection, sql, entity) > 0;
    }

    public static async Task<bool> DeleteAsync<T>(this IDbConnection connection, T entity) where T : class
    {
        var key = Key(typeof(T));
        var sql = $"DELETE FROM {Table(typeof(T))} WHERE {Quote(key.Name)} = @{key.Name}";
        return await Dapper.SqlMapper.ExecuteAsync(connection, sql, entity) > 0;
    }

    private static string Quote(string name) => $"\"{name}\"";

    private static string Table(Type type) =>
        Quote(type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name + "s");

    private static IEnumerable<PropertyInfo> Columns(Type type) =>
        type.GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetCustomAttribute<WriteAttribute>()?.Write != false);

    private static PropertyInfo Key(Type type) =>
        type.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<ExplicitKeyAttribute>() != null)
        ?? type.GetProperty("Id")
        ?? throw new InvalidOperationException($"{type.Name} has no key property");
}
