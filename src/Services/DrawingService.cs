/*
 * Defines the records that describe drawing on a canvas: requests naming an operation, strokes,
 * revision-numbered events and canvas snapshots, plus an exception carrying a numeric status.
 */
using System.Text.Json;

namespace LansaZa.Api.Services;

/// <summary>
/// Omitted fields fall back to Offset 0, Width 8 and Tool "pen".
/// </summary>
public sealed record DrawingRequest(
    string Op,
    string RequestId,
    string? CanvasId = null,
    string? StrokeId = null,
    int Offset = 0,
    double[][]? Points = null,
    string? Color = null,
    double Width = 8,
    string Tool = "pen");

public sealed record DrawingStroke(string Id, string AuthorId, string Color, double Width, string Tool, double[][] Points);
public sealed record DrawingEvent(long Revision, string Op, DrawingStroke? Stroke = null, string? StrokeId = null, double[][]? Points = null, int Offset = 0, string? BackgroundColor = null);
public sealed record DrawingUpdate(string CanvasId, long Revision, string? BackgroundColor, DrawingStroke[] Strokes, DrawingEvent[] Events);
public sealed record DrawingReply(string CanvasId, long Revision);

public sealed class DrawingError : Exception
{
    /// <summary>
    /// The thrower chooses Status; it is stored beside the message.
    /// </summary>
    public DrawingError(int status, string message) : base(message) => Status = status;
    public int Status { get; }
}
