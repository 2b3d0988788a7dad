namespace vEdition.Core.Models;

public enum MouseEventKind { Move, LeftDown, LeftUp, RightDown, RightUp }

/// <summary>
/// One recorded mouse event: ms since recording started, pixels on the recorded monitor.
/// </summary>
public record MouseEvent(long TimeMs, int X, int Y, MouseEventKind Kind)
{
    public bool IsClick => Kind is MouseEventKind.LeftDown or MouseEventKind.RightDown;
}
