/*
 * Drives a launcher window. On opening, it fetches a news list from the site API, turns each
 * item's image into a URL under the site's image folder and binds the list. It also labels the
 * play button by whether the game executable exists in a per-user local data folder. Pressing that
 * button downloads a JSON manifest, checks each listed file by size and SHA-256, downloads only
 * missing or differing files through a temporary file that is verified before it replaces the
 * target, then starts the executable. One static HttpClient serves both the news and the
 * downloads, and a flag plus the disabled button allow only one update run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MeldeTec
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by the news request and every manifest and file download; the timeout is raised
        /// from the default 100 seconds to 30 minutes for long requests.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(30)
        };

        // MELDETEC_URL_BASE moves the site, its news and their images, MELDETEC_URL_JEU the update
        // server, so that the launcher can be tried against servers on one machine.
        private static readonly string UrlBase =
            Environment.GetEnvironmentVariable("MELDETEC_URL_BASE") ?? "http://203.0.113.10:8080/";
        /// <summary>
        /// Base for manifest.json and every game file, with each manifest path appended to it by
        /// plain concatenation, so the value needs its trailing slash.
        /// </summary>
        private static readonly string UrlJeu =
            Environment.GetEnvironmentVariable("MELDETEC_URL_JEU") ?? "https://game.example/launcher/game/";
        /// <summary>
        /// Both values are computed once when the type loads, so a changed environment variable
        /// only takes effect on the next start.
        /// </summary>
        private static readonly string UrlApiActualites = UrlBase + "api/actualites/accueil";
        private static readonly string UrlImagesActualites = UrlBase + "images/actualites/";

        /// <summary>
        /// Install root under the user's local application data. Every manifest path is resolved
        /// beneath it, and the executable is looked up at its top level.
        /// </summary>
        private readonly string dossierJeu = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Velrivex",
            "Game");

        /// <summary>
        /// Set while Jouer_Click runs. The handler is async void on the UI thread, so without this
        /// flag a click during one of its awaits would start a second, overlapping check and
        /// download.
        /// </summary>
        private bool operationEnCours;

        /// <summary>
        /// Shape of manifest.json, read case-insensitively: a version string and the list of files
        /// the install must contain.
        /// </summary>
        private sealed class Manifest
        {
            public string Version { get; set; } = "";
            public List<FichierManifest> Files { get; set; } = new List<FichierManifest>();
        }

        /// <summary>
        /// One manifest entry. Path is relative, uses '/' separators and is checked by
        /// ValiderChemin before use. Size and Sha256 are the expected byte count and hex digest,
        /// compared both in the skip test and after each download.
        /// </summary>
        private sealed class FichierManifest
        {
            public string Path { get; set; } = "";
            public long Size { get; set; }
            public string Sha256 { get; set; } = "";
        }

        public MainWindow()
        {
            InitializeComponent();

            // The label depends only on whether the executable is already on disk, so it is right
            // before any network call.
            ActualiserLibelleBouton();
            // Started without awaiting so the window appears at once. ChargerActualitesAsync
            // catches every exception inside its own body, so the discarded task does not fault.
            _ = ChargerActualitesAsync();
        }

        /// <summary>
        /// Fetches the home news JSON, rewrites each item's image into a full URL and binds the
        /// list. Any failure, from network to JSON, leaves the news panel as it was.
        /// </summary>
        private async Task ChargerActualitesAsync()
        {
            try
            {
                var json = await httpClient.GetStringAsync(UrlApiActualites);

                var reponse = JsonSerializer.Deserialize<ReponseActualites>(
                    json,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                if (reponse is null)
                    return;

                // A response without the array binds an empty list, which clears the panel.
                var actualites = reponse.Actualites ?? new List<ActualiteLauncher>();

                // Looked up by name, so a layout without that control just skips the binding.
                if (FindName("ListeActualites") is not ItemsControl liste)
                    return;

                foreach (var actualite in actualites)
                {
                    if (!string.IsNullOrWhiteSpace(actualite.Image))
                    {
                        // Only the last segment of the stored image path is kept. Backslashes are
                        // normalised first, so 'uploads\news\a b.png' becomes 'a b.png', which is
                        // escaped and appended as images/actualites/a%20b.png.
                        var nomImage = Path.GetFileName(
                            actualite.Image.Replace('\\', '/')
                        );

                        actualite.ImageUrl =
                            UrlImagesActualites +
                            Uri.EscapeDataString(nomImage);
                    }
                }

                // Assigned after the loop so the bound items already carry ImageUrl. The code
                // after the await runs on the UI thread, which WPF requires for this assignment.
                liste.ItemsSource = actualites;
            }
            catch (Exception)
            {
                // Silencieux : on ne veut pas faire planter le launcher.
            }
        }

        /// <summary>
        /// Item as returned by the news API; the underscored property names match its JSON keys
        /// case-insensitively. ImageUrl is overwritten locally whenever Image is not blank.
        /// </summary>
        public sealed class ActualiteLauncher
        {
            public int Id_actualite { get; set; }
            public string Categorie { get; set; } = "";
            public string Titre { get; set; } = "";
            public string Contenu { get; set; } = "";
            public string Image { get; set; } = "";
            public string Date_publication { get; set; } = "";
            public string ImageUrl { get; set; } = "";
        }

        /// <summary>
        /// Envelope of the news response. Actualites is null when the key is absent, and
        /// ChargerActualitesAsync treats that as an empty list.
        /// </summary>
        private sealed class ReponseActualites
        {
            public bool Success { get; set; }
            public List<ActualiteLauncher> Actualites { get; set; }
        }

        /// <summary>
        /// Sets the main button to JOUER or INSTALLER from the executable's presence alone.
        /// Jouer_Click calls it again in its finally, so this label replaces whatever text the run
        /// showed last.
        /// </summary>
        private void ActualiserLibelleBouton()
        {
            var exePath = Path.Combine(dossierJeu, "Velrivex.exe");
            BoutonJouer.Content = File.Exists(exePath) ? "JOUER" : "INSTALLER";
        }

        private void Actualites_Click(object sender, RoutedEventArgs e)
        {
            OuvrirSite("actualites.html");
        }

        private void Boutique_Click(object sender, RoutedEventArgs e)
        {
            OuvrirSite("boutique.html");
        }

        private void Support_Click(object sender, RoutedEventArgs e)
        {
            OuvrirSite("support.html");
        }

        private void Parametres_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Les paramètres du launcher seront disponibles prochainement.",
                "MeldeTec",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Opens a site page in the default browser, with UseShellExecute letting the shell resolve
        /// the URL. A failure is shown in a message box instead of escaping the click handler.
        /// </summary>
        private void OuvrirSite(string page)
        {
            try
            {
                var url = UrlBase + page;

                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Impossible d'ouvrir la page.\n" + ex.Message,
                    "MeldeTec",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async void Jouer_Click(object sender, RoutedEventArgs e)
        {
            if (operationEnCours)
                return;

            operationEnCours = true;
            // Disabling the button blocks further clicks; the finally re-enables it whatever the
            // outcome.
            BoutonJouer.IsEnabled = false;
            BoutonJouer.Content = "VÉRIFICATION...";

            // Saved so the finally can restore it, because the window title serves as a progress
            // line during the run.
            var titreInitial = Title;

            try
            {
                PanneauProgression.Visibility = Visibility.Visible;

                BarreProgression.Value = 0;
                TexteStatut.Text = "Récupération des mises à jour...";
                TextePourcentage.Text = "0 %";
                TexteVolume.Text = "Calcul des fichiers...";
                TexteVitesse.Text = "Vitesse : calcul...";
                TexteFichier.Text = "Préparation...";
                TexteTempsRestant.Text = "Temps restant : calcul...";

                // Created up front so the per-file checks and later subfolder creation work on a
                // fresh install.
                Directory.CreateDirectory(dossierJeu);
                Title = "MeldeTec - Vérification des mises à jour...";

                var manifestJson = await httpClient.GetStringAsync(UrlJeu + "manifest.json");

                var manifest = JsonSerializer.Deserialize<Manifest>(
                    manifestJson,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                if (manifest is null)
                    throw new Exception("Le manifeste est invalide.");

                // An empty or absent file list is treated as an error rather than "nothing to do",
                // so a manifest with no entries never reports the game as up to date.
                if (manifest.Files is null || manifest.Files.Count == 0)
                    throw new Exception("Le manifeste ne contient aucun fichier.");

                var fichiersATelecharger = new List<FichierManifest>();
                long tailleTotaleATelecharger = 0;

                int fichiersVerifies = 0;

                TexteStatut.Text = "Vérification des fichiers...";
                TexteFichier.Text = "Contrôle des empreintes SHA-256...";

                foreach (var fichier in manifest.Files)
                {
                    // Rejects unsafe paths before they are joined to the install folder.
                    // Verification finishes before any download starts, so one bad entry aborts
                    // the run with nothing written.
                    ValiderChemin(fichier.Path);

                    var cheminLocal = Path.Combine(
                        dossierJeu,
                        fichier.Path.Replace('/', Path.DirectorySeparatorChar));

                    bool doitTelecharger = true;

                    // A file is skipped only if it exists, has the declared size and its hash
                    // matches. The size test comes first, so a file of the wrong length is queued
                    // without being hashed. Every queued file adds its declared Size to the byte
                    // total used for download progress.
                    if (File.Exists(cheminLocal))
                    {
                        var infos = new FileInfo(cheminLocal);

                        if (infos.Length == fichier.Size)
                        {
                            var hashLocal = await CalculerSha256Async(cheminLocal);

                            // The helper returns lowercase hex, so the comparison ignores case and
                            // also accepts an uppercase digest in the manifest.
                            if (string.Equals(hashLocal, fichier.Sha256, StringComparison.OrdinalIgnoreCase))
                            {
                                doitTelecharger = false;
                            }
                        }
                    }

                    if (doitTelecharger)
                    {
                        fichiersATelecharger.Add(fichier);
                        tailleTotaleATelecharger += fichier.Size;
                    }

                    fichiersVerifies++;

                    // Progress here counts files, not bytes: after 150 of 300 entries the bar
                    // shows 50%.
                    BarreProgression.Value = (fichiersVerifies / (double)manifest.Files.Count) * 100;
                    TextePourcentage.Text = $"{BarreProgression.Value:0}%";
                    TexteVolume.Text = $"{fichiersVerifies}/{manifest.Files.Count} fichiers vérifiés";

                    // Returns control to the dispatcher between entries. A file of the wrong size
                    // is never hashed, so without this the loop could run several entries without
                    // awaiting.
                    await Task.Yield();
                }

                if (fichiersATelecharger.Count == 0)
                {
                    BoutonJouer.Content = File.Exists(Path.Combine(dossierJeu, "Velrivex.exe"))
                        ? "JOUER"
                        : "INSTALLER";
                }
                else
                {
                    BoutonJouer.Content = File.Exists(Path.Combine(dossierJeu, "Velrivex.exe"))
                        ? "METTRE À JOUR"
                        : "INSTALLER";
                }

                if (fichiersATelecharger.Count == 0)
                {
                    BarreProgression.Value = 100;
                    TexteStatut.Text = "Jeu à jour !";
                    TextePourcentage.Text = "100 %";
                    TexteVolume.Text = "Tous les fichiers sont déjà à jour.";
                    TexteVitesse.Text = "Vitesse : 0 Mo/s";
                    TexteFichier.Text = "Aucun téléchargement nécessaire.";
                    TexteTempsRestant.Text = "Temps restant : 0";
                }
                else
                {
                    long tailleDejaTelechargee = 0;
                    // Started once for all files, so the speed shown is the average since the
                    // first download began, not the current rate.
                    var chronometre = Stopwatch.StartNew();

                    TexteStatut.Text = "Téléchargement des mises à jour...";
                    TexteVolume.Text = $"0 Mo / {FormaterTaille(tailleTotaleATelecharger)}";

                    for (int index = 0; index < fichiersATelecharger.Count; index++)
                    {
                        var fichier = fichiersATelecharger[index];

                        Title = $"MeldeTec - Téléchargement {index + 1}/{fichiersATelecharger.Count}";
                        TexteStatut.Text = $"Téléchargement {index + 1}/{fichiersATelecharger.Count}";
                        TexteFichier.Text = fichier.Path;

                        var cheminLocal = Path.Combine(
                            dossierJeu,
                            fichier.Path.Replace('/', Path.DirectorySeparatorChar));

                        // GetDirectoryName is non-null here because cheminLocal always lies inside
                        // dossierJeu.
                        Directory.CreateDirectory(Path.GetDirectoryName(cheminLocal)!);

                        // Each '/'-separated segment is escaped on its own so the separators
                        // survive: 'data/my map.pak' becomes data/my%20map.pak under UrlJeu.
                        var urlOriginale =
                            UrlJeu + string.Join(
                                "/",
                                fichier.Path.Split('/').Select(Uri.EscapeDataString));

                        // The body is written to a sibling .download file that replaces the real
                        // file only after its size and hash checks pass. A failed download
                        // therefore leaves the previous file untouched.
                        var cheminTemporaire = cheminLocal + ".download";
                        long telechargeFichier = 0;

                        try
                        {
                            // ResponseHeadersRead returns once the headers arrive, so the body
                            // streams chunk by chunk through the loop below instead of being
                            // buffered first. This is what makes progress updates per chunk
                            // possible.
                            using (var reponse = await httpClient.GetAsync(
                                urlOriginale,
                                HttpCompletionOption.ResponseHeadersRead))
                            {
                                reponse.EnsureSuccessStatusCode();

                                await using var fluxReseau = await reponse.Content.ReadAsStreamAsync();
                                await using var fichierTemporaire = new FileStream(
                                    cheminTemporaire,
                                    FileMode.Create,
                                    FileAccess.Write,
                                    FileShare.None,
                                    81920,
                                    useAsync: true);

                                var tampon = new byte[81920];
                                int lu;

                                while ((lu = await fluxReseau.ReadAsync(tampon, 0, tampon.Length)) > 0)
                                {
                                    await fichierTemporaire.WriteAsync(tampon, 0, lu);

                                    telechargeFichier += lu;

                                    // Overall progress adds the bytes of finished files to the
                                    // bytes of the current file. With 200 MB queued, 50 MB done
                                    // and 30 MB of the current file read, the bar shows 40%.
                                    long totalTelecharge = tailleDejaTelechargee + telechargeFichier;
                                    double pourcentage = tailleTotaleATelecharger > 0
                                        ? totalTelecharge / (double)tailleTotaleATelecharger * 100
                                        : 100;

                                    // Clamped because a body longer than the declared Size would
                                    // push the ratio past 100 before the size check rejects the
                                    // file.
                                    BarreProgression.Value = Math.Min(100, pourcentage);
                                    TextePourcentage.Text = $"{BarreProgression.Value:0.0}%";
                                    TexteVolume.Text =
                                        $"{FormaterTaille(totalTelecharge)} / {FormaterTaille(tailleTotaleATelecharger)}";

                                    var secondesEcoulees = chronometre.Elapsed.TotalSeconds;
                                    // The 0.1 s floor keeps the first chunk from being divided by
                                    // a near-zero time.
                                    var secondesPourVitesse = Math.Max(secondesEcoulees, 0.1);
                                    double vitesseOctets = totalTelecharge / secondesPourVitesse;

                                    TexteVitesse.Text = $"Vitesse : {FormaterTaille((long)vitesseOctets)}/s";

                                    // Remaining time is the remaining bytes divided by the average
                                    // speed: 120 MB left at 4 MB/s gives 00:00:30.
                                    var octetsRestants = Math.Max(0, tailleTotaleATelecharger - totalTelecharge);

                                    if (vitesseOctets > 0)
                                    {
                                        var tempsRestant = TimeSpan.FromSeconds(octetsRestants / vitesseOctets);
                                        TexteTempsRestant.Text = $"Temps restant : {tempsRestant:hh\\:mm\\:ss}";
                                    }
                                    else
                                    {
                                        TexteTempsRestant.Text = "Temps restant : calcul...";
                                    }
                                }

                                // Flushed here, and the streams are disposed at the end of this
                                // block, before the file is measured and reopened for hashing.
                                // Opening it while the FileShare.None handle is still open would
                                // fail.
                                await fichierTemporaire.FlushAsync();
                            }

                            var infosTemporaire = new FileInfo(cheminTemporaire);

                            // A wrong length fails at once, without hashing.
                            if (infosTemporaire.Length != fichier.Size)
                            {
                                throw new Exception(
                                    $"Taille incorrecte pour {fichier.Path}. " +
                                    $"Attendu : {fichier.Size}, reçu : {infosTemporaire.Length}.");
                            }

                            TexteStatut.Text = "Vérification du fichier...";

                            var hashTelecharge = await CalculerSha256Async(cheminTemporaire);

                            if (!string.Equals(hashTelecharge, fichier.Sha256, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new Exception(
                                    $"Vérification SHA-256 échouée pour {fichier.Path}.");
                            }

                            File.Move(cheminTemporaire, cheminLocal, overwrite: true);

                            // Counted only after a successful move; any failure leaves the loop
                            // through the exception.
                            tailleDejaTelechargee += telechargeFichier;
                        }
                        finally
                        {
                            // After a successful move the temporary file is gone, so this only
                            // cleans up after a failure. Delete errors are swallowed so they do
                            // not replace the exception already in flight.
                            if (File.Exists(cheminTemporaire))
                            {
                                try
                                {
                                    File.Delete(cheminTemporaire);
                                }
                                catch (IOException)
                                {
                                }
                                catch (UnauthorizedAccessException)
                                {
                                }
                            }
                        }
                    }

                    BarreProgression.Value = 100;
                    TextePourcentage.Text = "100 %";
                    TexteStatut.Text = "Téléchargement terminé !";
                    TexteVolume.Text = $"{FormaterTaille(tailleTotaleATelecharger)} téléchargés";
                    TexteTempsRestant.Text = "Temps restant : terminé";
                }

                // Checked even when nothing was downloaded, so a manifest that omits the
                // executable ends in an error rather than a failed launch.
                var exePath = Path.Combine(dossierJeu, "Velrivex.exe");

                if (!File.Exists(exePath))
                    throw new Exception("Velrivex.exe est absent après l'installation.");

                BoutonJouer.Content = "LANCEMENT...";
                Title = "MeldeTec - Lancement du jeu";
                TexteStatut.Text = "Lancement de Velrivex...";

                // The game folder is used as the working directory so relative paths inside the
                // game resolve there. Process.Start does not wait, so the handler finishes right
                // after.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = dossierJeu,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Every failure above ends here with a single message, whether it came from the
                // network, JSON, path validation, size or hash. Files already replaced earlier in
                // the run stay in place.
                TexteStatut.Text = "Une erreur est survenue.";

                MessageBox.Show(
                    "Une erreur est survenue pendant la vérification, " +
                    "le téléchargement ou le lancement de Velrivex.\n\n" +
                    ex.Message,
                    "MeldeTec",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success and failure alike, and recomputes the button label from the
                // executable's presence.
                Title = titreInitial;
                BoutonJouer.IsEnabled = true;
                operationEnCours = false;

                ActualiserLibelleBouton();
            }
        }

        /// <summary>
        /// Accepts only relative paths made of non-empty '/'-separated names. 'maps/a.pak' passes,
        /// while an empty string, '/maps/a.pak', 'maps\a.pak', 'maps/../a.pak', './a.pak' and
        /// 'maps//a.pak' all throw. This keeps entries from being absolute or climbing out with
        /// '..'.
        /// </summary>
        private static void ValiderChemin(string chemin)
        {
            if (string.IsNullOrWhiteSpace(chemin))
                throw new Exception("Chemin invalide dans le manifeste : " + chemin);

            if (Path.IsPathRooted(chemin) || chemin.Contains('\\'))
                throw new Exception("Chemin invalide dans le manifeste : " + chemin);

            var parties = chemin.Split('/');

            if (parties.Any(partie =>
                    partie == ".." ||
                    partie == "." ||
                    partie == ""))
            {
                throw new Exception("Chemin invalide dans le manifeste : " + chemin);
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 asynchronously and returns the digest as 64 lowercase
        /// hex characters, the form compared against the manifest.
        /// </summary>
        private static async Task<string> CalculerSha256Async(string chemin)
        {
            await using var fichier = File.OpenRead(chemin);

            using var sha = SHA256.Create();

            var hash = await sha.ComputeHashAsync(fichier);

            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the largest unit is reached, then
        /// prints up to two decimals using the current culture's separator. For example, 1536 gives
        /// 1.5 Ko, 5368709120 gives 5 Go, and anything larger stays in Go.
        /// </summary>
        private static string FormaterTaille(long octets)
        {
            double valeur = octets;
            string[] unites = { "octets", "Ko", "Mo", "Go" };

            int index = 0;

            while (valeur >= 1024 && index < unites.Length - 1)
            {
                valeur /= 1024;
                index++;
            }

            return $"{valeur:0.##} {unites[index]}";
        }
    }
}
