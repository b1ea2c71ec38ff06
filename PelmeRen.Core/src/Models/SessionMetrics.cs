/*
 * A mutable record: every property has a setter and no check, and Codec starts as an empty string
 * rather than null.
 */
namespace PelmeRen.Core.Models;

/// <summary>Once-a-second telemetry of a running stream.</summary>
public sealed record SessionMetrics
{
    public double Fps { get; set; }
    public double BitrateMbps { get; set; }
    public int LatencyMs { get; set; }
    public long FramesReceived { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string Codec { get; set; } = "";
}
