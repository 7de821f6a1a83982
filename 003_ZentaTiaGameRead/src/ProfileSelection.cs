/*
 * Reads the current account's profile choices (name, avatar, frame, featured hero, skin) from game
 * memory through one SampleGuard. It first confirms that both the user object and the social
 * wrapper carry the expected account id. It then checks the settings object's class, reads the
 * fields and verifies the sample. Only after that does it reject negative ids.
 */
namespace ZentaTia.GameRead;

internal sealed record ProfileSelection(
    long AccountId,
    string Name,
    int AvatarId,
    int? FrameId,
    int? FeaturedHeroId,
    int? SkinId)
{
    internal static ProfileSelection Read(IReadMemory memory, long slot, long expectedAccount)
    {
        var sample = new SampleGuard(memory);
        var app = Walk.ResolveApp(sample, slot).Game;
        var wrapper = Walk.UserWrapper(sample, app);
        var user = Walk.Typed(sample, wrapper + 16, "User");
        var social = Walk.Typed(sample, wrapper + 24, "SocialWrapper");
        // A non-positive expected id, or a mismatch in either object, means the slot no longer
        // holds that account, so the read stops rather than mixing two profiles.
        if (expectedAccount <= 0 || Walk.Int64(sample, user + 16) != expectedAccount ||
            Walk.Int64(sample, social + 32) != expectedAccount) throw new IOException("PROFILE_ACCOUNT_CHANGED");
        var settingsWrapper = Walk.Typed(sample, wrapper + 168, "UserGameSettingsWrapper");
        var settings = Walk.Pointer(sample, settingsWrapper + 56);
        var klass = Walk.ClassOf(sample, settings);
        // Either settings class is accepted at this pointer; any other class name makes the read
        // fail.
        if (klass is not ("UserGameSettings" or "UpdatableUserGameSettings")) throw new IOException("PROFILE_SETTINGS_UNAVAILABLE");
        var selection = new ProfileSelection(expectedAccount,
            Walk.ManagedText(sample, Walk.Pointer(sample, settings + 24), 1, 64), Walk.Int32(sample, settings + 60),
            SemanticWalk.NullableInt32(sample, settings + 144), SemanticWalk.NullableInt32(sample, settings + 128),
            SemanticWalk.NullableInt32(sample, settings + 136));
        sample.Verify();
        // The nullable ids fail only when present and negative, because `is < 0` is false for
        // null, so an unset frame, hero or skin passes.
        if (selection.AvatarId < 0 || selection.FrameId is < 0 || selection.FeaturedHeroId is < 0 || selection.SkinId is < 0)
            throw new IOException("PROFILE_SELECTION_INVALID");
        return selection;
    }
}
