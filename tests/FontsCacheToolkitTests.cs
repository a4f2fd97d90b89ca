/*
 * Drives the toolkit's keyboard menu end to end. Each test seeds files and registry values under
 * its own temporary root, runs the program with a string of keystrokes, and then checks the
 * printed text along with the registry values and cache files the run left behind. Service state
 * is read back from the copied registry XML, so a change made by one run is seen by a later run in
 * the same test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// Each test runs the built FontsCacheToolkit.exe in a pseudo-terminal, from its own copy of the
// stand-in host's registry (FontCache3.0.0.0 running, FontCache4.0.0.0 stopped, both enabled), with
// its own windir and HOME on tmpfs, which keeps the font timestamps past 9999 that ext4 caps.
public class FontsCacheToolkitTests : IDisposable
{
    private const string Service3 = "FontCache3.0.0.0";
    private const string Service4 = "FontCache4.0.0.0";
    private const string Running = "4";
    private const string Stopped = "1";
    /// <summary>
    /// The GUID in N form keeps roots apart, and xUnit builds a new instance for each test, so
    /// every test starts from a fresh root.
    /// </summary>
    private readonly string _root = Path.Combine("/dev/shm", "fonts-cache-toolkit-" + Guid.NewGuid().ToString("N"));

    public FontsCacheToolkitTests()
    {
        var registry = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry");
        foreach (var file in Directory.GetFiles(registry, "*", SearchOption.AllDirectories))
        {
            // Strips the source folder and its separator, so registry/LocalMachine/... is copied
            // to _root/registry/LocalMachine/....
            var copy = Path.Combine(_root, "registry", file.Substring(registry.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        Directory.CreateDirectory(FontsFolder);
        // Both services' caches share this folder, so one call serves Service3 and Service4.
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath(Service3)));
    }

    public void Dispose()
    {
        Directory.Delete(_root, true);
    }

    private string FontsFolder { get { return Path.Combine(_root, "home", ".fonts"); } }

    // Where the program looks for a service's cache, with windir and systemdrive both at _root/windows.
    private string CachePath(string service)
    {
        // Major version 5 selects the Documents and Settings profile layout, and any other major
        // version selects ServiceProfiles.
        return Path.Combine(_root, "windows", Environment.OSVersion.Version.Major == 5
            ? "Documents and Settings/LocalService/Local Settings/Application Data"
            : "ServiceProfiles/LocalService/AppData/Local", service + ".dat");
    }

    private string ServiceKeyFolder(string service)
    {
        return Path.Combine(_root, "registry", "LocalMachine", "system", "currentcontrolset", "services", service.ToLowerInvariant());
    }

    // A value of the service's registry key as the program left it, or null when it is absent.
    private string Value(string service, string name)
    {
        return XDocument.Load(Path.Combine(ServiceKeyFolder(service), "values.xml")).Root.Elements("value")
            .Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
    }

    private string Status(string service)
    {
        // An absent StandInStatus counts as Stopped, which is the same default
        // ServiceController.Refresh uses.
        return Value(service, "StandInStatus") ?? Stopped;
    }

    private string Run(string keys)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FontsCacheToolkit.exe");
        // script runs the program inside a pseudo-terminal, quietly and flushing output, with
        // /dev/null as the typescript file. Keys written to standard input reach the program
        // through that terminal.
        var start = new ProcessStartInfo("script", "-qfec \"mono '" + exe + "'\" /dev/null")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        start.EnvironmentVariables["TERM"] = "xterm";
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        // Points Mono's registry at this test's copy, and points windir, systemdrive and HOME at
        // the test root, so CachePath and FontsFolder name the same files the program uses.
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_root, "registry");
        start.EnvironmentVariables["windir"] = Path.Combine(_root, "windows");
        start.EnvironmentVariables["systemdrive"] = Path.Combine(_root, "windows");
        start.EnvironmentVariables["HOME"] = Path.Combine(_root, "home");
        using (var process = Process.Start(start))
        {
            process.StandardInput.Write(keys);
            process.StandardInput.Close();
            // Output is read asynchronously before waiting, so a full pipe cannot stall the child.
            // The time limit grows with the number of keys; for example, "aq" allows 14000 ms.
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(10000 + 2000 * keys.Length))
            {
                process.Kill();
                throw new TimeoutException("The program did not quit:\n" + output.Result);
            }
            // The terminal turns each newline into CRLF, and normalizing it lets the assertions
            // use \n.
            return output.Result.Replace("\r\n", "\n");
        }
    }

    [Fact]
    public void ListsInstalledServicesRefreshesAndQuits()
    {
        // With Service4's key gone, only Service3 is installed, so no change-service menu entry is
        // expected.
        Directory.Delete(ServiceKeyFolder(Service4), true);
        File.WriteAllText(CachePath(Service3), "");

        var output = Run("rq");

        var line = "* 1. FontCache3.0.0.0 (status:Running, enabled:True, cache:True)";
        // Splitting on the line and subtracting one counts its occurrences. A count of two means
        // the service was listed both before and after the refresh.
        Assert.Equal(2, output.Split(new[] { line }, StringSplitOptions.None).Length - 1);
        Assert.DoesNotContain(Service4, output);
        Assert.DoesNotContain("  c - Change selected service", output);
    }

    [Fact]
    public void StopsThenStartsTheSelectedService()
    {
        // In the first run, s stops the running service. The second run starts from Stopped, so
        // the same key starts it.
        Assert.Contains("Stopping service FontCache3.0.0.0...", Run("sq"));
        Assert.Equal(Stopped, Status(Service3));

        var output = Run("sq");

        Assert.Contains("1. FontCache3.0.0.0 (status:Stopped,", output);
        Assert.Contains("Starting service FontCache3.0.0.0...", output);
        Assert.Equal(Running, Status(Service3));
    }

    [Fact]
    public void StartingADisabledServiceFailsAndItStaysStopped()
    {
        // The keys disable, stop, then try to start. ServiceController.Start throws while Start is
        // 4, so the last listing still shows the service stopped and disabled.
        var output = Run("dssq");

        Assert.Contains("Starting service FontCache3.0.0.0...\nERROR: System.InvalidOperationException", output);
        Assert.Contains("* 1. FontCache3.0.0.0 (status:Stopped, enabled:False,", output.Substring(output.LastIndexOf("Starting service")));
        Assert.Equal(Stopped, Status(Service3));
    }

    [Fact]
    public void DisablesThenEnablesTheSelectedService()
    {
        Assert.Contains("Disabling service FontCache3.0.0.0...", Run("dq"));
        Assert.Equal("4", Value(Service3, "Start"));

        var output = Run("eq");

        // Disabling changes only the Start value, so the service still shows as Running in the
        // next run.
        Assert.Contains("* 1. FontCache3.0.0.0 (status:Running, enabled:False,", output);
        Assert.Contains("Enabling service FontCache3.0.0.0...", output);
        Assert.Equal("3", Value(Service3, "Start"));
    }

    [Fact]
    public void ClearsTheFontCacheOnlyOnceTheServiceIsStopped()
    {
        File.WriteAllText(CachePath(Service3), "");

        // The first f comes while the service is running and only warns. After s stops the
        // service, the second f deletes the cache.
        var output = Run("fsfq");

        Assert.Contains("WARNING: you need to stop the service before you can clear its font cache", output);
        Assert.Contains("Deleting file: ", output);
        Assert.False(File.Exists(CachePath(Service3)));
    }

    [Fact]
    public void ChangesTheSelectedService()
    {
        // The prompt's [12] lists the two valid numbers. After 2 is chosen, d must disable
        // Service4 and leave Service3 at Start 3.
        var output = Run("c2dq");

        Assert.Contains("Service number? [12] 2", output);
        Assert.Contains("* 2. FontCache4.0.0.0", output);
        Assert.Equal("4", Value(Service4, "Start"));
        Assert.Equal("3", Value(Service3, "Start"));
    }

    [Fact]
    public void FixesFontsWhoseTimestampIsPastTheYear9999()
    {
        File.WriteAllText(Path.Combine(FontsFolder, "good.ttf"), "");
        var broken = Path.Combine(FontsFolder, "broken.ttf");
        File.WriteAllText(broken, "");
        // touch sets a modification time that .NET cannot turn into a DateTime, as the next
        // assertion confirms.
        Process.Start("touch", "-d @253402300800 " + broken).WaitForExit();
        Assert.Throws<ArgumentOutOfRangeException>(() => File.GetLastWriteTimeUtc(broken));

        var output = Run("bq");

        Assert.Contains("WARNING: corrupt timestamp on font file: " + broken, output);
        Assert.Contains("Scan results: 2 fonts installed, 1 corrupt, 1 fixed", output);
        Assert.True(DateTime.UtcNow - File.GetLastWriteTimeUtc(broken) < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void AutoFixStopsAndDisablesEveryServiceClearsCachesAndScansFonts()
    {
        File.WriteAllText(CachePath(Service3), "");
        File.WriteAllText(CachePath(Service4), "");

        var output = Run("aq");

        foreach (var service in new[] { Service3, Service4 })
        {
            Assert.Equal(Stopped, Status(service));
            Assert.Equal("4", Value(service, "Start"));
            Assert.False(File.Exists(CachePath(service)));
        }
        Assert.Contains("Scan results: 0 fonts installed, 0 corrupt, 0 fixed", output);
    }

    [Fact]
    public void AutoFixGoesOnWhenAServiceIsSlowToStop()
    {
        var values = Path.Combine(ServiceKeyFolder(Service3), "values.xml");
        var document = XDocument.Load(values);
        // A 3000 ms StandInStopDelay keeps Service3 StopPending for that long after Stop, and the
        // test expects the program's wait to time out.
        document.Root.Add(new XElement("value", new XAttribute("name", "StandInStopDelay"), new XAttribute("type", "int"), 3000));
        document.Save(values);
        File.WriteAllText(CachePath(Service3), "");

        var output = Run("aq");

        Assert.Contains("Stopping service FontCache3.0.0.0...\nERROR: System.TimeoutException", output);
        // After the timeout, the cache is left in place, yet both services are still disabled and
        // the scan still runs.
        Assert.True(File.Exists(CachePath(Service3)));
        Assert.Equal("4", Value(Service3, "Start"));
        Assert.Equal("4", Value(Service4, "Start"));
        Assert.Contains("Scan results: 0 fonts installed, 0 corrupt, 0 fixed", output);
    }
}
