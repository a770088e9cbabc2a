/*
 * Decides whether one HTTP request should be logged at debug level. Create builds a matcher from
 * RequestLoggingSettings: address strings become IPAddress values, invalid ones are logged and
 * dropped, and path strings become RequestMatcherPath patterns. IsMatch needs the debug gate and
 * each configured filter to pass. A filter left null accepts any request, while an empty list
 * rejects all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Oblatix.ManicTime.Server.Logging;

public class RequestMatcher(
    Func<bool> debugLogEnabled,
    bool logAllDebugRequests,
    IReadOnlySet<IPAddress>? addresses,
    IReadOnlySet<string>? deviceNames,
    IReadOnlySet<string>? environmentIds,
    RequestMatcherPath[]? paths)
{
    public static RequestMatcher Create(
        Func<bool> debugLogEnabled,
        RequestLoggingSettings requestLoggingSettings,
        ILogger<RequestMatcher> logger)
    {
        return new RequestMatcher(
            debugLogEnabled,
            requestLoggingSettings.LogAllDebugRequests,
            requestLoggingSettings.Addresses == null ? null : ParseAddresses(requestLoggingSettings.Addresses).ToHashSet(),
            requestLoggingSettings.DeviceNames?.ToHashSet(), 
            requestLoggingSettings.EnvironmentIds?.ToHashSet(),
            requestLoggingSettings.Paths?.Select(RequestMatcherPath.Parse).ToArray());

        // This lazy iterator runs once, when ToHashSet enumerates it in the call above, so each
        // invalid address is warned about once, at creation.
        IEnumerable<IPAddress> ParseAddresses(IEnumerable<string> settingsAddresses)
        {
            foreach (var address in settingsAddresses)
            {
                if (IPAddress.TryParse(address, out var ipAddress))
                {
                    yield return ipAddress;
                }
                else
                {
                    logger.LogWarning("Invalid IP address {address}. It will be ignored", address);
                }
            }
        }
    }

    /// <summary>
    /// Trailing slashes are trimmed to match how Parse trims patterns, so "/x/" matches pattern
    /// "/x". The &amp;&amp; stops at the first failing check.
    /// </summary>
    public bool IsMatch(HttpContext context) =>
        ShouldLogDebug(context) &&
        HasMatchingAddress(context) &&
        HasMatchingPath(((string)context.Request.Path).TrimEnd('/')) &&
        HasMatchingHeader("ManicTime-Env-DeviceSystemName", deviceNames, context) &&
        HasMatchingHeader("ManicTime-Env-EnvironmentId", environmentIds, context);

    /// <summary>
    /// debugLogEnabled is called on every request, so a change to it applies at once. Otherwise the
    /// request needs both the setting and an X-Request-ID header.
    /// </summary>
    private bool ShouldLogDebug(HttpContext context) =>
        debugLogEnabled() || (logAllDebugRequests && context.Request.Headers.ContainsKey("X-Request-ID"));

    private bool HasMatchingPath(string requestPath) =>
        paths == null || paths.Any(path => path.Matches(requestPath));

    /// <summary>
    /// All values of the header are joined into one string, so a header with several values won't
    /// match a single allowed entry.
    /// </summary>
    private bool HasMatchingHeader(string headerName, IReadOnlySet<string>? allowedValueList, HttpContext context) =>
        allowedValueList == null || (context.Request.Headers.TryGetValue(headerName, out var header) &&
                                     allowedValueList.Contains(header.ToString()));

    /// <summary>
    /// When an address filter is set, a connection with no remote IP fails.
    /// </summary>
    private bool HasMatchingAddress(HttpContext context) =>
        addresses == null || context.Connection.RemoteIpAddress is { } remoteIpAddress && addresses.Contains(remoteIpAddress);
}
