/*
 * Stands in for the school's SMTP server (EmailService, MailKit): listens on 127.0.0.1 without TLS,
 * offers AUTH PLAIN/LOGIN and lets any user and password in (EmailService always authenticates),
 * keeps each login it was given (Logins), and stores each mail it is given as a .eml file in its
 * folder. Nothing is sent on.
 * Program settings: SmtpServer=127.0.0.1, SmtpPort=<port>, SmtpUseSsl=false, any user and password.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace GTP.Stubs.Server;

public sealed class SmtpSink : MessageStore
{
    private readonly SmtpServer.SmtpServer _server;
    private readonly CancellationTokenSource _stop = new();
    private Task _running = Task.CompletedTask;

    public int Port { get; }
    public string Folder { get; }
    public ConcurrentQueue<(string User, string Password)> Logins { get; } = new();

    public SmtpSink(int port, string folder)
    {
        Port = port;
        Folder = Directory.CreateDirectory(folder).FullName;
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).AllowUnsecureAuthentication(true))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(this);
        services.Add(new DelegatingUserAuthenticator((user, password) =>
        {
            Logins.Enqueue((user, password));
            return true;
        }));
        _server = new SmtpServer.SmtpServer(options, services);
    }

    public void Start() => _running = _server.StartAsync(_stop.Token);

    public async Task StopAsync()
    {
        _stop.Cancel();
        try
        {
            await _running;
        }
        catch (OperationCanceledException)
        {
        }
    }

    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        var path = Path.Combine(Folder, $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.eml");
        await using var file = File.Create(path);
        foreach (var segment in buffer)
        {
            await file.WriteAsync(segment, cancellationToken);
        }
        return SmtpResponse.Ok;
    }
}
