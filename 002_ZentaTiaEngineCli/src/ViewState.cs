namespace ZentaTia.Engine.Cli;

/// <summary>The view-state value of an open view as the snapshot reports it (ViewIdentity.State).</summary>
internal static class ViewState
{
    internal const int Visible = 1;
}

/// <summary>The visibility value of an open view as the snapshot reports it (ViewIdentity.Visibility).</summary>
internal static class ViewVisibility
{
    internal const int Visible = 1;
}
