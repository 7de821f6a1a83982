using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// One validated desktop action request (<see cref="DesktopActionCli.ParseRequest"/>). The start
/// instant is kept both as the text the request carried and as the parsed UTC value; every member
/// after the action is optional and only valid for the actions the parser admits it for.
/// </summary>
public sealed record DesktopActionRequest(
    int Pid,
    string StartedUtcText,
    DateTime StartedUtc,
    long AccountId,
    string Action,
    int? QuestId = null,
    bool? AllowEnergyReward = null,
    bool? AllowRefillReward = null,
    ClassicArenaPolicy? ArenaPolicy = null,
    string? BotSession = null,
    bool? SundayKeys = null,
    TagArenaPolicy? TagArenaPolicy = null,
    long[]? ExcludedOpponentIds = null,
    string[]? Sections = null,
    int[]? CampaignHeroIds = null,
    LiveArenaAction? LiveArenaAction = null,
    IronTwinsSquadAssignment? IronTwinsSquad = null,
    ArenaSquadAssignment? ArenaSquad = null,
    bool AccessoryUpgrade = false,
    GearAscensionApproval? GearAscension = null,
    GlyphPolicy? GlyphPolicy = null,
    WeeklyClanBossApproval? WeeklyClanBoss = null,
    BattleSquadAssignment[]? BattleSquads = null);
