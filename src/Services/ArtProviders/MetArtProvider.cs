/*
 * Adapts the Metropolitan Museum collection API into ArtWork records. Search returns only object
 * ids, so SearchAsync pages through those ids itself and fetches each object through GetAsync. Map
 * then filters each object on public-domain status, object type and allowed image and page URLs.
 * The Met records used here give no image dimensions, so sizes are left at 0. A final
 * ArtLicensing.Approved check decides whether the item is returned.
 */
using System.Linq;
using System.Text.Json;
namespace LansaZa.Api.Services.ArtProviders;
public sealed class MetArtProvider : IArtProvider, IDisposable {
 private readonly ArtProviderHttp _http;
 public MetArtProvider(HttpMessageHandler? handler=null){_http=new ArtProviderHttp(["collectionapi.metmuseum.org"],TimeSpan.FromMilliseconds(300),handler);}
 public string Id => "met"; public string Name => "The Metropolitan Museum of Art";
 public async Task<ProviderPage> SearchAsync(string query,int page,int pageSize,CancellationToken cancellation) {
  using var search=await _http.JsonAsync($"https://collectionapi.metmuseum.org/public/collection/v1/search?hasImages=true&q={Uri.EscapeDataString(query)}",cancellation);
  // Non-numeric entries are skipped, then the id list is paged locally with Skip and Take.
  var ids=ArtLicensing.Array(search.RootElement.GetProperty("objectIDs")).Where(value=>value.ValueKind==JsonValueKind.Number).Select(value=>value.GetInt32()).Skip((page-1)*pageSize).Take(pageSize).ToArray();
  // Objects are fetched one after another, so a page of 20 costs 21 requests. Rejected objects are
  // left out, so a page can hold fewer than pageSize works.
  var works=new List<ArtWork>(); foreach(int id in ids){var work=await GetAsync($"met-{id}",cancellation);if(work!=null)works.Add(work);}
  // HasMore compares page*pageSize with the search total, which is also returned as Total.
  return new ProviderPage(works.DistinctBy(work=>work.Id).ToList(),(page*pageSize)<ArtLicensing.Number(search.RootElement,"total"),ArtLicensing.Number(search.RootElement,"total"));
 }
 public async Task<ArtWork?> GetAsync(string itemId,CancellationToken cancellation) {
  // Callers pass the bare object id; the provider's own "met-" prefix is accepted too.
  if(itemId.StartsWith("met-",StringComparison.Ordinal)) itemId=itemId[4..];
  if(!long.TryParse(itemId,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var objectId)||objectId is < 1 or > int.MaxValue) return null;
  // The range check above guarantees the id fits in an int.
  int id=(int)objectId;
  using var document=await _http.JsonAsync($"https://collectionapi.metmuseum.org/public/collection/v1/objects/{id}",cancellation);
  return Map(document.RootElement,id);
 }
 public static ArtWork? Map(JsonElement record,int id) {
  if(!ArtLicensing.True(record,"isPublicDomain")) return null;
  string objectName=ArtLicensing.Text(record,"objectName"); if(!new[]{"painting","print","drawing","watercolor","scroll","screen","photograph"}.Any(value=>objectName.Contains(value,StringComparison.OrdinalIgnoreCase))) return null;
  // An empty small image falls back to the primary image. Both URLs must pass
  // ArtCatalogService.AllowedUriString.
  string url=ArtLicensing.Text(record,"primaryImage"),thumb=ArtLicensing.Text(record,"primaryImageSmall"); if(thumb.Length==0)thumb=url; if(!ArtCatalogService.AllowedUriString(url)||!ArtCatalogService.AllowedUriString(thumb)) return null;
  var retrieved=DateTimeOffset.UtcNow; string title=ArtLicensing.Text(record,"title"); string artist=ArtLicensing.Text(record,"artistDisplayName"); if(artist.Length==0)artist="Unknown artist"; string objectUrl=ArtLicensing.Text(record,"objectURL"); if(!Uri.TryCreate(objectUrl,UriKind.Absolute,out var objectUri) || objectUri.Scheme!=Uri.UriSchemeHttps || objectUri.IdnHost is not ("www.metmuseum.org" or "metmuseum.org")) return null;
  string date=ArtLicensing.Text(record,"objectDate"); string culture=ArtLicensing.Text(record,"culture");
  // Image widths and heights are 0 because this record supplies none. An objectBeginDate of 0 is
  // stored as no date.
  const string license="CC0",licenseUrl="https://creativecommons.org/publicdomain/zero/1.0/"; var rights=new ArtRights("met",id.ToString(),license,licenseUrl,"https://www.metmuseum.org/hubs/open-access",title+" — "+artist+". The Metropolitan Museum of Art. CC0.",false,retrieved,new[]{$"Official object {id}: isPublicDomain=true and primaryImage identifies the cleared image."},"approved","public-domain",license,license,"on-demand-cache",null,new[]{new ArtImageAsset(url,0,0,"display"),new ArtImageAsset(thumb,0,0,"thumbnail")},ArtLicensing.Number(record,"objectBeginDate") is 0 ? null : ArtLicensing.Number(record,"objectBeginDate"),0,0,"Publisher declaration; United States review context");
  // The built item is returned only if ArtLicensing.Approved accepts it. Otherwise the result is
  // null.
  var item=new ArtWork($"met-{id}",title,artist,date,culture,"The Metropolitan Museum of Art",objectUrl,license,licenseUrl,url,thumb,0,0,retrieved.ToString("yyyy-MM-dd"),rights,objectName);return ArtLicensing.Approved(item,false)?item:null;
 }
 public void Dispose()=>_http.Dispose();
}
