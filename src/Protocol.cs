/*
 * The rules of the community protocol that the plug-in checks before it trusts a value: the server
 * origin from the settings, the marker that tells found recordings from the team's own, the search
 * hints, which media URLs may be fetched, how long a Retry-After header asks to wait and which
 * server versions speak the plug-in's protocol (0.4.4).
 */
namespace FoundFootage;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

internal static class Protocol
{
    /// <summary>
    /// Written into the first four bytes of a found id.
    /// </summary>
    private static readonly byte[] Marker = [0x46, 0x46, 0x46, 0x32];

    /// <summary>
    /// The scheme, host and port of an absolute https URL without user info, e.g.
    /// " https://clips.example:8443/api " gives https://clips.example:8443/. Plain http is taken
    /// only for a loopback host, so a server on this machine can be used; anything else is null.
    /// </summary>
    internal static Uri? Origin(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out Uri? uri) || uri.UserInfo.Length > 0 ||
            !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            return null;
        return new Uri($"{uri.Scheme}://{uri.Authority}/");
    }

    internal static Guid MakeFound(Guid id)
    {
        byte[] bytes = id.ToByteArray();
        Marker.CopyTo(bytes, 0);
        return new Guid(bytes);
    }

    internal static bool IsFound(Guid id) => id.ToByteArray().AsSpan(0, Marker.Length).SequenceEqual(Marker);

    /// <summary>
    /// " language, day ,," gives LANGUAGE and DAY.
    /// </summary>
    internal static HashSet<string> Filters(string text) =>
        text.Split(',').Select(item => item.Trim().ToUpperInvariant()).Where(item => item.Length > 0).ToHashSet();

    /// <summary>
    /// An absolute URL on the origin's scheme, host and port whose path holds the id in "D" form.
    /// </summary>
    internal static bool AllowedMedia(Uri origin, Guid id, string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? media) && media.Scheme == origin.Scheme &&
        string.Equals(media.Host, origin.Host, StringComparison.OrdinalIgnoreCase) && media.Port == origin.Port &&
        media.AbsolutePath.Contains(id.ToString("D"), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A Retry-After of delta seconds ("120") or an HTTP date (seconds from now, not below 0); a
    /// missing or unreadable header gives fallback.
    /// </summary>
    internal static double RetrySeconds(string? retryAfter, int fallback, DateTimeOffset now)
    {
        string text = retryAfter?.Trim() ?? "";
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int seconds))
            return seconds;
        if (DateTimeOffset.TryParseExact(text, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset date))
            return Math.Max(0, (date - now).TotalSeconds);
        return fallback;
    }

    /// <summary>
    /// The /version body names a version whose major.minor is 0.4, e.g. "0.4.9".
    /// </summary>
    internal static bool Compatible(string? body) =>
        Version.TryParse(body?.Trim(), out Version? version) && version.Major == 0 && version.Minor == 4;
}
