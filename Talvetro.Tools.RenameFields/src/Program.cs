/*
 * Loads C# projects through MSBuild into a Roslyn workspace, then does one of three things:
 * renames non-public underscore-prefixed fields to camelCase, prints those renames as a dry run,
 * or reports functions whose parameters or locals share a name with an instance field they still
 * use. Main reads the flags, registers MSBuild and opens each project. It then passes the
 * resulting Solution either to CollectTargets and ResolveField for renaming or to DetectShadows
 * for reporting. Rename targets are first recorded as names and document ids, and each field is
 * looked up again in the latest Solution, because every rename produces a new immutable Solution.
 * JSON goes to standard output, while progress and readable text go to standard error.
 */
using System.Text.Json;
using Microsoft.Build.Locator;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.CodeAnalysis.Rename;

namespace Talvetro.Tools.RenameFields;

static class Tool
{
    /// <summary>
    /// Exit codes are 0 for success or a dry run, 1 when some renames failed or the write was
    /// refused, 2 when no project was given, and 3 when MSBuild registration failed.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // --probe is handled before MSBuild registration, so it can still report on SDK
        // availability when registration would throw.
        if (args.Contains("--probe"))
        {
            return Probe();
        }

        try
        {
            // Registration must happen before any workspace or MSBuild type is used. A failure
            // here is reported as JSON with exit code 3, whether or not --json was given.
            MSBuildLocator.RegisterDefaults();
        }
        catch (Exception ex)
        {
            WriteJson(new { type = "error", ok = false, message = SdkMissing(ex) });
            return 3;
        }

        bool json = args.Contains("--json");
        bool apply = args.Contains("--apply");
        bool detect = args.Contains("--detect-shadows");
        // Any argument ending in ".csproj" counts as a project, and other arguments are matched
        // only against the known flags, so unknown ones are ignored. If both --apply and
        // --detect-shadows are given, detection wins because it is checked first.
        string[] projects = args.Where(a => a.EndsWith(".csproj")).ToArray();
        if (projects.Length == 0)
        {
            Console.Error.WriteLine("usage: talvetro-rename [--apply | --detect-shadows | --probe] [--json] <proj1.csproj> [proj2.csproj ...]");
            return 2;
        }

        using var ws = MSBuildWorkspace.Create();
        // Only failure diagnostics are printed, warnings are dropped, and loading continues in
        // either case.
        ws.WorkspaceFailed += (_, e) =>
        {
            if (e.Diagnostic.Kind == WorkspaceDiagnosticKind.Failure)
            {
                Console.Error.WriteLine("  [workspace] " + e.Diagnostic.Message);
            }
        };

        foreach (string p in projects)
        {
            string full = Path.GetFullPath(p);
            // Opening a project also loads the projects it references, so a later argument may
            // already be in the solution, and opening it again is skipped. The check is an exact
            // string match on full paths.
            if (ws.CurrentSolution.Projects.Any(pr => pr.FilePath != null && Path.GetFullPath(pr.FilePath) == full))
            {
                Console.Error.WriteLine($"already loaded {Path.GetFileName(p)} (via reference)");
            }
            else
            {
                Console.Error.WriteLine($"loading {Path.GetFileName(p)} ...");
                await ws.OpenProjectAsync(p);
            }
        }

        // Every later step works from this snapshot, taken after all projects are loaded.
        Solution solution = ws.CurrentSolution;

        if (detect)
        {
            return await DetectShadows(solution, json);
        }

        var targets = await CollectTargets(solution);
        Console.Error.WriteLine($"\nfound {targets.Count} non-public underscore fields to rename.");

        // Without --apply nothing is changed: the plan is printed as JSON in collection order or
        // as a text list sorted by type and field, and the exit code is 0.
        if (!apply)
        {
            if (json)
            {
                WriteJson(new { type = "plan", count = targets.Count,
                    fields = targets.Select(t => new { type = t.TypeDisplay, field = t.FieldName, rename = t.NewName, file = t.FilePath }) });
            }
            else
            {
                foreach (var t in targets.OrderBy(t => t.TypeDisplay).ThenBy(t => t.FieldName))
                {
                    Console.Error.WriteLine($"  {t.TypeDisplay}.{t.FieldName}  ->  {t.NewName}");
                }

                Console.Error.WriteLine("\n(dry run — pass --apply to write changes)");
            }

            return 0;
        }

