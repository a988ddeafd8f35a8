/*
 * Declares the map render styles and a receiver for map protocol messages, where snapshots,
 * discovered rooms, position and state payloads each have their own method.
 */
using Portal.Protocol;

namespace Portal.State;

public enum MapRenderStyle
{
    Dungeon,
    Wilderness,
    City,
    Regional,
}

public interface IMapEventSink
{
    void ApplyMapSnapshot(MapSnapshotPayload payload);
    void ApplyMapRoomDiscovered(MapRoomDiscoveredPayload payload);
    void ApplyMapPosition(MapPositionPayload payload);
    void ApplyMapState(MapStatePayload payload);
}
