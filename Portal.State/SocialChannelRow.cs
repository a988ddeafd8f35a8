/*
 * Immutable row carrying a channel's name, command and description, all set once in the
 * constructor with no null checks.
 */
namespace Portal.State;

/// <summary>A single channel row.</summary>
public sealed class SocialChannelRow
{
    public SocialChannelRow(string name, string command, string description)
    {
        Name = name;
        Command = command;
        Description = description;
    }

    public string Name { get; }
    public string Command { get; }
    public string Description { get; }
}
