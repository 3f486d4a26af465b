// Stand-in for the distribution server: the CDN under GameInstaller.DefaultBaseUrl can't be had
// here. It lays out one folder the way the launcher reads the bucket - <channel>/manifest.json,
// builds/<version>.json, launcher/<version>.json and files/ - from a game folder (and optionally a
// launcher file) given on the command line, then serves it on the --urls address with the
// framework's static files, which answer Range requests with 206. Everything served is computed
// from the input.
//
//   dotnet run --project stubs/DistServer -- --urls http://127.0.0.1:5080 --client 1.0.0 \
//       --game <folder> [--exe SkyFireArena] [--launcher 1.7.0 --launcher-file <file>] [--root <folder>]
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

namespace DistServer;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Lays out the bucket from the --key value options and builds the server for it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        string root = Path.GetFullPath(config["root"] ?? Path.Combine(Path.GetTempPath(), "skyfire-dist"));
        Bucket.Lay(root,
            config["client"] ?? throw new ArgumentException("--client <version> is required"),
            config["game"] ?? throw new ArgumentException("--game <folder> is required"),
            config["exe"] ?? "SkyFireArena",
            config["launcher"], config["launcher-file"]);

        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(root),
            ServeUnknownFileTypes = true,
        });
        Console.WriteLine("serving " + root);
        return app;
    }
}

/// <summary>Writes the bucket layout the launcher reads (see its Manifests.cs).</summary>
public static class Bucket
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Adds a client build (and a launcher) to the bucket at <paramref name="root"/> and points
    /// both channels at them. Builds laid earlier stay, as on the real bucket.
    /// </summary>
    public static void Lay(string root, string client, string gameDir, string exe,
        string? launcher = null, string? launcherFile = null)
    {
        Directory.CreateDirectory(Path.Combine(root, "files"));

        string zipPath = $"files/SkyFireArena-{client}.zip";
        string zipFull = Path.Combine(root, zipPath);
        File.Delete(zipFull);
        ZipFile.CreateFromDirectory(gameDir, zipFull);

        var files = Directory.EnumerateFiles(gameDir, "*", SearchOption.AllDirectories)
            .Select(f => new
            {
                path = Path.GetRelativePath(gameDir, f).Replace(Path.DirectorySeparatorChar, '/'),
                size = new FileInfo(f).Length,
                sha256 = Sha256(f),
            })
            .ToList();
        Write(root, $"builds/{client}.json", new
        {
            schema = 1,
            version = client,
            exe,
            builtUtc = DateTimeOffset.UtcNow,
            zip = Archive(zipPath, zipFull),
            files,
            installedSize = files.Sum(f => f.size),
        });

        if (launcher != null && launcherFile != null)
        {
            string exePath = $"files/GallaTec-{launcher}.exe";
            string exeFull = Path.Combine(root, exePath);
            File.Copy(launcherFile, exeFull, overwrite: true);
            Write(root, $"launcher/{launcher}.json", new { schema = 1, version = launcher, exe = Archive(exePath, exeFull) });
        }

        foreach (string channel in new[] { "live", "test" })
            Write(root, $"{channel}/manifest.json", new { schema = 2, client, launcher = launcher ?? "" });
    }

    private static object Archive(string path, string full) =>
        new { path, size = new FileInfo(full).Length, sha256 = Sha256(full) };

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static void Write(string root, string path, object value)
    {
        string full = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, JsonSerializer.Serialize(value, Json));
    }
}
