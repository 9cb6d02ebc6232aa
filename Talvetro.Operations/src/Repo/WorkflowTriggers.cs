namespace Talvetro.Operations.Repo;

/// <summary>
/// Reads a workflow's <c>on:</c> block — enough YAML to tell whether a workflow
/// declares the <c>workflow_dispatch</c> trigger (the manual "Run workflow"
/// button). A small hand-rolled scan rather than a YAML dependency: we only need
/// one key.
/// </summary>
public static class WorkflowTriggers
{
    private const string ManualTrigger = "workflow_dispatch";

    /// <summary>
    /// <c>true</c> / <c>false</c> when the manifest's <c>on:</c> block does / does
    /// not declare <c>workflow_dispatch</c>; <c>null</c> when <c>on:</c> is absent
    /// or written in a shape this scan doesn't interpret.
    /// </summary>
    public static bool? DeclaresManualTrigger(string yaml)
    {
        if (string.IsNullOrWhiteSpace(yaml))
            return null;

        // Line endings are normalised first so a CRLF or lone-CR file splits into the same lines
        // as an LF one; otherwise a trailing '\r' would stay on each key.
        var lines = yaml.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = StripComment(lines[i]);
            // Only an unindented line can be the top-level on: key; an indented "on:" under jobs
            // or steps is skipped.
            if (line.Length == 0 || char.IsWhiteSpace(line[0]))
                continue; // nested key or blank — not a top-level key
            if (!IsOnKey(line, out var remainder))
                continue;
            // The first top-level on: decides the result; any later one is never looked at.
            return remainder.Length > 0 ? FromInline(remainder) : FromBlock(lines, i + 1);
        }

        return null;
    }

    /// <summary>Whether this top-level mapping key, ignoring case, is <c>on</c>.</summary>
    private static bool IsOnKey(string line, out string remainder)
    {
        remainder = "";
        var colon = line.IndexOf(':');
        if (colon < 0)
            return false;
        // The key is unquoted before comparing, so "on", 'on' and On all match, as YAML parsers
        // may read a bare on as a boolean.
        if (!string.Equals(Unquote(line[..colon].Trim()), "on", StringComparison.OrdinalIgnoreCase))
            return false;
        remainder = line[(colon + 1)..].Trim();
        return true;
    }

    /// <summary>Interprets <c>on: [a, b]</c>, <c>on: {a: ...}</c>, or <c>on: push</c>.</summary>
    private static bool? FromInline(string remainder)
    {
        // A flow list or map is only trusted when its closing bracket is on the same line; a
        // multi-line flow value gives null.
        if (remainder[0] == '[')
            return remainder.Contains(']') ? ContainsTrigger(remainder) : null;
        if (remainder[0] == '{')
            return remainder.Contains('}') ? ContainsTrigger(remainder) : null;
        // An anchor, alias, tag, or block-scalar indicator rather than a plain
        // event name — not interpreted here.
        if (remainder[0] is '&' or '*' or '>' or '|')
            return null;
        // The whole remainder must equal the trigger name, so on: push gives false rather than
        // null.
        return string.Equals(Unquote(remainder), ManualTrigger, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Interprets an indented block: a sequence of event names, or a map of them.</summary>
    private static bool? FromBlock(string[] lines, int start)
    {
        var entries = new List<string>();
        for (var i = start; i < lines.Length; i++)
        {
            var line = StripComment(lines[i]);
            // The whitespace-only check runs before line[0] is read, so a blank line never throws
            // on an empty string.
            if (line.Trim().Length == 0)
                continue; // blank lines never close the block
            if (!char.IsWhiteSpace(line[0]))
                break; // a new top-level key — `on:`'s value is over
            entries.Add(line);
        }

        if (entries.Count == 0)
            return null; // an `on:` whose block is empty or has only comments

        // The smallest indent in the block marks event names; deeper lines are their settings. In
        // "  push:\n    branches: [main]\n  workflow_dispatch:", keyIndent is 2 and only the two
        // 2-space lines are compared.
        var keyIndent = entries.Min(IndentOf);
        foreach (var entry in entries)
        {
            if (IndentOf(entry) != keyIndent)
                continue; // a nested value, not an event name
            if (string.Equals(EntryName(entry), ManualTrigger, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // A non-empty block that never names the trigger is a definite false, unlike an empty
        // block's null.
        return false;
    }

    /// <summary>The event name or map key from one entry line (YAML list item or map key).</summary>
    private static string EntryName(string line)
    {
        var text = line.Trim();
        // A bare "-" or a "- " prefix marks a list item; stripping it lets "- workflow_dispatch"
        // and "workflow_dispatch:" yield the same name.
        if (text.StartsWith("- ", StringComparison.Ordinal) || text == "-")
            text = text[1..].Trim();
        // The name ends at the first colon or whitespace, so "workflow_dispatch: {}" and
        // "workflow_dispatch # x" both give the bare key.
        var stop = text.IndexOfAny([':', ' ', '\t']);
        if (stop >= 0)
            text = text[..stop];
        return Unquote(text);
    }

    private static bool ContainsTrigger(string text) =>
        text.Contains(ManualTrigger, StringComparison.OrdinalIgnoreCase);

    private static int IndentOf(string line)
    {
        var indent = 0;
        while (indent < line.Length && char.IsWhiteSpace(line[indent]))
            indent++;
        return indent;
    }

    /// <summary>
    /// Only a matching pair of outer quotes is removed; a lone or mismatched quote is left in
    /// place.
    /// </summary>
    private static string Unquote(string text) =>
        text.Length >= 2 && (text[0] == '"' || text[0] == '\'') && text[^1] == text[0]
            ? text[1..^1]
            : text;

    /// <summary>
    /// Cuts a trailing <c>#</c> comment that starts outside a quoted string —
    /// YAML's rule: <c>#</c> must be the first character or be preceded by
    /// whitespace.
    /// </summary>
    private static string StripComment(string line)
    {
        var quote = '\0';
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // Inside a quoted string # is ordinary text, so "a#b" or 'x # y' is kept whole.
            if (quote != 0)
            {
                if (c == quote)
                    quote = '\0';
            }
            else if (c is '"' or '\'')
            {
                quote = c;
            }
            else if (c == '#' && (i == 0 || char.IsWhiteSpace(line[i - 1])))
            {
                return line[..i].TrimEnd();
            }
        }

        return line;
    }
}
