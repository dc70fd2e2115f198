/*
 * Stands in for every outside server the program talks to, on this machine only (127.0.0.1):
 * one HTTP port for the parent portal API (under OnlineParentAppUrl), the remote data service of
 * cloud mode, the files under SERVER_BASE_URL, the diagnostic upload, the dashboard download and
 * the licence shop; a second HTTP port for the Ollama stand-in; and an SMTP sink.
 * Settings (appsettings.json, command line --StandIn:Name=value, environment StandIn__Name):
 * HttpPort, OllamaPort, SmtpPort (0 = any free port), DataFolder, ParentPortalPath, OllamaModels.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GTP.Stubs.Server;

public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly WebApplication _ollama;
    private readonly SmtpSink _smtp;

    public string BaseUrl { get; }
    public string ParentPortalUrl { get; }
    public string OllamaUrl { get; }
    public int SmtpPort => _smtp.Port;
    public string DataFolder { get; }
    public string MailFolder => _smtp.Folder;
    public IEnumerable<(string User, string Password)> SmtpLogins => _smtp.Logins;

    private StandIn(WebApplication app, WebApplication ollama, SmtpSink smtp, string dataFolder, string portalPath)
    {
        _app = app;
        _ollama = ollama;
        _smtp = smtp;
        DataFolder = dataFolder;
        BaseUrl = FirstAddress(app);
        ParentPortalUrl = BaseUrl + portalPath;
        OllamaUrl = FirstAddress(ollama);
    }

    public static async Task<StandIn> StartAsync(params string[] args)
    {
        var settings = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .AddCommandLine(args)
            .Build()
            .GetSection("StandIn");

        var dataFolder = settings["DataFolder"];
        if (string.IsNullOrWhiteSpace(dataFolder))
        {
            dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
        }
        dataFolder = Path.GetFullPath(dataFolder);
        Directory.CreateDirectory(dataFolder);
        var portalPath = "/" + (settings["ParentPortalPath"] ?? "online").Trim('/');

        var app = NewApp(settings.GetValue("HttpPort", 5080));
        ParentPortal.Map(app.MapGroup(portalPath + "/api"));
        await DataService.MapAsync(app, Path.Combine(dataFolder, "dataservice.gtp"));
        ServerFiles.Map(app, Path.Combine(AppContext.BaseDirectory, "files"), dataFolder);

        var ollama = NewApp(settings.GetValue("OllamaPort", 5081));
        Ollama.Map(ollama, settings.GetSection("OllamaModels").Get<string[]>() ?? []);

        var smtp = new SmtpSink(FreePortIfZero(settings.GetValue("SmtpPort", 2525)), Path.Combine(dataFolder, "mails"));

        await app.StartAsync();
        await ollama.StartAsync();
        smtp.Start();
        return new StandIn(app, ollama, smtp, dataFolder, portalPath);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _smtp.StopAsync();
        await _ollama.StopAsync();
        await _app.StopAsync();
        await _ollama.DisposeAsync();
        await _app.DisposeAsync();
    }

    private static WebApplication NewApp(int port)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, port);
            k.Limits.MaxRequestBodySize = 200 * 1024 * 1024;
        });
        return builder.Build();
    }

    private static string FirstAddress(WebApplication app)
    {
        var address = app.Urls.First();
        return address.Replace("://[::1]", "://127.0.0.1").TrimEnd('/');
    }

    private static int FreePortIfZero(int port)
    {
        if (port != 0)
        {
            return port;
        }
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
