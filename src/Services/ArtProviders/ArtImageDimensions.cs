using System.Buffers.Binary;

namespace LansaZa.Api.Services.ArtProviders;

public static partial class ArtImageInspector
{
    /// <summary>
    /// Width and height from a JPEG (first SOF marker), PNG (IHDR) or WebP (VP8, VP8L, VP8X) header.
    /// </summary>
    public static (int Width,int Height) Dimensions(string path)
    {
        using var stream=File.OpenRead(path);var h=new byte[64*1024];var n=stream.ReadAtLeast(h,h.Length,false);ReadOnlySpan<byte> b=h.AsSpan(0,n);
        if(n>=24&&b.StartsWith(new byte[]{0x89,0x50,0x4E,0x47,0x0D,0x0A,0x1A,0x0A})&&b.Slice(12,4).SequenceEqual("IHDR"u8))
            return Bound((int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(b[16..]),int.MaxValue),(int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(b[20..]),int.MaxValue));
        if(n>=30&&b.StartsWith("RIFF"u8)&&b.Slice(8,4).SequenceEqual("WEBP"u8))
        {
            if(b.Slice(12,4).SequenceEqual("VP8 "u8))return Bound(BinaryPrimitives.ReadUInt16LittleEndian(b[26..])&0x3FFF,BinaryPrimitives.ReadUInt16LittleEndian(b[28..])&0x3FFF);
            if(b.Slice(12,4).SequenceEqual("VP8L"u8)&&b[20]==0x2F){var bits=BinaryPrimitives.ReadUInt32LittleEndian(b[21..]);return Bound((int)(bits&0x3FFF)+1,(int)((bits>>14)&0x3FFF)+1);}
            if(b.Slice(12,4).SequenceEqual("VP8X"u8))return Bound((b[24]|b[25]<<8|b[26]<<16)+1,(b[27]|b[28]<<8|b[29]<<16)+1);
        }
        if(n>=4&&b[0]==0xFF&&b[1]==0xD8)
            // Segments are walked through the file, seeking past each one; SOF0-SOF15 hold the size, except DHT (C4), JPG (C8) and DAC (CC).
            for(var (i,s)=(2L,new byte[9]);stream.Seek(i,SeekOrigin.Begin)==i&&stream.ReadAtLeast(s,9,false)==9&&s[0]==0xFF;)
            {var marker=s[1];if(marker==0xFF){i++;continue;}
             if(marker>=0xC0&&marker<=0xCF&&marker is not(0xC4 or 0xC8 or 0xCC))return Bound(BinaryPrimitives.ReadUInt16BigEndian(s.AsSpan(7)),BinaryPrimitives.ReadUInt16BigEndian(s.AsSpan(5)));
             i+=2+BinaryPrimitives.ReadUInt16BigEndian(s.AsSpan(2));}
        throw new InvalidDataException("Artwork is not a readable JPEG, PNG or WebP image.");
    }
}
