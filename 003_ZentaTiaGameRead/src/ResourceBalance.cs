namespace ZentaTia.GameRead;

/// <summary>
/// One resource row: runtime type id, optional localization key and amount.
/// </summary>
public sealed record ResourceBalance(int ResourceTypeId, string Name, long? Amount);
