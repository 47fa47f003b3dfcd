/*
 * Joins expression-tree predicates into one lambda that LINQ providers can still translate. Each
 * combinator uses ParameterSwap to replace one lambda's parameter, found by reference, with
 * another expression. The right side is then written over the left side's parameter, and a
 * selector's body becomes the argument of an outer lambda. The result always keeps a single
 * parameter, because a body that refers to a parameter of another lambda cannot be compiled or
 * translated.
 */
using System;
using System.Linq.Expressions;

namespace dorlerex.Core.Common.Data;

/// <summary>
/// Builds <see cref="Expression{TDelegate}"/> trees by rewriting one lambda's parameter into another
/// expression, so predicates can be joined with <c>&amp;&amp;</c> or <c>||</c>, chained after a
/// selector, or bound to a value produced from their owner.
/// </summary>
public static class PredicateBuilder
{
  /// <summary>Negates a predicate.</summary>
  public static Expression<Func<T, bool>> Not<T>(Expression<Func<T, bool>> predicate)
  {
    ArgumentNullException.ThrowIfNull(predicate);
    // Keeps the original parameters, because the body still refers to them.
    Expression body = Expression.Not(predicate.Body);
    return Expression.Lambda<Func<T, bool>>(body, predicate.Parameters);
  }

  /// <summary>Combines two predicates with <c>&amp;&amp;</c> over a shared parameter.</summary>
  public static Expression<Func<T, bool>> And<T>(
    Expression<Func<T, bool>> left,
    Expression<Func<T, bool>> right)
  {
    ArgumentNullException.ThrowIfNull(left);
    // Separately built lambdas have distinct parameter objects even when their names match, so the
    // right body is rewritten onto the left parameter before the two are joined.
    Expression body = Expression.AndAlso(left.Body, BodyOver(right, left.Parameters[0]));
    return Expression.Lambda<Func<T, bool>>(body, left.Parameters);
  }

  /// <summary>Combines two predicates with <c>||</c> over a shared parameter.</summary>
  public static Expression<Func<T, bool>> Or<T>(
    Expression<Func<T, bool>> left,
    Expression<Func<T, bool>> right)
  {
    // Only the left side is checked here; a null right side is caught in BodyOver.
    ArgumentNullException.ThrowIfNull(left);
    Expression body = Expression.OrElse(left.Body, BodyOver(right, left.Parameters[0]));
    return Expression.Lambda<Func<T, bool>>(body, left.Parameters);
  }

  /// <summary>
  /// Applies a lambda to whatever value another lambda picks, giving one lambda over the inner
  /// lambda's parameter.
  /// </summary>
  public static Expression<Func<T, TResult>> Compose<T, TValue, TResult>(
    Expression<Func<T, TValue>> inner,
    Expression<Func<TValue, TResult>> outer)
  {
    ArgumentNullException.ThrowIfNull(inner);
    // Example: inner x => x.Recipient and outer r => r.Active give x => x.Recipient.Active.
    Expression body = BodyOver(outer, inner.Body);
    return Expression.Lambda<Func<T, TResult>>(body, inner.Parameters);
  }

  /// <summary>
  /// Takes a template shaped as <c>(owner, value) => …</c> with its value produced by another
  /// lambda over the owner, for instance <c>(rule, mailbox) =>
  /// mailbox != null &amp;&amp; mailbox.Enabled</c> for <c>rule => rule.Recipient.ToMailbox</c>.
  /// </summary>
  public static Expression<Func<T, TResult>> Bind<T, TValue, TResult>(
    Expression<Func<T, TValue, TResult>> template,
    Expression<Func<T, TValue>> value)
  {
    ArgumentNullException.ThrowIfNull(template);
    ArgumentNullException.ThrowIfNull(value);

    ParameterExpression owner = template.Parameters[0];
    // The value lambda is moved onto the template's owner, so both refer to one parameter.
    Expression produced = new ParameterSwap(value.Parameters[0], owner).Visit(value.Body);
    // Traced on the summary example, the result is rule => rule.Recipient.ToMailbox != null &&
    // rule.Recipient.ToMailbox.Enabled. The produced expression is copied into each place the
    // value appears.
    Expression body = new ParameterSwap(template.Parameters[1], produced).Visit(template.Body);

    // Only the owner parameter is left; the value parameter no longer appears in the body.
    return Expression.Lambda<Func<T, TResult>>(body, owner);
  }

  private static Expression BodyOver<T, TResult>(Expression<Func<T, TResult>> lambda, Expression argument)
  {
    ArgumentNullException.ThrowIfNull(lambda);
    return new ParameterSwap(lambda.Parameters[0], argument).Visit(lambda.Body);
  }

  private sealed class ParameterSwap : ExpressionVisitor
  {
    private readonly ParameterExpression m_from;
    private readonly Expression m_to;

    public ParameterSwap(ParameterExpression from, Expression to)
    {
      m_from = from;
      m_to = to;
    }

    /// <summary>
    /// Parameters are matched by reference, so a nested lambda's parameter with the same name is
    /// left alone.
    /// </summary>
    protected override Expression VisitParameter(ParameterExpression node) =>
      ReferenceEquals(node, m_from) ? m_to : base.VisitParameter(node);
  }
}
