/*
 * Serves fixed, in-memory file trees keyed by workspace folder path, each with a branch name, a
 * count, and per-file change status, line counts and diff hunks. ForFolder picks a tree by exact
 * path or falls back to a small generic tree. Find walks that tree by a slash-separated relative
 * path. PreviewLines turns a node into display text, preferring full lines, then one side of its
 * hunks, then fixed lines chosen by file extension. All data is built once in static fields whose
 * declaration order matters, since later fields read earlier ones during type initialization.
 */
namespace Talvetro.Services;

/// <summary>
/// Nothing here is mutated after initialization: the records are immutable and the collections are
/// arrays exposed through read-only interfaces, so callers share the same instances, except for
/// Generic, which builds a fresh tree on every call.
/// </summary>
internal static class DemoTrees
{
    /// <summary>
    /// One entry in a tree: directories carry Children, while files may carry Status, Add/Del
    /// counts, full Lines and Hunks. Record equality compares Children, Lines and Hunks by
    /// reference, not by content.
    /// </summary>
    public sealed record Node(string Name, bool IsDir)
    {
        /// <summary>
        /// Defaults to an empty array so Find can step into a file node and simply fail to match,
        /// instead of dereferencing null.
        /// </summary>
        public IReadOnlyList<Node> Children { get; init; } = Array.Empty<Node>();
        /// <summary>
        /// Left at the enum's default for unchanged files; PreviewLines only compares it against
        /// Deleted.
        /// </summary>
        public GitChange Status { get; init; }
        /// <summary>
        /// Added and removed line counts, set by hand in each fixture; no code here derives them
        /// from Hunks or Lines.
        /// </summary>
        public int Add { get; init; }
        public int Del { get; init; }
        /// <summary>
        /// Full text of the file after the change; when non-empty it takes priority over Hunks in
        /// PreviewLines.
        /// </summary>
        public IReadOnlyList<string>? Lines { get; init; }
        /// <summary>
        /// Diff hunks; PreviewLines reads them only when Lines is null or empty.
        /// </summary>
        public IReadOnlyList<Hunk>? Hunks { get; init; }
    }

    /// <summary>
    /// Header is the whole unified-diff header line, including the path after the second @@ marker.
    /// </summary>
    public sealed record Hunk(string Header, IReadOnlyList<DiffLine> Lines);
    /// <summary>
    /// Root is the top-level listing; Ahead is stored as given and no code here reads it.
    /// </summary>
    public sealed record Tree(string Branch, int Ahead, IReadOnlyList<Node> Root)
    {
        /// <summary>
        /// Set only on the Clients tree, where it lists two of its top-level folders.
        /// </summary>
        public IReadOnlyList<GitRepoStatus>? Repos { get; init; }
    }

    /// <summary>
    /// The params array becomes Children directly, so Dir("x") with no kids gets an empty array,
    /// not null.
    /// </summary>
    private static Node Dir(string name, params Node[] kids) => new(name, true) { Children = kids };
    /// <summary>
    /// A plain file with default status, zero counts and no Lines or Hunks, so its preview always
    /// comes from Stub.
    /// </summary>
    private static Node File(string name) => new(name, false);

    /// <summary>
    /// Context lines carry both the old and the new line number, added lines only the new one and
    /// removed lines only the old one, which matches how unified diffs number each side.
    /// </summary>
    private static DiffLine Cx(string t, int o, int n) => new(DiffLineKind.Context, o, n, t, null);
    private static DiffLine Ad(string t, int n) => new(DiffLineKind.Add, null, n, t, null);
    private static DiffLine Dl(string t, int o) => new(DiffLineKind.Remove, o, null, t, null);
    /// <summary>
    /// Wraps the params lines into a Hunk; the header text is neither parsed nor checked against
    /// the line numbers.
    /// </summary>
    private static Hunk H(string header, params DiffLine[] lines) => new(header, lines);

    /// <summary>
    /// Lookup is exact and case-sensitive, so a trailing slash or a different casing misses and
    /// yields the generic tree rather than null.
    /// </summary>
    public static Tree ForFolder(string folder) =>
        Forest.TryGetValue(folder, out var tree) ? tree : Generic();

