/*
 * Immutable titled group of nearby player rows.
 */
using System.Collections.Generic;

namespace Portal.State;

/// <summary>A titled group of nearby players.</summary>
public sealed class SocialNearbyGroup
{
    public SocialNearbyGroup(string title, IReadOnlyList<SocialPlayerRow> rows)
    {
        Title = title;
        Rows = rows;
        // Count is fixed here, so it won't follow later changes to a mutable list behind rows.
        Count = rows.Count;
    }

    public string Title { get; }
    public IReadOnlyList<SocialPlayerRow> Rows { get; }
    public int Count { get; }
}
