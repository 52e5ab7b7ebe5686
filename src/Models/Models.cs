/*
 * Data shapes for pairing, the gallery slideshow, the gallery wall layout and music playback,
 * mostly sent to and from clients. GalleryState and MusicState work out the current slide and
 * playback position from a stored start time, so callers pass the current Unix milliseconds.
 * GalleryWallDto.Parse checks a wall layout sent by a client against the accepted item ids. It
 * returns null on any invalid frame or on malformed JSON.
 */
namespace LansaZa.Api.Models;

public sealed class PairDto
{
    public bool Paired { get; set; }
    public string Code { get; set; }
    public long? CodeExpiresAtMs { get; set; }
    public long? PairedAtMs { get; set; }
    public string PairedToLabel { get; set; }
    public string Tier { get; set; } = "free";
    /// <summary>
    /// Defaults to the free-tier remote limit defined on the pairing service.
    /// </summary>
    public int MaxRemotes { get; set; } = LansaZa.Api.Services.PairingService.FreeRemotes;
    public int ConnectedRemotes { get; set; }
    public long AccessRevision { get; set; }

    public LansaZa.Api.Services.PairingService.TakeoverRequest Takeover { get; set; }
}

public sealed class GalleryState
{
    public string Mode { get; set; } = "collage";
    public string View { get; set; } = "collage";
    public string Layout { get; set; } = "collage";
    public List<GalleryItem> Items { get; set; } = new();
    public int ActiveIndex { get; set; }
    public string ActiveStreamId { get; set; }
    public bool Playing { get; set; }
    public int IntervalSeconds { get; set; } = 8;
    public long StartedAtMs { get; set; }
    public string BatchId { get; set; }
    public int ExpectedCount { get; set; }

    /// <summary>
    /// Returns the slide index at time now. While Playing is set, each whole interval elapsed since
    /// StartedAtMs advances ActiveIndex by one, wrapping over Items. The interval is clamped to
    /// 3..3600 seconds, and negative elapsed time counts as zero. Example: ActiveIndex 2, 5 items,
    /// interval 8, 20000 ms elapsed gives 20000/8000 = 2 steps, so index 4. At 40000 ms, 5 steps
    /// wrap back to index 2.
    /// </summary>
    public int IndexAt(long now)
    {
        if (Items.Count == 0) return 0;
        long elapsed = Playing ? Math.Max(0, now - StartedAtMs) / (Math.Clamp(IntervalSeconds, 3, 3600) * 1000L) : 0;
        return (int)((ActiveIndex + elapsed) % Items.Count);
    }
}

public sealed class GalleryItem
{
    public string StreamId { get; set; } = "";
    public string Filename { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public string ContentType { get; set; }
    public int Version { get; set; } = 1;
    public int? BatchIndex { get; set; }

    public GalleryItem() { }
    public GalleryItem(string streamId, string filename) { StreamId = streamId; Filename = filename; }
}

public sealed record VisualizerDto(string Preset);

public sealed record FullscreenDto(bool Requested, long? RequestedAtMs);

public sealed class GalleryItemDto
{
    public string Id { get; set; } = "";
    public string Filename { get; set; } = "";
    public string StreamId { get; set; } = "";
    public string ThumbUrl { get; set; } = "";
    public long CreatedAtMs { get; set; }
    public long? TakenAtMs { get; set; }
}

public sealed class GalleryListResponse
{
    public bool Ok { get; set; }
    public List<GalleryItemDto> Items { get; set; } = new();
}

public sealed class GallerySelectRequest
{
    public string GalleryId { get; set; } = "";
}

public sealed class GalleryWallDto
{
    public string Preset { get; set; } = "grid";
    public string Background { get; set; } = "#ddd2bf";
    public bool Enabled { get; set; }
    public string StatementId { get; set; }
    public List<WallFrameDto> Frames { get; set; } = new();

