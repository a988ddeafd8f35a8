/*
 * Defines quest list filters and the lowercase state strings a quest can carry, including locked,
 * which no filter matches.
 */
namespace Portal.State;

public enum QuestFilter
{
    All,
    Active,
    Available,
    Completed,
}

public static class QuestStates
{
    public const string Active = "active";
    public const string Completed = "completed";
    public const string Available = "available";
    public const string Locked = "locked";
}
