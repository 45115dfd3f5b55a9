// Started by `pelvero dashboard start` as `dotnet run --project PelveRo.Dashboard --urls <url>`:
// runs the server's own dashboard on the port of that URL (database ./pelvero.db, as `pelvero serve`).
var urls = args.SkipWhile(arg => arg != "--urls").Skip(1).FirstOrDefault() ?? "https://localhost:5003";
await PelveRo.Server.ServerHost.RunAsync([], new Uri(urls).Port);
