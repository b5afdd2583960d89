/*
 * Searches Openverse, Wikimedia Commons and English Wikipedia for licensed landscape wallpapers,
 * and downloads a chosen image. SearchAsync drives the flow: each query variant from Queries goes
 * to Openverse and Commons at the same time, and to Wikipedia only when both return nothing.
 * Provider failures are reported through InspectFailure and counted rather than thrown. Every
 * request goes through GetAsync, which follows redirects itself, checks each hop against PublicUrl
 * and a host allowlist, and caps the body size. Results are filtered by size and shape,
 * deduplicated by image URL, and kept in a static cache shared by all instances.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace GlowDesktop.Core;
public sealed class PhotoSearch
{
 /// <summary>
 /// Keyed by the exact query text passed to SearchAsync and guarded by lock(Cache), because
 /// instances and concurrent searches share it; it is emptied once it holds more than 30 entries.
 /// </summary>
 private static readonly Dictionary<string,List<PhotoCandidate>> Cache=[];
 private HttpClient client;
 public PhotoSearch(HttpClient http)=>client=http;
 /// <summary>
 /// May be invoked from two provider tasks running at once; each message is prefixed with the
 /// provider name.
 /// </summary>
 public Action<string>? InspectFailure{get;init;}
 public static bool IsPublic(IPAddress address)
 {
   if(address.IsIPv4MappedToIPv6)address=address.MapToIPv4();
   if(IPAddress.IsLoopback(address))return false;
   byte[] a=address.GetAddressBytes();
   if(address.AddressFamily==AddressFamily.InterNetwork)
   {
     bool Blocked()=>a[0] switch{0 or 10 or 127=>true,>=224=>true,169 when a[1]==254=>true,172 when a[1] is>=16 and<=31=>true,192 when a[1]==168=>true,100 when a[1] is>=64 and<=127=>true,198 when a[1] is 18 or 19=>true,_=>false};
     return !Blocked();
   }
   // Only IPv6 with the top three bits 001 (first byte 0x20..0x3f) can pass; within 0x20 it
   // rejects 2002::, 2001:00xx:, 2001:01xx: and 2001:0db8:, so 2001:0db9:: passes but 2001:0db8::
   // does not.
   if(a.Length==16&&(a[0]&0b1110_0000)==0b0010_0000)return a[0]!=0x20||(a[1]!=0x02&&(a[1]!=0x01||a[2]>=0x02&&(a[2]!=0x0d||a[3]!=0xb8)));
   return false;
 }
 public static Uri PublicUrl(string value)
 {
   // Any failure throws InvalidDataException, which per-item parsers catch to skip a single
   // result; only literal IP hosts are checked against IsPublic, and a URL with another explicit
   // port, such as :8443, is rejected.
   if(!Uri.TryCreate(value,UriKind.Absolute,out var u)||u.Scheme!="https"||u.Port!=443||u.UserInfo.Length>0||u.IsLoopback||u.HostNameType==UriHostNameType.Unknown||u.AbsoluteUri.Length>2048||(IPAddress.TryParse(u.Host,out var address)&&!IsPublic(address)))throw new InvalidDataException("Photo source must be a public HTTPS URL.");
   return u;
 }
 public static HttpClient CreateClient()
 {
   // Automatic redirects are off so that GetAsync can check every hop itself; the 12-second
   // connect limit sits inside the 30-second overall request limit.
   var client=new HttpClient(new SocketsHttpHandler{AllowAutoRedirect=false,UseCookies=false,ConnectTimeout=TimeSpan.FromSeconds(12),PooledConnectionLifetime=TimeSpan.FromMinutes(2)}){Timeout=TimeSpan.FromSeconds(30)};
   client.DefaultRequestHeaders.UserAgent.ParseAdd("GlowDesktop/0.8 (Windows wallpaper search)");
   return client;
 }
 public static bool IsPhotoHost(Uri url)=>url.Host is "upload.wikimedia.org" or "thumb.wikimedia.org" or "live.staticflickr.com"||url.Host.EndsWith(".staticflickr.com",StringComparison.OrdinalIgnoreCase);
 private async Task<List<PhotoCandidate>> OpenverseAsync(string query,CancellationToken ct)
 {
   // Drops control characters and then truncates to max characters.
   static string Clean(string value,int max)=>new string(value.Where(c=>!char.IsControl(c)).Take(max).ToArray());
   if(string.IsNullOrWhiteSpace(query)||query.Length>160||query.Any(char.IsControl))throw new InvalidDataException("Enter a short photo search (up to 160 characters).");
   Uri url=new("https://api.openverse.org/v1/images/?q="+Uri.EscapeDataString(query)+"&license_type=commercial&page_size=40&mature=false");
   // Non-image mode limits this request to the API hosts and a 1 MB body.
   byte[] body=await GetAsync(url,1024*1024,false,ct);
   using JsonDocument json=JsonDocument.Parse(body);
   var photos=new List<PhotoCandidate>();
   foreach(var o in json.RootElement.GetProperty("results").EnumerateArray())
   {
     string S(string n)=>o.TryGetProperty(n,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()!:"";
     int I(string n)=>o.TryGetProperty(n,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt32(out var x)?x:0;
     try
     {
       int w=I("width"),h=I("height");
       // Keeps wallpapers of at least 1280x720 whose width is at least 1.2 times the height and
       // that have at most 100 million pixels: 1920x1080 passes, but 1600x1400 fails because
       // 1400*1.2 = 1680.
       if(w<1280||h<720||w<h*1.2||(long)w*h>100_000_000||(o.TryGetProperty("mature",out var f)&&f.ValueKind==JsonValueKind.True))continue;
       // An empty or non-public license_url or landing URL makes PublicUrl throw, which drops just
       // this result through the catch below.
       var credit=new PhotoCredit(Clean(S("title"),300),string.IsNullOrWhiteSpace(S("creator"))?"Unknown creator":Clean(S("creator"),300),Clean((S("license")+" "+S("license_version")).Trim(),100),PublicUrl(S("license_url")).AbsoluteUri,PublicUrl(S("foreign_landing_url")).AbsoluteUri,"Openverse / "+Clean(S("source"),60));
       if(string.IsNullOrWhiteSpace(credit.Title)||string.IsNullOrWhiteSpace(credit.License))continue;
       Uri image=PublicUrl(S("url"));
       if(!IsPhotoHost(image))continue;
       photos.Add(new(S("id"),image,w,h,credit));
     }
     catch(InvalidDataException){}
   }
   return photos;
 }
 public async Task<byte[]> DownloadAsync(PhotoCandidate photo,CancellationToken ct)
 {
   // The candidate's URL is checked again here, so a PhotoCandidate built elsewhere cannot reach
   // an unapproved host.
   var u=PublicUrl(photo.ImageUrl.AbsoluteUri);
   if(!IsPhotoHost(u))throw new InvalidDataException("Wallpaper graphic URL is not approved.");
   return await GetAsync(u,15*1024*1024,true,ct);
 }
 private async Task<byte[]> GetAsync(Uri url,int limit,bool image,CancellationToken ct)
 {
   // Runs at most four requests: the first one plus three redirects; a fourth redirect leaves the
   // loop and throws.
   for(int redirects=0;redirects<=3;redirects++)
   {
     PublicUrl(url.AbsoluteUri);
     // Image requests may only reach the photo CDNs, and API requests only the three fixed API
     // hosts.
     if(!image&&url.Host is not "api.openverse.org" and not "commons.wikimedia.org" and not "en.wikipedia.org"||image&&!IsPhotoHost(url))throw new InvalidDataException("Photo request used an unsupported host. Only Openverse and approved photo CDNs can be contacted.");
     using var request=new HttpRequestMessage(HttpMethod.Get,url);
     // ResponseHeadersRead lets status, type and length be checked before any body is read.
     using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
     int code=(int)response.StatusCode;
     // A relative Location is resolved against the current URL, and the next pass checks the new
     // target again.
     if(code is>=300 and<=399){url=new Uri(url,response.Headers.Location??throw new InvalidDataException("Photo redirect has no destination."));continue;}
     if(response.StatusCode==HttpStatusCode.TooManyRequests)throw new HttpRequestException(image?"Photo host is rate limiting downloads. Please try again later.":"Photo search is busy. Please try again later.",null,response.StatusCode);
     if(!response.IsSuccessStatusCode)throw new HttpRequestException($"Photo source returned HTTP {(int)response.StatusCode}.");
     string? contentKind=response.Content.Headers.ContentType?.MediaType;
     if(image&&contentKind is not("image/jpeg" or "image/png"))throw new InvalidDataException("Photo source did not return a supported image.");
     // A declared Content-Length is only a first check; the read loop below enforces the limit
     // even when the header is absent or wrong.
     if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("Photo response exceeds its size limit.");
     await using var source=await response.Content.ReadAsStreamAsync(ct);
     using var output=new MemoryStream();
     byte[] buffer=new byte[16384];
     for(int read;(read=await source.ReadAsync(buffer,ct))>0;)
     {
       if(output.Length+read>limit)throw new InvalidDataException("Photo response exceeds its size limit.");
       await output.WriteAsync(buffer.AsMemory(0,read),ct);
     }
     return output.ToArray();
   }
   throw new InvalidDataException("Photo source redirected too many times.");
 }
 public static IEnumerable<string> Queries(string query)
 {
   yield return query;
   // Strips filler words so a broader search can be tried: "beautiful mountain wallpaper 4k"
   // becomes " mountain  ", and the next step reduces it to "mountain".
   string broader=Regex.Replace(query,@"\b(high[ -]?quality|wallpapers?|backgrounds?|pictures?|photos?|ultra|4k|8k|hd|beautiful|stunning|cozy|landscape)\b","",RegexOptions.IgnoreCase);
   broader=Regex.Replace(broader,@"\s+"," ").Trim(' ',',','-','.');
   // A second variant is produced only when something was removed and more than one character
   // remains.
   if(broader.Length>1&&!string.Equals(broader,query,StringComparison.OrdinalIgnoreCase))yield return broader;
 }
 public async Task<List<PhotoCandidate>> SearchAsync(string query,CancellationToken ct)
 {
   // These checks repeat OpenverseAsync's input rules, so invalid input fails before any provider
   // is contacted.
   if(string.IsNullOrWhiteSpace(query)||query.Length>160||query.Any(char.IsControl))throw new InvalidDataException("Enter a short photo subject.");
   var found=new List<PhotoCandidate>();
   int failures=0;
   foreach(string q in Queries(query).Take(2))
   {
     async Task<List<PhotoCandidate>> Source(int source)
     {
       // Each provider gets its own 15-second limit, tied to the caller's token.
       using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct);
       linked.CancelAfter(TimeSpan.FromSeconds(15));
       try
       {
         // Wikipedia uses free article illustrations, Commons uses fully
         // licensed media, and Openverse is the broad fallback.
         return source==2?await WikipediaAsync(q,linked.Token):source==1?await CommonsAsync(q,linked.Token):await OpenverseAsync(q,linked.Token);
       }
       catch(Exception ex) when(ex is HttpRequestException or JsonException or InvalidDataException or OperationCanceledException)
       {
         // A cancellation by the caller is rethrown here, while a timeout of this provider alone
         // falls through and is counted as a failure.
         ct.ThrowIfCancellationRequested();
         // Expected network/provider failures are counted and reported
         // instead of failing an otherwise valid request.
         InspectFailure?.Invoke((source==2?"Wikipedia: ":source==1?"Wikimedia Commons: ":"Openverse: ")+ex.Message);
         // Interlocked is used because Source(0) and Source(1) may finish on different threads.
         Interlocked.Increment(ref failures);
         return [];
       }
     }
     // Commons and Openverse are two different ecosystems; search both at once.
     // Wikipedia illustrations provide the authoritative no-exact-match fallback.
     var batch=await Task.WhenAll(Source(0),Source(1));
     found.AddRange(batch.SelectMany(b=>b));
     // If neither provider returned anything, Wikipedia is tried for the same variant; the broader
     // variant is tried only if this one is still empty.
     if(found.Count==0)found.AddRange(await Source(2));
     if(found.Count>0)break;
   }
   // Duplicates across providers are merged by absolute image URL, keeping the first one seen.
   found=found.DistinctBy(p=>p.ImageUrl.AbsoluteUri).ToList();
   // An empty search returns earlier cached results for the same query; the error thrown below
   // applies only when there are none.
   lock(Cache) if(found.Count>0)
   {
     if(Cache.Count>30)Cache.Clear();
     Cache[query]=found;
     return found;
   }
   else if(Cache.TryGetValue(query,out var saved))return saved;
   throw new InvalidDataException(failures>0?"Wallpaper sources could not be reached reliably. Your current wallpaper will be kept; retry photo search when the connection recovers.":"No suitable licensed landscape image was found for this subject. Your current wallpaper will be kept.");
 }
 private async Task<List<PhotoCandidate>> CommonsAsync(string query,CancellationToken ct)
 {
   // Namespace 6 limits the search to file pages, and iiurlwidth asks for a 1920-pixel thumbnail
   // alongside the original.
   string api="https://commons.wikimedia.org/w/api.php?action=query&generator=search&gsrsearch="+Uri.EscapeDataString(query+" filetype:bitmap")+"&gsrnamespace=6&gsrlimit=20&prop=imageinfo&iiprop=url%7Csize%7Cextmetadata&iiurlwidth=1920&format=json";
   using var doc=JsonDocument.Parse(await GetAsync(new Uri(api),2*1024*1024,false,ct));
   if(!doc.RootElement.TryGetProperty("query",out var q)||!q.TryGetProperty("pages",out var pages))return [];
   return ReadCommonsPages(pages);
 }
 private static List<PhotoCandidate> ReadCommonsPages(JsonElement pages)
 {
   // Replaces HTML tags with spaces and then decodes entities, so "<b>Artist</b>" becomes "Artist"
   // after trimming.
   static string Clean(string value,int max)=>new string(WebUtility.HtmlDecode(Regex.Replace(value,"<[^>]*>"," ")).Where(c=>!char.IsControl(c)).Take(max).ToArray()).Trim();
   var list=new List<PhotoCandidate>();
   foreach(var page in pages.EnumerateObject())
   {
     try
     {
       var p=page.Value;
       // Only the first imageinfo entry of each page is used.
       if(!p.TryGetProperty("imageinfo",out var infos)||infos.GetArrayLength()==0)continue;
       var info=infos[0];
       string Meta(string key)=>info.TryGetProperty("extmetadata",out var e)&&e.TryGetProperty(key,out var v)&&v.TryGetProperty("value",out var s)?s.GetString()??"":"";
       int width=info.GetProperty("width").GetInt32(),height=info.GetProperty("height").GetInt32();
       if(width<1280||height<720||width<height*1.2||(long)width*height>100_000_000)continue;
       string license=Meta("LicenseShortName"),licenseUrl=Meta("LicenseUrl");
       // Only licenses whose short name starts with "CC" or mentions "public domain" are kept.
       if(!license.StartsWith("CC",StringComparison.OrdinalIgnoreCase)&&!license.Contains("public domain",StringComparison.OrdinalIgnoreCase))continue;
       if(licenseUrl.StartsWith("//"))licenseUrl="https:"+licenseUrl;
       // Commons metadata may link Creative Commons licenses over plain
       // HTTP; upgrade that known host so the URL passes the HTTPS check.
       if(licenseUrl.StartsWith("http://creativecommons.org/",StringComparison.OrdinalIgnoreCase))licenseUrl="https:"+licenseUrl[5..];
       // Public-domain files without a license link get a fixed public-domain mark URL, so they
       // still pass the PublicUrl check below.
       if(licenseUrl.Length==0&&license.Contains("public domain",StringComparison.OrdinalIgnoreCase))licenseUrl="https://creativecommons.org/publicdomain/mark/1.0/";
       Uri image=PublicUrl(info.GetProperty("url").GetString()!);
       if(!IsPhotoHost(image))continue;
       string title=Clean(p.GetProperty("title").GetString()!.Replace("File:",""),300),creator=Clean(Meta("Artist"),300);
       if(creator.Length==0)creator="Wikimedia Commons contributor";
       var credit=new PhotoCredit(title,creator,Clean(license,100),PublicUrl(licenseUrl).AbsoluteUri,PublicUrl(info.GetProperty("descriptionurl").GetString()!).AbsoluteUri,"Wikimedia Commons");
       Uri? sized=null;
       // The thumbnail is optional; it is kept only when it passes the same URL and host checks as
       // the original.
       if(info.TryGetProperty("thumburl",out var thumb)&&thumb.ValueKind==JsonValueKind.String)
       {
         Uri u=PublicUrl(thumb.GetString()!);
         if(IsPhotoHost(u))sized=u;
       }
       // Keys of the pages object become the id, prefixed with "commons-".
       list.Add(new("commons-"+page.Name,image,width,height,credit,sized));
     }
     catch(Exception ex) when(ex is InvalidDataException or KeyNotFoundException or InvalidOperationException or FormatException){}
   }
   return list;
 }
 private async Task<List<PhotoCandidate>> WikipediaAsync(string query,CancellationToken ct)
 {
   // 1. Free-text search over article images, restricted by the API to free
   //    license metadata where Wikimedia knows it.
   byte[] body=await GetAsync(new Uri("https://en.wikipedia.org/w/api.php?action=query&generator=search&gsrsearch="+Uri.EscapeDataString(query)+"&gsrlimit=8&prop=pageimages&piprop=original&pilicense=free&format=json"),1024*1024,false,ct);
   using var doc=JsonDocument.Parse(body);
   if(!doc.RootElement.TryGetProperty("query",out var q)||!q.TryGetProperty("pages",out var pages))return [];
   // Pages are ordered by search rank, with unranked ones last at 999, and each original image URL
   // becomes a file title: a URL ending in "Lake_at_dusk.jpg" gives "File:Lake_at_dusk.jpg".
   var names=pages.EnumerateObject().OrderBy(p=>p.Value.TryGetProperty("index",out var i)?i.GetInt32():999).Where(p=>p.Value.TryGetProperty("original",out _)).Select(p=>
   {
     Uri u=PublicUrl(p.Value.GetProperty("original").GetProperty("source").GetString()!);
     return "File:"+Uri.UnescapeDataString(u.Segments[^1]);
   }).Distinct().ToList();
   if(names.Count==0)return [];
   // 2. Retrieve the usage terms for every candidate so each result carries
   //    its own license metadata.
   body=await GetAsync(new Uri("https://en.wikipedia.org/w/api.php?action=query&prop=imageinfo&iiprop=url%7Csize%7Cextmetadata&iiurlwidth=1920&format=json&titles="+Uri.EscapeDataString(string.Join('|',names))),2*1024*1024,false,ct);
   using var doc2=JsonDocument.Parse(body);
   if(!doc2.RootElement.TryGetProperty("query",out q)||!q.TryGetProperty("pages",out pages))return [];
   // ReadCommonsPages removes "File:" from titles, so each result is matched back to its search
   // rank by comparing "File:" plus its title with underscores read as spaces and case ignored;
   // unmatched results go last, and all are relabelled with the Wikipedia provider.
   return ReadCommonsPages(pages).OrderBy(photo=>{int i=names.FindIndex(n=>string.Equals(n.Replace('_',' '),"File:"+photo.Credit.Title.Replace('_',' '),StringComparison.OrdinalIgnoreCase));return i<0?999:i;}).Select(p=>p with{Credit=p.Credit with{Provider="Wikipedia / Wikimedia Commons"}}).ToList();
 }
}
