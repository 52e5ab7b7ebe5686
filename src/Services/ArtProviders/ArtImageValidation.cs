/*
 * Gatekeeps an artwork file. It reads and bounds the file's dimensions, then requires an external
 * ffmpeg process to decode the first frame cleanly within 15 seconds, and only then returns a
 * lowercase SHA-256 hex hash of the file. ValidateAsync admits at most two decodes at a time and
 * delegates to DecodeAsync.
 */
using System.Security.Cryptography;
using System.Diagnostics;

namespace LansaZa.Api.Services.ArtProviders;

public sealed record ArtImageInfo(int Width,int Height,string ContentHash);

public static partial class ArtImageInspector
{
    static readonly SemaphoreSlim DecodeSlots=new(2);

    static (int Width,int Height) Bound(int width,int height)
    {
        // Each side must be 1..20000 and the area at most 80,000,000 pixels. The product is taken
        // as long so 20000×20000 cannot overflow int. For example, 10000×9000 = 90,000,000 throws,
        // while 20000×4000 passes.
        if(width<1||height<1||width>20000||height>20000||(long)width*height>80_000_000)
            throw new InvalidDataException("Artwork exceeds the safe pixel/dimension limit.");
        return(width,height);
    }

    public static async Task<ArtImageInfo> ValidateAsync(string path,CancellationToken cancellation)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await DecodeSlots.WaitAsync(cancellation);
        try{return await DecodeAsync(path,cancellation);}finally{DecodeSlots.Release();}
    }

    static async Task<ArtImageInfo> DecodeAsync(string path,CancellationToken cancellation)
    {
        var (width,height)=Dimensions(path);
        var configured=Environment.GetEnvironmentVariable("LANSAZA_FFMPEG");
        // An explicit LANSAZA_FFMPEG path wins. Otherwise the first PATH directory holding the
        // binary is used, with quotes stripped from entries.
        var ffmpeg=!string.IsNullOrWhiteSpace(configured)?Path.GetFullPath(configured):(Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator)
            .Select(directory=>Path.Combine(directory.Trim('"'),OperatingSystem.IsWindows()?"ffmpeg.exe":"ffmpeg")).FirstOrDefault(File.Exists);
        if(ffmpeg==null||!File.Exists(ffmpeg))throw new InvalidDataException("Artwork decoder is not configured on this server.");
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var startInfo=new ProcessStartInfo(ffmpeg){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true};
        // ffmpeg may open only files or pipes, runs on one thread and fails on any decode error
        // via -xerror. Its single frame goes to the null muxer, so nothing is written.
        foreach(var argument in new[]{"-nostdin","-hide_banner","-v","error","-xerror","-max_alloc","268435456","-threads","1","-protocol_whitelist","file,pipe","-i",Path.GetFullPath(path),"-frames:v","1","-threads","1","-f","null","-"})startInfo.ArgumentList.Add(argument);
        using var process=Process.Start(startInfo)??throw new InvalidDataException("Artwork decoder could not start.");
        // Both pipes are drained concurrently before waiting for exit, so the child cannot stall
        // on a full pipe buffer.
        try{var error=ReadBounded(process.StandardError,timeout.Token);var output=ReadBounded(process.StandardOutput,timeout.Token);
            await process.WaitForExitAsync(timeout.Token);await Task.WhenAll(error,output);
            if(process.ExitCode!=0)throw new InvalidDataException("Artwork could not be fully decoded.");}
        catch{if(!process.HasExited)process.Kill(true);throw;}
        await using var stream=File.OpenRead(path);var hash=Convert.ToHexString(await SHA256.HashDataAsync(stream,cancellation)).ToLowerInvariant();
        return new(width,height,hash);
    }

    static async Task ReadBounded(StreamReader reader,CancellationToken cancellation)
    {
        var buffer=new char[2048];int count=0;int read;
        // This counts characters, not bytes. Passing 16384 throws, which surfaces at Task.WhenAll
        // and leads to the kill-and-rethrow path.
        while((read=await reader.ReadAsync(buffer,cancellation))>0){count+=read;if(count>16384)throw new InvalidDataException("Artwork decoder diagnostics exceeded their limit.");}
    }
}
