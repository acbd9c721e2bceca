/*
 * Checks the client folder against a manifest fetched from the update server, downloads each file
 * whose SHA-256 differs, and then starts bin\client.exe. Once the small fixed window is shown,
 * Trabajar runs on a background thread. That thread does all file and network work and reaches the
 * controls only through Ui, which posts work to the UI thread. Trabajar compares each manifest
 * entry with the local file, using the hash cache where it can, and downloads stale files beside
 * their targets. It verifies each download, moves it into place and finally rewrites the cache. If
 * its own executable was replaced, it restarts itself instead of opening the game; any exception
 * is logged and answered with a dialog offering to open the game anyway.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Lanzador / actualizador de Lionheart.
// Corre desde la carpeta del cliente, junto a bin\.
// Compara los archivos con el manifest del servidor (usa el cache si tamaño y fecha coinciden) y descarga solo
// lo que falta, en un archivo .descarga al lado de cada destino.
// Al final abre bin\client.exe con su carpeta de trabajo en bin\.
class Lanzador : Form
{
    /// <summary>
    /// Default server folder, used unless UrlBase finds an override; it ends in "/" so
    /// "manifest.txt" and relative paths can be appended directly.
    /// </summary>
    private const string URL_BASE = "https://updates.example/archivos/cliente/";
    /// <summary>
    /// Cache file under raiz; each line is "rel|size|ticks|sha", and Trabajar keeps only lines with
    /// exactly four fields.
    /// </summary>
    private const string CACHE = "lanzador.cache";
    // \\?\ lets long paths pass on Windows; where the separator is '/' (Mono) it is no path at all.
    private static readonly string PREFIJO_LARGO = Path.DirectorySeparatorChar == '\\' ? @"\\?\" : "";

    /// <summary>
    /// Folder the launcher runs from; Local, the cache, the log and bin all resolve under it.
    /// </summary>
    private readonly string raiz;
    private readonly string exePropio;
    private readonly Label estado;
    private readonly ProgressBar barra;
    private readonly Label detalle;

    [STAThread]
    static void Main()
    {
        // These switches let .NET Framework accept the \\?\ paths built by Local on Windows; they are set
        // first so they are in place before any path is handled.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        // Forces TLS 1.2 for every WebClient request made later on the worker thread.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.Run(new Lanzador());
    }

    Lanzador()
    {
        raiz = AppDomain.CurrentDomain.BaseDirectory;
        exePropio = Application.ExecutablePath;

        Text = "Lionheart";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(440, 110);
        BackColor = Color.FromArgb(24, 22, 30);
        ForeColor = Color.FromArgb(235, 214, 160);
        try { Icon = Icon.ExtractAssociatedIcon(exePropio); } catch { }

        estado = new Label();
        estado.SetBounds(16, 14, 408, 22);
        estado.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        estado.Text = "Buscando actualizaciones...";
        barra = new ProgressBar(); barra.SetBounds(16, 44, 408, 20);
        detalle = new Label();
        detalle.SetBounds(16, 72, 408, 30);
        detalle.Font = new Font("Segoe UI", 8.5f);
        detalle.ForeColor = Color.Silver;
        Controls.AddRange(new Control[] { estado, barra, detalle });
        // Work starts on Shown so the window is already visible; IsBackground keeps the thread
        // from holding the process open after the form closes.
        Shown += delegate { new Thread(Trabajar) { IsBackground = true }.Start(); };
    }

    // URL base: por defecto, o la de lanzador_url.txt si existe (para pruebas locales)
    private string UrlBase()
    {
        string archivo = Path.Combine(raiz, "lanzador_url.txt");
        if (File.Exists(archivo))
        {
            string u = File.ReadAllText(archivo).Trim();
            if (u.Length > 0) return u.EndsWith("/") ? u : u + "/";
        }
        return URL_BASE;
    }

    // lanzador.log sirve para diagnosticar cuando el lanzador falla
    private void Log(string texto)
    {
        // The "s" format gives a sortable timestamp; any write failure is swallowed so logging
        // never stops an update.
        try { File.AppendAllText(Path.Combine(raiz, "lanzador.log"), DateTime.Now.ToString("s") + " " + texto + Environment.NewLine); }
        catch { }
    }

    /// <summary>
    /// BeginInvoke queues the action and returns, so the worker thread never waits on the UI;
    /// nothing is posted once the form is disposed.
    /// </summary>
    private void Ui(Action a) { if (!IsDisposed) BeginInvoke(a); }

    private void Estado(string texto, string sub, int porcentaje)
    {
        Ui(delegate
        {
            estado.Text = texto;
            detalle.Text = sub;
            // Clamped to the bar's default 0–100 range, e.g. 130 shows as 100.
            barra.Value = Math.Max(0, Math.Min(100, porcentaje));
        });
    }

    // ruta local del archivo, con \\?\ en Windows para que rutas largas del juego no fallen
    private string Local(string rel)
    {
        string carpeta = Path.GetFullPath(raiz);
        // The trailing separator makes the prefix check below reject sibling folders such as
        // "cliente2" when raiz is "cliente".
        if (!carpeta.EndsWith(Path.DirectorySeparatorChar.ToString())) carpeta += Path.DirectorySeparatorChar;
        string completa = Path.GetFullPath(Path.Combine(carpeta, rel.Replace('/', Path.DirectorySeparatorChar)));
        // A relative path with ".." that resolves above raiz, e.g. "../x.dll", fails here before
        // anything is read or written.
        if (!completa.StartsWith(carpeta, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Ruta fuera de la carpeta del cliente: " + rel);
        return PREFIJO_LARGO + completa;
    }

    /// <summary>
    /// Produces lowercase hex without dashes, the same form as the manifest hashes it is compared
    /// with.
    /// </summary>
    private static string Sha256(string ruta)
    {
        using (FileStream fs = File.OpenRead(ruta))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    private static string UrlDe(string baseUrl, string rel)
    {
        string[] partes = rel.Split('/');
        // Each segment is escaped separately so "/" stays a separator while other characters are
        // encoded, e.g. "data/mi mapa.dat" becomes "data/mi%20mapa.dat".
        for (int i = 0; i < partes.Length; i++) partes[i] = Uri.EscapeDataString(partes[i]);
        return baseUrl + string.Join("/", partes);
    }

    private void Trabajar()
    {
        try
        {
            // restos de una auto-actualización anterior del propio lanzador
            try { File.Delete(exePropio + ".old"); } catch { }

            string baseUrl = UrlBase();

            string textoManifest;
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                // The ticks query value makes every request URL distinct, so an intermediate cache
                // cannot serve an older manifest.
                textoManifest = wc.DownloadString(baseUrl + "manifest.txt?t=" + DateTime.UtcNow.Ticks);
            }

            // cache de hashes anteriores: rel -> (tamaño, fecha, sha)
            Dictionary<string, string[]> cache = new Dictionary<string, string[]>();
            string rutaCache = Path.Combine(raiz, CACHE);
            if (File.Exists(rutaCache))
                foreach (string linea in File.ReadAllLines(rutaCache))
                {
                    string[] t = linea.Split('|');
                    // When a path appears more than once, the later line wins; this is what lets
                    // the lines appended after downloads supersede earlier ones.
                    if (t.Length == 4) cache[t[0]] = t;
                }

            // manifest: sha256, bytes y ruta relativa
            List<string[]> archivos = new List<string[]>();
            foreach (string linea in textoManifest.Split('\n'))
            {
                string l = linea.Trim();
                if (l.Length == 0) continue;
                int a = l.IndexOf(' ');
                int b = l.IndexOf(' ', a + 1);
                // Splits at the first two spaces, so the path keeps any spaces of its own: f[0] is
                // the hash, f[1] the size as text, f[2] the '/'-separated path.
                archivos.Add(new string[] { l.Substring(0, a), l.Substring(a + 1, b - a - 1), l.Substring(b + 1) });
            }
            Log("manifest: " + archivos.Count + " archivos desde " + baseUrl);

            List<string[]> desfasados = new List<string[]>();
            long bytesPendientes = 0;
            List<string> registroNuevo = new List<string>();

            for (int i = 0; i < archivos.Count; i++)
            {
                string[] f = archivos[i];
                string local = Local(f[2]);
                // Progress comes from the index, so with 4 files it shows 0, 25, 50 and 75 while
                // checking.
                Estado("Verificando archivos...", f[2], 100 * i / archivos.Count);

                string shaActual = null;
                if (File.Exists(local))
                {
                    FileInfo info = new FileInfo(local);
                    string ticks = info.LastWriteTimeUtc.Ticks.ToString();
                    // Sizes are compared as text against the manifest; on a mismatch no hash is
                    // computed, shaActual stays null and the file is marked stale.
                    if (info.Length.ToString() == f[1])
                    {
                        string[] hit;
                        // A cached hash is reused only when both the size and the write-time ticks
                        // match; otherwise the file is hashed again.
                        if (cache.TryGetValue(f[2], out hit) && hit[1] == f[1] && hit[2] == ticks)
                            shaActual = hit[3]; // tamaño y fecha iguales al hash anterior
                        else
                            shaActual = Sha256(local);
                        // Recorded even when the hash differs; if the file is downloaded later,
                        // the line added after the move comes after this one and wins on the next
                        // read.
                        registroNuevo.Add(f[2] + "|" + f[1] + "|" + ticks + "|" + shaActual);
                    }
                }

                // A missing file also leaves shaActual null, so it is downloaded.
                if (shaActual != f[0])
                {
                    desfasados.Add(f);
                    bytesPendientes += long.Parse(f[1]);
                }
            }
            Log("a descargar: " + desfasados.Count + " (" + bytesPendientes + " bytes)");

            // descargas
            bool relanzar = false;
            long bytesHechos = 0;
            for (int i = 0; i < desfasados.Count; i++)
            {
                string[] f = desfasados[i];
                string local = Local(f[2]);
                string temporal = local + ".descarga";
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                // Snapshot of the bytes finished before this file, so the progress shown is
                // cumulative across all downloads.
                long baseHecho = bytesHechos;
                string titulo = "Actualizando (" + (i + 1) + "/" + desfasados.Count + ")...";

                using (WebClient wc = new WebClient())
                using (ManualResetEvent listo = new ManualResetEvent(false))
                {
                    Exception error = null;
                    wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs ev)
                    {
                        // E.g. 2 MB done plus 0.5 MB received out of 10 MB pending shows "2.5 de
                        // 10.0 MB" and 25%; Math.Max avoids dividing by zero when every pending
                        // file is 0 bytes.
                        Estado(titulo, f[2] + "  (" + ((baseHecho + ev.BytesReceived) / 1048576.0).ToString("N1") +
                            " de " + (bytesPendientes / 1048576.0).ToString("N1") + " MB)",
                            (int)(100L * (baseHecho + ev.BytesReceived) / Math.Max(1, bytesPendientes)));
                    };
                    wc.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs ev) { error = ev.Error; listo.Set(); };
                    wc.DownloadFileAsync(new Uri(UrlDe(baseUrl, f[2])), temporal);
                    // Blocks the worker until the completion event fires; the error it captured is
                    // then rethrown on this thread.
                    listo.WaitOne();
                    if (error != null) throw new Exception("No se pudo descargar " + f[2] + ": " + error.Message);
                }

                // The hash is checked before the target is touched, so a damaged download never
                // replaces the existing file.
                if (Sha256(temporal) != f[0])
                {
                    File.Delete(temporal);
                    throw new Exception("El archivo " + f[2] + " llegó dañado. Intenta de nuevo.");
                }

                // Local returns a path with PREFIJO_LARGO, so the running executable is compared in
                // that same form.
                if (string.Equals(local, PREFIJO_LARGO + Path.GetFullPath(exePropio), StringComparison.OrdinalIgnoreCase))
                {
                    // no se puede pisar el .exe que está corriendo, pero sí renombrarlo
                    File.Move(exePropio, exePropio + ".old");
                    // The new executable is moved into place below, but the running process keeps
                    // the old image; a restart is needed to use it.
                    relanzar = true;
                }
                else if (File.Exists(local)) File.Delete(local);
                // The destination was deleted or renamed just before this move, which needs the
                // target path to be free.
                File.Move(temporal, local);

                FileInfo quedo = new FileInfo(local);
                // Stores the write time after the move, so the next run gets a cache hit without
                // hashing.
                registroNuevo.Add(f[2] + "|" + f[1] + "|" + quedo.LastWriteTimeUtc.Ticks + "|" + f[0]);
                bytesHechos += long.Parse(f[1]);
            }

            // Written only after every download has succeeded, and only from this run's entries,
            // so paths no longer in the manifest drop out.
            File.WriteAllLines(rutaCache, registroNuevo.ToArray());

            if (relanzar)
            {
                // reabrirse ya actualizado y terminar, sin abrir el juego todavía
                Process.Start(exePropio);
                // The new process repeats the whole check with the replaced executable and deletes
                // the ".old" file when it starts.
                Ui(Close);
                return;
            }

            Estado(desfasados.Count > 0 ? "¡Actualizado!" : "Todo al día", "Abriendo Lionheart...", 100);
            AbrirJuego();
        }
        catch (Exception ex)
        {
            Log("ERROR: " + ex);
            Ui(delegate
            {
                DialogResult r = MessageBox.Show(this,
                    "No se pudo actualizar el cliente:\n" + ex.Message + "\n\n¿Abrir el juego de todos modos?",
                    "Lionheart", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Both choices end the launcher: AbrirJuego closes the form after trying to start
                // the game.
                if (r == DialogResult.Yes) AbrirJuego(); else Close();
            });
        }
    }

    private void AbrirJuego()
    {
        // The game is started from bin, with bin as its working directory.
        string bin = Path.Combine(raiz, "bin");
        Ui(delegate
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = Path.Combine(bin, "client.exe");
                p.StartInfo.WorkingDirectory = bin;
                // With UseShellExecute false, the full FileName path is started directly and
                // WorkingDirectory becomes the new process's current folder.
                p.StartInfo.UseShellExecute = false;
                p.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se encontró bin\\client.exe:\n" + ex.Message, "Lionheart");
            }
            // The launcher closes whether or not the game started.
            Close();
        });
    }
}