    /// <summary>
    /// Returns a new instance on every call, unlike the shared static trees.
    /// </summary>
    private static Tree Generic() => new("main", 0, new[]
    {
        Dir("src", File("index.ts"), File("app.ts")),
        File("README.md"), File("package.json"),
    });

    /// <summary>
    /// Returns the node at relPath, or null when any segment is missing or the path has no
    /// segments.
    /// </summary>
    public static Node? Find(string folder, string relPath)
    {
        // The tree is resolved again on each call, which for an unknown folder means a fresh
        // generic tree each time.
        var tree = ForFolder(folder);
        // Empty segments are dropped, so "/src//app.ts/" and "src/app.ts" resolve alike;
        // backslashes are not treated as separators.
        var parts = relPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        IReadOnlyList<Node> nodes = tree.Root;
        Node? found = null;
        foreach (var part in parts)
        {
            // Matches names exactly and case-sensitively; if siblings shared a name, the first one
            // would win.
            found = nodes.FirstOrDefault(n => n.Name == part);
            if (found is null) return null;
            // Stepping into a file gives its empty Children, so a path like "README.md/x" returns
            // null on the next segment.
            nodes = found.Children;
        }
        // With no segments the loop never runs and null is returned, so the root itself cannot be
        // looked up this way.
        return found;
    }

    /// <summary>
    /// Builds display text for a node in three tiers. For example, home.tsx in the flux-web tree
    /// has no Lines, so its hunk's context and added lines give 8 lines.
    /// </summary>
    public static IReadOnlyList<string> PreviewLines(Node node)
    {
        // Empty Lines is treated the same as null and falls through to the next tier.
        if (node.Lines is { Count: > 0 }) return node.Lines;
        if (node.Hunks is { Count: > 0 })
        {
            // A deleted file has no new side, so the old side (context plus removed lines) is
            // shown; legacy-auth.ts yields its 12 removed lines. This result is returned even when
            // empty, with no Stub fallback.
            if (node.Status == GitChange.Deleted)
                return node.Hunks.SelectMany(h => h.Lines).Where(l => l.Kind != DiffLineKind.Add).Select(l => l.Text).ToArray();
            // Otherwise shows the new side: context plus added lines, hunk by hunk in order, with
            // no separator between hunks.
            var from = node.Hunks.SelectMany(h => h.Lines).Where(l => l.Kind != DiffLineKind.Remove).Select(l => l.Text).ToArray();
            // A hunk made only of removals leaves nothing here, so the method falls through to
            // Stub.
            if (from.Length > 0) return from;
        }
        // Reached by plain files, by nodes without usable hunk text, and by every directory.
        return Stub(node.Name);
    }

    /// <summary>
    /// Picks fixed sample lines by lower-cased extension and splices the file name or base name
    /// into some of them.
    /// </summary>
    private static IReadOnlyList<string> Stub(string name)
    {
        // Takes the last dot-separated piece. A name with no dot yields the whole name, so
        // "Makefile" becomes "makefile" and takes the default branch. LastOrDefault never returns
        // null here, because Split always returns at least one element.
        var ext = (name.Split('.').LastOrDefault() ?? "").ToLowerInvariant();
        // Strips only the last extension, so "prod.tfvars" gives "prod" and "a.test.ts" gives
        // "a.test".
        var baseName = Path.GetFileNameWithoutExtension(name);
        // Anything not listed, including ts and js files, gets the default import-and-main text;
        // "README.md" instead matches md and gives the heading "# README".
        return ext switch
        {
            "json" => new[] { "{", $"  \"name\": \"{baseName}\",", "  \"version\": \"1.4.0\",", "  \"private\": true", "}" },
            "md" => new[] { $"# {baseName}", "", "Project documentation.", "", "## Getting started", "", "    npm install", "    npm run dev" },
            "sql" => new[] { $"-- {name}", "create table sessions (", "  id uuid primary key default gen_random_uuid(),", "  user_id uuid not null,", "  created_at timestamptz not null default now()", ");" },
            "sh" => new[] { "#!/usr/bin/env bash", "set -euo pipefail", "", $"echo \"running {name}\"" },
            "tf" or "tfvars" => new[] { $"# {name}", "region        = \"us-east-1\"", "instance_type = \"t3.large\"", "desired_count = 3" },
            "yaml" or "yml" => new[] { "apiVersion: apps/v1", "kind: Deployment", "metadata:", $"  name: {baseName}", "spec:", "  replicas: 3" },
            "css" => new[] { ":root {", "  --brand: #4f7cff;", "}", "", ".card {", "  border-radius: var(--radius);", "}" },
            "tsx" or "jsx" => new[] { "import React from 'react';", "", $"export function {baseName}() {{", "  return <div />;", "}" },
            _ => new[] { "import { db } from './lib/db';", "", $"// {name}", "export async function main() {", "  await db.connect();", "}" },
        };
    }

