/*
 * Holds the reader's version string as a compile-time constant for callers.
 */
namespace ZentaTia.GameRead;

public static class GameReadVersion
{
    public const string ReaderVersion = "0.9.0";
}
