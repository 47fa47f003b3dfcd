namespace dorlerex.Host.Contract;

/// <summary>
/// The text handed to the compose page when it opens.
/// </summary>
/// <param name="Text">The text to show.</param>
public sealed record ComposeOpened(string? Text);

/// <summary>
/// Where a compose view is placed.
/// </summary>
/// <param name="InWindow">True when the compose view is in its own window.</param>
public sealed record ComposePlacement(bool InWindow);
