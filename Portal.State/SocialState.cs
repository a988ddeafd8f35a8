/*
 * Names the social tabs and the two sort orders for who listings.
 */
namespace Portal.State;

public enum SocialTab
{
    Players,
    Messages,
    Party,
    GuildClan,
    Friends,
    IgnoreList,
    Who,
    Channels,
}

public enum WhoSortMode
{
    Name,
    Level,
}
