/*
 * Tests drive a Setup assembly by calling its non-public static methods through reflection,
 * including Main with a real WinForms wizard. The StubSite fixture starts a python3 HTTP server on
 * a free loopback port and puts the stubs folder first on PATH. RunMain runs Main on an STA
 * thread, where a timer finds the wizard and hands it to a test's drive action. Tests run one at a
 * time because they share PATH, PRIVITIA_SITE and the files under Home.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Serves stubs/site on loopback and puts stubs/ (the PowerShell stand-in) first on PATH.
public sealed class StubSite : IDisposable
{
    /// <summary>
    /// Computed once for the whole test run; both the server directory and the PATH entry are built
    /// from it.
    /// </summary>
    public static readonly string Root = FindRoot();
    public readonly string Url;
    readonly Process server;

    public StubSite()
    {
        int port = FreePort();
        Url = "http://127.0.0.1:" + port;
        server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + Path.Combine(Root, "stubs", "site") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // Retries a connect up to 100 times, 100 ms apart, which is about 10 seconds. If the
        // server never answers, the constructor still returns.
        for (int i = 0; i < 100; i++) { try { using (new TcpClient("127.0.0.1", port)) break; } catch (SocketException) { Thread.Sleep(100); } }
        // Uses the ':' separator, so PATH is prepended in Unix form. Processes started later, such
        // as powershell.exe in the script test, resolve from stubs first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }
    public void Dispose() { server.Kill(); }

    /// <summary>
    /// Binding port 0 lets the OS pick a port, which is released again before returning. The port
    /// is free at that moment but not reserved.
    /// </summary>
    public static int FreePort() { TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
    /// <summary>
    /// TrimEnd matters here because GetDirectoryName("/a/b/") returns "/a/b". Without it the loop
    /// would never move up a level.
    /// </summary>
    static string FindRoot() { string d = AppDomain.CurrentDomain.BaseDirectory; while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/')); return d; }
}

public class SetupTests : IClassFixture<StubSite>
{
    /// <summary>
    /// Passing true makes a missing Setup assembly fail when the class is loaded, rather than
    /// returning null.
    /// </summary>
    static readonly Type Setup = Type.GetType("Setup, Setup", true);
    static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriviTia");
    static readonly string Log = Path.Combine(Home, "agreements.log");
    static readonly string Helper = Path.Combine(Home, "priviTia-Helper.exe");
    const string Agree = "I have read and I accept the licence agreement";
    readonly StubSite site;

    public SetupTests(StubSite site) { this.site = site; }

    /// <summary>
    /// Looks up the method by name only. An exception thrown inside the method arrives wrapped in a
    /// TargetInvocationException.
    /// </summary>
    static object Call(string name, params object[] a) { return Setup.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a); }
    static string Eula() { return (string)Call("Res", "EULA.txt"); }
    static string Sha256(string s) { return (string)Call("Sha256", s); }
    static T Find<T>(Control c, string text) where T : Control
    {
        // Searches depth-first and returns the first control whose type matches and whose Text is
        // exactly equal.
        foreach (Control k in c.Controls) { if (k is T && k.Text == text) return (T)k; T t = Find<T>(k, text); if (t != null) return t; }
        return null;
    }

    // Runs Main on a UI thread; drive gets the wizard once it is shown. A message box shown after
    // the wizard is closed is closed at once.
    static int RunMain(string site, Action<Form> drive)
    {
        // Set on the test process itself, so Main, running in the same process, sees the URL.
        Environment.SetEnvironmentVariable("PRIVITIA_SITE", site);
        int code = -1; Form wizard = null;
        Thread t = new Thread(() =>
        {
            // Created on the STA thread, so Tick runs on the message loop that Main's form pumps,
            // every 200 ms.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!f.Visible) continue;
                    // The first visible form with the agreement checkbox becomes the wizard and is
                    // driven once. Any other visible form is closed, including one shown before
                    // the wizard appears.
                    if (wizard == null && Find<CheckBox>(f, Agree) != null) { wizard = f; drive(f); }
                    else if (f != wizard) f.Close();
                }
            };
            timer.Start();
            // The cast to object makes the empty array the single argument to Main, instead of
            // being spread as params.
            code = (int)Call("Main", (object)new string[0]);
            timer.Stop();
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // If Main has not returned within two minutes, the test fails and the thread keeps
        // running.
        Assert.True(t.Join(TimeSpan.FromMinutes(2)), "Setup did not end");
        return code;
    }
    static void Accept(Form f) { Find<CheckBox>(f, Agree).Checked = true; Find<Button>(f, "Install").PerformClick(); }
    static string LastLine() { return File.ReadAllLines(Log).Last(); }

    [Fact]
    public void PrintEulaPrintsTheLicenceWithoutAWindow()
    {
        // Runs Setup.exe as a separate mono process with DISPLAY removed, so --print-eula has to
        // work without a display.
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe") + "\" --print-eula") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        psi.EnvironmentVariables.Remove("DISPLAY");
        using (Process p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            Assert.Equal(Eula() + Environment.NewLine, output);
        }
    }

    [Fact]
    public void InstallDownloadsTheHelperAndLogsTheLicenceHash()
    {
        // Deleting the helper first means its later contents can only come from this install.
        File.Delete(Helper);
        Assert.Equal(0, RunMain(site.Url, Accept));
        Assert.Equal(File.ReadAllText(Path.Combine(StubSite.Root, "stubs", "site", "download", "priviTia-Helper.exe")), File.ReadAllText(Helper));
        Assert.Contains("\tpriviTia Helper\t", LastLine());
        Assert.Contains("\tEULA sha256 " + Sha256(Eula()) + "\t", LastLine());
        byte[] script = File.ReadAllBytes(Path.Combine(Home, "install-helper.ps1"));
        // The script written to Home must start with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, script.Take(3).ToArray());
    }

    [Fact]
    public void InstallStaysDisabledUntilAcceptedAndCancelWritesNothing()
    {
        // Null stands for "no log", so cancelling must neither create the log nor change it.
        string before = File.Exists(Log) ? File.ReadAllText(Log) : null;
        bool?[] enabled = new bool?[2];
        int code = RunMain(site.Url, f =>
        {
            CheckBox ok = Find<CheckBox>(f, Agree);
            Button install = Find<Button>(f, "Install");
            // Reads Enabled before and after checking the box, then unchecks it so Cancel is
            // clicked in the unaccepted state.
            enabled[0] = install.Enabled; ok.Checked = true; enabled[1] = install.Enabled; ok.Checked = false;
            Find<Button>(f, "Cancel").PerformClick();
        });
        Assert.Equal(new bool?[] { false, true }, enabled);
        Assert.Equal(2, code);
        Assert.Equal(before, File.Exists(Log) ? File.ReadAllText(Log) : null);
    }

    [Fact]
    public void AFailedDownloadEndsMainWithTheScriptsCode()
    {
        File.Delete(Helper);
        // Nothing listens on a freshly picked free port, so the download fails. Main must then
        // return nonzero and leave no helper.
        int code = RunMain("http://127.0.0.1:" + StubSite.FreePort(), Accept);
        Assert.NotEqual(0, code);
        Assert.False(File.Exists(Helper));
    }

    [Fact]
    public void TheScriptRefusesAMissingOrUnmatchedHash()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "install.ps1"), (string)Call("Res", "install.ps1"));
        // The log already records the real EULA hash. The script is run with an empty hash and
        // with a different licence's hash, and each run must exit nonzero and not download.
        File.WriteAllText(Path.Combine(dir, "agreements.log"), "t\tpriviTia Helper\t1.0\tEULA sha256 " + Sha256(Eula()) + "\tuser u\tmachine m\r\n");
        foreach (string hash in new[] { "", Sha256("another licence") })
        {
            ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -File \"" + Path.Combine(dir, "install.ps1") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["PRIVITIA_SITE"] = site.Url;
            psi.EnvironmentVariables["PRIVITIA_EULA_ACCEPTED"] = hash;
            // Stdout is read to the end before WaitForExit, so a full pipe cannot block the child.
            using (Process p = Process.Start(psi)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.NotEqual(0, p.ExitCode); }
            Assert.False(File.Exists(Path.Combine(dir, "priviTia-Helper.exe")));
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void JoinArgsQuotesOnlyWhatNeedsIt()
    {
        // "plain" stays bare, "my lab" is quoted for its space, "" becomes a pair of quotes, and
        // embedded quotes are backslash-escaped inside quotes.
        Assert.Equal("plain \"my lab\" \"\" \"say \\\"hi\\\"\"", Call("JoinArgs", (object)new[] { "plain", "my lab", "", "say \"hi\"" }));
    }
}
