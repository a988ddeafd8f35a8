/*
 * Lists the chat channels, including room title and description lines.
 */
namespace Portal.State;

public enum ChatChannel
{
    System,
    Command,
    Party,
    Tell,
    Whisper,
    RoomTitle,
    RoomDescription,
    Broadcast,
}
