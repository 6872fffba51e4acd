/*
 * Combines two predicates into one with AND or OR. The right lambda is invoked with the left
 * lambda's parameters, so the result keeps a single parameter list.
 */
using System.Linq.Expressions;

namespace LANBERO.Application.Common.Extensions;

public static class ExpressionExtension
{
    public static Expression<Func<T, bool>> Merge<T>(this Expression<Func<T, bool>> leftSide, Expression<Func<T, bool>> rightSide)
    {

        // Invoking the right lambda, rather than reusing its body, keeps its own parameter from
        // being left unbound in the merged lambda.
        var invokedExpression = Expression.Invoke(rightSide, leftSide.Parameters.Cast<Expression>());
        return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(leftSide.Body, invokedExpression), leftSide.Parameters);
    }
    public static Expression<Func<T, bool>> MergeOr<T>(this Expression<Func<T, bool>> leftSide, Expression<Func<T, bool>> rightSide)
    {
        var invokedExpression = Expression.Invoke(rightSide, leftSide.Parameters.Cast<Expression>());
        // OrElse short-circuits, so the right predicate runs only when the left one is false.
        return Expression.Lambda<Func<T, bool>>(Expression.OrElse(leftSide.Body, invokedExpression), leftSide.Parameters);
    }
}
