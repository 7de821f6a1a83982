/*
 * Stable string codes for action gate outcomes, unavailable or flap.
 */
namespace ZentaTia.Engine;

/// <summary>Stable gate codes.</summary>
public static class ActionGateCodes
{
    public const string Unavailable = "ACTION_GATE_UNAVAILABLE";

    public const string Flap = "ACTION_GATE_FLAP";
}