    // -- per-workspace fixtures ----------------------------------------------

    private static readonly string[] RequireAuth = new[]
    {
        "import type { Request, Response, NextFunction } from 'express';",
        "import { verifyToken } from '../lib/jwt';",
        "import { Unauthorized } from '../lib/errors';",
        "",
        "// Single source of truth for request authentication. Replaces the token",
        "// check that used to be copy-pasted into every route handler.",
        "export function requireAuth(req: Request, _res: Response, next: NextFunction) {",
        "  const header = req.header('authorization') ?? '';",
        "  const token = header.startsWith('Bearer ') ? header.slice(7) : null;",
        "",
        "  if (!token) {",
        "    throw new Unauthorized('missing bearer token');",
        "  }",
        "",
        "  const claims = verifyToken(token);",
        "  if (!claims) {",
        "    throw new Unauthorized('invalid or expired token');",
        "  }",
        "",
        "  req.user = { id: claims.sub, scopes: claims.scopes ?? [] };",
        "  next();",
        "}",
    };

    /// <summary>
    /// Full post-change text of users.ts. It matches the new side of that node's hunk, so the
    /// preview reads the same whether Lines or Hunks is used.
    /// </summary>
    private static readonly string[] UsersLines = new[]
    {
        "import { Router } from 'express';",
        "import { requireAuth } from '../middleware/require-auth';",
        "import { db } from '../lib/db';",
        "",
        "export const users = Router();",
        "",
        "users.get('/me', requireAuth, async (req, res) => {",
        "  const row = await db.users.findById(req.user.id);",
        "  res.json(row);",
        "});",
        "",
        "users.patch('/me', requireAuth, async (req, res) => {",
        "  const row = await db.users.update(req.user.id, req.body);",
        "  res.json(row);",
        "});",
    };

    /// <summary>
    /// Text of auth.ts after the change; because Lines wins in PreviewLines, the hunk is not read
    /// for this node's preview.
    /// </summary>
    private static readonly string[] AuthLines = new[]
    {
        "import type { Request, Response, NextFunction } from 'express';",
        "import { requireAuth } from './require-auth';",
        "",
        "// Kept as a thin compatibility alias while call-sites migrate to requireAuth.",
        "// The verification logic now lives in require-auth.ts (single guard).",
        "export const authenticate = requireAuth;",
        "",
        "export function optionalAuth(req: Request, res: Response, next: NextFunction) {",
        "  if (!req.header('authorization')) return next();",
        "  return requireAuth(req, res, next);",
        "}",
    };

    /// <summary>
    /// Content for an untracked component. Its node's Add of 14 equals the number of lines here,
    /// just as the Add values of the other new files equal their line counts (22, 5 and 9).
    /// </summary>
    private static readonly string[] FeatureGrid = new[]
    {
        "import { features } from '../lib/features';",
        "",
        "export function FeatureGrid() {",
        "  return (",
        "    <section className=\"grid\">",
        "      {features.map((f) => (",
        "        <article key={f.id} className=\"card\">",
        "          <h3>{f.title}</h3>",
        "          <p>{f.body}</p>",
        "        </article>",
        "      ))}",
        "    </section>",
        "  );",
        "}",
    };

    /// <summary>
    /// Full text for the first tree's settings.json; that node's hunk shows only the permissions
    /// and model lines changing.
    /// </summary>
    private static readonly string[] ClaudeSettings = new[]
    {
        "{",
        "  \"permissions\": {",
        "    \"allow\": [\"Bash(dotnet test)\", \"Read\", \"Edit\"]",
        "  },",
        "  \"model\": \"claude-opus-4-8\"",
        "}",
    };

