/*
 * A Windows Forms wizard that unpacks a plugin package embedded as a resource into the per-user
 * application plugins folder. The form moves through three pages tracked by one integer: a welcome
 * screen, a confirmation page gated by a checkbox, and an install step that runs InstallPackage on
 * a worker thread. InstallPackage extracts the zip into a uniquely named staging folder beside the
 * target, checks that the required files are present, moves any existing installation into a
 * backup folder and then moves the staged folder into place. Another method checks an embedded
 * server certificate against a pinned SHA-256 hash and other conditions before adding it to the
 * current user's root store.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class ReviewsDemoInstaller
{
    /// <summary>
    /// Names both the top-level folder expected inside the zip and the final folder created under
    /// TargetRoot.
    /// </summary>
    const string PluginFolder = "WelmeLioTrial.bundle";
    const string PackageResource = "WelmeLioTrial.zip";
    /// <summary>
    /// Hex SHA-256 digest with no separators, compared without regard to case.
    /// </summary>
    const string CertificateSha256 = "43229D5DCC31BEE919243A9E154CE8B07CCFCE2909A9F53F0BB032654013A71B";
    /// <summary>
    /// Recomputed on each access from the roaming application data folder.
    /// </summary>
    static string TargetRoot
    { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Autodesk\ApplicationPlugins"); } }
    /// <summary>
    /// Paths relative to the staged plugin folder that must exist after extraction; mixed slashes
    /// are accepted by Path.Combine and File.Exists on Windows.
    /// </summary>
    static readonly string[] Required = new string[] {
        @"PackageContents.xml", @"Contents/2026/WelmeLioTrial.dll", @"Contents/2026/ServidorLicencias.txt",
        @"en-US/ReviewsRibbon.xaml", @"es-ES/ReviewsRibbon.xaml",
        @"Contents/2026/en-US/ReviewsRibbon.xaml", @"Contents/2026/es-ES/ReviewsRibbon.xaml",
        @"Contents/2026/en-US/ReviewsRibbon.name", @"Contents/2026/es-ES/ReviewsRibbon.name"
    };
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (InstallerForm form = new InstallerForm()) Application.Run(form);
    }

    sealed class InstallerForm : Form
    {
        readonly Button install; readonly Label status; readonly CheckBox terms; readonly Label info; readonly ProgressBar progress;
        /// <summary>
        /// 0 is the welcome page, 1 the confirmation page, and 2 means installing or finished;
        /// InstallClick branches on it.
        /// </summary>
        int page;

        public InstallerForm()
        {
            Text = "CybeTor Reviews | Instalador"; Width = 650; Height = 510; MinimumSize = new Size(650, 510);
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(238, 246, 243);
            Font = new Font("Segoe UI", 10f);
            Panel head = new Panel { Dock = DockStyle.Top, Height = 112, BackColor = Color.FromArgb(3, 28, 36) };
            PictureBox logo = new PictureBox { Left = 24, Top = 18, Width = 76, Height = 76, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
            // The image is copied into a new Bitmap so the resource stream can be disposed, since
            // an image from Image.FromStream needs its stream kept open. A missing resource leaves
            // the logo empty.
            using (Stream logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CybeTor_Emblem.png")) if (logoStream != null) using (Image loaded = Image.FromStream(logoStream)) logo.Image = new Bitmap(loaded);
            head.Controls.Add(logo);
            head.Controls.Add(new Label { Left = 116, Top = 23, Width = 450, Height = 38, Text = "CybeTor Reviews", ForeColor = Color.FromArgb(81, 201, 142), Font = new Font("Segoe UI", 22f, FontStyle.Bold) });
            head.Controls.Add(new Label { Left = 118, Top = 67, Width = 450, Height = 24, Text = "Instalador para Navisworks 2026", ForeColor = Color.White });
            Controls.Add(head);
            info = new Label { Left = 30, Top = 135, Width = 550, Height = 145, Text = "Bienvenido al instalador de CybeTor Reviews.\r\n\r\nSe agregará una pestaña independiente en Navisworks 2026. No se modificarán otros complementos.\r\n\r\nPulsa Siguiente para revisar los requisitos y la ubicación.", ForeColor = Color.FromArgb(17, 52, 60) };
            Controls.Add(info); terms = new CheckBox { Left = 30, Top = 290, Width = 550, Height = 40, Text = "Acepto instalar para este usuario.", ForeColor = Color.FromArgb(17, 52, 60), Visible = false }; Controls.Add(terms); status = new Label { Left = 30, Top = 332, Width = 550, Height = 32, Text = "Paso 1 de 3 · Bienvenida", ForeColor = Color.FromArgb(90, 90, 90) }; Controls.Add(status);
            // Placed over almost the same area as the checkbox; the code never shows both at once.
            progress = new ProgressBar { Left = 30, Top = 286, Width = 550, Height = 24, Style = ProgressBarStyle.Marquee, Visible = false }; Controls.Add(progress);
            install = new Button { Left = 400, Top = 365, Width = 180, Height = 38, Text = "Siguiente", BackColor = Color.FromArgb(39, 137, 101), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            install.Click += InstallClick; Controls.Add(install);
            // The checkbox enables the button only while on the confirmation page.
            terms.CheckedChanged += (s, e) => { if (page == 1) install.Enabled = terms.Checked; };
        }

        /// <summary>
        /// Exceptions from InstallPackage surface at the await and are caught here, so they do not
        /// reach the message loop.
        /// </summary>
        async void InstallClick(object sender, EventArgs e)
        {
            if (page == 0)
            {
                // The button stays disabled on this page until the CheckedChanged handler sees the
                // box ticked.
                page = 1;
                string targetPath = Path.Combine(TargetRoot, PluginFolder);
                info.Text = "Se instalará en:\r\n" + targetPath + "\r\n\r\nCierra Navisworks antes de instalar. Para activar Reviews necesitarás una conexión a internet.";
                terms.Visible = true; status.Text = "Paso 2 de 3 · Confirmación"; install.Text = "Instalar"; install.Enabled = false;
                return;
            }
            // After a successful install page stays 2, so the Finalizar click closes the form.
            if (page != 1) { Close(); return; }
            // A running process named Roamer blocks the install; the user stays on page 1 and can
            // click again.
            if (System.Diagnostics.Process.GetProcessesByName("Roamer").Any())
            {
                MessageBox.Show(this, "Cierra Navisworks antes de instalar el complemento.", "CybeTor Reviews", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Setting page to 2 and disabling the button before the await stops a second click
            // from starting a parallel install.
            string targetRoot = TargetRoot; string target = Path.Combine(targetRoot, PluginFolder); page = 2; terms.Visible = false; progress.Visible = true; install.Enabled = false;
            info.Text = "Instalando el complemento...\r\n\r\nNo cierres el instalador hasta ver el resultado."; status.Text = "Paso 3 de 3 · Instalando";
            // On failure the catch returns to page 1 with the checkbox shown and the button
            // enabled, so the user can retry.
            try
            {
                // Paths are passed as locals so the worker touches no form state; the continuation
                // resumes on the UI thread, so the control updates after it are valid.
                await System.Threading.Tasks.Task.Run(() => InstallPackage(targetRoot, target));
                progress.Visible = false; status.Text = "Instalación completada."; status.ForeColor = Color.FromArgb(26, 118, 80); install.Text = "Finalizar"; install.Enabled = true;
                info.Text = "Se copiaron los archivos. Abre Navisworks 2026 y busca la pestaña CybeTor Reviews.\r\n\r\nLa activación usa activacion.example por HTTPS. No se instalaron certificados.";
            }
            catch (Exception ex) { progress.Visible = false; page = 1; terms.Visible = true; install.Enabled = true; status.Text = "Instalación no completada."; MessageBox.Show(this, "No se pudo completar la instalación:\r\n" + ex.Message, "CybeTor Reviews", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        static void InstallPackage(string targetRoot, string target)
        {
            // Staging inside targetRoot keeps it on the same volume, which Directory.Move
            // requires; the GUID keeps concurrent or leftover stages apart.
            string stageInside = Path.Combine(targetRoot, ".WelmeLioDemo-stage-" + Guid.NewGuid().ToString("N"));
            string backup = null;
            try
            {
                Directory.CreateDirectory(stageInside);
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(PackageResource))
                using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string name = entry.FullName.Replace('\\', '/');
                        // Rejects any entry whose name contains ".." anywhere, even a harmless
                        // "a..b", or is rooted.
                        if (name.Contains("..") || Path.IsPathRooted(name)) throw new InvalidDataException("Paquete no válido.");
                        string destination = Path.GetFullPath(Path.Combine(stageInside, name));
                        // After normalisation the path must lie strictly inside the staging
                        // folder; the appended separator stops a sibling such as "stageX" from
                        // passing the prefix test.
                        if (!destination.StartsWith(Path.GetFullPath(stageInside) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Paquete no válido.");
                        // Zip entries ending in "/" are directories; file entries overwrite any
                        // file already extracted at that path.
                        if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(destination);
                        else { Directory.CreateDirectory(Path.GetDirectoryName(destination)); entry.ExtractToFile(destination, true); }
                    }
                }
                // Only this subfolder is moved; any other zip entries are deleted with the staging
                // folder.
                string stage = Path.Combine(stageInside, PluginFolder);
                // Runs before the target is touched, so a package missing a file leaves an
                // existing installation as it was.
                foreach (string required in Required) if (!File.Exists(Path.Combine(stage, required))) throw new InvalidDataException("Falta un archivo del complemento: " + required);
                Directory.CreateDirectory(targetRoot);
                if (Directory.Exists(target))
                {
                    // Backups go beside the plugins folder, for example under
                    // Autodesk\WelmeLioBackups; each replacement creates a new GUID-named backup.
                    string backupRoot = Path.Combine(Path.GetDirectoryName(targetRoot), "WelmeLioBackups");
                    Directory.CreateDirectory(backupRoot);
                    backup = Path.Combine(backupRoot, "ReviewsTrial-" + Guid.NewGuid().ToString("N"));
                    if (Directory.Exists(backup)) throw new IOException("Ya existe la copia de seguridad de esta instalación.");
                    Directory.Move(target, backup);
                }
                // If the move fails, the old installation is moved back from the backup before
                // rethrowing, provided nothing was created at the target.
                try { Directory.Move(stage, target); }
                catch { if (backup != null && !Directory.Exists(target)) Directory.Move(backup, target); throw; }
                // Reached only on success; removes the emptied staging folder and any extra
                // extracted entries.
                Directory.Delete(stageInside, true);
            }
            catch { try { if (Directory.Exists(stageInside)) Directory.Delete(stageInside, true); } catch { } throw; }
        }

        /// <summary>
        /// Reads the embedded DER certificate, requires its hash to equal CertificateSha256, and
        /// requires no private key, the expected subject and an expiry still ahead before adding it
        /// to the current user's trusted root store.
        /// </summary>
        static void InstallServerCertificate()
        {
            byte[] der;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("servidor-demo.cer"))
            {
                if (s == null) throw new InvalidDataException("Falta el certificado público del servidor.");
                using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); der = ms.ToArray(); }
            }
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter produces uppercase pairs joined by dashes, like "AB-CD"; removing
                // the dashes gives the 64-character form used by the constant.
                string hash = BitConverter.ToString(sha.ComputeHash(der)).Replace("-", "");
                if (!string.Equals(hash, CertificateSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("El certificado del servidor no coincide con el verificado.");
            }
            X509Certificate2 cert = new X509Certificate2(der);
            if (cert.HasPrivateKey || cert.Subject != "CN=192.168.68.67" || DateTime.Now > cert.NotAfter) throw new InvalidDataException("El certificado del servidor no es válido.");
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // A certificate already present with the same thumbprint is not added again, so
                // repeated runs add it once.
                if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count == 0) store.Add(cert);
            }
        }
    }
}
