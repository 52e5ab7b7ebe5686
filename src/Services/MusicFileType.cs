namespace LansaZa.Api.Services;

public sealed partial class MusicFileStore
{
    public const long MaxBytes = MaxFileBytes;
    /// <summary>
    /// The whole multipart request: the file plus one megabyte for boundaries and form fields.
    /// </summary>
    public const long MaxUploadRequestBytes = MaxBytes + 1024 * 1024;

    /// <summary>
    /// The stream's Content-Type, read from the saved file's header; the name is not trusted.
    /// </summary>
    private static string DetectType(string path, string filename)
    {
        var header = new byte[12];
        using (var stream = File.OpenRead(path)) stream.ReadAtLeast(header, header.Length, false);
        ReadOnlySpan<byte> h = header;
        if (h.StartsWith("ID3"u8)) return "audio/mpeg";
        // ADTS has layer bits 00 after the sync word; MPEG audio frames have a nonzero layer.
        if (h[0] == 0xFF && (h[1] & 0xF6) == 0xF0) return "audio/aac";
        if (h[0] == 0xFF && (h[1] & 0xE0) == 0xE0 && (h[1] & 0x06) != 0) return "audio/mpeg";
        if (h.StartsWith("RIFF"u8) && h.Slice(8, 4).SequenceEqual("WAVE"u8)) return "audio/wav";
        if (h.StartsWith("OggS"u8)) return "audio/ogg";
        if (h.StartsWith("fLaC"u8)) return "audio/flac";
        if (h.Slice(4, 4).SequenceEqual("ftyp"u8)) return "audio/mp4";
        if (h.StartsWith(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 })) return "audio/webm";
        throw new InvalidDataException("Unsupported audio. Use MP3, AAC, WAV, Ogg, FLAC, M4A, or WebM.");
    }
}
