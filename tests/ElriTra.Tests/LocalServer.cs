/*
 * Starts real server programs on loopback for tests and tears them down. The three servers are
 * sshd with a generated host key, a Python FTP/FTPS server with a fresh self-signed certificate,
 * and a D-Bus session with an unlocked keyring. Each factory launches its child through Start,
 * which redirects all three streams and drains stderr, and stores how to end it in stop. The port
 * or bus address is learned either by probing a port chosen beforehand or by reading the child's
 * first output line. Dispose runs stop, waits up to five seconds and releases the process.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ElriTra.Tests;

/// <summary>
/// One of Debian's real servers on 127.0.0.1 for the remote tests (sshd, pyftpdlib, a D-Bus session with
/// gnome-keyring), started on a free port and stopped on dispose. A missing program fails at once, naming its package.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    /// <summary>
    /// Limit both for sshd to accept a connection and for FirstLine to receive output.
    /// </summary>
    private static readonly TimeSpan StartLimit = TimeSpan.FromSeconds(15);
    private readonly Process process;
    /// <summary>
    /// Set by each factory. Dispose invokes it before waiting for the process to exit.
    /// </summary>
    private Action? stop;

    internal int Port { get; private set; }

    /// <summary>The host key's or certificate's fingerprint in the form the program stores.</summary>
    internal string Fingerprint { get; private set; } = "";

    private LocalServer(Process process) => this.process = process;

    /// <summary>sshd with its own host key and internal-sftp, letting in the given public keys for this account.</summary>
    internal static LocalServer Sftp(string folder, params string[] publicKeyFiles)
    {
        string hostKey = Path.Combine(folder, "host_key"), keys = Path.Combine(folder, "authorized_keys"), config = Path.Combine(folder, "sshd_config");
        // -N "" gives the host key an empty passphrase so sshd can load it without a prompt, and
        // -q silences ssh-keygen.
        Run("ssh-keygen", "openssh-client", "-q", "-t", "ed25519", "-N", "", "-f", hostKey);
        File.WriteAllLines(keys, publicKeyFiles.Select(File.ReadAllText));
        // sshd cannot report a port it picked itself, so a free one is chosen here and written
        // into the config.
        int port = FreePort();
        File.WriteAllText(config, $"""
            Port {port}
            ListenAddress 127.0.0.1
            HostKey {hostKey}
            PidFile none
            AuthorizedKeysFile {keys}
            StrictModes no
            UsePAM no
            PasswordAuthentication no
            KbdInteractiveAuthentication no
            PermitRootLogin prohibit-password
            Subsystem sftp internal-sftp
            """);
        // sshd refuses to start unless its privilege-separation directory exists.
        Directory.CreateDirectory("/run/sshd");
        var server = new LocalServer(Start("/usr/sbin/sshd", "openssh-server", "-D", "-f", config, "-E", Path.Combine(folder, "sshd.log")))
        {
            Port = port,
            // "256 SHA256:… comment (ED25519)": the program shows the same unpadded form.
            Fingerprint = Run("ssh-keygen", "openssh-client", "-l", "-f", hostKey + ".pub").Split(' ')[1],
        };
        server.stop = () => server.process.Kill();
        // Tries a TCP connection every 50 ms. A refused connection is retried while the deadline
        // holds and sshd is still running. Otherwise the server is disposed and sshd's log goes
        // into the exception.
        for (var deadline = DateTime.UtcNow + StartLimit; ; Thread.Sleep(50))
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return server; }
            catch (SocketException) when (DateTime.UtcNow < deadline && !server.process.HasExited) { }
            catch (SocketException)
            {
                server.Dispose();
                throw new InvalidOperationException("sshd did not start: " + File.ReadAllText(Path.Combine(folder, "sshd.log")));
            }
        }
    }

    /// <summary>pyftpdlib serving the folder to elri/geheim, plain FTP and explicit FTPS with a self-signed certificate.</summary>
    internal static LocalServer Ftp(string root, string folder)
    {
        // The key and certificate live in memory until exported as PEM for the script. The
        // certificate is valid from one day before now to one day after.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var certificate = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        string certFile = Path.Combine(folder, "cert.pem"), keyFile = Path.Combine(folder, "key.pem"), script = Path.Combine(folder, "ftp.py");
        File.WriteAllText(certFile, certificate.ExportCertificatePem());
        File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
        // The script binds port 0 so the system picks the port, and prints that port as its first
        // stdout line, which FirstLine reads.
        File.WriteAllText(script, """
            import sys
            from pyftpdlib.authorizers import DummyAuthorizer
            from pyftpdlib.handlers import TLS_FTPHandler
            from pyftpdlib.servers import FTPServer
            users = DummyAuthorizer()
            users.add_user("elri", "geheim", sys.argv[1], perm="elradfmwMT")
            TLS_FTPHandler.authorizer, TLS_FTPHandler.certfile, TLS_FTPHandler.keyfile = users, sys.argv[2], sys.argv[3]
            server = FTPServer(("127.0.0.1", 0), TLS_FTPHandler)
            print(server.address[1], flush=True)
            server.serve_forever()
            """);
        var server = new LocalServer(Start("/usr/bin/python3", "python3-pyftpdlib python3-openssl", script, root, certFile, keyFile))
        {
            Fingerprint = "SHA256:" + Convert.ToBase64String(SHA256.HashData(certificate.RawData)),
        };
        server.stop = () => server.process.Kill();
        server.Port = int.Parse(server.FirstLine("pyftpdlib"));
        return server;
    }

    /// <summary>A D-Bus session with an unlocked gnome-keyring, made this process's session bus until dispose.</summary>
    internal static LocalServer Keyring(string folder)
    {
        // dbus-run-session starts a private bus and runs the shell line under it. The line prints
        // the bus address, starts and unlocks the keyring's secrets component, then blocks on read
        // so the session lasts until stdin is closed.
        var server = new LocalServer(Start("dbus-run-session", "dbus-daemon gnome-keyring libsecret-tools", info =>
        {
            info.ArgumentList.Add("--");
            info.ArgumentList.Add("sh");
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add("echo \"$DBUS_SESSION_BUS_ADDRESS\"; printf test | gnome-keyring-daemon --unlock --components=secrets >/dev/null; read _");
            info.Environment["XDG_DATA_HOME"] = Path.Combine(folder, "data");
            info.Environment["XDG_RUNTIME_DIR"] = folder; // private (0700) like a real runtime folder
        }));
        // The previous process-wide bus address is saved so that stop can put it back.
        var before = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
        // Closing the script's input ends the session; the bus and the keyring daemon go with it.
        server.stop = () =>
        {
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", before);
            server.process.StandardInput.Close();
            // If the session has not ended within five seconds, the whole process tree is killed.
            if (!server.process.WaitForExit(5000)) server.process.Kill(true);
        };
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", server.FirstLine("dbus-run-session"));
        return server;
    }

    /// <summary>Runs a program to its end and returns its output; a failure fails the test.</summary>
    internal static string Run(string file, string package, params string[] arguments)
    {
        // Only stdout is read here. stderr is already being drained by Start, so neither pipe can
        // fill up and stall the child.
        using var process = Start(file, package, arguments);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException($"{file} failed ({process.ExitCode})");
    }

    public void Dispose()
    {
        // An InvalidOperationException from stop is swallowed so that the wait and the release
        // still run.
        try { stop?.Invoke(); } catch (InvalidOperationException) { }
        process.WaitForExit(5000);
        process.Dispose();
    }

    private string FirstLine(string name)
    {
        // Waits up to StartLimit for one line. A timeout, end of stream or empty line disposes the
        // server and throws.
        var line = process.StandardOutput.ReadLineAsync();
        if (line.Wait(StartLimit) && line.Result is { Length: > 0 } text) return text;
        Dispose();
        throw new InvalidOperationException(name + " did not start");
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port, which is read back and released at
        // once.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static Process Start(string file, string package, params string[] arguments) =>
        Start(file, package, info => { foreach (var argument in arguments) info.ArgumentList.Add(argument); });

    private static Process Start(string file, string package, Action<ProcessStartInfo> setup)
    {
        // stdin is redirected so Keyring can end its session by closing it. stdout carries ports,
        // the bus address and Run's output.
        var info = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        setup(info);
        try
        {
            var process = Process.Start(info)!;
            // stderr is read asynchronously and discarded, so a chatty child never blocks on a
            // full pipe.
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            return process;
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            // Process.Start raises Win32Exception when the program cannot be launched. The message
            // names the package to install.
            throw new InvalidOperationException($"{file} is missing: apt-get install {package}", error);
        }
    }
}
