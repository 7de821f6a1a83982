namespace ZentaTia.GameRead;

/// <summary>Values of an open view's Visibility field.</summary>
internal static class ContextVisibility
{
    public const int Visible = 1;
}
