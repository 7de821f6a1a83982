namespace ZentaTia.GameRead;

/// <summary>One mapped <c>StageCursedCityMapContext</c> item, verbatim.</summary>
public sealed record CursedCityMapItem(
    int StageId, int RegionId, int Kind, int State, bool GrantsEclipseKey);
