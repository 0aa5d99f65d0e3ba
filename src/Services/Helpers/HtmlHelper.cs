/*
 * Static helpers that clean WooCommerce HTML and text during import: optional sanitizing,
 * reduction to plain single-line text, word-boundary truncation, shortcode detection and removal,
 * and rewriting of image sources. No method keeps state; all share the static compiled regexes and
 * one sanitizer instance. ContainsShortcodes and StripShortcodes use the same two-stage test
 * (token regex, then attribute regex plus IsShortcode), so whatever one reports the other removes.
 * ExtractImageUrls and ReplaceImageUrls both HTML-decode and trim src values, so extracted URLs
 * work directly as keys of the replacement map.
 */
using System.Net;
using System.Text.RegularExpressions;
using Ganss.Xss;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers
{
    public static class HtmlHelper
    {
        #region Properties

        private static readonly HtmlSanitizer _htmlSanitizer = new();

        /// <summary>
        /// The second alternative catches a bare "&lt;script" with no closing tag, so an unclosed
        /// script opening is still cut.
        /// </summary>
        private static readonly Regex _scriptRegex = new(@"<script[^>]*>[\s\S]*?</script>|<script\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Quoted attribute values may contain "&gt;" without ending the match, so a tag like &lt;a
        /// title="a&gt;b"&gt; is removed whole.
        /// </summary>
        private static readonly Regex _tagRegex = new(@"<(?:""[^""]*""['""]*|'[^']*'['""]*|[^'"">])+>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex _commentRegex = new(@"<\!--.*?-->",
            RegexOptions.Compiled);

        private static readonly Regex _blankLinesRegex = new(@"[\r\n]", RegexOptions.Compiled);
        private static readonly Regex _multiSpaceRegex = new(@"(\s){2,}", RegexOptions.Compiled);
        private static readonly Regex _blockCommentRegex = new(@"<!--[\s\S]*?-->", RegexOptions.Compiled);

        // Matches WordPress-style shortcode blocks; each block is then checked for the shortcode tags inside it.
        private static readonly Regex _shortcodeTokenRegex = new(@"\[/?[A-Za-z][\w-]*[^\[\]]*(?<close>\])?", RegexOptions.Compiled);
        /// <summary>
        /// Matches a name followed by zero or more name="value" pairs and an optional "/" before
        /// "]"; values cannot hold quotes or line breaks.
        /// </summary>
        private static readonly Regex _shortcodeAttributesRegex = new(@"\[(?<name>[A-Za-z][\w-]*)(?<attrs>(?:\s+[A-Za-z][\w-]*=""[^""\r\n]*"")*)\s*(?<singular>/)?\]",
            RegexOptions.Compiled);

        // Plain lowercase words inside square brackets that are treated as shortcodes even without attributes.
        private static readonly HashSet<string> _knownShortcodeWords = new(StringComparer.Ordinal)
        {
            "title", "name", "description", "content", "url", "link", "date", "time", "year", "month", "day",
            "value", "slug", "sku", "weight", "price", "image", "photo", "file", "email",
            "author", "category", "tags", "text", "count"
        };

        // Common snake_case attribute prefixes used by plugin-specific shortcodes.
        private static readonly string[] _attributeShortcodePrefixes =
        [
            "label_", "link_", "button_", "image_", "item_", "text_",
            "icon_", "title_", "color_", "bg_", "font_", "border_", "css_", "el_", "heading_", "content_"
        ];

        // Attributes removed from an image tag once its source has been replaced.
        private static readonly Regex _imageSrcsetRegex = new(@"\ssrcset=""([^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Image tags inside HTML and their double- and single-quoted src attributes.
        private static readonly Regex _imageTagRegex = new(@"<img(?=[\s/>])[^>]*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _imgSrcAttrRegex = new(@"src\s*=\s*(?<quote>"")(?<url>[^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _imgSrcSingleQuoteAttrRegex = new(@"src\s*=\s*'(?<url>[^']+)'", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        #endregion

        #region Methods

        /// <summary>
        /// Sanitizing runs only when the flag is set and there is text; null always becomes an
        /// empty string, and only sanitized output is trimmed.
        /// </summary>
        public static string Sanitize(string html, bool sanitize)
        {
            return !string.IsNullOrEmpty(html) && sanitize
                ? _htmlSanitizer.Sanitize(html).Trim()
                : (html ?? string.Empty);
        }

        public static string TextFromHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;

            // Scripts go first so their bodies don't survive as text once tags are stripped, and
            // tags become a space so words from adjacent elements don't join; decoding comes after
            // tag removal, so an encoded "&lt;b&gt;" ends up as literal text instead of being
            // removed.
            var outText = _scriptRegex.Replace(html, string.Empty);
            outText = _tagRegex.Replace(outText, " ");
            outText = _commentRegex.Replace(outText, string.Empty);
            outText = WebUtility.HtmlDecode(outText);
            // Line breaks are deleted outright; the next step then collapses any whitespace runs
            // left to one space.
            outText = _blankLinesRegex.Replace(outText, string.Empty);
            outText = _multiSpaceRegex.Replace(outText, " ");

            return outText.Trim();
        }

        /// <summary>
        /// Cuts at the last space only when it lies past the halfway point, then appends "...", so
        /// the result can be three characters longer than maxLength; for "hello world again" with
        /// 12, the cut "hello world " has its last space at 11 &gt; 6 and yields "hello world...".
        /// </summary>
        public static string Truncate(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
                return text ?? string.Empty;

            var truncated = text[..maxLength];
            var lastSpace = truncated.LastIndexOf(' ');
            if (lastSpace > maxLength / 2)
                truncated = truncated[..lastSpace];

            return truncated.TrimEnd(' ', ',', '.', ';', ':') + "...";
        }

        /// <summary>
        /// Null and empty input come back unchanged, unlike most helpers here, which turn null into
        /// an empty string.
        /// </summary>
        public static string SingleLine(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return _blankLinesRegex.Replace(text.Replace('\r', ' ').Replace('\n', ' '), " ").Trim();
        }

        /// <summary>
        /// Every ordinary space and every character with code 160 or 173 is removed, including
        /// those inside the text; null and empty come back unchanged.
        /// </summary>
        public static string Code(string code)
        {
            if (string.IsNullOrEmpty(code))
                return code;

            return code
                .Replace(" ", string.Empty)
                .Replace(Convert.ToChar(160).ToString(), string.Empty)
                .Replace(Convert.ToChar(173).ToString(), string.Empty)
                .Trim();
        }

        public static string Encode(string text)
        {
            return WebUtility.HtmlEncode(text ?? string.Empty);
        }

        /// <summary>
        /// The non-greedy match removes each comment separately, so text lying between two comments
        /// is kept.
        /// </summary>
        public static string RemoveBlockComments(string html)
        {
            return !string.IsNullOrEmpty(html) ? _blockCommentRegex.Replace(html, string.Empty) : (html ?? string.Empty);
        }

        /// <summary>
        /// True as soon as one closed token holds a match accepted by IsShortcode; tokens without a
        /// closing "]" never count.
        /// </summary>
        public static bool ContainsShortcodes(string html)
        {
            if (string.IsNullOrEmpty(html))
                return false;

            return _shortcodeTokenRegex.Matches(html).Any(part => part.Groups["close"].Success
                && _shortcodeAttributesRegex.Matches(part.Value).Any(IsShortcode));
        }

        /// <summary>
        /// Any name="value" attribute or a trailing "/" is enough; for example [gallery ids="1"]
        /// and [price] pass, while [Note] does not.
        /// </summary>
        private static bool IsShortcode(Match shortcode)
        {
            if (shortcode.Groups["attrs"].Value.Contains('=') || shortcode.Groups["singular"].Success)
                return true;

            var name = shortcode.Groups["name"].Value;
            if (!string.Equals(name, name.ToLowerInvariant(), StringComparison.Ordinal))
                return false;

            return name.Contains('_') || _knownShortcodeWords.Contains(name)
                || _attributeShortcodePrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal));
        }

        /// <summary>
        /// Remove shortcodes, including known attribute-only shortcodes without closing tags.
        /// </summary>
        public static string StripShortcodes(string html)
        {
            // Only tags that IsShortcode accepts are blanked; other bracketed text, unclosed
            // tokens and the text around them stay as they are.
            if (string.IsNullOrEmpty(html))
                return html ?? string.Empty;

            return _shortcodeTokenRegex.Replace(html, part => part.Groups["close"].Success
                ? _shortcodeAttributesRegex.Replace(part.Value, match => IsShortcode(match) ? string.Empty : match.Value)
                : part.Value);
        }

        /// <summary>
        /// Extract unique image URLs referenced by HTML img src attributes, skipping data URIs.
        /// </summary>
        public static IList<string> ExtractImageUrls(string html)
        {
            // Each img tag is searched for both a double- and a single-quoted src, so one tag can
            // yield two URLs; decoding turns "&amp;" into "&" so the result matches the keys
            // ReplaceImageUrls looks up.
            if (string.IsNullOrEmpty(html))
                return new List<string>();

            return _imageTagRegex.Matches(html)
                .SelectMany(tag => new[] { _imgSrcAttrRegex.Match(tag.Value), _imgSrcSingleQuoteAttrRegex.Match(tag.Value) })
                .Where(src => src.Success)
                .Select(src => WebUtility.HtmlDecode(src.Groups["url"].Value).Trim())
                .Where(src => !string.IsNullOrEmpty(src)
                    && !src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Replace image src references using a map keyed by original URL.
        /// </summary>
        public static string ReplaceImageUrls(string html, IDictionary<string, string> replacements)
        {
            // With no map or an empty one, the input is returned unchanged, null becoming an empty
            // string.
            if (string.IsNullOrEmpty(html) || replacements == null || replacements.Count == 0)
                return html ?? string.Empty;

            return _imageTagRegex.Replace(html, tag =>
            {
                var tagText = tag.Value;
                var sourceMatch = _imgSrcAttrRegex.Match(tagText);
                var singleQuoteSourceMatch = _imgSrcSingleQuoteAttrRegex.Match(tagText);
                string newUrl = null;

                if (sourceMatch.Success && replacements.TryGetValue(WebUtility.HtmlDecode(sourceMatch.Groups["url"].Value).Trim(),
                        out var matchedNewUrl))
                    newUrl = matchedNewUrl;

                // The single-quoted src is looked up only when the double-quoted one is missing or
                // has no entry in the map.
                if (newUrl == null && singleQuoteSourceMatch.Success &&
                    replacements.TryGetValue(WebUtility.HtmlDecode(singleQuoteSourceMatch.Groups["url"].Value).Trim(), out var singleQuoteReplacement))
                    newUrl = singleQuoteReplacement;

                if (newUrl == null)
                    return tagText;

                // Encoding keeps characters such as quotes or "&" in the new URL from breaking the
                // attribute.
                var encodedNewUrl = WebUtility.HtmlEncode(newUrl);

                // A single-quoted src is rewritten in double-quoted form first; its removal shifts
                // positions, which is why the double-quoted match is found again on the next line
                // before the final replacement.
                if (singleQuoteSourceMatch.Success)
                    tagText = tagText.Remove(singleQuoteSourceMatch.Index, singleQuoteSourceMatch.Length)
                        .Insert(singleQuoteSourceMatch.Index, "src=\"" + encodedNewUrl + "\"");

                sourceMatch = _imgSrcAttrRegex.Match(tagText);

                tagText = sourceMatch.Success
                    ? tagText.Remove(sourceMatch.Index, sourceMatch.Length)
                        .Insert(sourceMatch.Index, "src=" + sourceMatch.Groups["quote"].Value + encodedNewUrl + sourceMatch.Groups["quote"].Value)
                    : tagText.Insert("<img".Length, " src=\"" + encodedNewUrl + "\"");

                // srcset would still list the old URLs, so it is dropped from every tag whose src
                // was replaced.
                return _imageSrcsetRegex.Replace(tagText, string.Empty);
            });
        }

        #endregion
    }
}
