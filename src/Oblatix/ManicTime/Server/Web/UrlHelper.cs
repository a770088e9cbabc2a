using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Web;

public class UrlHelper(IHttpContextAccessor httpContextAccessor)
{
    /// <summary>
    /// Prefixes the path with the current request's scheme, host and path base, e.g. "/api/x"
    /// under path base "/srv" gives "https://host:8443/srv/api/x".
    /// </summary>
    public string GetAbsoluteUrl(string path)
    {
        var request = httpContextAccessor.HttpContext!.Request;
        return request.Scheme + "://" + request.Host + request.PathBase + path;
    }
}
