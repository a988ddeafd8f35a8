/*
 * Records backing map pickers; floor labels render Z as +3, -2 or 0.
 */
namespace Portal.State;

public sealed record MapAreaOption(string AreaId)
{
    public string DisplayName => MapAreaLabels.DisplayName(AreaId);
}

public sealed record MapFloorOption(int Z)
{
    public string DisplayName => $"Z {Z:+#;-#;0}";
}
