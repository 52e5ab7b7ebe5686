/*
 * Tracks one display's presence and serves the home page and app downloads. DisplayPresence keeps
 * its fields under one lock: Seen records each contact, Update and RestoreName set details, and
 * Snapshot shows the display only if seen within 60 seconds from an acceptable address.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace LansaZa.Api.Services;

public sealed class DisplayPresence(TimeProvider? clock = null)
{
  public static readonly TimeSpan OnlineLifetime = TimeSpan.FromSeconds(60);

  private readonly TimeProvider _clock = clock ?? TimeProvider.System;
  private readonly object _gate = new();
  public string Id { get; } = Guid.NewGuid().ToString("N");
  private string? _name, _ip;
  private DateTimeOffset? _lastSeen;
  private bool? _phoneAudioSupported;
  public bool? PhoneAudioSupported { get { lock (_gate) return _phoneAudioSupported; } }
  public string Name
  {
    // Without a stored name, the fallback uses the first four characters of Id in upper case.
    get { lock (_gate) return _name ?? $"LansaZa display · {Id[..4].ToUpperInvariant()}"; }
  }

  public void RestoreName(string name)
  {
    // Sets the name only when none is stored, never replacing one already given.
    lock (_gate) _name ??= name;
  }

  public void Seen(string ip)
  {
    lock (_gate)
    { _ip = ip; _lastSeen = _clock.GetUtcNow(); }
  }

  public void Update(string? name, bool? phoneAudioSupported = null)
  {
    lock (_gate)
    {
      if (name != null) _name = name;
      if (phoneAudioSupported != null) _phoneAudioSupported = phoneAudioSupported;
    }
  }

  public NearbyDisplay? Snapshot(bool paired, IPAddress? routerPeer = null)
  {
    lock (_gate)
    {
      if (_lastSeen == null || _clock.GetUtcNow() - _lastSeen > OnlineLifetime ||
        !IPAddress.TryParse(_ip, out var ip)) return null;
      // Mapped IPv4 addresses are unwrapped on both sides so the equality check below compares
      // like with like.
      if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
      if (routerPeer?.IsIPv4MappedToIPv6 == true) routerPeer = routerPeer.MapToIPv4();
      // With no router peer the display address must count as private; with one, both addresses
      // must count as public and be equal.
      if (routerPeer == null
        ? !RemoteAuthorization.IsPrivateIp(ip)
        : RemoteAuthorization.IsPrivateIp(routerPeer) ||
          RemoteAuthorization.IsPrivateIp(ip) || !ip.Equals(routerPeer)) return null;
      // Phone audio is offered only when support was reported as true; null or false gives
      // "unsupported".
      return new(Id, _name ?? $"LansaZa display · {Id[..4].ToUpperInvariant()}", paired,
        new(_phoneAudioSupported == true ? "requires-activation" : "unsupported"));
    }
  }

  public static bool IsValidName(string value) => value.Length is >= 1 and <= 60 && !value.Any(char.IsControl);
}

public sealed record DisplayCapabilities(string PhoneAudio, string SpotifyConnect = "unsupported",
  string Airplay = "unsupported", string GoogleCast = "unsupported");

/// <summary>
/// Serves the home web page from the wwwroot folder shipped beside the server. Only files that
/// exist there are answered, so /api/* and /health always reach their endpoints.
/// </summary>
public static class HomeWeb
{
  public static void UseHomeWeb(WebApplication app, string accessMode)
  {
    var files = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "wwwroot"));
    // Registered before static files because it only rewrites a folder request to its index file,
    // which static files then serves.
    app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
    app.UseStaticFiles(new StaticFileOptions { FileProvider = files });
  }
}

/// <summary>
/// App downloads by file name from the downloads folder beside the server; paths are refused.
/// </summary>
public static class HomeDownloads
{
  public static void Map(WebApplication app) => app.MapGet("/downloads/{file}", (string file) =>
  {
    var path = Path.Combine(AppContext.BaseDirectory, "downloads", file);
    // Rejects names with directory parts, names starting with a dot and missing files.
    if (file != Path.GetFileName(file) || file.StartsWith('.') || !File.Exists(path)) return Results.NotFound();
    return Results.File(path, new FileExtensionContentTypeProvider().TryGetContentType(file, out var type) ? type : "application/octet-stream", file);
  });
}
