/*
 * Fetches JSON metadata from allow-listed HTTPS hosts. Connections open only to resolved addresses
 * that pass PublicAddress. Each instance serializes its requests through one semaphore, so the
 * shared _next timestamp spaces calls and absorbs Retry-After backoff. JsonAsync follows same-host
 * redirects by hand, retries transient failures up to three times, and caps both the body size and
 * the JSON depth.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
namespace LansaZa.Api.Services.ArtProviders;

public sealed class ArtProviderHttp:IDisposable
{readonly HttpClient _client;readonly HashSet<string> _hosts;readonly TimeSpan _spacing;readonly SemaphoreSlim _lane=new(1);DateTimeOffset _next;const int MaxJsonBytes=8*1024*1024;
 /// <summary>
 /// With an injected handler, spacing is dropped and the client does not dispose that handler. Host
 /// matching ignores case.
 /// </summary>
 public ArtProviderHttp(IEnumerable<string> hosts,TimeSpan spacing,HttpMessageHandler? handler=null){_hosts=hosts.ToHashSet(StringComparer.OrdinalIgnoreCase);_spacing=handler==null?spacing:TimeSpan.Zero;
  _client=new HttpClient(handler??PublicHandler(),handler==null){Timeout=TimeSpan.FromSeconds(25)};_client.DefaultRequestHeaders.UserAgent.ParseAdd("LansaZa/1.20 (+https://art-client.example)");_client.DefaultRequestHeaders.TryAddWithoutValidation("AIC-User-Agent","LansaZa (https://art-client.example)");}
 public static bool PublicAddress(IPAddress address)
 {if(address.IsIPv4MappedToIPv6)address=address.MapToIPv4();
  if(IPAddress.IsLoopback(address)||address.Equals(IPAddress.Any)||address.Equals(IPAddress.IPv6Any))return false;
  if(address.AddressFamily==AddressFamily.InterNetwork){var b=address.GetAddressBytes();
   bool isPrivate=b[0]==0||b[0]==10||b[0]==127||(b[0]==172&&b[1]>=16&&b[1]<=31)||(b[0]==192&&b[1]==168)||(b[0]==169&&b[1]==254)||(b[0]==100&&b[1]>=64&&b[1]<=127);
   bool isSpecial=isPrivate||b[0]>=224||(b[0]==192&&b[1]==0)||(b[0]==198&&(b[1]==18||b[1]==19))||(b[0]==198&&b[1]==51&&b[2]==100)||(b[0]==203&&b[1]==0&&b[2]==113);
   return !isSpecial;
  }
  var bytes=address.GetAddressBytes();
  // Only 2000::/3 global unicast passes. Unique-local fc00::/7, 2002::/16, 2001:0::/32 and
  // addresses whose second to fourth bytes are 01:0d:b8 are excluded.
  return address.AddressFamily==AddressFamily.InterNetworkV6&&!address.IsIPv6LinkLocal&&!address.IsIPv6Multicast&&(bytes[0]&0xfe)!=0xfc&&(bytes[0]&0xe0)==0x20&&!(bytes[0]==0x20&&bytes[1]==0x02)&&
   !(bytes[0]==0x20&&bytes[1]==0x01&&bytes[2]==0&&bytes[3]==0)&&!(bytes[1]==0x01&&bytes[2]==0x0d&&bytes[3]==0xb8);
 }
 public static SocketsHttpHandler PublicHandler()=>new(){AllowAutoRedirect=false,UseCookies=false,AutomaticDecompression=DecompressionMethods.All,ConnectTimeout=TimeSpan.FromSeconds(10),
  PooledConnectionLifetime=TimeSpan.FromMinutes(3),ConnectCallback=async(context,cancellation)=>{
   var resolved=await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host,cancellation);
   // One non-public answer rejects the whole host. Addresses are tried in order, and a
   // SocketException moves on to the next one. Because the socket targets the checked address, no
   // second lookup can change it.
   if(resolved.Length==0||resolved.Any(a=>!PublicAddress(a)))throw new HttpRequestException("Art source DNS did not resolve to public addresses.");
   foreach(var address in resolved)
   {var socket=new Socket(address.AddressFamily,SocketType.Stream,ProtocolType.Tcp){NoDelay=true};
    try{await socket.ConnectAsync(address,context.DnsEndPoint.Port,cancellation);return new NetworkStream(socket,true);}catch(SocketException){socket.Dispose();}catch{socket.Dispose();throw;}
   }
   throw new HttpRequestException("Art source could not be connected.");
  }};

 public async Task<JsonDocument> JsonAsync(string address,CancellationToken cancellation,string? apiKey=null)
 {using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);timeout.CancelAfter(TimeSpan.FromSeconds(45));cancellation=timeout.Token;var uri=new Uri(address);await _lane.WaitAsync(cancellation);
  try{for(var attempt=0;attempt<3;attempt++){var delay=_next-DateTimeOffset.UtcNow;if(delay>TimeSpan.Zero)await Task.Delay(delay,cancellation);_next=DateTimeOffset.UtcNow+_spacing;
   // The origin is rechecked on every hop, so a redirect cannot leave https, port 443 or the allow
   // list. Four hops without a final response fall through to the next attempt.
   for(var hop=0;hop<4;hop++){if(uri.Scheme!="https"||uri.Port!=443||uri.UserInfo.Length>0||!_hosts.Contains(uri.IdnHost))throw new InvalidDataException("Art metadata origin is not allowed.");
    using var request=new HttpRequestMessage(HttpMethod.Get,uri);if(apiKey!=null)request.Headers.Add("X-Api-Key",apiKey);
    HttpResponseMessage response;try{response=await _client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation);}
    catch(HttpRequestException) when(attempt<2){_next=DateTimeOffset.UtcNow+TimeSpan.FromSeconds(attempt+1);break;}
    using(response)
    {var status=(int)response.StatusCode;if(status>=300&&status<400&&response.Headers.Location is {} location){var next=location.IsAbsoluteUri?location:new Uri(uri,location);if(next.IdnHost!=uri.IdnHost)throw new InvalidDataException("Art metadata redirected to another origin.");uri=next;continue;}
     if(response.StatusCode==HttpStatusCode.TooManyRequests||(int)response.StatusCode>=500)
     {var wait=response.Headers.RetryAfter?.Delta??(response.Headers.RetryAfter?.Date-DateTimeOffset.UtcNow)??TimeSpan.FromSeconds(1+attempt);
      if(attempt==2||wait>TimeSpan.FromSeconds(8))throw new HttpRequestException("Museum is busy; retry later.",null,response.StatusCode);
      var next=DateTimeOffset.UtcNow+(wait<TimeSpan.Zero?TimeSpan.Zero:wait);if(next>_next)_next=next;break;
     }
     response.EnsureSuccessStatusCode();
     // A missing Content-Length passes this check, and the copy loop below still enforces the 8
     // MiB cap.
     if(response.Content.Headers.ContentLength>MaxJsonBytes||response.Content.Headers.ContentType?.MediaType is not("application/json"or"application/ld+json"))throw new InvalidDataException("Museum did not return bounded JSON metadata.");
     await using var input=await response.Content.ReadAsStreamAsync(cancellation);using var output=new MemoryStream();var buffer=new byte[32768];int count;
     while((count=await input.ReadAsync(buffer,cancellation))>0){if(output.Length+count>MaxJsonBytes)throw new InvalidDataException("Museum metadata response is too large.");await output.WriteAsync(buffer.AsMemory(0,count),cancellation);}
     return JsonDocument.Parse(output.ToArray(),new JsonDocumentOptions{MaxDepth=48});
    }}}
   // This is reached when the last attempt neither returns nor throws, as when redirects exhaust
   // all hops.
   throw new HttpRequestException("Museum response could not be loaded.");
  }finally{_lane.Release();}
 }
 public void Dispose(){_client.Dispose();_lane.Dispose();}
}
