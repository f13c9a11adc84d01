/*
 * Turns one capture, or a list of them, into the paste formats Windows CF_HTML, RTF and plain
 * text. Each format has a full variant with a boxed source note, a text-only variant and a
 * numbered source list. Single and list builders share the same link rules: a web source in
 * OpenButton mode becomes a button-styled link, anything else with a link target becomes an
 * ordinary link, and a blank target leaves bare text. It also reads the SourceURL header back out
 * of CF_HTML clipboard data to recover where copied text came from.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace QuellenHelfer;

public static class ClipboardFormats
{
    /// <summary>
    /// Only http and https addresses count; a file: or other scheme found in the header yields
    /// null, as does blank, headerless or unparsable input.
    /// </summary>
    public static string? ExtractSourceUrl(string? clipboardHtml)
    {
        var uri = ExtractSourceUri(clipboardHtml);
        if (uri is null ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;

        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Returns the SourceURL header value as an absolute Uri of any scheme, or null when the data
    /// is blank, has no such line or the value does not parse.
    /// </summary>
    internal static Uri? ExtractSourceUri(string? clipboardHtml)
    {
        if (string.IsNullOrWhiteSpace(clipboardHtml))
            return null;

        var match = SourceUrlRegex.Match(clipboardHtml);
        if (!match.Success)
            return null;

        // Group 1 is the value after the colon; Trim does not remove NUL characters, so trailing
        // ones are stripped separately before parsing.
        var raw = match.Groups[1].Value.Trim().TrimEnd('\0');
        return Uri.TryCreate(raw, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>
    /// Succeeds only when the trimmed text parses as an absolute http or https address, returning
    /// its normalized AbsoluteUri; anything else gives null.
    /// </summary>
    public static string? GuessSourceFromText(string? text)
    {
        if (!Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;

        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Builds the CF_HTML for one capture: the text block followed by a boxed source note, with the
    /// link target also written into the SourceURL header.
    /// </summary>
    public static string CreateHtmlClipboard(
        CapturedContent content,
        SourceDisplayMode mode = SourceDisplayMode.FullUrl)
    {
        // CRLF is replaced before lone LF so a Windows line break becomes one <br> rather than
        // leaving a stray carriage return.
        var encodedText = WebUtility.HtmlEncode(content.Text)
            .Replace("\r\n", "<br>", StringComparison.Ordinal)
            .Replace("\n", "<br>", StringComparison.Ordinal);
        var sourceText = WebUtility.HtmlEncode(SourcePresentation.GetLinkText(content, mode));
        var sourceTarget = content.LinkTarget;
        string linkedSource;

        // Without a link target the note holds only the encoded link text; a local file never gets
        // the button style, even in OpenButton mode.
        if (string.IsNullOrWhiteSpace(sourceTarget))
        {
            linkedSource = sourceText;
        }
        else if (mode == SourceDisplayMode.OpenButton && !content.IsLocalFile)
        {
            linkedSource = $"<a href=\"{WebUtility.HtmlEncode(sourceTarget)}\" style=\"display:inline-block;padding:4pt 8pt;border:1px solid #0563c1;background:#0563c1;color:#ffffff;text-decoration:none;font-weight:bold;\">{sourceText}</a>";
        }
        else
        {
            linkedSource = $"<a href=\"{WebUtility.HtmlEncode(sourceTarget)}\">{sourceText}</a>";
        }

        // The button label stands alone in OpenButton mode for a web source with a target; every
        // other case is prefixed with a bold Quelle: label.
        var sourcePrefix = mode == SourceDisplayMode.OpenButton && !content.IsLocalFile && !string.IsNullOrWhiteSpace(sourceTarget)
            ? string.Empty
            : "<b>Quelle:</b> ";
        var body = "<div>"
            + encodedText
            + "</div>"
            + "<div style=\"margin-top:8pt;padding:5pt 8pt;border:1px solid #b7c9dd;background:#f3f7fb;color:#334155;font-family:Arial,sans-serif;font-size:8pt;\">"
            + sourcePrefix
            + linkedSource
            + "</div>";

        // The fragment markers must stay in the string, because WrapCfHtml searches for them to
        // compute the header offsets.
        return WrapCfHtml("<html><body><!--StartFragment-->" + body + "<!--EndFragment--></body></html>", sourceTarget);
    }

    /// <summary>
    /// Pastes only the text followed by an empty line, yet the header's SourceURL still carries the
    /// capture's link target.
    /// </summary>
    public static string CreateTextOnlyHtmlClipboard(CapturedContent content)
    {
        var encodedText = EncodeHtmlText(content.Text);
        var body = $"<div>{encodedText}</div><div><br></div>";
        return WrapCfHtml("<html><body><!--StartFragment-->" + body + "<!--EndFragment--></body></html>",
            content.LinkTarget);
    }

    /// <summary>
    /// Builds a Quellen heading followed by one boxed entry per capture, numbered from 1 in list
    /// order; an empty list yields the heading alone.
    /// </summary>
    public static string CreateCollectedSourcesHtmlClipboard(
        IReadOnlyList<CapturedContent> contents,
        SourceDisplayMode mode)
    {
        ArgumentNullException.ThrowIfNull(contents);
        var builder = new StringBuilder(
            "<div style=\"margin-top:10pt;font-family:Arial,sans-serif;\"><b>Quellen</b></div>");

        for (var index = 0; index < contents.Count; index++)
        {
            var content = contents[index];
            builder.Append("<div style=\"margin-top:5pt;padding:5pt 8pt;border:1px solid #b7c9dd;background:#f3f7fb;color:#334155;font-family:Arial,sans-serif;font-size:8pt;\">")
                .Append("<b>Quelle ")
                .Append(index + 1)
                .Append(":</b> ")
                .Append(CreateHtmlSourceMarkup(content, mode))
                .Append("</div>");
        }

        var body = "<html><body><!--StartFragment-->" + builder + "<!--EndFragment--></body></html>";
        // CF_HTML has a single SourceURL, so the first entry's target is used; an empty list falls
        // back to about:blank in WrapCfHtml.
        return WrapCfHtml(body, contents.FirstOrDefault()?.LinkTarget);
    }

    /// <summary>
    /// Same layout as the HTML variant in RTF: text at 11 point, then a bordered, shaded 8 point
    /// paragraph with the source note, where a HYPERLINK field makes the source clickable.
    /// </summary>
    public static string CreateRtf(CapturedContent content, SourceDisplayMode mode = SourceDisplayMode.FullUrl)
    {
        var escapedText = EscapeRtf(content.Text);
        var escapedSource = EscapeRtf(SourcePresentation.GetLinkText(content, mode));
        var sourceTarget = content.LinkTarget;
        var linkedSource = string.IsNullOrWhiteSpace(sourceTarget)
            ? escapedSource
            : mode == SourceDisplayMode.OpenButton && !content.IsLocalFile
                ? $"{{\\field{{\\*\\fldinst HYPERLINK \"{EscapeRtfField(sourceTarget)}\"}}{{\\fldrslt\\ulnone\\cf5\\highlight2\\b {escapedSource}\\b0\\highlight0}}}}"
                : $"{{\\field{{\\*\\fldinst HYPERLINK \"{EscapeRtfField(sourceTarget)}\"}}{{\\fldrslt\\ul\\cf2 {escapedSource}}}}}";
        var sourcePrefix = mode == SourceDisplayMode.OpenButton && !content.IsLocalFile && !string.IsNullOrWhiteSpace(sourceTarget)
            ? string.Empty
            : "\\b Quelle:\\b0  ";

        // Color table index 0 is the automatic color created by the leading semicolon, so the
        // numeric color references count from the first listed entry.
        return "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}{\\colortbl;\\red51\\green65\\blue85;\\red5\\green99\\blue193;\\red243\\green247\\blue251;\\red183\\green201\\blue221;\\red255\\green255\\blue255;}\\f0\\fs22 "
            + escapedText
            + "\\par\\par\\box\\brdrs\\brdrw10\\brdrcf4\\cb3\\cf1\\fs16 "
            + sourcePrefix
            + linkedSource
            + "\\par}";
    }

    /// <summary>
    /// No color table is needed since nothing here is colored; the two \par give the same trailing
    /// blank line as the text-only HTML.
    /// </summary>
    public static string CreateTextOnlyRtf(CapturedContent content)
    {
        var escapedText = EscapeRtf(content.Text);
        return "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}\\f0\\fs22 "
            + escapedText
            + "\\par\\par}";
    }

    /// <summary>
    /// Every entry is its own boxed, \par-terminated paragraph; the builder starts with the
    /// document header and heading, and the final brace closes the document.
    /// </summary>
    public static string CreateCollectedSourcesRtf(
        IReadOnlyList<CapturedContent> contents,
        SourceDisplayMode mode)
    {
        ArgumentNullException.ThrowIfNull(contents);
        var builder = new StringBuilder(
            "{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}{\\colortbl;\\red51\\green65\\blue85;\\red5\\green99\\blue193;\\red243\\green247\\blue251;\\red183\\green201\\blue221;\\red255\\green255\\blue255;}\\f0\\fs22\\par\\b Quellen\\b0\\par");

        for (var index = 0; index < contents.Count; index++)
        {
            builder.Append("\\box\\brdrs\\brdrw10\\brdrcf4\\cb3\\cf1\\fs16\\b Quelle ")
                .Append(index + 1)
                .Append(":\\b0  ")
                .Append(CreateRtfSource(contents[index], mode))
                .Append("\\par");
        }

        return builder.Append('}').ToString();
    }

    public static string CreateTextOnlyPlainText(CapturedContent content) =>
        content.Text + Environment.NewLine + Environment.NewLine;

    /// <summary>
    /// Produces a Quellen line and one numbered line per capture, with no trailing line break; a
    /// web source in OpenButton mode is written as Quelle öffnen: followed by the raw target.
    /// </summary>
    public static string CreateCollectedSourcesPlainText(
        IReadOnlyList<CapturedContent> contents,
        SourceDisplayMode mode)
    {
        ArgumentNullException.ThrowIfNull(contents);
        var entries = contents.Select((content, index) =>
        {
            var source = mode == SourceDisplayMode.OpenButton
                && !content.IsLocalFile
                && !string.IsNullOrWhiteSpace(content.LinkTarget)
                    ? "Quelle öffnen: " + content.LinkTarget
                    : SourcePresentation.GetLinkText(content, mode);
            return $"Quelle {index + 1}: {source}";
        });
        return "Quellen" + Environment.NewLine + string.Join(Environment.NewLine, entries);
    }

    /// <summary>
    /// Prepends the CF_HTML description header, whose offsets are UTF-8 byte positions counted from
    /// the start of the whole string. The header is first formatted with zeros: every number is
    /// padded to ten digits, so its byte length is already final and StartHTML equals that length.
    /// Example: html beginning &lt;html&gt;&lt;body&gt;&lt;!--StartFragment--&gt; puts
    /// StartFragment 32 bytes after a header of N bytes, at N + 32.
    /// </summary>
    private static string WrapCfHtml(string html, string? sourceUrl)
    {
        string url = sourceUrl ?? "about:blank";
        var header =
            string.Format(CultureInfo.InvariantCulture,
                "Version:1.0\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\nSourceURL:{4}\r\n",
                0, 0, 0, 0, url);

        var headerByteCount = Encoding.UTF8.GetByteCount(header);
        // StartFragment points just past the start marker and EndFragment at the beginning of the
        // end marker, so the fragment excludes both comments.
        var startFragmentMarker = html.IndexOf("<!--StartFragment-->", StringComparison.Ordinal)
            + "<!--StartFragment-->".Length;
        var endFragmentMarker = html.IndexOf("<!--EndFragment-->", StringComparison.Ordinal);

        // Byte counts rather than char counts matter: a character such as ö takes two UTF-8 bytes,
        // shifting every later offset by one more than its char count.
        var startFragment = headerByteCount + Encoding.UTF8.GetByteCount(html[..startFragmentMarker]);
        var endFragment = headerByteCount + Encoding.UTF8.GetByteCount(html[..endFragmentMarker]);
        var endHtml = headerByteCount + Encoding.UTF8.GetByteCount(html);

        return string.Format(CultureInfo.InvariantCulture,
            "Version:1.0\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\nSourceURL:{4}\r\n",
            headerByteCount, endHtml, startFragment, endFragment, url) + html;
    }

    private static string EncodeHtmlText(string text)
    {
        return WebUtility.HtmlEncode(text)
            .Replace("\r\n", "<br>", StringComparison.Ordinal)
            .Replace("\n", "<br>", StringComparison.Ordinal);
    }

    /// <summary>
    /// Same link rules as the single-capture HTML note but without the Quelle: label, since the
    /// collected list writes a numbered label instead.
    /// </summary>
    private static string CreateHtmlSourceMarkup(CapturedContent content, SourceDisplayMode mode)
    {
        var source = WebUtility.HtmlEncode(SourcePresentation.GetLinkText(content, mode));
        var target = content.LinkTarget;
        if (string.IsNullOrWhiteSpace(target))
            return source;

        var style = mode == SourceDisplayMode.OpenButton && !content.IsLocalFile
            ? " style=\"display:inline-block;padding:4pt 8pt;border:1px solid #0563c1;background:#0563c1;color:#ffffff;text-decoration:none;font-weight:bold;\""
            : string.Empty;
        return $"<a href=\"{WebUtility.HtmlEncode(target)}\"{style}>{source}</a>";
    }

    /// <summary>
    /// RTF counterpart of the HTML source markup, also without a label, for the numbered entries of
    /// the collected list.
    /// </summary>
    private static string CreateRtfSource(CapturedContent content, SourceDisplayMode mode)
    {
        var source = EscapeRtf(SourcePresentation.GetLinkText(content, mode));
        var target = content.LinkTarget;
        if (string.IsNullOrWhiteSpace(target))
            return source;

        return mode == SourceDisplayMode.OpenButton && !content.IsLocalFile
            ? $"{{\\field{{\\*\\fldinst HYPERLINK \"{EscapeRtfField(target)}\"}}{{\\fldrslt\\ulnone\\cf5\\highlight2\\b {source}\\b0\\highlight0}}}}"
            : $"{{\\field{{\\*\\fldinst HYPERLINK \"{EscapeRtfField(target)}\"}}{{\\fldrslt\\ul\\cf2 {source}}}}}";
    }

    private static string EscapeRtf(string value)
    {
        var builder = new StringBuilder();
        foreach (char character in value)
        {
            switch (character)
            {
                case '\r':
                    continue;
                case '\\':
                    builder.Append(@"\\");
                    continue;
                case '{':
                    builder.Append(@"\{");
                    continue;
                case '}':
                    builder.Append(@"\}");
                    continue;
                case '\n':
                    builder.Append(@"\line ");
                    continue;
            }

            if (character <= 127)
                builder.Append(character);
            else
                builder.Append(@"\u").Append((short)character).Append('?');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Inside the HYPERLINK instruction the target sits in double quotes, so quotes in it are
    /// backslash-escaped after the normal RTF escaping.
    /// </summary>
    private static string EscapeRtfField(string value) =>
        EscapeRtf(value).Replace("\"", @"\""", StringComparison.Ordinal);

    /// <summary>
    /// Multiline and case-insensitive: matches the first line starting with SourceURL:, and the
    /// lazy group with trailing \s* leaves out spaces and the \r of a CRLF line end.
    /// </summary>
    private static readonly Regex SourceUrlRegex = new(@"(?im)^SourceURL:\s*(.+?)\s*$");
}
