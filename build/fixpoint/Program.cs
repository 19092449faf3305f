// fixpoint CSC_COMMAND_LINE_FILE : compiles the csc command line in-process with full diagnostics,
// drops every source file with an error (a .g.cs and its .xaml.cs go together), repeats until clean,
// prints the dropped source paths (one a line).
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
var line = File.ReadAllText(args[0]).Trim();
var argsList = CommandLineSplit(line).Skip(1).ToArray(); // drop csc path
var parsed = CSharpCommandLineParser.Default.Parse(argsList, Directory.GetCurrentDirectory(), null);
var refs = parsed.MetadataReferences.Select(r => MetadataReference.CreateFromFile(r.Reference)).ToList();
var opts = parsed.CompilationOptions.WithGeneralDiagnosticOption(ReportDiagnostic.Default);
var trees = new Dictionary<string, SyntaxTree>();
foreach (var f in parsed.SourceFiles.Where(f => File.Exists(f.Path)))
    trees[f.Path] = CSharpSyntaxTree.ParseText(File.ReadAllText(f.Path), parsed.ParseOptions, f.Path);
var dropped = new HashSet<string>();
var why = new Dictionary<string, string>();
string Partner(string p) {
    // obj/.../X.g.cs <-> src/.../X.xaml.cs
    if (p.EndsWith(".g.cs")) { var n = Path.GetFileName(p)[..^5]; return trees.Keys.FirstOrDefault(k => Path.GetFileName(k).Equals(n + ".xaml.cs", StringComparison.OrdinalIgnoreCase) && !k.Contains("/obj/")); }
    if (p.EndsWith(".xaml.cs")) { var n = Path.GetFileName(p)[..^8]; return trees.Keys.FirstOrDefault(k => Path.GetFileName(k).Equals(n + ".g.cs", StringComparison.OrdinalIgnoreCase)); }
    return null;
}
for (int round = 1; ; round++) {
    var comp = CSharpCompilation.Create(parsed.CompilationName ?? "OBLAREX", trees.Where(t => !dropped.Contains(t.Key)).Select(t => t.Value), refs, opts);
    var bad = comp.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error && d.Location.IsInSource)
        .Select(d => d.Location.SourceTree.FilePath).ToHashSet();
    var noloc = comp.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error && !d.Location.IsInSource).Select(d => d.Id).Distinct().ToList();
    Console.Error.WriteLine($"round {round}: {bad.Count} files with errors" + (noloc.Count > 0 ? " (no-location: " + string.Join(",", noloc) + ")" : ""));
    var show = Environment.GetEnvironmentVariable("FP_SHOW");
    if (round == 1 && show != null)
        foreach (var d in comp.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error && d.Location.IsInSource && d.Location.SourceTree.FilePath.Contains(show)))
            Console.Error.WriteLine(d.ToString());
    if (bad.Count == 0) break;
    foreach (var d in comp.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error && d.Location.IsInSource))
        if (!why.ContainsKey(d.Location.SourceTree.FilePath)) why[d.Location.SourceTree.FilePath] = d.Id + ": " + d.GetMessage();
    foreach (var b in bad) { dropped.Add(b); var p = Partner(b); if (p != null) { dropped.Add(p); if (!why.ContainsKey(p)) why[p] = "its XAML partner does not compile"; } }
}
var whyFile = Environment.GetEnvironmentVariable("FP_WHY");
if (whyFile != null) File.WriteAllLines(whyFile, dropped.OrderBy(x => x).Select(d => d + "\t" + (why.TryGetValue(d, out var w) ? w : "")));
foreach (var d in dropped.OrderBy(x => x)) Console.WriteLine(d);

static IEnumerable<string> CommandLineSplit(string s) {
    var sb = new System.Text.StringBuilder(); bool q = false;
    foreach (var c in s) {
        if (c == '"') { q = !q; continue; }
        if (char.IsWhiteSpace(c) && !q) { if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); } continue; }
        sb.Append(c);
    }
    if (sb.Length > 0) yield return sb.ToString();
}
