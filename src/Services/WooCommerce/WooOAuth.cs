/*
 * Signs WooCommerce REST query strings with OAuth 1.0a and HMAC-SHA256. Sign changes the caller's
 * list in place: it removes earlier oauth_ entries, appends the consumer key, nonce, method and
 * timestamp, and builds the signature base string with RawUrlEncode. It appends the Base64
 * signature last, so the signature itself is not signed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// WooCommerce OAuth 1.0a query signing helper.
/// Provides the percent-encoding and HMAC-SHA256 signature generation.
/// </summary>
public static class WooOAuth
{
    /// <summary>
    /// Percent-encodes every UTF-8 byte except the unreserved characters
    /// <c>A-Z a-z 0-9 - _ . ~</c>.
    /// </summary>
    public static string RawUrlEncode(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var encoded = new StringBuilder(value.Length * 2);
        // Encoding works on UTF-8 bytes, so a non-ASCII character such as 'é' (two bytes) becomes
        // two separate escapes; a byte of 0x80 or above cast to char never matches the unreserved
        // set.
        var bytes = Encoding.UTF8.GetBytes(value);

        foreach (var b in bytes)
        {
            var ch = (char)b;
            var unreserved = (ch >= 'A' && ch <= 'Z') ||
                             (ch >= 'a' && ch <= 'z') ||
                             (ch >= '0' && ch <= '9') ||
                             ch == '-' || ch == '_' || ch == '.' || ch == '~';

            if (unreserved)
            {
                encoded.Append(ch);
            }
            else
            {
                encoded.Append('%').Append(b.ToString(c.a("UYU"), CultureInfo.InvariantCulture));
            }
        }

        return encoded.ToString();
    }

    /// <summary>
    /// Adds the OAuth 1.0a consumer parameters and the signature to the query.
    /// </summary>
    public static void Sign(string method, string baseUrl, IList<KeyValuePair<string, string>> query, string consumerKey, string consumerSecret)
    {
        // Drop any OAuth parameters left over from a previous signing pass.
        for (var i = query.Count - 1; i >= 0; i--)
        {
            // Walking backwards stops RemoveAt from shifting entries not yet visited, and lets the
            // same list be signed again without duplicate OAuth entries.
            if (query[i].Key.StartsWith("oauth_", StringComparison.Ordinal))
            {
                query.RemoveAt(i);
            }
        }

        query.Add(new KeyValuePair<string, string>("oauth_consumer_key", consumerKey));
        query.Add(new KeyValuePair<string, string>("oauth_nonce", Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()));
        query.Add(new KeyValuePair<string, string>("oauth_signature_method", "HMAC-SHA256"));
        query.Add(new KeyValuePair<string, string>("oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)));

        // Pairs are sorted by key only, with ordinal comparison, and OrderBy is stable, so
        // duplicate keys keep their insertion order. Each key=value pair is encoded and then
        // encoded again as a whole, and the pairs are joined by an encoded '&'.
        var parameterString = string.Join(RawUrlEncode("&"), query
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => RawUrlEncode(RawUrlEncode(pair.Key) + "=" + RawUrlEncode(pair.Value ?? string.Empty))));

        var baseString = $"{method.ToUpperInvariant()}&{RawUrlEncode(baseUrl)}&{parameterString}";
        // The key is the consumer secret followed by '&', with nothing after it because no token
        // secret is used.
        var key = Encoding.UTF8.GetBytes(consumerSecret + "&");

        using var hmac = new HMACSHA256(key);
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(baseString)));

        // The signature is added only after hashing, so the base string excludes it; the caller
        // then sends the list with all signed parameters.
        query.Add(new KeyValuePair<string, string>(c.a("UcKu77+R2L2rXGFP2L/jb9iAHUfPgth2nNMXTvVFd9rn2CJL4SvsPqVYMTbPDsxKatiOfd90eg=="), signature));
    }
}
