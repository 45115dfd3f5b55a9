/*
 * Stand-in for the maker's Lorvivio.Guardian guard clauses, which no registry serves. It holds only
 * the checks the server calls and hands each one on to the Ardalis.GuardClauses package.
 */
using System.Runtime.CompilerServices;
using Ardalis.GuardClauses;

namespace Lorvivio.Guardian;

public static class Guard
{
    public static IGuardClause Against => Ardalis.GuardClauses.Guard.Against;

    public static T Default<T>(this IGuardClause clause, T input, [CallerArgumentExpression("input")] string? parameterName = null) =>
        GuardClauseExtensions.Default(clause, input, parameterName);

    public static string NullOrWhiteSpace(this IGuardClause clause, string? input, [CallerArgumentExpression("input")] string? parameterName = null) =>
        GuardClauseExtensions.NullOrWhiteSpace(clause, input, parameterName);

    public static T Null<T>(this IGuardClause clause, T? input, [CallerArgumentExpression("input")] string? parameterName = null) =>
        GuardClauseExtensions.Null(clause, input, parameterName);
}
