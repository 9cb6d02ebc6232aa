namespace Talvetro.Services;

/// <summary>Highlight token kinds.</summary>
public static class HiKinds
{
    /// <summary>
    /// Values are short tag strings rather than an enum, so they pass through as plain text, e.g.
    /// kw.
    /// </summary>
    public const string Keyword = "kw";

    public const string String = "str";

    public const string Comment = "com";

    public const string Number = "num";

    public const string Type = "type";

    public const string Function = "fn";

    public const string Property = "prop";

    public const string Tag = "tag";

    public const string Punctuation = "punct";

    public const string Invalid = "bad";
}

/// <summary>Syntax-highlights a file's lines.</summary>
public interface IHighlighter
{
    IReadOnlyList<HiLine> Highlight(string relativePath, IReadOnlyList<string> lines);
}

/// <summary>One highlighted line; its tokens cover the whole line.</summary>
public sealed record HiLine(IReadOnlyList<HiToken> Tokens);

/// <summary>A run of text; <c>Kind</c> is one of <see cref="HiKinds"/>, or null for plain text.</summary>
public sealed record HiToken(string? Kind, string Text);
