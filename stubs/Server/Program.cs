// Starts the stand-in for the outside servers (see StandIn.cs) and runs until Ctrl+C.
using GTP.Stubs.Server;

await using var standIn = await StandIn.StartAsync(args);
Console.WriteLine($"SERVER_BASE_URL, cloud data service, diagnostic upload, licence shop, dashboard: {standIn.BaseUrl}");
Console.WriteLine($"OnlineParentAppUrl: {standIn.ParentPortalUrl}");
Console.WriteLine($"Ollama: {standIn.OllamaUrl}");
Console.WriteLine($"SMTP: 127.0.0.1:{standIn.SmtpPort} (mails in {standIn.MailFolder})");
Console.WriteLine($"Data: {standIn.DataFolder}");
await standIn.WaitForShutdownAsync();
