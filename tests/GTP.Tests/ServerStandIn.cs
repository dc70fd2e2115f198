using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using GTP.Stubs.Server;

namespace GTP.Tests;

/// <summary>
/// Points the program's fixed outside addresses at the stand-in server (stubs/Server) on
/// 127.0.0.1 before any test runs: Consts.SERVER_BASE_URL is static readonly and read once, so the
/// variables are set in the module initializer. The stand-in itself starts once, on the first
/// StartAsync, with its data in a temp folder; it ends with the test process.
/// </summary>
internal static class ServerStandIn
{
    private static readonly int HttpPort = FreePort();
    private static readonly int OllamaPort = FreePort();
    private static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "gtp-tests-standin-" + Guid.NewGuid().ToString("N"));
    private static readonly Lazy<Task<StandIn>> Started = new(() => StandIn.StartAsync(
        $"--StandIn:HttpPort={HttpPort}", $"--StandIn:OllamaPort={OllamaPort}", "--StandIn:SmtpPort=0", $"--StandIn:DataFolder={DataFolder}"));

    internal static string BaseUrl => $"http://127.0.0.1:{HttpPort}";

    [ModuleInitializer]
    internal static void PointProgramAtStandIn()
    {
        Environment.SetEnvironmentVariable("GTP_SERVER_BASE_URL", BaseUrl);
        Environment.SetEnvironmentVariable("GTP_CLOUD_URL", BaseUrl);
        Environment.SetEnvironmentVariable("GTP_DIAGNOSTIC_URL", BaseUrl + "/api/upload-diagnostic.php");
        Environment.SetEnvironmentVariable("GTP_LICENCE_SHOP_URL", BaseUrl);
        Environment.SetEnvironmentVariable("GTP_DASHBOARD_URL", BaseUrl + "/dashboard/Ganztagsplaner-Dashboard.zip");
        // Plani's Ollama: the stand-in lists the models of its appsettings.json (qwen3:4b-instruct).
        Environment.SetEnvironmentVariable("GTP_OLLAMA_URL", $"http://127.0.0.1:{OllamaPort}");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try
            {
                Directory.Delete(DataFolder, true);
            }
            catch (IOException)
            {
            }
        };
    }

    internal static Task<StandIn> StartAsync() => Started.Value;

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
