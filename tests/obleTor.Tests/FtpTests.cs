/*
 * Runs FtpService.TryListAsync against FtpServer, a small FTP server on a loopback port that
 * serves one account over a local temp folder. Each test starts its own server, and Login builds
 * connection info with the server's real port and the given password. The server answers USER and
 * PASS, then PWD, TYPE, CWD, PASV and LIST. LIST sends Unix-style lines over the data listener
 * opened by the PASV before it. The tests check folders-first ordering and sizes, and that failure
 * replies reach ErrorMessage with their codes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using obleTor.Core;
using Xunit;

namespace obleTor.Tests;

public class FtpTests
{
    [Fact]
    public async Task ListsAFolderWithFoldersFirstAndSizes()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "pub", "zeta"));
        Directory.CreateDirectory(Path.Combine(root, "pub", "Beta"));
        File.WriteAllText(Path.Combine(root, "pub", "a.txt"), "12345");
        using var server = new FtpServer(root, "user", "secret");

        var result = await FtpService.TryListAsync(server.Login("secret"), "/pub");

        Assert.True(result.Success, result.ErrorMessage);
        // Folders must come first, even though the server sends its file lines before its folder
        // lines.
        Assert.Equal(new[] { "Beta", "zeta", "a.txt" }, result.Entries.Select(e => e.Name));
        Assert.Equal(new[] { true, true, false }, result.Entries.Select(e => e.IsDirectory));
        Assert.Equal(5, result.Entries[2].Size);
        Assert.Equal("5 B", result.Entries[2].DisplaySize);
    }

    [Fact]
    public async Task AWrongPasswordOrAMissingFolderFailsWithTheServersMessage()
    {
        using var server = new FtpServer(Directory.CreateTempSubdirectory().FullName, "user", "secret");

        var refused = await FtpService.TryListAsync(server.Login("wrong"), "/");
        Assert.False(refused.Success);
        // The server's own reply text is carried into ErrorMessage, so the 530 sent after PASS can
        // be found there.
        Assert.Contains("530 Login incorrect", refused.ErrorMessage);

        // /nowhere/ does not exist under the root, so a CWD or LIST of it gets the 550 reply.
        var missing = await FtpService.TryListAsync(server.Login("secret"), "/nowhere/");
        Assert.False(missing.Success);
        Assert.Contains("550 No such folder", missing.ErrorMessage);
    }

    /// <summary>A small FTP server on 127.0.0.1: one account, passive mode, LIST of a local folder.</summary>
    private sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, and Login reads the real one back from
        /// LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly string _root, _user, _password;

        public FtpServer(string root, string user, string password)
        {
            (_root, _user, _password) = (root, user, password);
            _listener.Start();
            // Accepting runs in the background for the life of the server. The discarded task ends
            // once Stop makes the pending accept throw.
            _ = AcceptAsync();
        }

        public FtpConnectionInfo Login(string password) => new()
        {
            Host = "127.0.0.1", Port = ((IPEndPoint)_listener.LocalEndpoint).Port, Username = _user, Password = password,
        };

        public void Dispose() => _listener.Stop();

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                // Stopping the listener throws out of the pending accept, and that ends the loop.
                try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                // Each client is served without awaiting, so the loop goes straight back to
                // accepting.
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using var _ = client;
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            // AutoFlush sends each reply at once, and NewLine makes every reply end in CRLF as FTP
            // expects.
            var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            string cwd = "/", user = "";
            bool loggedIn = false;
            TcpListener? data = null;
            await writer.WriteLineAsync("220 ready");
            while (await reader.ReadLineAsync() is { } line)
            {
                // The verb is the first word in upper case. arg is everything after the first
                // space, so a path containing spaces stays whole.
                string command = line.Split(' ')[0].ToUpperInvariant();
                string arg = line.Length > command.Length ? line[(command.Length + 1)..] : "";
                // Each argument is resolved to a local path under _root, relative to cwd unless it
                // starts with a slash. Only CWD and LIST use it.
                string dir = Local(arg.StartsWith('/') ? arg : cwd.TrimEnd('/') + "/" + arg);
                switch (command)
                {
                    case "USER": user = arg; await writer.WriteLineAsync("331 password please"); break;
                    case "PASS":
                        loggedIn = user == _user && arg == _password;
                        await writer.WriteLineAsync(loggedIn ? "230 logged in" : "530 Login incorrect.");
                        break;
                    case "QUIT": await writer.WriteLineAsync("221 bye"); return;
                    // C# tries these cases in order, so this guard comes after USER, PASS and QUIT
                    // and answers 530 to every other command until a login succeeds.
                    case var _ when !loggedIn: await writer.WriteLineAsync("530 Not logged in."); break;
                    case "PWD": await writer.WriteLineAsync($"257 \"{cwd}\""); break;
                    case "TYPE": await writer.WriteLineAsync("200 ok"); break;
                    case "CWD" when Directory.Exists(dir):
                        // Stores cwd as a slash path relative to the root. At the root,
                        // GetRelativePath gives ".", which is trimmed so cwd stays "/"; for pub it
                        // gives "/pub".
                        cwd = "/" + Path.GetRelativePath(_root, dir).Replace('\\', '/').TrimStart('.');
                        await writer.WriteLineAsync("250 ok");
                        break;
                    case "PASV":
                        // Every PASV opens a new data listener on a free loopback port, and LIST
                        // accepts one client on it.
                        data = new TcpListener(IPAddress.Loopback, 0);
                        data.Start();
                        int port = ((IPEndPoint)data.LocalEndpoint).Port;
                        // The port is sent as two bytes, high then low. Port 50000, for example,
                        // goes out as 195,80, since 195 * 256 + 80 = 50000.
                        await writer.WriteLineAsync($"227 Entering Passive Mode (127,0,0,1,{port / 256},{port % 256})");
                        break;
                    // LIST needs an existing folder and a PASV before it. Otherwise it falls
                    // through to the 550 case below.
                    case "LIST" when Directory.Exists(dir) && data != null:
                        await writer.WriteLineAsync("150 listing");
                        using (var dataClient = await data.AcceptTcpClientAsync())
                        {
                            // Files come first, then folders, in ls -l form. The fifth field is
                            // the byte count, and it is 0 for folders.
                            var entries = Directory.GetFiles(dir).Select(f => $"-rw-r--r-- 1 ftp ftp {new FileInfo(f).Length} Jan 01 00:00 {Path.GetFileName(f)}")
                                .Concat(Directory.GetDirectories(dir).Select(d => $"drwxr-xr-x 1 ftp ftp 0 Jan 01 00:00 {Path.GetFileName(d)}"));
                            await dataClient.GetStream().WriteAsync(Encoding.ASCII.GetBytes(string.Join("\r\n", entries) + "\r\n"));
                        }
                        // After one listing the data listener is stopped.
                        data.Stop();
                        await writer.WriteLineAsync("226 done");
                        break;
                    // Reached when the CWD or LIST guards above did not match.
                    case "CWD" or "LIST": await writer.WriteLineAsync("550 No such folder."); break;
                    default: await writer.WriteLineAsync("502 not implemented"); break;
                }
            }
        }

        /// <summary>
        /// Maps an FTP path onto _root by dropping the leading slash. GetFullPath then resolves any
        /// ".." segments.
        /// </summary>
        private string Local(string ftpPath) => Path.GetFullPath(Path.Combine(_root, ftpPath.TrimStart('/')));
    }
}
