/*
 * Picks a map render style by keyword matching on lowercased text. When the current room resolves,
 * its city flag, markers, area type, district name and zone, plus the area id, are tested in the
 * order city, dungeon, wilderness, regional. If there is no room, or nothing matches, only the
 * area id is tested in that same order, falling back to Dungeon.
 */
using System;
using System.Linq;

namespace Portal.State;

public static class MapStyleSelector
{
    public static MapRenderStyle Select(MapState state, MapAreaOption selectedArea)
    {
        // The state's current area takes precedence over the selected option. With neither, the id
        // is empty and no keyword can match.
        var areaId = (state.CurrentAreaId ?? selectedArea?.AreaId ?? string.Empty).ToLowerInvariant();
        if (state.TryGetRoom(state.CurrentRoomId ?? string.Empty, out var room))
        {
            var areaType = (room.AreaType ?? string.Empty).ToLowerInvariant();
            var zone = (room.Zone ?? string.Empty).ToLowerInvariant();
            var markers = room.Markers ?? Array.Empty<string>();
            if (room.IsCity || markers.Any(m => string.Equals(m, "city", StringComparison.OrdinalIgnoreCase)) || areaType.Contains("city") || (room.DistrictName ?? string.Empty).ToLowerInvariant().Contains("city"))
            {
                return MapRenderStyle.City;
            }

            if (areaType.Contains("dungeon") || areaType.Contains("cave") || areaType.Contains("crypt") || areaType.Contains("catacomb") || areaId.Contains("dungeon") || areaId.Contains("cave"))
            {
                return MapRenderStyle.Dungeon;
            }

            if (areaType.Contains("wilderness") || areaType.Contains("forest") || areaType.Contains("terrain") || zone.Contains("forest") || zone.Contains("desert") || zone.Contains("shore") || zone.Contains("wilderness") || areaId.Contains("wilderness") || areaId.Contains("forest"))
            {
                return MapRenderStyle.Wilderness;
            }

            if (areaType.Contains("regional") || areaType.Contains("overview") || areaId.Contains("region") || areaId.Contains("realm") || areaId.Contains("world"))
            {
                return MapRenderStyle.Regional;
            }
        }

        // Reached only if no room rule matched, so a room typed "cave" in area "city-sewers"
        // already returned Dungeon above.
        if (areaId.Contains("city"))
        {
            return MapRenderStyle.City;
        }

        if (areaId.Contains("dungeon") || areaId.Contains("cave"))
        {
            return MapRenderStyle.Dungeon;
        }

        if (areaId.Contains("wilderness") || areaId.Contains("forest"))
        {
            return MapRenderStyle.Wilderness;
        }

        if (areaId.Contains("region") || areaId.Contains("realm") || areaId.Contains("world"))
        {
            return MapRenderStyle.Regional;
        }

        // Unmatched or empty input defaults to Dungeon.
        return MapRenderStyle.Dungeon;
    }
}