    /// <summary>
    /// Returns the deserialized wall only if every check passes, otherwise null. Property names
    /// match case-insensitively. ids is the set of frame ids the caller accepts.
    /// </summary>
    public static GalleryWallDto Parse(System.Text.Json.JsonElement payload, HashSet<string> ids)
    {
        try
        {
            var value = System.Text.Json.JsonSerializer.Deserialize<GalleryWallDto>(
                payload,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Rejects an unknown preset, an invalid background color, a missing frame list or more
            // than 40 frames.
            if (value is null || value.Preset is not ("grid" or "salon" or "spotlight" or "columns" or "custom") ||
                !PresentationDto.ValidBackgroundColor(value.Background) ||
                value.Frames is null || value.Frames.Count > 40) return null;
            var seen = new HashSet<string>();
            foreach (var frame in value.Frames)
            {
                // Each frame must name an accepted id that no earlier frame used. It needs a valid
                // non-mixed shape and finish and finite numbers. Its box must be at least 0.03 per
                // side and fit inside the unit square with 0.001 slack. Rotation must stay within
                // ±15, zoom within 1..4, pan within 0..100 and border within 2..16.
                if (frame is null || frame.Id is null || !ids.Contains(frame.Id) || !seen.Add(frame.Id) ||
                    !PresentationDto.ValidSlideshowShape(frame.Shape) || frame.Shape == "mixed" || !PresentationDto.ValidSlideshowFrame(frame.Finish) ||
                    !new[] { frame.X, frame.Y, frame.Width, frame.Height, frame.Rotation, frame.Zoom,
                        frame.PanX, frame.PanY, frame.Border }.All(double.IsFinite) ||
                    frame.X < 0 || frame.Y < 0 || frame.Width < 0.03 ||
                    frame.Height < 0.03 || frame.X + frame.Width > 1.001 ||
                    frame.Y + frame.Height > 1.001 || Math.Abs(frame.Rotation) > 15 ||
                    frame.Zoom < 1 ||
                    frame.Zoom > 4 ||
                    frame.PanX is < 0 or > 100 ||
                    frame.PanY is < 0 or > 100 ||
                    frame.Border < 2 ||
                    frame.Border > 16) return null;
            }
            // A statement frame is allowed only with the custom preset and must be one of the
            // listed frames.
            if (value.StatementId is not null && (value.Preset != "custom" || !seen.Contains(value.StatementId))) return null;
            return value;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

public sealed class WallFrameDto
{
    public string Id { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    public double Zoom { get; set; } = 1;
    public double PanX { get; set; } = 50;
    public double PanY { get; set; } = 50;
    public double Border { get; set; } = 8;
    public string Shape { get; set; } = "rectangle";
    public string Finish { get; set; } = "oak";
}

public sealed class MusicState
{
    public MusicTrack Track { get; set; }
    public bool Playing { get; set; }
    public double PositionSeconds { get; set; }
    /// <summary>
    /// The position advances with elapsed seconds since UpdatedAtMs only while playing, and
    /// negative results clamp to 0. Example: 30 s stored, playing, 2500 ms later gives 32.5.
    /// </summary>
    public double PositionAt(long now) =>
        Math.Max(0, PositionSeconds + (Playing ? Math.Max(0, now - UpdatedAtMs) / 1000.0 : 0));
    public double Volume { get; set; } = 0.7;
    /// <summary>
    /// Set at construction, and PositionAt measures elapsed time from this value.
    /// </summary>
    public long UpdatedAtMs { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public LiveMusic Live { get; set; }
    public EmbeddedMusic Embedded { get; set; }
    public long SeekRevision { get; set; }
}

public sealed record MusicTrack(string Id, string Filename, string ContentType);

public sealed class LiveMusic
{
    public string Id { get; set; } = "";
    public int SampleRate { get; set; } = 48000;
    public int Channels { get; set; } = 2;
    public string Format { get; set; } = "pcm-s16le";
    public bool HasSignal { get; set; }
    public bool ReceiverConnected { get; set; }
    public string Status { get; set; } = "waiting";
    public string OwnerMemberId { get; set; }
}

public sealed class EmbeddedMusic
{
    /// <summary>
    /// Each instance gets a new 32-hex-character id without dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Provider { get; set; } = "";
    public string Url { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Title { get; set; }
    public string Intent { get; set; } = "play";
    public long CommandRevision { get; set; } = 1;
    public string Status { get; set; } = "loading";
    public string Error { get; set; }
}
