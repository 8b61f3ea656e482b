// Stand-in for the game's site, its news API and the update server, for trying the launcher on one
// machine; it serves only what MainWindow.xaml.cs asks for.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

var app = WebApplication.CreateBuilder(args).Build();

// The game files come from stubs/jeu, where the stand-in game is published; the folder is made
// here so that the server also starts before the first publish.
var dossierJeu = Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, "..", "jeu"));
Directory.CreateDirectory(dossierJeu);

app.MapGet("/api/actualites/accueil", async () =>
{
    var json = await File.ReadAllTextAsync(Path.Combine(app.Environment.ContentRootPath, "actualites.json"));
    return Results.Json(new { success = true, actualites = JsonSerializer.Deserialize<JsonElement>(json) });
});

// Computed at each request, so that a changed or added file in stubs/jeu shows as an update.
app.MapGet("/launcher/game/manifest.json", async () =>
{
    var fichiers = new List<object>();
    var derniereModification = DateTime.MinValue;

    foreach (var chemin in Directory.EnumerateFiles(dossierJeu, "*", SearchOption.AllDirectories))
    {
        await using var flux = File.OpenRead(chemin);
        fichiers.Add(new
        {
            path = Path.GetRelativePath(dossierJeu, chemin).Replace('\\', '/'),
            size = flux.Length,
            sha256 = Convert.ToHexString(await SHA256.HashDataAsync(flux)).ToLowerInvariant()
        });

        var modification = File.GetLastWriteTimeUtc(chemin);
        if (modification > derniereModification)
        {
            derniereModification = modification;
        }
    }

    return Results.Json(new { version = derniereModification.ToString("yyyyMMddHHmmss"), files = fichiers });
});

// Game files are served whatever their type, since the game has .exe, .dll and others.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(dossierJeu),
    RequestPath = "/launcher/game",
    ServeUnknownFileTypes = true
});

// The site's pages and the news images, from wwwroot.
app.UseStaticFiles();

app.Run("http://localhost:8080");