        int done = 0, failed = 0;
        foreach (var t in targets)
        {
            // After earlier renames the solution has changed, so the field is found again by
            // document id, name and containing type instead of reusing a symbol from the first
            // snapshot.
            IFieldSymbol? sym = await ResolveField(solution, t.DocId, t.FieldName, t.TypeDisplay);
            if (sym == null)
            {
                Console.Error.WriteLine($"  ! could not re-resolve {t.TypeDisplay}.{t.FieldName}");
                failed++;
                continue;
            }

            try
            {
                // Each rename returns a new Solution that replaces the local, so renames build on
                // each other. If a rename throws, the target counts as failed and the previous
                // snapshot is kept.
                solution = await Renamer.RenameSymbolAsync(solution, sym, default, t.NewName);
                done++;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"  ! rename failed for {t.TypeDisplay}.{t.FieldName}: {ex.Message}");
                failed++;
            }
        }

        Console.Error.WriteLine($"\nrenamed {done}, failed {failed}. writing changes ...");
        // Changes reach disk only here, in a single call after all renames. If the workspace
        // refuses them, nothing is written, including the renames that succeeded.
        if (!ws.TryApplyChanges(solution))
        {
            Console.Error.WriteLine("ERROR: TryApplyChanges returned false — nothing written.");
            return 1;
        }

        Console.Error.WriteLine("done.");
        if (json)
            WriteJson(new { type = "apply", renamed = done, failed });

        // The exit code is 1 when any target could not be resolved or renamed, even though the
        // successful renames were written.
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Every accessibility except Public and NotApplicable qualifies, so protected and internal
    /// fields are renamed too.
    /// </summary>
    private static bool IsNonPublicFieldAccessibility(Accessibility a) =>
        a is Accessibility.Private or Accessibility.Protected
            or Accessibility.Internal or Accessibility.ProtectedOrInternal
            or Accessibility.ProtectedAndInternal;

    private static string NewName(string oldName)
    {
        // All leading underscores are removed and the next character is lowercased: "_fooBar"
        // becomes "fooBar" and "__Count" becomes "count". A name made only of underscores, such as
        // "_" or "__", is returned unchanged, and CollectTargets then skips it.
        string stripped = oldName.TrimStart('_');
        if (stripped.Length == 0)
        {
            return oldName; // a field named "_" — leave it alone
        }

        return char.ToLowerInvariant(stripped[0]) + stripped.Substring(1);
    }

    private static async Task<List<Target>> CollectTargets(Solution solution)
    {
        var targets = new List<Target>();
        var seen = new HashSet<string>();

        foreach (Project project in solution.Projects)
        {
            if (project.Language != LanguageNames.CSharp)
            {
                continue;
            }

            foreach (Document doc in project.Documents)
            {
                if (doc.FilePath == null)
                {
                    continue;
                }

                SemanticModel? model = await doc.GetSemanticModelAsync();
                SyntaxNode? root = await doc.GetSyntaxRootAsync();
                if (model == null || root == null)
                {
                    continue;
                }

                // Variable declarators include locals as well as fields. The cheap underscore text
                // check runs before the semantic lookup, and the IFieldSymbol test below drops the
                // locals.
                foreach (VariableDeclaratorSyntax decl in root.DescendantNodes().OfType<VariableDeclaratorSyntax>())
                {
                    if (!decl.Identifier.Text.StartsWith('_'))
                    {
                        continue;
                    }

                    // Constants and public fields are skipped, but static fields are included.
                    if (model.GetDeclaredSymbol(decl) is not IFieldSymbol field || field.IsConst ||
                        !IsNonPublicFieldAccessibility(field.DeclaredAccessibility) || field.ContainingType == null)
                    {
                        continue;
                    }

                    string newName = NewName(field.Name);
                    if (newName == field.Name)
                    {
                        continue;
                    }

                    string typeDisplay = field.ContainingType.ToDisplayString();
                    string key = typeDisplay + "::" + field.Name;
                    // The key skips a field that was already recorded, for example when one source
                    // file is compiled into more than one loaded project.
                    if (!seen.Add(key))
                    {
                        continue;
                    }

                    // The document id is stored instead of the symbol so the field can be found
                    // again in later Solution snapshots.
                    targets.Add(new Target(doc.Id, typeDisplay, field.Name, newName, doc.FilePath));
                }
            }
        }

        return targets;
    }

    /// <summary>
    /// Returns the first declarator in the document with the given name whose containing type
    /// displays as typeDisplay. Returns null if the document is gone, cannot be analysed, or has no
    /// such field.
    /// </summary>
    private static async Task<IFieldSymbol?> ResolveField(Solution solution, DocumentId docId, string fieldName, string typeDisplay)
    {
        Document? doc = solution.GetDocument(docId);
        if (doc == null)
        {
            return null;
        }

        SemanticModel? model = await doc.GetSemanticModelAsync();
        SyntaxNode? root = await doc.GetSyntaxRootAsync();
        if (model == null || root == null)
        {
            return null;
        }

        foreach (VariableDeclaratorSyntax decl in root.DescendantNodes().OfType<VariableDeclaratorSyntax>())
        {
            if (decl.Identifier.Text != fieldName)
            {
                continue;
            }

            if (model.GetDeclaredSymbol(decl) is not IFieldSymbol field)
            {
                continue;
            }

            if (field.ContainingType?.ToDisplayString() != typeDisplay)
            {
                continue;
            }

            return field;
        }

        return null;
    }

    // ---------------------------------------------------------------------
    // Name-shadowing detection
    // ---------------------------------------------------------------------

    // Functions that declare a parameter or local with the name of an instance
    // field of their type while still referring to that field.
    private static async Task<int> DetectShadows(Solution solution, bool json)
    {
        var sites = new List<ShadowSite>();
        foreach (Project project in solution.Projects)
        {
            if (project.Language != LanguageNames.CSharp) continue;
            foreach (Document doc in project.Documents)
            {
                if (doc.FilePath == null) continue;
                SemanticModel? model = await doc.GetSemanticModelAsync();
                SyntaxNode? root = await doc.GetSyntaxRootAsync();
                if (model == null || root == null) continue;

                // Methods, constructors, operators, destructors, accessors and local functions are
                // each checked. A local function is visited on its own and also as part of its
                // enclosing member.
                foreach (SyntaxNode fn in root.DescendantNodes().Where(n =>
                    n is BaseMethodDeclarationSyntax or AccessorDeclarationSyntax or LocalFunctionStatementSyntax))
                {
                    INamedTypeSymbol? containingType = model.GetDeclaredSymbol(fn)?.ContainingType;
                    if (containingType == null) continue;
                    // Only instance, non-constant fields declared directly on the containing type
                    // count, since GetMembers does not return inherited fields.
                    var fieldNames = new HashSet<string>(containingType.GetMembers().OfType<IFieldSymbol>()
                        .Where(f => !f.IsConst && !f.IsStatic)
                        .Select(f => f.Name));

                    // Declarations are gathered from the whole subtree, including nested lambdas
                    // and local functions.
                    var declared = new List<SyntaxToken>();
                    foreach (ParameterSyntax p in fn.DescendantNodes().OfType<ParameterSyntax>()) declared.Add(p.Identifier);
                    foreach (VariableDeclaratorSyntax d in fn.DescendantNodes().OfType<VariableDeclaratorSyntax>()) declared.Add(d.Identifier);

                    foreach (SyntaxToken local in declared)
                    {
                        string name = local.Text;
                        if (!fieldNames.Contains(name)) continue;

                        // A site is reported only if the function also has an identifier of that
                        // name that binds to a field, or a "this.name" access.
                        bool usesField = fn.DescendantNodes().OfType<IdentifierNameSyntax>()
                                             .Any(id => id.Identifier.Text == name && model.GetSymbolInfo(id).Symbol is IFieldSymbol) ||
                                         fn.DescendantNodes().OfType<MemberAccessExpressionSyntax>()
                                             .Any(ma => ma.Expression is ThisExpressionSyntax && ma.Name.Identifier.Text == name);
                        if (!usesField) continue;

                        // Roslyn line positions are zero-based, so one is added for display.
                        int line = fn.SyntaxTree.GetLineSpan(local.Span).StartLinePosition.Line + 1;
                        // Accessors are labelled by keyword, such as "<get>". Constructors,
                        // operators and other members fall back to the syntax kind, such as
                        // "ConstructorDeclaration".
                        string methodName = (fn as MethodDeclarationSyntax)?.Identifier.Text
                            ?? (fn as LocalFunctionStatementSyntax)?.Identifier.Text
                            ?? (fn is AccessorDeclarationSyntax ac ? "<" + ac.Keyword.Text + ">" : fn.Kind().ToString());
                        // Only members placed directly in a type declaration have it as their
                        // parent, so accessors and local functions use the symbol's containing
                        // type name.
                        string typeName = (fn.Parent as TypeDeclarationSyntax)?.Identifier.Text ?? containingType.Name;
                        sites.Add(new ShadowSite(doc.FilePath, line, typeName, methodName, name));
                    }
                }
            }
        }

        // Distinct uses record value equality, so it drops sites that match in all five values.
        var distinct = sites.Distinct().ToList();
        Console.Error.WriteLine($"\nfound {distinct.Count} fields shadowed by a local/parameter of the same name.");
        if (json)
        {
            WriteJson(new { type = "shadows", count = distinct.Count,
                sites = distinct.Select(s => new { file = s.File, line = s.Line, type = s.Type, method = s.Method, field = s.Field }) });
        }
        else
        {
            foreach (var s in distinct) Console.Error.WriteLine($"  {s.File}:{s.Line}  {s.Type}.{s.Method} hides .{s.Field}");
            Console.Error.WriteLine("\n(detection only — --write is a follow-on step: rename refs + move initializers)");
        }
        // Detection always exits with 0, however many sites it finds.
        return 0;
    }

    /// <summary>
    /// One shadowing declaration: its file, one-based line, type, function label and field name.
    /// </summary>
    record ShadowSite(string File, int Line, string Type, string Method, string Field);

    // ---------------------------------------------------------------------
    // Shared output helpers
    // ---------------------------------------------------------------------

    private static void WriteJson(object obj)
    {
        // Anonymous objects keep their property names as written, so JSON keys stay lowercase, and
        // each record has a "type" field that tells its kind.
        Console.WriteLine(JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static int Probe()
    {
        try
        {
            // Only lists MSBuild instances and registers none. The first instance returned is
            // reported, and an empty list or an exception gives exit code 1.
            var instances = MSBuildLocator.QueryVisualStudioInstances().ToList();
            if (instances.Count == 0)
            {
                WriteJson(new { type = "probe", ok = false, message = "No .NET SDK found. Install the .NET SDK to use C# rename." });
                return 1;
            }

            VisualStudioInstance best = instances[0];
            WriteJson(new { type = "probe", ok = true, version = best.Version.ToString(), path = best.MSBuildPath });
            return 0;
        }
        catch (Exception ex)
        {
            WriteJson(new { type = "probe", ok = false, message = SdkMissing(ex) });
            return 1;
        }
    }

    /// <summary>
    /// Only the first line of the exception message is kept, trimmed, so the JSON message stays on
    /// one line.
    /// </summary>
    private static string SdkMissing(Exception ex)
        => "No usable .NET SDK / MSBuild: " + ex.Message.Split(new[] { '\n', '\r' }).FirstOrDefault()?.Trim();

    /// <summary>A rename target — a non-public underscore field plus its new name.</summary>
    /// <param name="DocId">The document where the field is declared.</param>
    /// <param name="TypeDisplay">Fully qualified containing type name.</param>
    /// <param name="FieldName">The original field name (e.g. <c>_x</c>).</param>
    /// <param name="NewName">The camelCase replacement (e.g. <c>x</c>).</param>
    /// <param name="FilePath">The source file path.</param>
    record Target(DocumentId DocId, string TypeDisplay, string FieldName, string NewName, string? FilePath);
}
