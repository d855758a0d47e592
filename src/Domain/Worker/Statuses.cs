namespace Symero.Apart.Domain.Worker;

/// <summary>
/// Review states of a Comment, stored as short.
/// </summary>
public enum Statuses : short
{
    Sent = 0
}
