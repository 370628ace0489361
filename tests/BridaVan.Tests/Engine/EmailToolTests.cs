using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BridaVan.Configuration;
using BridaVan.Messages;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.CustomTools;
using BridaVan.Operations.Run.Engine.Integrations;
using BridaVan.Operations.Run.Engine.Integrations.Email;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Operations.Run.Engine.Tools.Store;
using BridaVan.Tools;
using Xunit;

namespace BridaVan.Tests.Engine;

/// <summary>
/// The e-mail tools against real servers on loopback: Debian's dovecot serves the mailbox over IMAP, and
/// Debian's aiosmtpd takes SMTP (with a login) and delivers into the maildir dovecot serves (.ci/apt-packages).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class EmailToolTests : IDisposable
{
    /// <summary>
    /// Holds the mail and the server configs and logs. It is deleted only after the servers are
    /// stopped.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("bv-mail-").FullName;
    /// <summary>
    /// Every started server is kept here so that Dispose can stop it.
    /// </summary>
    private readonly List<Process> _servers = [];

    public void Dispose()
    {
        foreach (var server in _servers)
        {
            // The whole tree is killed and awaited before the folder is deleted, so no server
            // process is left running.
            server.Kill(entireProcessTree: true);
            server.WaitForExit();
        }

        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task A_mail_sent_with_the_send_tool_is_read_back_with_the_read_tool()
    {
        // Both ports are needed up front, because the integration config and the server arguments
        // name them.
        var (imapPort, smtpPort) = (FreePort(), FreePort());
        StartServers(imapPort, smtpPort, "s3cret");
        // The password is a keychain reference. During the run it is resolved from the secrets
        // dictionary below, which has to hold the same value the servers were started with.
        var auth = new UsernamePasswordMailServerAuth { Username = "tester@localhost", Password = SecretRef.ToOsKeychainRef("MAIL_PASSWORD") };
        new IntegrationsConfig
        {
            Integrations =
            [
                new Integration
                {
                    Id = "inbox", Type = IntegrationType.Email,
                    Account = new ImapSmtpEmailAccount
                    {
                        Email = "tester@localhost",
                        Imap = new MailServer { Host = "127.0.0.1", Port = imapPort, Auth = auth },
                        Smtp = new MailServer { Host = "127.0.0.1", Port = smtpPort, Auth = auth },
                    },
                },
            ],
        }.Save(_folder);
        var secrets = new Dictionary<string, string> { ["MAIL_PASSWORD"] = "s3cret" };
        var capabilities = new RunCapabilities
        {
            Secrets = secrets,
            Email = EmailIntegrations.ForRun(new IntegrationsContext(IntegrationsConfig.Load(_folder).Integrations), secrets),
        };
        // This key selects the integration by its Id, so it has to match "inbox" above.
        var config = new Dictionary<string, string> { [EmailToolBase.IntegrationsConfigKey] = "inbox" };
        var send = ToolConstructor.TryConstruct(typeof(SendEmailTool), ScriptDeviceContext.None, config, capabilities)!;
        var read = ToolConstructor.TryConstruct(typeof(ReadEmailTool), ScriptDeviceContext.None, config, capabilities)!;

        var sent = await CallAsync(send, new JsonObject { ["to"] = "tester@localhost", ["subject"] = "Your code", ["body"] = "Use 424242 to sign in." });
        Assert.False(sent.IsError, sent.Text);

        // The subject filter matches part of the subject: "code" finds "Your code", while
        // "invoice" finds nothing.
        var inbox = await CallAsync(read, new JsonObject { ["subject"] = "code" });
        Assert.False(inbox.IsError, inbox.Text);
        Assert.Contains("From: tester@localhost", inbox.Text);
        Assert.Contains("Use 424242 to sign in.", inbox.Text);
        Assert.StartsWith("No matching message", (await CallAsync(read, new JsonObject { ["subject"] = "invoice" })).Text);
    }

    private static async Task<(bool IsError, string Text)> CallAsync(Tool tool, JsonObject input)
    {
        var result = await tool.InvokeAsync(input);
        return (result.IsError, string.Concat(result.Content.OfType<TextBlock>().Select(t => t.Text)));
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free loopback port. The listener is then stopped so
    /// that a server can bind that port.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Starts dovecot on its own config in the temp folder (as root its mail user is "dovecot", otherwise the
    /// caller), and aiosmtpd delivering into the same maildir; waits until both take connections.
    /// </summary>
    private void StartServers(int imapPort, int smtpPort, string password)
    {
        var user = Environment.UserName;
        var mailUser = user == "root" ? "dovecot" : user;
        var maildir = Path.Combine(_folder, "Maildir");
        // The folder gets mode 0755, so the mail user can traverse it. The maildir folders get
        // 0777, so both dovecot and the SMTP process can write there.
        File.SetUnixFileMode(_folder, (UnixFileMode)0b111_101_101);
        foreach (var sub in new[] { "", "cur", "new", "tmp" })
            File.SetUnixFileMode(Directory.CreateDirectory(Path.Combine(maildir, sub)).FullName, (UnixFileMode)0b111_111_111);
        // When not running as root, dovecot's login and internal processes run as the caller.
        var unprivileged = user == "root" ? "" : $"default_login_user = {user}\ndefault_internal_user = {user}\n";
        // Each pair renders a block such as "service stats { unix_listener stats-writer { group =
        // } }".
        var noGroup = string.Concat(new[] { ("stats", "stats-writer"), ("imap-hibernate", "imap-hibernate"), ("dict", "dict"), ("dict-async", "dict-async") }
            .Select(s => $"service {s.Item1} {{\n unix_listener {s.Item2} {{\n group =\n }}\n}}\n"));
        // With a $$ raw string, single braces are literal dovecot syntax and only {{...}} is
        // interpolated.
        File.WriteAllText(Path.Combine(_folder, "dovecot.conf"), $$"""
            base_dir = {{_folder}}/run
            state_dir = {{_folder}}/run
            log_path = {{_folder}}/dovecot.log
            protocols = imap
            listen = 127.0.0.1
            ssl = no
            disable_plaintext_auth = no
            mail_location = maildir:{{maildir}}
            first_valid_uid = 1
            {{unprivileged}}passdb {
              driver = static
              args = password={{password}}
            }
            userdb {
              driver = static
              args = uid={{mailUser}} gid={{mailUser}} home={{_folder}}
            }
            service anvil {
              chroot =
            }
            service imap-login {
              chroot =
              inet_listener imap {
                port = {{imapPort}}
              }
            }
            {{noGroup}}
            """);
        // The script serves until its stdin closes. The authenticator accepts only the password
        // passed as an argument.
        File.WriteAllText(Path.Combine(_folder, "smtp.py"), """
            import sys
            from aiosmtpd.controller import Controller
            from aiosmtpd.handlers import Mailbox
            from aiosmtpd.smtp import AuthResult
            host, port, maildir, password = sys.argv[1:]
            controller = Controller(Mailbox(maildir), hostname=host, port=int(port), auth_require_tls=False,
                authenticator=lambda server, session, envelope, mechanism, auth: AuthResult(success=auth.password == password.encode()))
            controller.start()
            sys.stdin.read()
            """);
        // -F keeps dovecot in the foreground, so the tracked process is the server itself and Kill
        // stops it.
        Start("/usr/sbin/dovecot", "-F", "-c", Path.Combine(_folder, "dovecot.conf"));
        Start("/usr/bin/python3", Path.Combine(_folder, "smtp.py"), "127.0.0.1", smtpPort.ToString(), maildir, password);
        foreach (var port in new[] { imapPort, smtpPort })
        {
            // Each port gets up to 20 seconds to accept connections. On timeout, the failure
            // message includes the dovecot log.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!Accepts(port))
            {
                if (DateTime.UtcNow > until)
                    Assert.Fail($"No mail server came up on port {port}; dovecot.log: {File.ReadAllText(Path.Combine(_folder, "dovecot.log"))}");
                Thread.Sleep(100);
            }
        }
    }

    private void Start(string program, params string[] args)
    {
        // With stdin redirected and never closed, smtp.py stays blocked in sys.stdin.read().
        var info = new ProcessStartInfo(program, args) { RedirectStandardInput = true };
        _servers.Add(Process.Start(info)!);
    }

    private static bool Accepts(int port)
    {
        try
        {
            using var client = new TcpClient();
            // The connect succeeds once something is listening. A SocketException means the server
            // is not up yet.
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
