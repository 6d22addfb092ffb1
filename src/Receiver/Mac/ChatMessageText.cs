/*
 * Turns a chat message written in a small HTML-like markup into a TextBlock of nested Spans. Text
 * between tags is HTML-decoded into Runs. A br tag becomes a newline. The b, strong, i, em, u and
 * font tags open styled spans that are tracked on a stack, and a closing tag pops back to its
 * matching opener. ApplyFont reads a font tag's color, face and point size. A message that exceeds
 * the token or nesting cap, or that triggers a regex timeout or a parse exception, is shown
 * through Plain instead, with the same base style.
 */
using System.Collections;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using LansaLin.Ubuntu;

namespace LansaLin.Receiver.Mac;

internal static class ChatMessageText
{
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Each match is a whole tag, a run of text, or a lone '&lt;' that never closes, so no
    /// character is skipped; for example "a&lt;b" gives "a", "&lt;", "b".
    /// </summary>
    private static readonly Regex Tokens = new("<[^>]*>|[^<]+|<", RegexOptions.None, Limit);
    /// <summary>
    /// Group 1 is "/" for a closing tag, and group 2 is the tag name.
    /// </summary>
    private static readonly Regex Tag = new(@"^<\s*(/?)([a-zA-Z][a-zA-Z0-9]*)", RegexOptions.None, Limit);
    /// <summary>
    /// The value is taken from whichever of groups 2, 3 or 4 matched: single-quoted, double-quoted
    /// or bare.
    /// </summary>
    private static readonly Regex Attributes = new(@"([\w-]+)\s*=\s*(?:'([^']*)'|""([^""]*)""|([^\s>]+))",
        RegexOptions.None, Limit);
    /// <summary>
    /// Only sizes given in pt are read, from a declaration at the start of the style or after a
    /// semicolon.
    /// </summary>
    private static readonly Regex PointSize = new(@"(?:^|;)\s*font-size\s*:\s*([\d.]+)pt\b",
        RegexOptions.IgnoreCase, Limit);

    internal static TextBlock Create(string? message)
    {
        var text = new TextBlock
        {
            FontSize = 13,
            LineHeight = 20,
            Foreground = MacAppearance.Ink,
            TextWrapping = TextWrapping.Wrap
        };
        try
        {
            var root = new Span();
            text.Inlines!.Add(root);
            var stack = new Stack<(string Name, Span Span)>();
            // The root entry has an empty name and is never popped, because of the Count > 1 guard
            // below.
            stack.Push(("", root));
            var tokenCount = 0;
            foreach (Match token in Tokens.Matches(message ?? ""))
            {
                // More than 4096 tokens abandons the markup and falls back to plain text.
                if (++tokenCount > 4096) return Plain(message);
                var value = token.Value;
                if (!value.StartsWith('<') || value == "<")
                {
                    stack.Peek().Span.Inlines!.Add(new Run(WebUtility.HtmlDecode(value)));
                    continue;
                }
                var tag = Tag.Match(value);
                // Tags without a letter-led name, such as comments, are dropped together with
                // their contents between the brackets.
                if (!tag.Success) continue;
                var name = tag.Groups[2].Value.ToLowerInvariant();
                if (tag.Groups[1].Value == "/")
                {
                    // A closing tag with no open match is ignored. Otherwise the stack pops up to
                    // and including the nearest span of that name, so "<b><i>x</b>" closes both i
                    // and b.
                    if (stack.Any(span => span.Name == name))
                        while (stack.Count > 1 && stack.Pop().Name != name) { }
                    continue;
                }
                // Other tag names, such as p, are skipped, but their inner text still appears.
                switch (name)
                {
                    case "br":
                        stack.Peek().Span.Inlines!.Add(new Run("\n"));
                        break;
                    case "font" or "b" or "strong" or "i" or "em" or "u":
                        // 32 counts the root entry, so at most 31 nested styled spans are allowed.
                        if (stack.Count >= 32) return Plain(message);
                        var span = new Span();
                        if (name is "b" or "strong") span.FontWeight = FontWeight.Bold;
                        if (name is "i" or "em") span.FontStyle = FontStyle.Italic;
                        if (name == "u") span.TextDecorations = TextDecorations.Underline;
                        if (name == "font") ApplyFont(span, value, text);
                        stack.Peek().Span.Inlines!.Add(span);
                        // A self-closing tag still adds its (empty) span but is not pushed, so
                        // later text is not styled by it.
                        if (!value.EndsWith("/>", StringComparison.Ordinal))
                            stack.Push((name, span));
                        break;
                }
            }
            return text;
        }
        catch (Exception ex) when (ex is RegexMatchTimeoutException or ArgumentException or FormatException)
        {
            return Plain(message);
        }
    }

    private static void ApplyFont(Span span, string tag, TextBlock text)
    {
        // Attribute names are case-insensitive, and a later duplicate overwrites an earlier one.
        var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match attribute in Attributes.Matches(tag))
            attributes[attribute.Groups[1].Value] = WebUtility.HtmlDecode(
                attribute.Groups[2].Success ? attribute.Groups[2].Value
                    : attribute.Groups[3].Success ? attribute.Groups[3].Value
                    : attribute.Groups[4].Value);
        if (attributes.TryGetValue("color", out var color))
        {
            var length = color.Length;
            // Bare hex gets a '#', so "ff0000" parses as red; a value that fails to parse leaves
            // the inherited colour.
            if ((length == 6 || length == 8) && color.All(char.IsAsciiHexDigit)) color = '#' + color;
            if (Color.TryParse(color, out var parsedColor))
                span.Foreground = new SolidColorBrush(parsedColor);
        }
        // Faces that are blank, longer than 128 characters, or contain '#', '/', ':', '\' or
        // control characters are ignored.
        if (attributes.TryGetValue("face", out var face) && !string.IsNullOrWhiteSpace(face)
            && face.Length <= 128 && !face.Any(c => c is '#' or '/' or ':' or '\\' || char.IsControl(c)))
            span.FontFamily = new FontFamily(face);
        // data-lansalin-size takes precedence over a font-size in the style attribute.
        string? sizeText = attributes.GetValueOrDefault("data-lansalin-size");
        if (sizeText is null && attributes.TryGetValue("style", out var style))
        {
            var match = PointSize.Match(style);
            if (match.Success) sizeText = match.Groups[1].Value;
        }
        // AllowDecimalPoint alone rejects signs and exponents. For example, 12pt becomes 16 px,
        // and the whole TextBlock's line height rises from 20 to 24; it is never lowered.
        if (double.TryParse(sizeText, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var pointSize) && pointSize is >= 6 and <= 48)
        {
            span.FontSize = pointSize * 96.0 / 72.0;
            text.LineHeight = Math.Max(text.LineHeight, span.FontSize * 1.5);
        }
    }

    private static TextBlock Plain(string? message) => new()
    {
        Text = ChatFallback.Plain(message), FontSize = 13,
        LineHeight = 20, Foreground = MacAppearance.Ink, TextWrapping = TextWrapping.Wrap
    };
}
