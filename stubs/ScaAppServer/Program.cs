// Stand-in for the ScaApp API and its sign-in server, which can't be had here. It keeps projects,
// scans and risk reports in memory and computes every answer from what it receives; the
// vulnerabilities it knows are the entries of vulnerabilities.json. Sign-in gives a token only for
// the account, username and password of appsettings.json (--Account, --Username and --Password
// override them). Start: dotnet run --project stubs/ScaAppServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
var settings = app.Configuration;
var vulnerabilities = JsonSerializer.Deserialize<List<Vulnerability>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "vulnerabilities.json")), JsonSerializerOptions.Web)!;
var tokens = new ConcurrentDictionary<string, bool>();
var projects = new ConcurrentDictionary<Guid, Project>();
var scans = new ConcurrentDictionary<Guid, Scan>();
var reports = new ConcurrentDictionary<Guid, RiskReport>();

app.MapPost("/identity/token", (Credentials credentials) =>
{
    if (credentials.Account != settings["Account"] || credentials.Username != settings["Username"] ||
        credentials.Password != settings["Password"])
    {
        return Results.Unauthorized();
    }

    var token = Guid.NewGuid().ToString("N");
    tokens[token] = true;
    return Results.Ok(new { access_token = token });
});

var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
{
    var authorization = context.HttpContext.Request.Headers.Authorization.ToString();
    return authorization.StartsWith("Bearer ") && tokens.ContainsKey(authorization[7..])
        ? await next(context)
        : Results.Unauthorized();
});

api.MapGet("/projects", (string name) =>
    projects.Values.FirstOrDefault(p => p.Name == name) is { } project ? Results.Ok(project) : Results.NotFound());

api.MapPost("/projects", (ProjectRequest request) =>
{
    if (projects.Values.Any(p => p.Name == request.Name)) return Results.Conflict();
    var project = new Project(Guid.NewGuid(), request.Name, request.AssignedTeams ?? []);
    projects[project.Id] = project;
    return Results.Created($"/api/projects/{project.Id}", project);
});

api.MapPost("/scans", (ScanRequest request) =>
{
    if (!projects.ContainsKey(request.ProjectId)) return Results.NotFound();
    var scan = new Scan { Id = Guid.NewGuid(), ProjectId = request.ProjectId, Origin = request.Origin };
    scans[scan.Id] = scan;
    return Results.Created($"/api/scans/{scan.Id}", scan);
});

api.MapPut("/scans/{id:guid}/manifests", (Guid id, string path) =>
{
    if (!scans.TryGetValue(id, out var scan)) return Results.NotFound();
    lock (scan) scan.Manifests.Add(path);
    return Results.NoContent();
});

api.MapPost("/scans/{id:guid}/resolution", (Guid id, Resolution resolution) =>
{
    if (!scans.TryGetValue(id, out var scan)) return Results.NotFound();
    if (scan.Manifests.Count == 0)
    {
        scan.Status = "Failed";
        return Results.Accepted();
    }

    // Every requirement read from a manifest is a direct package.
    var packages = resolution.DependencyResolutionResults.SelectMany(r => r.Packages ?? []).ToList();
    var found = packages.SelectMany(p => vulnerabilities.Where(v =>
        v.Package.Equals(p.Name, StringComparison.OrdinalIgnoreCase) && v.Version == p.Version)).ToList();
    var report = new RiskReport(Guid.NewGuid(),
        new Summary(packages.Count, packages.Count, found.Count(v => v.Severity == "High"),
            found.Count(v => v.Severity == "Medium"), found.Count(v => v.Severity == "Low")),
        resolution.DependencyResolutionResults.Where(r => r.Error != null)
            .Select(r => new Warning("ManifestResolutionFailed", [r.PackageManagerFile])).ToList());
    reports[report.Id] = report;
    scan.RiskReportId = report.Id;
    scan.Status = "Successful";
    return Results.Accepted();
});

api.MapGet("/scans/{id:guid}", (Guid id) => scans.TryGetValue(id, out var scan) ? Results.Ok(scan) : Results.NotFound());

api.MapGet("/risk-reports/{id:guid}/summary", (Guid id) =>
    reports.TryGetValue(id, out var report) ? Results.Ok(report.Summary) : Results.NotFound());

api.MapGet("/risk-reports/{id:guid}/warnings", (Guid id) =>
    reports.TryGetValue(id, out var report) ? Results.Ok(report.Warnings) : Results.NotFound());

app.Run();

record Credentials(string Account, string Username, string Password);

record ProjectRequest(string Name, List<string>? AssignedTeams);

record Project(Guid Id, string Name, List<string> AssignedTeams);

record ScanRequest(Guid ProjectId, string Origin);

class Scan
{
    public Guid Id { get; init; }
    public Guid ProjectId { get; init; }
    public string Origin { get; init; } = "";
    /// <summary>
    /// "Created" until the resolution arrives, then "Successful" or "Failed".
    /// </summary>
    public string Status { get; set; } = "Created";
    public Guid RiskReportId { get; set; }
    public List<string> Manifests { get; } = [];
}

record Resolution(List<ResolvedManifest> DependencyResolutionResults);

record ResolvedManifest(string PackageManagerFile, List<ResolvedPackage>? Packages, string? Error);

record ResolvedPackage(string Name, string? Version);

record Vulnerability(string Package, string Version, string Id, string Severity);

record Summary(int TotalPackages, int DirectPackages, int HighVulnerabilityCount, int MediumVulnerabilityCount,
    int LowVulnerabilityCount);

record Warning(string WarningCode, List<string> AffectedFiles);

record RiskReport(Guid Id, Summary Summary, List<Warning> Warnings);
