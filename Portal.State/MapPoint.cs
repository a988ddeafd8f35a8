/*
 * Immutable two-coordinate point value with value-based equality.
 */
namespace Portal.State;

public readonly record struct MapPoint(double X, double Y);