    /// <summary>
    /// Ends with an empty string, so the preview shows a trailing blank line; the pair of blank
    /// lines after the comment is kept as written.
    /// </summary>
    private static readonly string[] AuthTest = new[]
    {
        "import { describe, it, expect } from 'vitest';",
        "import { get, bearer } from './helpers/client';",
        "import { validToken } from './helpers/tokens';",
        "",
        "// Covers the middleware, not the route handlers — those have their own suite.",
        "",
        "",
        "describe('auth', () => {",
        "  it('rejects a missing bearer token', async () => {",
        "    const res = await get('/me');",
        "    expect(res.status).toBe(401);",
        "  });",
        "",
        "  it('accepts a valid bearer token', async () => {",
        "    const res = await get('/me', bearer(validToken));",
        "    expect(res.status).toBe(200);",
        "  });",
        "});",
        "",
    };

    /// <summary>
    /// Text for an untracked file at the tree root; untracked nodes here carry Lines but no Hunks.
    /// </summary>
    private static readonly string[] Scratch = new[]
    {
        "// scratch pad — not committed",
        "import { requireAuth } from './src/middleware/require-auth';",
        "",
        "// TODO: spike a rate-limiter that composes with requireAuth",
        "export const todo = true;",
    };

    /// <summary>
    /// New-side text of cart.ts, consistent with the added lines in its hunk.
    /// </summary>
    private static readonly string[] CartLines = new[]
    {
        "import { db } from '../lib/db';",
        "import { priceOf } from './pricing';",
        "",
        "export async function addToCart(userId: string, sku: string, qty: number) {",
        "  const item = await db.catalog.findBySku(sku);",
        "  if (!item) throw new Error(`unknown sku: ${sku}`);",
        "  return db.carts.add(userId, { sku, qty, price: priceOf(item) });",
        "}",
    };

    /// <summary>
    /// Content of an untracked file in the multi-project tree, held as Lines because untracked
    /// nodes here have no hunks.
    /// </summary>
    private static readonly string[] CheckoutLines = new[]
    {
        "import { createCharge } from '../lib/payments';",
        "import { db } from '../lib/db';",
        "",
        "// New checkout flow — not yet committed.",
        "export async function checkout(userId: string) {",
        "  const cart = await db.carts.get(userId);",
        "  const total = cart.items.reduce((s, i) => s + i.price * i.qty, 0);",
        "  return createCharge(userId, total);",
        "}",
    };

    /// <summary>
    /// Post-change text of dashboard.tsx, matching the new side of its hunk.
    /// </summary>
    private static readonly string[] DashboardLines = new[]
    {
        "import { useMetrics } from '../lib/metrics';",
        "import { Chart } from '../components/Chart';",
        "",
        "export function Dashboard() {",
        "  const m = useMetrics();",
        "  return (",
        "    <main className=\"dash\">",
        "      <Chart series={m.revenue} title=\"Revenue\" />",
        "      <Chart series={m.signups} title=\"Signups\" />",
        "    </main>",
        "  );",
        "}",
    };

    // -- the four demo trees ---------------------------------------------------

