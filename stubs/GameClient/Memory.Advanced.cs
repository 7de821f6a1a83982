using System.Runtime.InteropServices;

namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// Lays the state's Forge and clan out as the readers walk them: the static Forge data under
/// SharedModelManager's StaticData (+0xD8: recipes by id at +0x10, the Relic rule at +0x18; C/
/// ForgeRecipeReader.cs) and the account's alliance under the UserWrapper (+0xF8 AllianceWrapper,
/// its +0x38 user alliance data with the clan id; G/WeeklyClanBoss.cs). The shared trunk objects
/// are taken where another section laid them and laid where none did.
/// </summary>
public sealed class AdvancedMemory(GameState state, StandInMemory memory)
{
    private NativeLayout Layout => memory.Layout;

    public void Write()
    {
        if (state.Forge is { } forge)
        {
            var staticData = memory.Field(memory.SharedStatics() + 8, "StaticData", "SharedModel.Meta.Core", 0x100);
            var data = Object("StaticForgeData", 0x20);
            Layout.Write(data + 0x10, memory.Dictionary(forge.Recipes.Select(recipe =>
            {
                var row = Object("ForgeRecipe", 0x28);
                Layout.Write(row + 0x10, recipe.Key);
                Layout.Write(row + 0x14, recipe.Key / 1000);
                Layout.Write(row + 0x18, recipe.Key % 1000);
                var price = memory.Object(memory.Class("Resources", "SharedModel.Meta.Resources"), 0x20);
                Layout.Write(price + 0x10, memory.Dictionary(recipe.Value
                    .Select(cost => (cost.Key, BitConverter.DoubleToInt64Bits(cost.Value))).ToArray()));
                Layout.Write(row + 0x20, price);
                return (recipe.Key, (long)row);
            }).ToArray()));
            var relic = Object("RelicForgeRule", 0x18);
            Layout.Write(relic + 0x10, forge.RelicSlots);
            Layout.Write(relic + 0x14, forge.RelicUnits);
            Layout.Write(data + 0x18, relic);
            Layout.Write(staticData + 0xD8, data);
        }
        nint wrapper = 0;
        if (state.WeeklyClanBoss is { } clan)
        {
            var user = memory.Object(memory.Class("UpdatableUserAllianceData", "SharedModel.Meta.Alliance"), 0xA0);
            Layout.Write(user + 0x10, (byte)1);
            Layout.Write(user + 0x18, clan.ClanId);
            wrapper = memory.Object(memory.Class("AllianceWrapper", "Client.Model"), 0x50);
            Layout.Write(wrapper + 0x38, user);
        }
        Layout.Write(memory.UserWrapper + 0xF8, wrapper);
        // The quests as the quest section laid them: UserWrapper +0x30 → +0x20 → opened states
        // (+0x10); a state's id at +0x10, its completions at +0x60, the first one's objective at +0x18.
        var states = Read(Read(Read(Read(memory.UserWrapper + 0x30) + 0x20) + 0x10) + 0x10);
        for (int i = 0; states != 0 && i < Marshal.ReadInt64(states + 0x18); i++)
        {
            var quest = Read(states + 0x20 + 8 * i);
            if (!state.QuestConditions.TryGetValue(Marshal.ReadInt32(quest + 0x10), out var conditions)) continue;
            var objective = Read(Read(Read(Read(quest + 0x60) + 0x10) + 0x20) + 0x18);
            if (objective == 0) continue;
            foreach (var (offset, value) in conditions.Ints)
            {
                Layout.Write(objective + offset, 1L);
                Layout.Write(objective + offset + 4, value);
            }
            foreach (var (offset, value) in conditions.Flags) Layout.Write(objective + offset, (short)(1 | (value ? 0x100 : 0)));
        }
    }

    private static nint Read(nint address) => address < 0x10000 ? 0 : Marshal.ReadIntPtr(address);

    private nint Object(string name, int size) => memory.Object(memory.Class(name, "SharedModel.Meta.Forge"), size);
}
