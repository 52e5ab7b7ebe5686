/*
 * Decides whether a request may load artwork images. It checks a registered display's bearer token
 * first, and otherwise a per-display HMAC key passed as artDisplay and artKey. It returns null to
 * allow, or a JSON error result.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace LansaZa.Api.Services.ArtProviders;

public sealed record ArtAccess(string DisplayId,string Key);
public static class ArtImageAccess
{static readonly byte[] Secret=RandomNumberGenerator.GetBytes(32);
 public static ArtAccess Create(string displayId,long revision)=>new(displayId,Convert.ToHexString(HMACSHA256.HashData(Secret,Encoding.UTF8.GetBytes($"art-only:{displayId}:{revision}"))));
 public static IResult? Authorize(HttpContext ctx,DisplayRegistry registry,ScreenPlanStore plans,string accessMode)
 {var token=RemoteAuthorization.GetToken(ctx);
  if(!string.IsNullOrEmpty(token)&&registry.TryGetByToken(token,out _,out var tokenDisplay))
    return plans.Allows(tokenDisplay.DisplayId)?RemoteAuthorization.EnforceTokenIp(accessMode,tokenDisplay,RemoteAuthorization.GetClientIpKey(ctx),token):Error(402,"This screen's slot is inactive.");
  var displayId=ctx.Request.Query["artDisplay"].ToString();var key=ctx.Request.Query["artKey"].ToString();
  // Exactly 64 hex digits are required, so FromHexString below cannot throw. Either letter case is
  // accepted, although Create emits uppercase.
  if(key.Length!=64||!key.All(char.IsAsciiHexDigit)||!registry.TryGetExisting(displayId,out var ctxDisplay)||!ctxDisplay.Pairing.IsPaired())return Error(401,"Pair with a Display to load artwork images.");
  var expected=Create(displayId,ctxDisplay.Pairing.AccessRevision).Key;
  if(!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(key),Convert.FromHexString(expected)))return Error(401,"Artwork access expired. Reconnect the Remote.");
  if(!plans.Allows(displayId))return Error(402,"This screen's slot is inactive.");
  // Outside "open" mode, the caller's IP must match the address the display was paired from.
  if(accessMode!="open"){var ip=RemoteAuthorization.GetClientIpKey(ctx);if(ip==null||!IPAddress.TryParse(ctxDisplay.PairedClientIp,out var paired)||!RemoteAuthorization.MatchesBinding(paired,ip))return Error(403,"Artwork images are restricted to the paired network/router.");}
  return null;
 }
 static IResult Error(int status,string message)=>Results.Json(new{ok=false,error=message},statusCode:status);
}
