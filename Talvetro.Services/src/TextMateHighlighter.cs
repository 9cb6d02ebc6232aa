using TextMateSharp.Grammars;
using TextMateSharp.Registry;

namespace Talvetro.Services;

/// <summary>
/// Highlights in process with the TextMate grammars bundled in TextMateSharp.Grammars, chosen by
/// file extension. Each line's tokens cover it whole (plain runs have a null kind); a file with no
/// grammar comes back as plain lines.
/// </summary>
public sealed class TextMateHighlighter : IHighlighter
{
    /// <summary>Time one line may take; the rest of a slower line stays plain.</summary>
    private static readonly TimeSpan LineTimeLimit = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Scope prefixes to kinds, most specific first. The innermost scope that maps decides; a null
    /// kind (the quotes and markers of strings and comments, variable names) leaves it to the
    /// scopes around.
    /// </summary>
    private static readonly (string Prefix, string? Kind)[] ScopeKinds =
    [
        ("comment", HiKinds.Comment),
        ("string", HiKinds.String),
        ("punctuation.definition.string", null),
        ("punctuation.definition.comment", null),
        ("invalid", HiKinds.Invalid),
        ("constant.numeric", HiKinds.Number),
        ("constant.language", HiKinds.Keyword),
        ("keyword.operator", HiKinds.Punctuation),
        ("keyword", HiKinds.Keyword),
        ("storage", HiKinds.Keyword),
        ("support.type.property-name", HiKinds.Property),
        ("entity.name.tag", HiKinds.Tag),
        ("entity.other.attribute-name", HiKinds.Property),
        ("entity.name.function", HiKinds.Function),
        ("support.function", HiKinds.Function),
        ("entity.name.variable", null),
        ("entity.name", HiKinds.Type),
        ("entity.other.inherited-class", HiKinds.Type),
        ("support.type", HiKinds.Type),
        ("support.class", HiKinds.Type),
        ("variable.other.property", HiKinds.Property),
        ("variable.other.object.property", HiKinds.Property),
        ("meta.object-literal.key", HiKinds.Property),
        ("punctuation", HiKinds.Punctuation),
    ];

    private readonly object gate = new();
    private readonly RegistryOptions registryOptions = new(ThemeName.DarkPlus);
    private readonly Registry registry;
    private readonly Dictionary<string, IGrammar?> grammars = new(StringComparer.OrdinalIgnoreCase);

    public TextMateHighlighter()
    {
        registry = new Registry(registryOptions);
    }

    public IReadOnlyList<HiLine> Highlight(string relativePath, IReadOnlyList<string> lines)
    {
        // Grammars keep state while tokenizing, so one file is highlighted at a time.
        lock (gate)
        {
            var grammar = GrammarFor(Path.GetExtension(relativePath));
            if (grammar is null)
                return lines.Select(l => new HiLine([new HiToken(null, l)])).ToArray();

            var result = new HiLine[lines.Count];
            IStateStack? state = null;
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                var tokenized = grammar.TokenizeLine(line, state, LineTimeLimit);
                state = tokenized.RuleStack;
                result[i] = new HiLine(Cover(line, tokenized.Tokens));
            }
            return result;
        }
    }

    private IGrammar? GrammarFor(string extension)
    {
        if (grammars.TryGetValue(extension, out var cached))
            return cached;
        var scope = extension.Length > 0 ? registryOptions.GetScopeByExtension(extension) : null;
        var grammar = scope is null ? null : registry.LoadGrammar(scope);
        grammars[extension] = grammar;
        return grammar;
    }

    /// <summary>
    /// Turns TextMate tokens into runs that cover the line from start to end: gaps and the part
    /// past a stopped tokenizer become plain runs, and neighbouring runs of one kind are joined.
    /// </summary>
    private static IReadOnlyList<HiToken> Cover(string line, IEnumerable<IToken> tokens)
    {
        var runs = new List<HiToken>();
        var at = 0;
        foreach (var token in tokens)
        {
            var start = Math.Max(token.StartIndex, at);
            // The tokenizer sees the line with its newline, so the last token may run one past the end.
            var end = Math.Min(token.EndIndex, line.Length);
            if (start >= end) continue;
            if (start > at) Add(runs, null, line[at..start]);
            Add(runs, KindOf(token.Scopes), line[start..end]);
            at = end;
        }
        if (at < line.Length) Add(runs, null, line[at..]);
        return runs;
    }

    private static void Add(List<HiToken> runs, string? kind, string text)
    {
        if (runs.Count > 0 && runs[^1].Kind == kind)
            runs[^1] = runs[^1] with { Text = runs[^1].Text + text };
        else
            runs.Add(new HiToken(kind, text));
    }

    private static string? KindOf(List<string> scopes)
    {
        for (var i = scopes.Count - 1; i >= 0; i--)
        {
            var kind = ScopeKinds.FirstOrDefault(k => scopes[i].StartsWith(k.Prefix, StringComparison.Ordinal)).Kind;
            if (kind is not null) return kind;
        }
        return null;
    }
}
