namespace ZentaTia.Engine;

/// <summary>An arena opponent row's game status {None 0, Defeated 1, Won 2}.</summary>
public static class ArenaStatus
{
    /// <summary>Not fought yet, so still attackable.</summary>
    public const int Alive = 0;
}