    private static readonly Tree Atlas = new("auth-guard", 2, new[]
    {
        Dir(".claude",
            new Node("settings.json", false)
            {
                Status = GitChange.Modified, Add = 2, Del = 1, Lines = ClaudeSettings,
                Hunks = new[]
                {
                    H("@@ -1,5 +1,6 @@  .claude/settings.json",
                        Cx("{", 1, 1),
                        Cx("  \"permissions\": {", 2, 2),
                        Dl("    \"allow\": [\"Read\", \"Edit\"]", 3),
                        Ad("    \"allow\": [\"Bash(dotnet test)\", \"Read\", \"Edit\"]", 3),
                        Cx("  },", 4, 4),
                        Ad("  \"model\": \"claude-opus-4-8\"", 5),
                        Cx("}", 5, 6)),
                },
            }),
        Dir("src",
            Dir("middleware",
                new Node("auth.ts", false)
                {
                    Status = GitChange.Modified, Add = 4, Del = 21, Lines = AuthLines,
                    Hunks = new[]
                    {
                        H("@@ -1,28 +1,11 @@  src/middleware/auth.ts",
                            Cx("import type { Request, Response, NextFunction } from 'express';", 1, 1),
                            Dl("import { verifyToken } from '../lib/jwt';", 2),
                            Dl("import { Unauthorized } from '../lib/errors';", 3),
                            Ad("import { requireAuth } from './require-auth';", 2),
                            Cx("", 4, 3),
                            Dl("export function authenticate(req, _res, next) {", 5),
                            Dl("  const header = req.header('authorization') ?? '';", 6),
                            Dl("  const token = header.startsWith('Bearer ') ? header.slice(7) : null;", 7),
                            Dl("  if (!token) throw new Unauthorized('missing bearer token');", 8),
                            Dl("  const claims = verifyToken(token);", 9),
                            Dl("  if (!claims) throw new Unauthorized('invalid token');", 10),
                            Dl("  req.user = { id: claims.sub };", 11),
                            Dl("  next();", 12),
                            Dl("}", 13),
                            Ad("// Kept as a thin compatibility alias while call-sites migrate to requireAuth.", 4),
                            Ad("// The verification logic now lives in require-auth.ts (single guard).", 5),
                            Ad("export const authenticate = requireAuth;", 6)),
                    },
                },
                new Node("require-auth.ts", false) { Status = GitChange.Added, Add = 22, Del = 0, Lines = RequireAuth },
                new Node("legacy-auth.ts", false)
                {
                    Status = GitChange.Deleted, Add = 0, Del = 12,
                    Hunks = new[]
                    {
                        H("@@ -1,12 +0,0 @@  src/middleware/legacy-auth.ts",
                            Dl("import { verifyToken } from '../lib/jwt';", 1),
                            Dl("", 2),
                            Dl("// Deprecated cookie-session check. Superseded by requireAuth.", 3),
                            Dl("export function legacyAuth(req, res, next) {", 4),
                            Dl("  const sid = req.cookies?.sid;", 5),
                            Dl("  if (!sid) return res.status(401).end();", 6),
                            Dl("  const claims = verifyToken(sid);", 7),
                            Dl("  if (!claims) return res.status(401).end();", 8),
                            Dl("  req.user = { id: claims.sub };", 9),
                            Dl("  next();", 10),
                            Dl("}", 11),
                            Dl("", 12)),
                    },
                }),
            Dir("routes",
                new Node("users.ts", false)
                {
                    Status = GitChange.Modified, Add = 2, Del = 9, Lines = UsersLines,
                    Hunks = new[]
                    {
                        H("@@ -1,16 +1,9 @@  src/routes/users.ts",
                            Cx("import { Router } from 'express';", 1, 1),
                            Dl("import { verifyToken } from '../lib/jwt';", 2),
                            Ad("import { requireAuth } from '../middleware/require-auth';", 2),
                            Cx("import { db } from '../lib/db';", 3, 3),
                            Cx("", 4, 4),
                            Cx("export const users = Router();", 5, 5),
                            Cx("", 6, 6),
                            Dl("users.get('/me', async (req, res) => {", 7),
                            Dl("  const token = req.header('authorization')?.slice(7);", 8),
                            Dl("  const claims = verifyToken(token);", 9),
                            Dl("  if (!claims) return res.status(401).end();", 10),
                            Dl("  const row = await db.users.findById(claims.sub);", 11),
                            Ad("users.get('/me', requireAuth, async (req, res) => {", 7),
                            Ad("  const row = await db.users.findById(req.user.id);", 8),
                            Cx("  res.json(row);", 12, 9),
                            Cx("});", 13, 10)),
                    },
                },
                new Node("billing.ts", false)
                {
                    Status = GitChange.Modified, Add = 2, Del = 9,
                    Hunks = new[]
                    {
                        H("@@ -1,14 +1,7 @@  src/routes/billing.ts",
                            Cx("import { Router } from 'express';", 1, 1),
                            Dl("import { verifyToken } from '../lib/jwt';", 2),
                            Ad("import { requireAuth } from '../middleware/require-auth';", 2),
                            Cx("import { stripe } from '../lib/stripe';", 3, 3),
                            Cx("", 4, 4),
                            Cx("export const billing = Router();", 5, 5),
                            Cx("", 6, 6),
                            Dl("billing.post('/charge', async (req, res) => {", 7),
                            Dl("  const token = req.header('authorization')?.slice(7);", 8),
                            Dl("  const claims = verifyToken(token);", 9),
                            Dl("  if (!claims) return res.status(401).end();", 10),
                            Ad("billing.post('/charge', requireAuth, async (req, res) => {", 7),
                            Cx("  const charge = await stripe.charge(req.body);", 11, 8),
                            Cx("  res.json(charge);", 12, 9)),
                    },
                },
                File("admin.ts")),
            Dir("lib", File("jwt.ts"), File("db.ts"), File("errors.ts")),
            File("index.ts")),
        Dir("test",
            new Node("auth.test.ts", false)
            {
                Status = GitChange.Modified, Add = 6, Del = 3, Lines = AuthTest,
                Hunks = new[]
                {
                    H("@@ -8,9 +8,12 @@  test/auth.test.ts",
                        Cx("describe('auth', () => {", 8, 8),
                        Dl("  it('rejects missing token', async () => {", 9),
                        Dl("    const res = await get('/me');", 10),
                        Dl("    expect(res.status).toBe(401);", 11),
                        Ad("  it('rejects a missing bearer token', async () => {", 9),
                        Ad("    const res = await get('/me');", 10),
                        Ad("    expect(res.status).toBe(401);", 11),
                        Ad("  });", 12),
                        Ad("", 13),
                        Ad("  it('accepts a valid bearer token', async () => {", 14),
                        Cx("    const res = await get('/me', bearer(validToken));", 12, 15),
                        Cx("    expect(res.status).toBe(200);", 13, 16)),
                },
            }),
        Dir("migrations", File("0007_sessions.sql")),
        new Node("scratch.ts", false) { Status = GitChange.Untracked, Add = 5, Del = 0, Lines = Scratch },
        File("package.json"),
        File("README.md"),
    });

