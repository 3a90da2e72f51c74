// Stand-in for ElriTra's update server, for tests and trying the update check on this machine. It publishes the
// portable file and its manifest, signed with the project's own update key (UpdateSigningPrivateKey.pem beside this
// file; the app embeds the public half, src/QuavoVex/UpdateSigningPublicKey.pem), and serves them on 127.0.0.1.
//
//   dotnet run --project stubs/UpdateServer -- PORT VERSION FOLDER [FILE]
//
// VERSION has four parts (1.2.3.4). FILE (default: a small generated file) is copied to FOLDER/Portable/ as
// ElriTra-Portable.exe beside ElriTra-Portable.exe.manifest.json; FOLDER is then served as it is on disk at each
// request. Point the app at it with ELRITRA_UPDATE_URL=http://127.0.0.1:PORT/
using System.Net;
using System.Security.Cryptography;
using System.Text;
using QuavoVex;

const string fileName = "ElriTra-Portable.exe", platform = "windows-x64-portable";
if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: UpdateServer PORT VERSION FOLDER [FILE]");
    return 2;
}
var port = int.Parse(args[0]);
var version = Version.Parse(args[1]);
var root = Path.GetFullPath(args[2]);
var folder = Directory.CreateDirectory(Path.Combine(root, "Portable")).FullName;
var file = Path.Combine(folder, fileName);
if (args.Length > 3) File.Copy(args[3], file, true);
else File.WriteAllText(file, $"Stand-in ElriTra portable build {version}\n");

var bytes = File.ReadAllBytes(file);
using var key = RSA.Create();
key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "UpdateSigningPrivateKey.pem")));
var manifest = UpdateManifestSecurity.CreateSigned(UpdateManifestSecurity.ElriTraProduct, version, platform, fileName,
    bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)), key);
File.WriteAllText(file + ".manifest.json", UpdateManifestSecurity.Serialize(manifest), new UTF8Encoding(false));

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{port}/ with {fileName} {version}");
while (true)
{
    var context = await listener.GetContextAsync();
    using var response = context.Response;
    var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/')));
    if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
    {
        response.StatusCode = 404;
        continue;
    }
    var content = File.ReadAllBytes(path);
    response.ContentLength64 = content.Length;
    await response.OutputStream.WriteAsync(content);
}
