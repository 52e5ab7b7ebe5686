/*
 * Defines the data the display keeps and sends: a DisplayState that gathers playback,
 * presentation, art, drawing, pairing and operation state, plus validators that accept only listed
 * strings, exact #RRGGBB colours and bounded numbers. ArtFocusDto.Parse turns a JSON body into a
 * checked focus override or null. ArtLabelStyle.Valid reuses PresentationDto's colour check.
 * ArtState.SetAppearance copies a request into the art state, clamping or defaulting each field on
 * the way. IndexAt works out which artwork is showing at a given moment from the stored start
 * point and interval.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LansaZa.Api.Services;
using LansaZa.Api.Services.ArtProviders;

namespace LansaZa.Api.Models;

/// <summary>
/// Per-item view override: a normalized Source-Rect center (0–100) plus a zoom (1–4).
/// <see cref="Automatic"/> marks an automatically suggested view.
/// </summary>
public sealed record ArtFocusDto(string WorkId, double Zoom, double CenterX, double CenterY, bool Automatic = false)
{
// NaN/Infinity deserialize as doubles then fail Valid.
public bool Valid() =>
    !string.IsNullOrWhiteSpace(WorkId)
    && WorkId.Length <= 200
    && new[] { Zoom, CenterX, CenterY }.All(double.IsFinite)
    && Zoom is >= 1 and <= 4
    && CenterX is >= 0 and <= 100
    && CenterY is >= 0 and <= 100;

/// <summary>
/// Returns null instead of throwing, both for malformed JSON (caught JsonException) and for values
/// that fail Valid, so callers need only one null check. Property names match case-insensitively,
/// so "zoom" and "Zoom" bind alike.
/// </summary>
public static ArtFocusDto? Parse(JsonElement body)
{
    try
    {
        var parsed = JsonSerializer.Deserialize<ArtFocusDto>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // Deserialize yields null when the body is the JSON literal null, so that case also falls
        // through to null here.
        return parsed is not null && parsed.Valid() ? parsed : null;
    }
    catch (JsonException)
    {
        return null;
    }
}
}

/// <summary>
/// Per-item label style: backing material, colours, font and layout of the caption plaque.
/// </summary>
public sealed class ArtLabelStyle
{
/// <summary>wood grain / solid background swatch.</summary>
public string Material { get; set; } = "wood";
/// <summary>
/// All defaults satisfy Valid, so a freshly constructed style passes without edits.
/// </summary>
public string BackgroundColor { get; set; } = "#d5bf9b";
public string TextColor { get; set; } = "#34291c";
public string BorderColor { get; set; } = "#b49b75";
/// <summary>serif / sans / mono.</summary>
public string Font { get; set; } = "serif";
/// <summary>Relative font size, 65..150.</summary>
public int Size { get; set; } = 85;
/// <summary>
/// Valid accepts Opacity from 30 to 100 and Grain from 0 to 100.
/// </summary>
public int Opacity { get; set; } = 94;
public int Grain { get; set; } = 45;
/// <summary>Corner radius px, 0..16.</summary>
public int Radius { get; set; } = 3;
/// <summary>Offset from the wall corner, px, 4..36.</summary>
public int Inset { get; set; } = 10;
/// <summary>Backing width %, 18..42.</summary>
public int Width { get; set; } = 28;
/// <summary>Render the artist line.</summary>
public bool ShowArtist { get; set; } = true;
/// <summary>
/// Defaults to false, while ShowArtist defaults to true; Valid checks neither flag.
/// </summary>
public bool ShowDate { get; set; }

/// <summary>
/// Text and border colours go through the same #RRGGBB check as the background, so named colours,
/// #RGB shorthand, an alpha channel or null all fail.
/// </summary>
public bool Valid() =>
    (Material is "wood" or "solid")
    && Font is "serif" or "sans" or "mono"
    && PresentationDto.ValidBackgroundColor(BackgroundColor)
    && PresentationDto.ValidBackgroundColor(TextColor)
    && PresentationDto.ValidBackgroundColor(BorderColor)
    && Size is >= 65 and <= 150
    && Opacity is >= 30 and <= 100
    && Grain is >= 0 and <= 100
    && Radius is >= 0 and <= 16
    && Inset is >= 4 and <= 36
    && Width is >= 18 and <= 42;
}

/// <summary>
/// The positional values are fixed when the operation is created, while the phase, progress and
/// timing fields below change as it advances.
/// </summary>
public sealed record DisplayOperationDto(
    string Id,
    string Kind,
    string TargetId,
    int Version,
    string MemberId,
    long PairRevision,
    long RequestedAtMs)
{
    /// <summary>
    /// A new operation starts in phase "accepted" with progress 0.08 rather than 0.
    /// </summary>
    public string Phase { get; set; } = "accepted";
    public double Progress { get; set; } = 0.08;
    public long? PublishedAtMs { get; set; }
    public long? DisplayedAtMs { get; set; }
    public long ApiDurationMs { get; set; }
    public double? DisplayElapsedMs { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// JsonIgnore keeps this out of serialized output, so it is held only in memory.
    /// </summary>
    [JsonIgnore] public string? PreviousVisual { get; set; }
}

/// <summary>
/// The Display's whole state as one mutable object; every property starts with a default, so a new
/// instance is complete without setup.
/// </summary>
public sealed class DisplayState
{
    public string ScreenName { get; set; } = "LansaZa Display";
    public PlaybackDto Playback { get; set; } = new();
    public PresentationDto Presentation { get; set; } = new();
    public MusicState Music { get; set; } = new();
    public DrawingDto Drawing { get; set; } = new();
    public ViewportDto Viewport { get; set; } = new(1920, 1080);
    public Dictionary<string, GalleryWallDto> GalleryWalls { get; set; } = new();
    public long LastUpdatedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public string Mode { get; set; } = "idle";
    public PairDto Pair { get; set; } = new();
    public DisplayCurrent Current { get; set; } = new(null, null);
    public long UpdatedAtMs { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public VisualizerDto Visualizer { get; set; } = new("winamp");
    public FullscreenDto Fullscreen { get; set; } = new(false, null);
    public ArtAccess? ArtAccess { get; set; }
    public long Revision { get; set; }
    public DisplayOperationDto? DisplayOperation { get; set; }
    public long MediaRemovalRevision { get; set; }
    public ArtState? Art { get; set; }
    /// <summary>
    /// These four flags have no setter and always read true.
    /// </summary>
    public bool ArtLabelStyles => true;
    public bool ArtFocalZoom => true;
    public bool ArtFocusControl => true;
    public bool GalleryWallSupported => true;
    public LastCommand? LastCommand { get; set; }
    public GalleryState? Gallery { get; set; }
}

public sealed class DrawingDto
{
    public bool Available => true;
    public string? CanvasId { get; set; }
    public string BackgroundColor { get; set; } = "#f4f2ed";
}

/// <summary>
/// The Display's last foreground action and when it was accepted.
/// </summary>
public sealed class LastCommand
{
    public string Type { get; set; } = "";
    public long AtMs { get; set; }
    public LastCommand() { }
    public LastCommand(string type, long atMs) { Type = type; AtMs = atMs; }
}

/// <summary>The image currently shown on the display.</summary>
public sealed record DisplayCurrent(string? ImageStreamId, string? ImageFilename, int ImageVersion = 1, string? ContentType = null);

public sealed class PresentationDto
{
public string Fit { get; set; } = "fit";
public string BackgroundColor { get; set; } = "#070807";
public PhotoViewDto PhotoView { get; set; } = new();
    public string SlideshowStyle { get; set; } = "classic";
    public string SlideshowFrame { get; set; } = "white";
    public string SlideshowShape { get; set; } = "rectangle";
    public string SlideshowBackground { get; set; } = "colorful";
    public static bool ValidSlideshowStyle(string? value) => value is "classic" or "dynamic";
    public static bool ValidSlideshowFrame(string? value) => value is "white" or "oak" or "black" or "gold" or "none";
    public static bool ValidSlideshowShape(string? value) => value is "rectangle" or "rounded" or "oval" or "arch" or "scalloped" or "mixed";
    public static bool ValidSlideshowBackground(string? value) => value is "colorful" or "sunset" or "forest" or "custom";
    // Wire value for a colour: exactly `#RRGGBB`.
    public static bool ValidBackgroundColor(string? value) =>
        value is { Length: 7 } && value[0] == '#'
        && value.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF".AsSpan()) < 0;
    /// <summary>
    /// "focal" is an accepted fit here and is also what SetAppearance checks art fits against.
    /// </summary>
    public static bool ValidFit(string? value) => value is "fit" or "fill" or "stretch" or "extend" or "focal";
}

/// <summary>
/// Defaults to no zoom with the centre at 50, 50.
/// </summary>
public sealed class PhotoViewDto
{
    public string StreamId { get; set; } = "";
    public double Zoom { get; set; } = 1;
    public double CenterX { get; set; } = 50;
    public double CenterY { get; set; } = 50;
}

/// <summary>Display art-surface state.</summary>
public sealed class ArtState
{
public List<ArtWork> Items { get; set; } = [];
public int ActiveIndex { get; set; }
public long StartedAtMs { get; set; }
public bool Playing { get; set; }
public int IntervalSeconds { get; set; } = 60;
public ArtLabelStyle LabelStyle { get; set; } = new();
    public bool ShowCaption { get; set; }
    public string? BackgroundColor { get; set; }
public int MatWidth { get; set; }
public int Warmth { get; set; }
    /// <summary>
    /// When paused, the result is ActiveIndex modulo the count; an empty list gives 0. When
    /// playing, whole elapsed intervals are added, with the interval clamped to 5..3600 s and a
    /// start time in the future counted as 0 elapsed. Example: 3 items, ActiveIndex 2, StartedAtMs
    /// 0, now 150000, interval 60 gives 150000 / 60000 = 2, then (2 + 2) % 3 = 1.
    /// </summary>
    public int IndexAt(long now) =>
        Items.Count == 0 ? 0
        : (int)((ActiveIndex + (Playing ? Math.Max(0, now - StartedAtMs) / (Math.Clamp(IntervalSeconds, 5, 3600) * 1000L) : 0)) % Items.Count);
    /// <summary>
    /// Every field is overwritten except LabelStyle, which a null request value leaves unchanged.
    /// Unknown Mat, Frame and Fit values fall back to ivory, oak and fit. Numbers are clamped, so
    /// Brightness 0 becomes 50 and MatWidth 20 becomes 14. BackgroundColor is only lowercased, not
    /// checked, and a null request value clears it.
    /// </summary>
    public void SetAppearance(ArtRequest request)
    {
        if (request.LabelStyle is not null) LabelStyle = request.LabelStyle;
        Mat = request.Mat is "black" or "white" or "linen" ? request.Mat! : "ivory";
        BackgroundColor = request.BackgroundColor?.ToLowerInvariant();
        Frame = request.Frame is "walnut" or "black" or "white" or "none" ? request.Frame! : "oak";
        MatWidth = Math.Clamp(request.MatWidth, 0, 14);
        Brightness = Math.Clamp(request.Brightness, 50, 100);
        Warmth = Math.Clamp(request.Warmth, 0, 30);
        Fit = PresentationDto.ValidFit(request.Fit) ? request.Fit! : "fit";
    }
    public string Mat { get; set; } = "ivory";
    public string Frame { get; set; } = "oak";
    public string Fit { get; set; } = "fit";
    public int Brightness { get; set; } = 100;
    public Dictionary<string, ArtFocusDto> FocusViews { get; set; } = new();
}

public sealed class PlaybackDto
{
/// <summary>
/// Playback starts muted and looping.
/// </summary>
public bool Muted { get; set; } = true;
public bool Paused { get; set; }
public bool Loop { get; set; } = true;
    public double Position { get; set; }
    public long SeekRevision { get; set; }
}