    /// <summary>
    /// Every changed node here except FeatureGrid.tsx has Hunks but no Lines, so previews are
    /// rebuilt from the hunk's new side: theme.css gives 5 lines, not a whole stylesheet, and
    /// home.tsx gives 8.
    /// </summary>
    private static readonly Tree Flux = new("main", 0, new[]
    {
        Dir("app",
            Dir("routes",
                new Node("home.tsx", false)
                {
                    Status = GitChange.Modified, Add = 5, Del = 2,
                    Hunks = new[]
                    {
                        H("@@ -12,8 +12,11 @@  app/routes/home.tsx",
                            Cx("export default function Home() {", 12, 12),
                            Dl("  return <Hero title=\"flux\" />;", 13),
                            Ad("  return (", 13),
                            Ad("    <main>", 14),
                            Ad("      <Hero title=\"flux\" subtitle=\"ship the web\" />", 15),
                            Ad("      <FeatureGrid />", 16),
                            Ad("    </main>", 17),
                            Cx("  );", 14, 18),
                            Cx("}", 15, 19)),
                    },
                }),
            Dir("styles",
                new Node("theme.css", false)
                {
                    Status = GitChange.Modified, Add = 3, Del = 1,
                    Hunks = new[]
                    {
                        H("@@ -1,5 +1,7 @@  app/styles/theme.css",
                            Cx(":root {", 1, 1),
                            Dl("  --brand: #5b8cff;", 2),
                            Ad("  --brand: #4f7cff;", 2),
                            Ad("  --brand-ink: #0b1020;", 3),
                            Ad("  --radius: 10px;", 4),
                            Cx("}", 3, 5)),
                    },
                })),
        Dir("components",
            new Node("FeatureGrid.tsx", false) { Status = GitChange.Untracked, Add = 14, Del = 0, Lines = FeatureGrid },
            File("Nav.tsx"),
            File("Hero.tsx")),
        Dir("lib", File("features.ts")),
        File("package.json"),
    });

