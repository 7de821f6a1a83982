using System.Text.Json;
using ZentaTia.Engine;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The one-quest commands: quest_preflight walks the claim receiver (a periodic quest row's item
/// context) for a quest of the state and changes nothing; quest_claim walks it too, needs the
/// action gate's quest_claim capability enabled and a completed row whose prize is not given, then
/// gives the prize: PrizeGiven turns true, the prize lands in the account and the memory follows.
/// </summary>
public sealed class QuestCommands(GameState state)
{
    /// <summary>The action capability the claim entry runs under (QuestClaimEntries).</summary>
    private const string Capability = "quest_claim";

    private const string Receiver = "PeriodicQuestItemContext";

    public static void Register(CommandTable table, GameState state)
    {
        var commands = new QuestCommands(state);
        table.Add("quest_preflight", (id, payload) => Reply(id, commands.Walk("quest_preflight", payload).Id));
        table.Add("quest_claim", commands.Claim);
    }

    private byte[] Claim(long id, JsonElement payload)
    {
        var quest = Walk("quest_claim", payload);
        var element = ErrorMessages.Element("method", Receiver, "ClaimReward", "");
        if (state.Actions.FirstOrDefault(action => action.Capability == Capability) is not { } capability)
            throw new Refusal("ELEMENT_NOT_ACTIONABLE",
                ErrorMessages.ElementNotActionable(element, ErrorMessages.ElementReasons.OutsideGateSet));
        if (!capability.Enabled)
            throw new Refusal("CAPABILITY_DISABLED", ErrorMessages.CapabilityDisabled(Capability, element));
        // The game's claim throws for a row that is not completed or already paid out.
        if (quest.StateId != 30 || quest.PrizeGiven)
            throw new Refusal("INVOCATION_FAILED", ErrorMessages.InvocationFailed("ClaimReward", Receiver));
        quest.PrizeGiven = true;
        foreach (var (resource, amount) in quest.Prize)
            state.Account.Resources[resource] = state.Account.Resources.GetValueOrDefault(resource) + amount;
        state.Memory.Refresh();
        return Reply(id, quest.Id);
    }

    /// <summary>The receiver walk: the quest must be an opened row, and a periodic one (category 3),
    /// whose item context is the receiver.</summary>
    private QuestState Walk(string cmd, JsonElement payload)
    {
        if (!payload.TryGetProperty("questId", out var value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out var questId) || questId < 1)
            throw new Refusal("PAYLOAD_INVALID", ErrorMessages.PayloadInvalid(cmd, "member 'questId' is not an integer in 1..2147483647"));
        var quest = state.Quests.FirstOrDefault(candidate => candidate.Id == questId)
            ?? throw new Refusal("QUEST_RECEIVER_UNRESOLVED",
                $"Quest {questId} is not among the account's {state.Quests.Count} opened quests, so no {Receiver} holds it; nothing was invoked.");
        if (quest.CategoryId != 3)
            throw new Refusal("QUEST_RECEIVER_MISMATCH",
                $"Quest {questId} is of category {quest.CategoryId}, not a periodic quest, so {Receiver} is not its receiver; nothing was invoked.");
        return quest;
    }

    private static byte[] Reply(long id, int questId) => CommandTable.Success(id, writer => writer.WriteNumber("questId", questId));
}
