// Loads the agent pane's catalog from a running SelriTo program and prints it.
// Usage: dotnet run --project 001_SelriToClient/example -- <program url> <login> <bearer token>
using SelriTo.Client.Services;
using SelriTo.Client.ViewModels;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: <program url> <login> <bearer token>");
    return 2;
}
var api = new SelriToApiClient(new HttpClient { BaseAddress = new Uri(args[0].TrimEnd('/') + "/") }, args[2]);
var catalog = await AgentCatalog.LoadAsync(api, args[1]);

Console.WriteLine($"Labels ({catalog.Labels.Count}): {string.Join(", ", catalog.Labels.Select(l => l.Name))}");
Console.WriteLine($"Agents ({catalog.Agents.Count}): {string.Join(", ", catalog.Agents.Select(a => catalog.AgentName(a.LoginName)))}");
Console.WriteLine($"Canned responses ({catalog.CannedResponses.Count}): {string.Join(", ", catalog.CannedResponses.Select(c => c.Title))}");
Console.WriteLine($"Macros ({catalog.Macros.Count}): {string.Join(", ", catalog.Macros.Select(m => m.Name))}");
Console.WriteLine($"Signature: {catalog.Signature}");
foreach (var error in catalog.LoadErrors) Console.WriteLine($"Not loaded: {error}");
return 0;
