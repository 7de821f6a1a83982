namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The open views as G/ArenaReader.cs ReadViews walks them: the AppViewModel singleton
/// (Client.ViewModel) → app view +0xD8 → holder +0x48 → RaidViewMaster +0x40 → List`1 of view
/// entries {key +0x10, state +0x28, context +0x30, visibility +0x38}; a context object holds its
/// payload at +0x20, whose class names the view. Each context class has one payload object
/// (<see cref="ViewContext"/>), so a family can hang its objects there. The classic and Tag arena
/// dialogs (keys 1051, 1107) are open while their sections' screens are not "bastion"; their
/// payloads reach the opponents tab, laid at the arena.* offsets of layouts/arena-manifest.json.
/// </summary>
public sealed partial class StandInMemory
{
    private const int ClassicDialogKey = 1051, TagDialogKey = 1107;
    private readonly Dictionary<string, nint> _contexts = [];
    private nint _viewMaster;

    /// <summary>The payload object (0x400 bytes) of views whose context is <paramref name="contextClass"/>.</summary>
    public nint ViewContext(string contextClass)
    {
        if (!_contexts.TryGetValue(contextClass, out var payload))
            _contexts[contextClass] = payload = Object(Class(contextClass, "Client.ViewModel"), 0x400);
        return payload;
    }

    private void WriteViews()
    {
        if (_viewMaster == 0)
        {
            var (viewModel, appView) = Singleton("AppViewModel", "Client.ViewModel", 0x100);
            var holder = Object(Class("ViewHolder", "Client.View"), 0x80);
            _viewMaster = Object(Class("RaidViewMaster", "Client.View"), 0x80);
            Layout.Write(appView + 0xD8, holder);
            Layout.Write(holder + 0x48, _viewMaster);
            Publish(viewModel, appView);
        }
        var views = _state.OpenViews.ToList();
        if (_state.ClassicArena is { Screen: not "bastion" } classic)
        {
            views.Add(new() { Key = ClassicDialogKey, Context = "ArenaDialogContext" });
            WriteArenaTab(ViewContext("ArenaDialogContext"), "ArenaClassicTabContext", classic.Opponents, classic.FreeRefresh, false);
        }
        if (_state.TagArena is { Screen: not "bastion" } tag)
        {
            views.Add(new() { Key = TagDialogKey, Context = "Arena3x3DialogContext" });
            WriteArenaTab(ViewContext("Arena3x3DialogContext"), "Arena3x3TabContext", tag.Opponents, tag.FreeRefresh, true);
        }
        var entries = views.Select(view =>
        {
            var context = Object(Class("ViewContextReference", "Client.View"), 0x240);
            Layout.Write(context + 0x20, ViewContext(view.Context));
            var entry = Object(Class("ViewEntry", "Client.View"), 0x40);
            Layout.Write(entry + 0x10, view.Key);
            Layout.Write(entry + 0x28, view.State);
            Layout.Write(entry + 0x30, context);
            Layout.Write(entry + 0x38, view.Visibility);
            return entry;
        }).ToArray();
        Layout.Write(_viewMaster + 0x40, List(entries));
    }

    /// <summary>The opponents tab at payload +0x18: free refresh (BoolProperty, value +0x21) at
    /// +0x18, the UserContextList`1 (rows List`1 at +0x78) at +0x20; a row holds its opponent at
    /// +0x18 and power/clan/name text properties (text +0x28) at +0x20/+0x28/+0x30.</summary>
    private void WriteArenaTab(nint payload, string tabClass, IReadOnlyList<ArenaOpponentState> opponents, bool? freeRefresh, bool tag)
    {
        var tab = Object(Class(tabClass, "Client.ViewModel"), 0x240);
        var flag = Object(Class("BoolProperty", "Client.ViewModel"), 0x30);
        Layout.Write(flag + 0x21, (byte)(freeRefresh == true ? 1 : freeRefresh is null ? 2 : 0));
        Layout.Write(tab + 0x18, flag);
        var rows = Object(Class("UserContextList`1", "Client.ViewModel"), 0x80);
        Layout.Write(rows + 0x78, List(opponents.Select(opponent => ArenaRow(opponent, tag)).ToArray()));
        Layout.Write(tab + 0x20, rows);
        Layout.Write(payload + 0x18, tab);
    }

    private nint ArenaRow(ArenaOpponentState state, bool tag)
    {
        var opponent = Object(Class("ArenaOpponent", "SharedModel.Meta.Arena"), 0x240);
        Layout.Write(opponent + 0x10, state.Id);
        Layout.Write(opponent + 0x18, Text(state.Name));
        Layout.Write(opponent + 0x20, state.Points);
        Layout.Write(opponent + 0x28, state.Status);
        if (tag)
            Layout.Write(opponent + 0x38, List((state.Teams ?? []).Select((types, team) => ArenaTeam(types, state.TeamPower / state.Teams!.Count + (team == 0 ? state.TeamPower % state.Teams.Count : 0))).ToArray()));
        else
            Layout.Write(opponent + 0x30, ArenaTeam(state.HeroTypeIds, state.TeamPower));
        var row = Object(Class("ArenaOpponentContext", "Client.ViewModel"), 0x240);
        Layout.Write(row + 0x18, opponent);
        Layout.Write(row + 0x20, TextProperty(state.TeamPower.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        Layout.Write(row + 0x28, TextProperty(state.Clan is null ? "" : $"[{state.Clan}]"));
        Layout.Write(row + 0x30, TextProperty(state.Name));
        return row;
    }

    /// <summary>A team: power +0x10, List`1 of HeroSlotSetup {slot +0x10, hero type +0x14} at +0x18.</summary>
    private nint ArenaTeam(IReadOnlyList<int> heroTypes, int power)
    {
        var team = Object(Class("ArenaTeam", "SharedModel.Meta.Arena"), 0x40);
        Layout.Write(team + 0x10, power);
        Layout.Write(team + 0x18, List(heroTypes.Select((type, slot) =>
        {
            var setup = Object(Class("HeroSlotSetup", "SharedModel.Meta.Heroes"), 0x20);
            Layout.Write(setup + 0x10, slot);
            Layout.Write(setup + 0x14, type);
            return setup;
        }).ToArray()));
        return team;
    }

    private nint TextProperty(string text)
    {
        var property = Object(Class("StringProperty", "Client.ViewModel"), 0x30);
        Layout.Write(property + 0x28, Text(text));
        return property;
    }
}
