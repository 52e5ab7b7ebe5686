/*
 * Adapts the Cleveland Museum of Art open-access API into ArtWork records. Searches page through
 * the API with limit and skip, filtered to CC0 works that have images. Each record goes through
 * Map. Map keeps a record only if it is CC0, of an accepted type, and has print and web images on
 * the museum's CDN plus a museum page URL on the official site. Map also builds the artist line
 * from the creators list.
 */
using System.Linq;
using System.Text.Json;
namespace LansaZa.Api.Services.ArtProviders;
public sealed class ClevelandArtProvider : IArtProvider, IDisposable {
 private readonly ArtProviderHttp _http; private const string Fields="id,title,creation_date,creation_date_earliest,culture,creators,images,url,share_license_status,type,department,technique";
 public ClevelandArtProvider(HttpMessageHandler? handler=null){_http=new ArtProviderHttp(["openaccess-api.clevelandart.org"],TimeSpan.FromMilliseconds(300),handler);}
 public string Id => "cma"; public string Name => "Cleveland Museum of Art";
 public async Task<ProviderPage> SearchAsync(string query,int page,int pageSize,CancellationToken cancellation) {
  // The skip offset is the number of earlier results, e.g. page 3 at size 20 skips 40.
  using var document=await _http.JsonAsync($"https://openaccess-api.clevelandart.org/api/artworks/?cc0=1&has_image=1&limit={pageSize}&skip={(page-1)*pageSize}&q={Uri.EscapeDataString(query)}&fields={Fields}",cancellation);
  var root=document.RootElement; var works=ArtLicensing.Array(ArtLicensing.Child(root,"data")).Select(Map).OfType<ArtWork>().DistinctBy(work=>work.Id).ToList();
  // More pages are reported only while the API's total exceeds page*pageSize.
  int total=ArtLicensing.Number(ArtLicensing.Child(root,"info"),"total"); return new ProviderPage(works,total>page*pageSize);
 }
 public async Task<ArtWork?> GetAsync(string itemId,CancellationToken cancellation) {
  // Callers pass the bare object id; the provider's own "cma-" prefix is accepted too.
  if(itemId.StartsWith("cma-",StringComparison.Ordinal)) itemId=itemId[4..];
  if(!long.TryParse(itemId,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var objectId)||objectId is < 1 or > int.MaxValue) return null;
  using var document=await _http.JsonAsync($"https://openaccess-api.clevelandart.org/api/artworks/{objectId}?fields={Fields}",cancellation);
  var data=ArtLicensing.Child(document.RootElement,"data");
  return data.ValueKind==JsonValueKind.Object ? Map(data) : null;
 }
 public static ArtWork? Map(JsonElement record) {
  // The licence check is an exact, case-sensitive match on "CC0".
  if(ArtLicensing.Text(record,"share_license_status")!="CC0") return null;
  var type=ArtLicensing.Text(record,"type"); if(!new[]{"painting","drawing","print","watercolor","scroll","screen","photograph"}.Any(kind=>type.Contains(kind,StringComparison.OrdinalIgnoreCase))) return null;
  long id=ArtLicensing.Number(record,"id"); if(id<1) return null;
  // The print image becomes the display asset and the web image becomes the thumbnail.
  var images=ArtLicensing.Child(record,"images"); var print=ArtLicensing.Child(images,"print"); var web=ArtLicensing.Child(images,"web"); string display=ArtLicensing.Text(print,"url"), thumbnail=ArtLicensing.Text(web,"url");
  // Both image URLs must pass ImageUrl. The print size must be positive with at most 80,000,000
  // pixels.
  if(!ImageUrl(display)||!ImageUrl(thumbnail)) return null; int w=ArtLicensing.Number(print,"width"), h=ArtLicensing.Number(print,"height"); if(w<1||h<1||(long)w*h>80000000) return null;
  var title=ArtLicensing.Text(record,"title"); var url=ArtLicensing.Text(record,"url"); if(!Uri.TryCreate(url,UriKind.Absolute,out var siteUri)||siteUri.Scheme!=Uri.UriSchemeHttps||siteUri.IdnHost is not ("clevelandart.org" or "www.clevelandart.org")) return null;
  // Each creator description is cut at the first " (", a few names are swapped for set spellings,
  // and any qualifier is appended in parentheses. For example, "Paul Cezanne (French, 1839–1906)"
  // becomes "Paul Cézanne". Empty entries are dropped and the rest are joined with "; ".
  string artist=string.Join("; ",ArtLicensing.Array(ArtLicensing.Child(record,"creators")).Select(value=>{var description=ArtLicensing.Text(value,"description").Split(" (",2)[0] switch{"Joseph Mallord William Turner"=>"J. M. W. Turner","Paul Cezanne"=>"Paul Cézanne","William Adolphe Bouguereau"=>"William-Adolphe Bouguereau","Francisco de Goya"=>"Francisco Goya",var other=>other};var qualifier=ArtLicensing.Text(value,"qualifier");return qualifier.Length>0?description+" ("+qualifier+")":description;}).Where(value=>value.Length>0));
  if(artist.Length==0) artist="Unknown artist";
  var retrieved=DateTimeOffset.UtcNow; var itemId=$"cma-{id}"; const string license="CC0"; const string licenseUrl="https://creativecommons.org/publicdomain/zero/1.0/";
  var rights=new ArtRights("cma",id.ToString(System.Globalization.CultureInfo.InvariantCulture),license,licenseUrl,"https://www.clevelandart.org/open-access",title+" — "+artist+". Cleveland Museum of Art. CC0.",false,retrieved,new[]{$"Official artwork {id}: share_license_status=CC0; images.print and images.web identify the cleared assets."},
   "approved","public-domain",license,license,"on-demand-cache", null, new[]{new ArtImageAsset(display,w,h,"display"),new ArtImageAsset(thumbnail,ArtLicensing.Number(web,"width"),ArtLicensing.Number(web,"height"),"thumbnail")},ArtLicensing.Number(record,"creation_date_earliest") is 0 ? null : ArtLicensing.Number(record,"creation_date_earliest"),w,h,"Publisher declaration; United States review context");
  // Culture values are joined with ", " to form the culture text.
  return new ArtWork(itemId,title,artist,ArtLicensing.Text(record,"creation_date"),string.Join(", ",ArtLicensing.Array(ArtLicensing.Child(record,"culture")).Select(value=>value.GetString())),"Cleveland Museum of Art",url,license,licenseUrl,display,thumbnail,w,h,retrieved.ToString("yyyy-MM-dd"),rights,type);
 }
 /// <summary>
 /// Accepts only absolute https URLs on port 443, with no user info, on the
 /// openaccess-cdn.clevelandart.org host, whose path ends in ".jpg" in any letter case.
 /// </summary>
 private static bool ImageUrl(string value)=>Uri.TryCreate(value,UriKind.Absolute,out var uri)&&uri.Scheme==Uri.UriSchemeHttps&&uri.Port==443&&uri.UserInfo.Length==0&&uri.IdnHost=="openaccess-cdn.clevelandart.org"&&uri.AbsolutePath.EndsWith(".jpg",StringComparison.OrdinalIgnoreCase);
 public void Dispose()=>_http.Dispose();
}
