// Stand-in for the FlowDesk platform API and Meta's WhatsApp Graph API, used only to run and test
// the desktop program here (the real servers are not reachable from this machine).
//
//   dotnet run --project stubs/PlatformApi -- --urls http://127.0.0.1:5191 [--data seed.json] [--downloads dir]
using FlowDesk.Stubs.PlatformApi;

var builder = WebApplication.CreateBuilder(args);

// Read from the arguments themselves, not from configuration, so a stray DATA environment
// variable cannot move the seed file.
string? Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();
var seedPath = Path.GetFullPath(Option("--data") ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
var downloads = Path.GetFullPath(Option("--downloads") ?? Path.Combine(Path.GetDirectoryName(seedPath)!, "downloads"));
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5191");
}

Console.WriteLine($"[stub] seed {seedPath}; downloads {downloads}");
var state = StubState.Load(seedPath, downloads);
PlatformEndpoints.IssueInitialTokens(state);

var app = builder.Build();
app.MapGet("/", () => Results.Text("FlowDesk platform API and WhatsApp Graph API stand-in. See stubs/PlatformApi/README.md."));
app.MapPlatform(state);
app.MapGraph(state);
app.Run();
