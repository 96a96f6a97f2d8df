using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace Jalvoto.Core6.Sso.Extensions;

public static class HttpContextExtensions
{
    /// <summary>
    /// Renvoie la URI de base de l'application, incluant les éventuels préfixes de chemin (PathBase).
    /// </summary>
    /// <param name="context">Le contexte HTTP actuel.</param>
    /// <returns>La Uri de base complète (ex : https://localhost:44330/myapp).</returns>
    public static Uri GetBaseUri(this HttpContext context)
    {
        return context.OrigineAuthorityUri().AppendPath(context.Request.PathBase);
    }

    /// <summary>
    /// Renvoie l'URI d'origine de la requête, soit avec l'en-tête Forwarded, 
    /// soit avec le schéma et l'hôte de la requête.
    /// </summary>
    /// <param name="context">Le contexte HTTP actuel.</param>
    /// <returns>L'URI d'origine.</returns>
    public static Uri OrigineAuthorityUri(this HttpContext context)
    {
        // With no Forwarded header, or one that did not come from a proxy the host trusts, the
        // scheme and host come from the request as received.
        if (string.IsNullOrEmpty(context.Request.Headers["Forwarded"]) || !IsKnownProxy(context))
        {
            return GetOrigineAuthorityFromHttpRequest(context.Request);
        }

        return GetOrigineAuthorityFromForwardedHeaders(context.Request);
    }

    // Méthode privée : l'appelant direct est-il un proxy connu de l'hôte (KnownProxies et
    // KnownIPNetworks de ForwardedHeadersOptions, le loopback par défaut) ?
    private static bool IsKnownProxy(HttpContext context)
    {
        var address = context.Connection.RemoteIpAddress;
        address = address?.IsIPv4MappedToIPv6 == true ? address.MapToIPv4() : address;
        var proxies = context.RequestServices.GetRequiredService<IOptions<ForwardedHeadersOptions>>().Value;
        return address != null && (proxies.KnownProxies.Contains(address) || proxies.KnownIPNetworks.Any(network => network.Contains(address)));
    }

    // Méthode privée pour construire l'URI d'origine à partir des propriétés standard de la requête.
    // Ne prend pas en compte l'en-tête Forwarded.
    private static Uri GetOrigineAuthorityFromHttpRequest(HttpRequest request)
    {
        var uri = new Uri(request.GetDisplayUrl());
        var authority = uri.GetLeftPart(UriPartial.Authority);
        return new Uri(authority);
    }

    // Méthode privée pour construire l'URI d'origine à partir de l'en-tête Forwarded
    // (paramètres host et proto).
    // Ces valeurs écrasent celles provenant de la requête HTTP si elles existent.
    private static Uri GetOrigineAuthorityFromForwardedHeaders(HttpRequest request)
    {
        var requestAuthority = GetOrigineAuthorityFromHttpRequest(request);
        // A default port stays implicit, so a proto= without host= gets that scheme's default port.
        var originalUri = new UriBuilder(requestAuthority) { Port = requestAuthority.IsDefaultPort ? -1 : requestAuthority.Port };
        var forwardedHeader = request.Headers["Forwarded"].ToString();
        // Only the first element (before any comma), added by the proxy nearest the client, is
        // read, and in it the first proto= and host= parameters.
        var segments = forwardedHeader.Split(',')[0].Split(';');
        var protoSegment = segments.FirstOrDefault(segment => segment.Trim().StartsWith("proto=", StringComparison.OrdinalIgnoreCase));
        var hostSegment = segments.FirstOrDefault(segment => segment.Trim().StartsWith("host=", StringComparison.OrdinalIgnoreCase));
        if (protoSegment != null)
        {
            originalUri.Scheme = protoSegment.Split('=')[1];
        }

        if (hostSegment != null)
        {
            // "host=example.org:8443", or quoted as RFC 7239 asks, sets port 8443; with no port
            // given, -1 makes UriBuilder use the scheme's default port.
            var hostParams = hostSegment.Split('=')[1].Trim('"').Split(':');
            originalUri.Host = hostParams[0];
            if (hostParams.Length > 1)
            {
                // A non-numeric port throws FormatException here.
                originalUri.Port = Convert.ToInt32(hostParams[1]);
            }
            else
            {
                originalUri.Port = -1; // Port par défaut
            }
        }
        
        return originalUri.Uri;
    }
}
