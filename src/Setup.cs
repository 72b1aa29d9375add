/*
 * Runs a setup wizard: the user must accept a licence and, when Desktop is on, also picks an
 * install folder, an images folder and options. It then writes the embedded install.ps1 into a
 * folder and runs it with PowerShell, passing the choices as switches and environment variables.
 * Main builds a single Frame window and adds pages through a local page() helper. A shared page
 * index and the show() delegate decide which page is visible and whether Next is enabled. Before
 * the script runs, the licence hash is appended to agreements.log, and RunScript passes the same
 * hash to the script. Uninstall reuses Frame and RunScript with -Uninstall switches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text;
using System.Text.RegularExpressions;

static class Setup
{
    /// <summary>
    /// Gates every edition-specific part: the folder, images, permission and summary pages, the
    /// --uninstall path and the extra script switches. As written it yields false, so setup shows
    /// only the licence page and installs into ProgramData\PriviTia.
    /// </summary>
    static bool Desktop { get { return false; } }
    static string ProgramData { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }
    // The folder priviTia is already installed in, else the folder around its
    // registered disk, else one under ProgramData.
    static string InstallDir
    {
        get
        {
            try
            {
                // A non-empty InstallDir value in the machine-wide key wins. A missing key, a
                // missing or empty value, or a registry error falls through to the disk lookup.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("Software\\PriviTia")) { string h = k == null ? null : k.GetValue("InstallDir") as string; if (!string.IsNullOrEmpty(h)) return h; }
            }
            catch { }
            string existing = ExistingDisk();
            // A disk kept in a "wsl" subfolder means the install folder is its parent.
            if (!string.IsNullOrEmpty(existing))
            {
                // The trailing backslash is trimmed first. Without this, Path.GetFileName would
                // return an empty string and the "wsl" check could never match.
                string home = existing.TrimEnd('\\');
                // For example, a disk at `D:\priviTia\wsl\` gives `D:\priviTia`, while a disk at
                // `D:\Labs` gives `D:\Labs` itself.
                return string.Equals(Path.GetFileName(home), "wsl", StringComparison.OrdinalIgnoreCase)
                    ? Path.GetDirectoryName(home) : home;
            }
            // This is the fallback when nothing is registered, so a fresh install defaults to
            // ProgramData\PriviTia-Desktop.
            return Path.Combine(ProgramData, "PriviTia-Desktop");
        }
    }

    /// <summary>
    /// Reads an embedded resource by its exact manifest name as UTF-8 text. An unknown name gives a
    /// null stream, and the StreamReader constructor then throws, so both callers need these
    /// resources to exist.
    /// </summary>
    static string Res(string name)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
    }
    static string Sha256(string text)
    {
        // Produces 64 lowercase hex characters over the UTF-8 bytes. The same value goes into
        // agreements.log and PRIVITIA_EULA_ACCEPTED, so the two can be matched.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Strips quotes, surrounding spaces and a trailing backslash. A bare drive gets a folder added
    /// so nothing lands at a drive root: ` "D:\" ` becomes `D:`, which becomes `D:\priviTia`.
    /// </summary>
    static string Clean(string p) { p = (p ?? "").Trim().Replace("\"", "").TrimEnd('\\'); if (p.Length == 2 && p[1] == ':') p = p + "\\priviTia"; return p; }
    /// <summary>
    /// Clean has already removed any trailing backslash, so the closing quote cannot be taken as
    /// escaped when PowerShell parses its command line.
    /// </summary>
    static string Quote(string p) { return "\"" + Clean(p) + "\""; }
    /// <summary>
    /// Empty arguments and ones holding a space, tab or quote are wrapped in quotes, with inner
    /// quotes escaped by a backslash and the backslashes before a quote or the end doubled, so they
    /// stay literal. For example, `my lab` becomes `"my lab"`, `D:\my labs\` becomes
    /// `"D:\my labs\\"` and an empty argument becomes `""`. All other arguments pass unchanged.
    /// </summary>
    static string JoinArgs(string[] a) { List<string> o = new List<string>(); foreach (string s in a) o.Add(s.Length == 0 || s.IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0 ? "\"" + Regex.Replace(Regex.Replace(s, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\"" : s); return string.Join(" ", o.ToArray()); }
    /// <summary>
    /// Returns the text for the free-space labels: an empty or unparsable path throws inside the
    /// try and gives "". Readiness is checked before drive type. Example: 53687091200 bytes
    /// available / 1073741824 = 50, shown as "50 GB free on D:".
    /// </summary>
    static string FreeOn(string p)
    {
        try { DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Clean(p)))); if (!drive.IsReady) return "That drive is not ready."; if (drive.DriveType != DriveType.Fixed) return "Choose a folder on a local drive (not a USB stick or a network drive)."; return string.Format("{0:0.#} GB free on {1}", drive.AvailableFreeSpace / 1073741824.0, drive.Name.TrimEnd('\\')); } catch { return ""; }
    }
    /// <summary>
    /// Accepts only rooted, non-UNC paths on a ready fixed drive. Example: "Labs" fails because it
    /// is not rooted, "\\server\share" fails the UNC check, and "D:" is first cleaned to
    /// "D:\priviTia", which passes if D: is a ready local disk.
    /// </summary>
    static bool LocalFolder(string p) { try { p = Clean(p); if (!Path.IsPathRooted(p) || p.StartsWith("\\\\")) return false; DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(p))); return drive.IsReady && drive.DriveType == DriveType.Fixed; } catch { return false; } }
    static string ExistingDisk()
    {
        // The first registered distribution named PriviTia wins. Its BasePath may carry the `\\?\`
        // long-path prefix, which is removed so the path compares and displays normally. Any
        // registry error gives null, which is treated as "not installed".
        try { using (RegistryKey root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Lxss")) { if (root == null) return null; foreach (string a in root.GetSubKeyNames()) using (RegistryKey k = root.OpenSubKey(a)) { if (k != null && (k.GetValue("DistributionName") as string) == "PriviTia") return ((k.GetValue("BasePath") as string) ?? "").Replace(@"\\?\", ""); } } } catch { } return null;
    }
    static int OtherDistros()
    {
        // Counts every registered distribution that is not PriviTia. A read error returns whatever
        // was counted so far, so it can undercount.
        int n = 0; try { using (RegistryKey root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Lxss")) { if (root == null) return 0; foreach (string a in root.GetSubKeyNames()) using (RegistryKey k = root.OpenSubKey(a)) { if (k != null && (k.GetValue("DistributionName") as string) != "PriviTia") n++; } } } catch { } return n;
    }
    static string BackupDir()
    {
        // This reads the per-user key, unlike InstallDir, which reads the machine-wide one. A
        // missing or empty value falls back to a folder under Documents.
        try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\priviTia")) { string b = k == null ? null : k.GetValue("BackupDir") as string; if (!string.IsNullOrEmpty(b)) return b; } } catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "priviTia Backup");
    }

    /// <summary>
    /// Opens at the cleaned start folder only when that folder exists. Returns null on cancel, so
    /// every caller keeps the current text.
    /// </summary>
    static string Browse(string start, string what)
    {
        using (FolderBrowserDialog d = new FolderBrowserDialog { Description = what, ShowNewFolderButton = true }) { try { if (Directory.Exists(Clean(start))) d.SelectedPath = Clean(start); } catch { } if (d.ShowDialog() == DialogResult.OK) return d.SelectedPath; return null; }
    }
    // ---- the window -------------------------------------------------------

    static Form Frame(string heading, out Panel body, out Button back, out Button next, out Button cancel)
    {
        // A fixed-size dialog. Its icon comes from the running executable and is reused below as
        // the header logo.
        Form f = new Form { Text = "priviTia Helper Setup", Width = 680, Height = 600, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 9.5f), Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), BackColor = Color.White };
        Panel head = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Color.FromArgb(39, 67, 144) };
        PictureBox logo = new PictureBox { Image = f.Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Left = 18, Top = 13, Width = 48, Height = 48 };
        Label title = new Label { Text = heading, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 14f), Left = 78, Top = 12, AutoSize = true };
        Label sub = new Label { Text = Cfg.Description, ForeColor = Color.FromArgb(214, 225, 250), Left = 80, Top = 42, Width = 560, Height = 22 };
        head.Controls.AddRange(new Control[] { logo, title, sub });
        // All pages are stacked inside this panel. The three buttons sit below it at fixed pixel
        // positions.
        body = new Panel { Left = 18, Top = 86, Width = 630, Height = 405 };
        back = new Button { Text = "< Back", Left = 346, Top = 506, Width = 96, Height = 32 };
        next = new Button { Text = "Next >", Left = 452, Top = 506, Width = 96, Height = 32 };
        // Closing through this button ends ShowDialog with Cancel, and both callers turn that into
        // exit code 2.
        cancel = new Button { Text = "Cancel", Left = 554, Top = 506, Width = 96, Height = 32, DialogResult = DialogResult.Cancel };
        f.Controls.AddRange(new Control[] { head, body, back, next, cancel });
        // Lets Escape act as Cancel.
        f.CancelButton = cancel;
        return f;
    }
    /// <summary>
    /// Adds a full-width label at the given vertical offset. It returns the label so callers can
    /// change its font or colour afterwards.
    /// </summary>
    static Label Text(Control into, string t, int top, int height) { Label l = new Label { Text = t, Left = 0, Top = top, Width = 628, Height = height }; into.Controls.Add(l); return l; }

    /// <summary>
    /// WinForms dialogs, FolderBrowserDialog in particular, need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // The licence is loaded first because it is needed for --print-eula, for the hash written
        // to the log and for the environment variable.
        string eula = Res("EULA.txt");
        // Only a first argument of --print-eula counts. It writes the text to the console and
        // exits without showing any window.
        if (args.Length > 0 && args[0] == "--print-eula") { Console.WriteLine(eula); return 0; }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // --uninstall may appear anywhere in the arguments, but it only takes effect when Desktop
        // is on. Otherwise the install wizard runs.
        if (Desktop && Array.IndexOf(args, "--uninstall") >= 0) return Uninstall(args);

        CheckBox icon = null, open = null, vyos = null, allow = null;
        TextBox diskBox = null, imgBox = null;
        RadioButton imgIn = null, imgOut = null;
        Label summary = null;
        // existing is non-null only for a repair, and every later branch treats it as "already
        // installed".
        string existing = Desktop ? ExistingDisk() : null;
        string backup = Path.Combine(BackupDir(), "privitia-desktop-data.tar");
        // Offers a restore only on a fresh install where a backup tar from an earlier uninstall is
        // present in the backup folder.
        bool restorable = Desktop && existing == null && File.Exists(backup);
        CheckBox bringBack = null;

        Button back, next, cancel; Panel body;
        Form f = Frame("priviTia Helper Setup", out body, out back, out next, out cancel);
        List<Panel> pages = new List<Panel>();
        // Each page fills the body panel and starts hidden. Its position in pages is the index
        // that show() and the Back and Next handlers use.
        Func<Panel> page = delegate { Panel p = new Panel { Dock = DockStyle.Fill, Visible = false }; body.Controls.Add(p); pages.Add(p); return p; };

        Panel p1 = page();
        Text(p1, "Please read the licence agreement. You must accept it to install.", 0, 20);
        // Collapsing CRLF to LF first and then expanding every LF gives uniform CRLF, which a
        // multiline TextBox needs. Expanding directly would turn an existing CRLF into CR CR LF.
        p1.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = eula.Replace("\r\n", "\n").Replace("\n", "\r\n"), Left = 0, Top = 24, Width = 628, Height = 330, BackColor = Color.FromArgb(247, 249, 252), Font = new Font("Consolas", 9f) });
        CheckBox ok = new CheckBox { Text = "I have read and I accept the licence agreement", Left = 0, Top = 364, Width = 628, Height = 24 }; p1.Controls.Add(ok);
        LinkLabel terms = new LinkLabel { Text = "privitia.example/terms", Left = 0, Top = 390, AutoSize = true };
        // Any failure to open the link, such as no browser being registered, is ignored so the
        // wizard keeps running.
        terms.LinkClicked += delegate { try { Process.Start("https://privitia.example/terms"); } catch { } };
        p1.Controls.Add(terms);

        if (Desktop)
        {
            Panel p2 = page();
            Text(p2, "Where should priviTia be installed?", 0, 22).Font = new Font("Segoe UI Semibold", 11f);
            Text(p2, "Everything priviTia keeps goes in this folder and runs from it: its Linux disk (your labs, the devices' disks and, unless you choose otherwise on the next page, your images), the program and its logs. It grows as you add images, so pick a drive with room - at least 10 GB free is a good start.", 30, 64);
            // Pre-filled with InstallDir, so a registered install or an existing disk decides the
            // default.
            diskBox = new TextBox { Left = 0, Top = 104, Width = 520, Text = InstallDir };
            Button browse = new Button { Text = "Browse...", Left = 528, Top = 102, Width = 100, Height = 28 };
            Label free2 = Text(p2, "", 136, 22); free2.ForeColor = Color.FromArgb(80, 90, 110);
            // The free-space line follows every edit. The call at the end of this block fills it
            // once for the starting value.
            diskBox.TextChanged += delegate { free2.Text = FreeOn(diskBox.Text); };
            browse.Click += delegate { string s = Browse(diskBox.Text, "Folder to install priviTia in"); if (s != null) diskBox.Text = s; };
            p2.Controls.Add(diskBox); p2.Controls.Add(browse);
            free2.Text = FreeOn(diskBox.Text);
            if (existing != null)
            {
                // Already installed: this is a repair, and moving it is the
                // settings window's job, so the place is fixed and explained.
                diskBox.ReadOnly = true; browse.Enabled = false;
                Text(p2, "priviTia is already installed here (its disk: " + existing + "), so this setup updates it in place. To put it on another drive, use Desktop Settings > Move to another drive.", 170, 44).ForeColor = Color.FromArgb(39, 67, 144);
            }

            // ---- page 2: images ----
            Panel p3 = page();
            Text(p3, "Where should your images be kept?", 0, 22).Font = new Font("Segoe UI Semibold", 11f);
            Text(p3, "Images are the router, switch and firewall files you upload (IOL, IOSv, Nexus...). They are often several gigabytes each.", 30, 40);
            imgIn = new RadioButton { Text = "Inside priviTia's disk (recommended - devices boot fastest)", Left = 0, Top = 76, Width = 628, Checked = true };
            imgOut = new RadioButton { Text = "In a folder I choose (for example on a bigger drive)", Left = 0, Top = 104, Width = 628 };
            imgBox = new TextBox { Left = 20, Top = 134, Width = 500, Enabled = false };
            Button browseImg = new Button { Text = "Browse...", Left = 528, Top = 132, Width = 100, Height = 28, Enabled = false };
            Label free3 = Text(p3, "", 166, 22); free3.ForeColor = Color.FromArgb(80, 90, 110);
            Label warn3 = Text(p3, "Devices read their image from that folder, which is a little slower to boot than from priviTia's own disk. The folder stays yours: uninstalling priviTia leaves it where it is.", 196, 44);
            warn3.ForeColor = Color.FromArgb(80, 90, 110);
            string outside = null;
            // Defaults the images folder to the first ready local drive other than C:. The drive
            // name is upper-cased before comparing so that "c:\" also matches.
            foreach (DriveInfo d in DriveInfo.GetDrives()) { if (d.IsReady && d.DriveType == DriveType.Fixed && d.Name.ToUpperInvariant() != @"C:\") { outside = Path.Combine(d.Name, "priviTia Images"); break; } }
            // With no second local drive, images default to a folder under Documents.
            imgBox.Text = outside ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "priviTia Images");
            // The text box and Browse are usable only while the outside option is chosen. The
            // free-space line is cleared when images stay inside.
            imgOut.CheckedChanged += delegate { imgBox.Enabled = browseImg.Enabled = imgOut.Checked; free3.Text = imgOut.Checked ? FreeOn(imgBox.Text) : ""; };
            imgBox.TextChanged += delegate { free3.Text = FreeOn(imgBox.Text); };
            browseImg.Click += delegate { string s = Browse(imgBox.Text, "Folder for your images"); if (s != null) imgBox.Text = s; };
            p3.Controls.AddRange(new Control[] { imgIn, imgOut, imgBox, browseImg });

            // ---- page 3: the asking ----
            Panel p4 = page();
            Text(p4, "Setup needs your permission to:", 0, 22).Font = new Font("Segoe UI Semibold", 11f);
            Text(p4, "•  Turn on WSL2 and Virtual Machine Platform, if they are off. Windows then restarts once and setup carries on by itself.\r\n•  Give priviTia's Linux most of your memory when a lab needs it (always leaving Windows at least 2 GB) and at most half your processor cores. It gives the memory back when idle.\r\n•  Download Ubuntu for WSL (about 350 MB, once) and priviTia's open-source devices.\r\n•  Switch Windows' memory compression back on, if it was turned off.\r\n•  Add priviTia to the Start menu and to Settings > Apps, where it can be uninstalled.", 30, 190);
            icon = new CheckBox { Text = "Put a priviTia Desktop shortcut on the desktop", Left = 0, Top = 226, Width = 628, Checked = true };
            open = new CheckBox { Text = "Open priviTia when setup is done", Left = 0, Top = 252, Width = 628, Checked = true };
            vyos = new CheckBox { Text = "Also download VyOS (an open-source router, about 500 MB)", Left = 0, Top = 278, Width = 628 };
            allow = new CheckBox { Text = "I allow setup to make these changes", Left = 0, Top = 320, Width = 628, Font = new Font("Segoe UI Semibold", 9.5f) };
            p4.Controls.AddRange(new Control[] { icon, open, vyos, allow });

            // ---- page 4: ready ----
            Panel p5 = page();
            Text(p5, "Ready to install", 0, 22).Font = new Font("Segoe UI Semibold", 11f);
            summary = Text(p5, "", 30, 200);
            // Stays hidden unless restorable. When hidden, its Checked value is never read.
            bringBack = new CheckBox { Text = "Bring back the labs and images saved when priviTia was last uninstalled", Left = 0, Top = 240, Width = 628, Checked = true, Visible = restorable };
            p5.Controls.Add(bringBack);
            Text(p5, "A window shows what setup is doing. It takes 5 to 15 minutes, most of it downloading.", 280, 40).ForeColor = Color.FromArgb(80, 90, 110);
        }

        // Index of the visible page. It is shared by show() and the Back and Next handlers and
        // stays within 0 to pages.Count - 1.
        int at = 0;
        Action show = delegate
        {
            for (int i = 0; i < pages.Count; i++) pages[i].Visible = (i == at);
            // With a single page, which is the case when Desktop is off, the first button already
            // reads "Install".
            back.Visible = at > 0; next.Text = (at == pages.Count - 1) ? "Install" : "Next >";
            bool can = true;
            // Next is allowed on the licence page only when the acceptance box is ticked. The
            // Desktop pages each have their own condition, in page order: a usable install folder
            // (or an existing install), a usable images choice, then the permission box.
            if (at == 0) can = ok.Checked;
            else if (Desktop && at == 1) can = existing != null || LocalFolder(diskBox.Text);
            else if (Desktop && at == 2) can = imgIn.Checked || LocalFolder(imgBox.Text);
            else if (Desktop && at == 3) can = allow.Checked;
            next.Enabled = can;
            // The summary is rebuilt each time page 4 is shown, so navigating back and forth picks
            // up changed options. Example: a fresh install in "D:\" shows "D:\priviTia" and its
            // disk as "D:\priviTia\wsl".
            if (Desktop && at == 4) summary.Text = "Installed in:  " + (existing != null ? InstallDir : Clean(diskBox.Text))
                + "\r\npriviTia's disk:  " + (existing ?? Path.Combine(Clean(diskBox.Text), "wsl"))
                + "\r\n\r\nImages:  " + (imgIn.Checked ? "inside priviTia's disk" : Clean(imgBox.Text))
                + "\r\n\r\nDesktop shortcut:  " + (icon.Checked ? "yes" : "no") + "\r\nOpen when done:  " + (open.Checked ? "yes" : "no") + "\r\nVyOS:  " + (vyos.Checked ? "yes" : "no");
        };
        ok.CheckedChanged += delegate { show(); };
        // show() is run again on every change that affects a page condition, which keeps Next's
        // enabled state current.
        if (Desktop) { diskBox.TextChanged += delegate { show(); }; imgBox.TextChanged += delegate { show(); }; imgIn.CheckedChanged += delegate { show(); }; allow.CheckedChanged += delegate { show(); }; }
        back.Click += delegate { if (at > 0) { at--; show(); } };
        // Next on the last page closes the window with OK. That is the only way to reach the
        // install steps.
        next.Click += delegate { if (at < pages.Count - 1) { at++; show(); return; } f.DialogResult = DialogResult.OK; f.Close(); };
        // Enter activates Next. The first show() sets up the initial page before the window opens.
        f.AcceptButton = next; show();
        // Any other way of closing the window, including Cancel and Escape, returns 2 without
        // touching the disk.
        if (f.ShowDialog() != DialogResult.OK) return 2;

        // The disk is the one the controller will install on when this is a
        // fresh install; a repair is told nothing and finds the real one.
        string diskPath = !Desktop ? Path.Combine(ProgramData, "PriviTia")
            : (existing != null ? InstallDir : Clean(diskBox.Text));
        string argline = "";
        Dictionary<string, string> env = new Dictionary<string, string>();
        // The folder must exist before the log line is written.
        Directory.CreateDirectory(diskPath);
        // Appends one tab-separated line: the UTC time in round-trip format, the product, the
        // assembly version, the licence hash, the domain and user, and the machine name. Write
        // failures are ignored so the log never blocks the install.
        try { File.AppendAllText(Path.Combine(diskPath, "agreements.log"), DateTime.UtcNow.ToString("o") + "\t" + Cfg.Product + "\t" + Assembly.GetExecutingAssembly().GetName().Version + "\tEULA sha256 " + Sha256(eula) + "\tuser " + Environment.UserDomainName + "\\" + Environment.UserName + "\tmachine " + Environment.MachineName + "\r\n"); } catch { }

        if (Desktop)
        {
            // Each switch starts with a space so it can be concatenated after the re-quoted
            // original arguments. -InstallDir is sent only for a fresh install.
            if (existing == null) argline += " -InstallDir " + Quote(diskBox.Text);
            if (imgOut.Checked) argline += " -ImagesDir " + Quote(imgBox.Text);
            if (!icon.Checked) argline += " -NoDesktopIcon";
            if (!open.Checked) argline += " -NoOpen";
            if (vyos.Checked) argline += " -WithVyos";
            // -Restore is sent only when the restore checkbox was offered, with yes or no as its
            // value.
            if (restorable) argline += " -Restore " + (bringBack.Checked ? "yes" : "no");
            // Keep a private copy of this exact file in the install folder and
            // hand its path to install.ps1.
            try { Directory.CreateDirectory(diskPath); string selfCopy = Path.Combine(diskPath, "priviTia-Desktop-Setup.exe"); if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), selfCopy, StringComparison.OrdinalIgnoreCase)) File.Copy(Application.ExecutablePath, selfCopy, true); env["PRIVITIA_SETUP_EXE"] = selfCopy; } catch { }
        }
        // The original command-line arguments are re-quoted by JoinArgs and passed on ahead of the
        // wizard's own switches.
        return RunScript(eula, JoinArgs(args) + argline, env, true, diskPath);
    }

    // Writes install.ps1 into the given folder, runs it with PowerShell and
    // reports how it ended.
    static int RunScript(string eula, string argline, Dictionary<string, string> env, bool installing, string dir)
    {
        // The script is rewritten on every run, overwriting any earlier copy in that folder.
        Directory.CreateDirectory(dir);
        string script = Path.Combine(dir, Cfg.ScriptName);
        // Written as UTF-8 with a BOM, which Windows PowerShell needs to read non-ASCII text
        // correctly.
        File.WriteAllText(script, Res("install.ps1"), new UTF8Encoding(true));

        // The site everything is downloaded from can be overridden through
        // $env:PRIVITIA_SITE.
        string site = Environment.GetEnvironmentVariable("PRIVITIA_SITE");
        // An empty PRIVITIA_SITE counts as unset.
        if (string.IsNullOrEmpty(site)) site = "https://privitia.example";

        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = "powershell.exe";
        // Bypass applies only to this PowerShell process. The script path is quoted, while argline
        // is already quoted by its builders.
        psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" " + argline;
        // UseShellExecute must be false for EnvironmentVariables to be passed to the child
        // process.
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["PRIVITIA_SITE"] = site;
        psi.EnvironmentVariables["PRIVITIA_EULA_ACCEPTED"] = Sha256(eula);
        // Caller-supplied variables are applied last, so they can override the site and hash set
        // above.
        foreach (KeyValuePair<string, string> e in env) psi.EnvironmentVariables[e.Key] = e.Value;

        // The installer shows a progress window of its own from here.
        try { using (Process p = Process.Start(psi)) { p.WaitForExit(); if (p.ExitCode == 0) MessageBox.Show(installing ? "priviTia Helper is installed.\n\n" + Cfg.Done : "priviTia Helper is removed.", "priviTia Helper Setup", MessageBoxButtons.OK, MessageBoxIcon.Information); else MessageBox.Show((installing ? "Setup did not finish (code " : "Removal did not finish (code ") + p.ExitCode + ").\n\n" + (installing ? "Run it again - it carries on where it stopped. " : "It stopped part-way; run it again to finish. Your labs are only ever deleted after they were saved, or when you chose not to keep them. ") + "Help: https://privitia.example/download", "priviTia Helper Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning); return p.ExitCode; } }
        catch (Exception e) { MessageBox.Show("Could not start the installer: " + e.Message, "priviTia Helper Setup", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }

    // Removing: when run from inside the install folder, this copies itself
    // into the temp folder and starts again from there.
    static int Uninstall(string[] args)
    {
        string eula = Res("EULA.txt");
        string me = Path.GetFullPath(Application.ExecutablePath);
        // Compares by case-insensitive prefix, so any path under the install folder counts.
        if (me.StartsWith(InstallDir, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // A running executable cannot be deleted. Re-launching from a temp copy with the
                // same arguments leaves the install folder free to be removed. This process
                // returns 0 at once, without waiting for the copy.
                string copy = Path.Combine(Path.GetTempPath(), "priviTia-Desktop-Uninstall.exe");
                File.Copy(me, copy, true);
                Process.Start(new ProcessStartInfo(copy, JoinArgs(args)) { UseShellExecute = true });
                return 0;
            }
            catch { }
        }
        // --quiet skips the dialog and sends no -KeepData or -BackupDir, leaving those choices to
        // the script. The script is written to the temp folder, not the install folder.
        if (Array.IndexOf(args, "--quiet") >= 0) return RunScript(eula, "-Uninstall -Quiet", new Dictionary<string, string>(), false, Path.GetTempPath());

        Panel body; Button back, remove, cancel;
        Form f = Frame("Remove priviTia Desktop", out body, out back, out remove, out cancel);
        // Back is hidden and Next is reused as Remove, so the dialog works as a single page.
        back.Visible = false; remove.Text = "Remove";
        string disk = ExistingDisk();
        // Sums only the .vhdx files directly in the disk folder. An error stops the loop and keeps
        // the partial sum. Example: 16106127360 bytes is shown as "(15 GB)".
        long inside = 0; try { if (disk != null) foreach (string v in Directory.GetFiles(disk, "*.vhdx")) inside += new FileInfo(v).Length; } catch { }

        Text(body, "What should happen to your labs and images?", 0, 22).Font = new Font("Segoe UI Semibold", 11f);
        Text(body, disk == null
            ? "priviTia's disk is not registered on this account. A disk still on this PC is not deleted; the program and its shortcuts are removed."
            : "They are in priviTia's disk: " + disk + (inside > 0 ? string.Format(" ({0:0.#} GB)", inside / 1073741824.0) : ""), 30, 40);
        RadioButton keep = new RadioButton { Text = "Keep them - saved to this folder, and offered back if you install priviTia again:", Left = 0, Top = 76, Width = 628, Checked = true };
        TextBox bk = new TextBox { Left = 20, Top = 104, Width = 500, Text = BackupDir() };
        Button bb = new Button { Text = "Browse...", Left = 528, Top = 102, Width = 100, Height = 28 };
        Label free = Text(body, FreeOn(bk.Text), 134, 22); free.ForeColor = Color.FromArgb(80, 90, 110);
        RadioButton del = new RadioButton { Text = "Delete them too - labs, accounts and images inside priviTia are gone for good", Left = 0, Top = 164, Width = 628 };
        Text(body, "Images you chose to keep in a folder of your own are never deleted.", 192, 22).ForeColor = Color.FromArgb(80, 90, 110);
        // True only when the machine-wide key records EnabledWsl as 1. A missing key or value, or
        // a read error, leaves it false.
        bool wsl = false; try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey("Software\\PriviTia")) wsl = k != null && Convert.ToInt32(k.GetValue("EnabledWsl", 0)) == 1; }
        catch { }
        // Switching WSL off is offered only when setup turned it on and no other distribution is
        // registered.
        bool last = wsl && OtherDistros() == 0;
        CheckBox wslOff = new CheckBox { Text = "Also switch WSL off (priviTia switched it on, and nothing else uses it). Windows restarts once.", Left = 0, Top = 232, Width = 628, Height = 40, Visible = last };
        keep.CheckedChanged += delegate { bk.Enabled = bb.Enabled = keep.Checked; };
        // Remove stays enabled when deleting, or when the backup folder is a usable local folder.
        bk.TextChanged += delegate { free.Text = FreeOn(bk.Text); remove.Enabled = del.Checked || LocalFolder(bk.Text); };
        del.CheckedChanged += delegate { remove.Enabled = del.Checked || LocalFolder(bk.Text); };
        remove.Enabled = del.Checked || LocalFolder(bk.Text);
        bb.Click += delegate { string s = Browse(bk.Text, "Folder to keep your labs and images in"); if (s != null) bk.Text = s; };
        body.Controls.AddRange(new Control[] { keep, bk, bb, del, wslOff });
        // Deleting asks for confirmation. Answering No leaves the dialog open with nothing
        // changed.
        remove.Click += delegate { if (del.Checked && MessageBox.Show("Delete your labs and images for good?", "Remove priviTia Desktop", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return; f.DialogResult = DialogResult.OK; f.Close(); };
        if (f.ShowDialog() != DialogResult.OK) return 2;
        // For example: `-Uninstall -Quiet -KeepData yes -BackupDir "C:\Users\x\Documents\priviTia
        // Backup" -OffWsl no`.
        string switches = "-Uninstall -Quiet -KeepData " + (keep.Checked ? "yes -BackupDir " + Quote(bk.Text) : "no") + " -OffWsl " + (last && wslOff.Checked ? "yes" : "no");
        // Runs from the temp folder so the script can remove the install folder.
        return RunScript(eula, switches, new Dictionary<string, string>(), false, Path.GetTempPath());
    }
}