    /// <summary>
    /// No node carries a status or text, so each preview comes from Stub by extension: .tf and
    /// .tfvars share one sample, .yaml files get the deployment sample, and .sh files get the shell
    /// sample.
    /// </summary>
    private static readonly Tree Infra = new("main", 0, new[]
    {
        Dir("terraform",
            Dir("modules", File("vpc.tf"), File("eks.tf")),
            Dir("envs", File("prod.tfvars"), File("stage.tfvars")),
            File("main.tf")),
        Dir("k8s", File("deploy.yaml"), File("ingress.yaml")),
        Dir("scripts", File("bootstrap.sh")),
        File("README.md"),
    });

    /// <summary>
    /// The top level holds separate project folders, and each hunk header prefixes its path with
    /// the project folder name.
    /// </summary>
    private static readonly Tree Clients = new("", 0, new[]
    {
        Dir("acme-store",
            Dir("src",
                new Node("cart.ts", false)
                {
                    Status = GitChange.Modified, Add = 2, Del = 1, Lines = CartLines,
                    Hunks = new[]
                    {
                        H("@@ -1,7 +1,8 @@  acme-store/src/cart.ts",
                            Cx("import { db } from '../lib/db';", 1, 1),
                            Ad("import { priceOf } from './pricing';", 2),
                            Cx("", 2, 3),
                            Cx("export async function addToCart(userId: string, sku: string, qty: number) {", 3, 4),
                            Cx("  const item = await db.catalog.findBySku(sku);", 4, 5),
                            Cx("  if (!item) throw new Error(`unknown sku: ${sku}`);", 5, 6),
                            Dl("  return db.carts.add(userId, { sku, qty });", 6),
                            Ad("  return db.carts.add(userId, { sku, qty, price: priceOf(item) });", 7),
                            Cx("}", 7, 8)),
                    },
                },
                new Node("checkout.ts", false) { Status = GitChange.Untracked, Add = 9, Del = 0, Lines = CheckoutLines },
                File("pricing.ts")),
            Dir("lib", File("db.ts"), File("payments.ts")),
            File("package.json"),
            File("README.md")),
        Dir("acme-admin",
            Dir("app",
                new Node("dashboard.tsx", false)
                {
                    Status = GitChange.Modified, Add = 4, Del = 2, Lines = DashboardLines,
                    Hunks = new[]
                    {
                        H("@@ -1,10 +1,12 @@  acme-admin/app/dashboard.tsx",
                            Cx("import { useMetrics } from '../lib/metrics';", 1, 1),
                            Ad("import { Chart } from '../components/Chart';", 2),
                            Cx("", 2, 3),
                            Cx("export function Dashboard() {", 3, 4),
                            Cx("  const m = useMetrics();", 4, 5),
                            Cx("  return (", 5, 6),
                            Dl("    <main>", 6),
                            Dl("      <pre>{JSON.stringify(m)}</pre>", 7),
                            Ad("    <main className=\"dash\">", 7),
                            Ad("      <Chart series={m.revenue} title=\"Revenue\" />", 8),
                            Ad("      <Chart series={m.signups} title=\"Signups\" />", 9),
                            Cx("    </main>", 8, 10),
                            Cx("  );", 9, 11),
                            Cx("}", 10, 12)),
                    },
                }),
            Dir("components", File("Chart.tsx")),
            Dir("lib", File("metrics.ts")),
            File("package.json")),
        Dir("notes", File("ideas.md")),
    })
    {
        // Per-repo entries for the first two top-level folders; the notes folder has no entry.
        Repos = new[]
        {
            new GitRepoStatus("acme-store", "main", 0),
            new GitRepoStatus("acme-admin", "feat/dashboard", 1),
        },
    };

    /// <summary>
    /// Keys are exact workspace paths compared ordinally. Static initializers run in textual order,
    /// so this field must stay below the four trees, and the trees must stay below the line arrays;
    /// if either were moved above what it reads, it would capture null references.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Tree> Forest =
        new Dictionary<string, Tree>(StringComparer.Ordinal)
        {
            ["/workspace/atlas-api"] = Atlas,
            ["/workspace/flux-web"] = Flux,
            ["/workspace/infra"] = Infra,
            ["/workspace/clients"] = Clients,
        };
}
