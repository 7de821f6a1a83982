namespace ZentaTia.GameRead;

/// <summary>
/// Objective class names as the reader reports them in QuestObjectiveData.Class; callers compare
/// with nameof, so each member's name is the game's class name.
/// </summary>
public enum QuestObjectiveClass
{
    QuestCompletionByBattle,
    QuestCompletionByLoot,
    QuestCompletionByResourceGained,
}
