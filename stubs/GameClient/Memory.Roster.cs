namespace ZentaTia.Stubs.GameClient;

/// <summary>
/// The owned heroes as G/RosterReader.cs walks them, at the roster.* offsets of
/// layouts/arena-manifest.json (the offsets G/OwnedRosterReader.cs pins for Raid 1.200):
/// UserWrapper +0x28 → HeroesWrapper +0x88 → UpdatableHeroData {last hero id +0x10, heroById
/// Dictionary`2 +0x18} → Hero {id +0x18, type +0x1C, grade +0x20, level +0x24, locked +0x34, in
/// storage +0x35, in bathhouse +0x36, marker +0x58}.
/// </summary>
public sealed partial class StandInMemory
{
    private nint _heroData;

    private void WriteRoster()
    {
        if (_heroData == 0)
        {
            var wrapper = Object(Class("HeroesWrapper", "Client.Model"), 0x100);
            _heroData = Object(Class("UpdatableHeroData", "SharedModel.Meta.Heroes"), 0x100);
            Layout.Write(wrapper + 0x88, _heroData);
            Layout.Write(UserWrapper + 0x28, wrapper);
        }
        var heroes = _state.Roster;
        Layout.Write(_heroData + 0x10, heroes.Count == 0 ? 0 : heroes.Max(hero => hero.Id));
        Layout.Write(_heroData + 0x18, Dictionary(heroes.Select(hero => (hero.Id, (long)Hero(hero))).ToArray()));
    }

    private nint Hero(RosterHeroState state)
    {
        var hero = Object(Class("Hero", "SharedModel.Meta.Heroes"), 0x60);
        Layout.Write(hero + 0x18, state.Id);
        Layout.Write(hero + 0x1C, state.TypeId);
        Layout.Write(hero + 0x20, state.Grade);
        Layout.Write(hero + 0x24, state.Level);
        Layout.Write(hero + 0x34, state.Locked);
        Layout.Write(hero + 0x35, state.InStorage);
        Layout.Write(hero + 0x36, state.InBathhouse);
        Layout.Write(hero + 0x58, state.Marker);
        return hero;
    }
}
