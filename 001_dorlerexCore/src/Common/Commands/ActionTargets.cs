/*
 * Picks the object an action applies to from several sources. The sources are sorted once, highest
 * Layer first; equal layers keep the order they were given in. Each read of Current asks the
 * sources in that order and stops at the first one whose Target is not null.
 */
using System.Collections.Immutable;
using dorlerex.Core.Common.Commands;

namespace dorlerex.Core.Common.Commands;

/// <summary>
/// Which object an action applies to.
///
/// The sources are ordered by <see cref="IActionTargetSource.Layer" />, the highest layer first, and the
/// first source that has a target wins.
/// </summary>
public sealed class ActionTargets
{
  /// <summary>The sources, kept sorted by <see cref="IActionTargetSource.Layer" />, the highest layer first.</summary>
  private readonly IReadOnlyList<IActionTargetSource> m_sources;

  public ActionTargets(IEnumerable<IActionTargetSource> sources)
  {
    List<IActionTargetSource> ordered = [];
    // The ordering happens here only, so a source whose Layer changes later keeps its original
    // place.
    ordered.AddRange(sources.OrderByDescending(source => source.Layer));
    m_sources = ordered.ToImmutableArray();
  }

  /// <summary>The object the action applies to, or none where no source named one.</summary>
  public IActionTarget? Current => m_sources.Select(source => source.Target).FirstOrDefault(target => target is not null);

  /// <summary>The object the action applies to, if it is of the kind asked for.</summary>
  public T? CurrentAs<T>()
    where T : class
  {
    // A target of another kind gives null here; the lookup does not go on to lower sources.
    return Current as T;
  }
}
