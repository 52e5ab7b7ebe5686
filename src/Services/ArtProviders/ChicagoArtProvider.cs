using System.Linq;
using System.Text.Json;
namespace LansaZa.Api.Services.ArtProviders;
public sealed class ChicagoArtProvider : IArtProvider, IDisposable {
 private readonly ArtProviderHttp _http; private const string Fields="id,title,artist_title,date_display,date_start,image_id,is_public_domain,thumbnail,artwork_type_title,copyright_notice";
 public ChicagoArtProvider(HttpMessageHandler? handler=null){_http=new ArtProviderHttp(["api.artic.edu"],TimeSpan.FromMilliseconds(1100),handler);}
 public string Id => "aic"; public string Name => "Art Institute of Chicago";
 public async Task<ProviderPage> SearchAsync(string query,int page,int pageSize,CancellationToken cancellation) {
  // Searches are capped at the first 1000 results. A page starting at or past that point returns
  // empty with no request, e.g. page 11 at pageSize 100 starts at offset 1000.
  if((page-1)*pageSize>=1000) return new ProviderPage(Array.Empty<ArtWork>(),false);
  using var document=await _http.JsonAsync($"https://api.artic.edu/api/v1/artworks/search?q={Uri.EscapeDataString(query)}&query[term][is_public_domain]=true&page={page}&limit={pageSize}&fields={Fields}",cancellation);
  // Map returns null for rejected records, OfType drops those nulls, and DistinctBy keeps the
  // first record for each repeated id.
  var works=ArtLicensing.Array(ArtLicensing.Child(document.RootElement,"data")).Select(Map).OfType<ArtWork>().DistinctBy(work=>work.Id).ToList();
  // More pages exist only while the reported total exceeds the results covered so far and the 1000
  // cap is not reached. For example, page 10 at size 100 reports no more pages even if the total
  // is 5000.
  return new ProviderPage(works,ArtLicensing.Number(ArtLicensing.Child(document.RootElement,"pagination"),"total")>page*pageSize&&page*pageSize<1000);
 }
 public async Task<ArtWork?> GetAsync(string itemId,CancellationToken cancellation) {
  // Callers pass the bare object id; the provider's own "aic-" prefix is accepted too.
  if(itemId.StartsWith("aic-",StringComparison.Ordinal)) itemId=itemId[4..];
  // NumberStyles.None rejects signs, spaces and separators, so "+5" or " 5" return null,
  // as do ids outside 1..int.MaxValue, all before any request.
  if(!long.TryParse(itemId,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var objectId)||objectId is < 1 or > int.MaxValue) return null;
  using var document=await _http.JsonAsync($"https://api.artic.edu/api/v1/artworks/{objectId}?fields={Fields}",cancellation);
  // A response whose "data" is not an object yields null rather than a mapped work.
  var root=ArtLicensing.Child(document.RootElement,"data");
  return root.ValueKind==JsonValueKind.Object ? Map(root) : null;
 }
 public static ArtWork? Map(JsonElement record) {
  long id=ArtLicensing.Number(record,"id"); string imageId=ArtLicensing.Text(record,"image_id"); string copyrightNotice=ArtLicensing.Text(record,"copyright_notice");
  // The image id is limited to 8–100 letters, digits or hyphens before it is placed into the IIIF
  // URL path.
  if(id<1||!ArtLicensing.True(record,"is_public_domain")||copyrightNotice.Length>0||!System.Text.RegularExpressions.Regex.IsMatch(imageId,"^[a-zA-Z0-9-]{8,100}$")) return null;
  // The type check is a case-insensitive substring match, so "Painting and Sculpture" is accepted.
  var kind=ArtLicensing.Text(record,"artwork_type_title"); if(!new[]{"painting","drawing","print","photograph"}.Any(type=>kind.Contains(type,StringComparison.OrdinalIgnoreCase))) return null;
  var thumb=ArtLicensing.Child(record,"thumbnail"); int nativeW=ArtLicensing.Number(thumb,"width"), nativeH=ArtLicensing.Number(thumb,"height"); if(nativeW<1||nativeH<1) return null;
  // Sources narrower than 112px are rejected first, because Last would throw if no listed size
  // fitted. A 3000x2000 source gets w=1686, the largest listed width not above 3000, and
  // h=round(2000*1686/3000)=1124.
  int[] sizes={112,200,400,600,800,843,1200,1686}; if(nativeW<112) return null; int w=sizes.Last(size=>size<=nativeW), h=(int)Math.Round((double)nativeH*w/nativeW); if(h<1||h>20000||(long)w*h>80000000) return null;
  // The thumbnail width is the largest listed size up to 400px: 400 for a 3000px source, 200 for a
  // 350px one.
  int thumbW=sizes.Last(size=>size<=Math.Min(nativeW,400)); string display=$"https://www.artic.edu/iiif/2/{imageId}/full/{w},/0/default.jpg", thumbnail=$"https://www.artic.edu/iiif/2/{imageId}/full/{thumbW},/0/default.jpg";
  string title=ArtLicensing.Text(record,"title"), artist=ArtLicensing.Text(record,"artist_title"); if(artist.Length==0) artist="Unknown artist";
  var retrieved=DateTimeOffset.UtcNow; var itemId=$"aic-{id}"; const string license="CC0"; const string licenseUrl="https://creativecommons.org/publicdomain/zero/1.0/";
  // The thumbnail height uses the same aspect ratio, e.g. round(2000*400/3000)=267. A date_start
  // of 0 is stored as no date.
  var rights=new ArtRights("aic",id.ToString(),license,licenseUrl,"https://www.artic.edu/image-licensing",title+" — "+artist+". Art Institute of Chicago. CC0.",false,retrieved,new[]{$"Official artwork {id}: is_public_domain=true; image_id={imageId}; source pixels {nativeW}x{nativeH}. Display uses the permitted {w}px IIIF derivative, not native 4K."},
   "approved","public-domain",license,license,"serial-download-with-one-second-delay", null, new[]{new ArtImageAsset(display,w,h,"display"),new ArtImageAsset(thumbnail,thumbW,(int)Math.Round((double)nativeH*thumbW/nativeW),"thumbnail")},ArtLicensing.Number(record,"date_start") is 0 ? null : ArtLicensing.Number(record,"date_start"),w,h,"Publisher declaration; United States review context");
  // The retrieval date is the current UTC day. The culture field is left empty.
  return new ArtWork(itemId,title,artist,ArtLicensing.Text(record,"date_display"),"","Art Institute of Chicago",$"https://www.artic.edu/artworks/{id}",license,licenseUrl,display,thumbnail,w,h,retrieved.ToString("yyyy-MM-dd"),rights,kind);
 }
 public void Dispose()=>_http.Dispose();
}
