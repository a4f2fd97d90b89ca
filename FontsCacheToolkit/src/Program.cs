/*
 * Runs an interactive console menu for inspecting and repairing the font cache services named in
 * _serviceNames. Main first keeps only the services that exist on this machine, then loops:
 * DisplayStatus refreshes and prints each one, RequestAction reads a single key, and the chosen
 * step acts either on the service at _currentServiceIndex or on all of them. Enabled state is read
 * from and written to each service's registry Start value. Clearing a cache means deleting the
 * service's .dat file, which is allowed only while that service is stopped. AutoFix chains stop,
 * disable and cache deletion for every service, then runs the font timestamp scan.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace FontsCacheToolkit
{
    class Program
    {
        private static string[] _serviceNames = new string[] { "FontCache3.0.0.0", "FontCache4.0.0.0" };
        private static List<ServiceController> _services = new List<ServiceController>();
        /// <summary>
        /// Indexes _services, not _serviceNames, so after a missing service is skipped the two
        /// arrays no longer line up; only ChangeCurrentService changes it.
        /// </summary>
        private static int _currentServiceIndex = 0;

        /// <summary>
        /// Throws if DetectServices found no service, since _services is then empty; every menu
        /// step reads this first, so Main quits before the menu in that case.
        /// </summary>
        private static ServiceController CurrentService { get { return _services[_currentServiceIndex]; } }

        static void Main(string[] args)
        {
            Console.WriteLine("This application can be used to stop and/or disable " +
                              "WPF Font Cache services, in case they cause RapidPlan to stop working. " +
                              "Please follow instructions below.\n");

            DetectServices();
            if (_services.Count == 0)
            {
                Console.WriteLine("ERROR: no font cache service found");
                return;
            }

            // Each pass redraws the status first, so the Status values the actions read were
            // refreshed by DisplayStatus just before the key was pressed.
            while (true)
            {
                DisplayStatus();
                string action = RequestAction();
                // "r" has no case of its own; it drops straight to the pause, and the next pass
                // redraws the status, which is what makes it a refresh.
                switch (action)
                {
                    case "a":
                        AutoFix();
                        break;

                    case "s":
                        // The key toggles based on the status shown at this moment, so one key
                        // both starts and stops the service.
                        if (CurrentService.Status == ServiceControllerStatus.Stopped)
                            StartService(CurrentService);
                        else
                            StopService(CurrentService);
                        break;

                    case "d":
                        DisableService(CurrentService);
                        break;

                    case "e":
                        EnableService(CurrentService);
                        break;

                    case "f":
                        ClearFontCache(CurrentService);
                        break;

                    case "c":
                        ChangeCurrentService();
                        break;

                    case "b":
                        ScanAndFixFonts();
                        break;
                    case "q":
                        return;
                }
                Console.WriteLine("\n");
                // Pauses a second before the loop re-reads and redraws the status.
                Thread.Sleep(1000);
            }
        }

        static void AutoFix()
        {
            // Services are handled one at a time in detection order; a failure in one step is only
            // printed, so the remaining steps and services still run.
            foreach (var s in _services)
            {
                if (s.Status != ServiceControllerStatus.Stopped)
                {
                    StopService(s);
                    // Stop only sends the request, so this waits up to a second; if the service is
                    // still running, the timeout is reported and the fix goes on, and
                    // ClearFontCache below refuses to delete while the status is not Stopped.
                    try
                    {
                        s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(1000));
                    }
                    catch (Exception ex)
                    {
                        WriteException(ex);
                    }
                }

                // If the Start value can't be read, IsServiceEnabled reports true, so a disable is
                // still attempted here.
                if (IsServiceEnabled(s))
                    DisableService(s);

                if (File.Exists(GetCachePath(s)))
                    ClearFontCache(s);
            }

            ScanAndFixFonts();
        }

        static void ScanAndFixFonts()
        {
            try
            {
                Console.WriteLine("\nScanning installed fonts...");
                int fontCount = 0;
                int corruptCount = 0;
                int fixedCount = 0;

                // Lists every file directly in the system Fonts folder, whatever its type, so
                // fontCount counts files rather than verified fonts; if this listing fails, the
                // outer catch reports it and no results line is printed.
                string[] fontPaths = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.Fonts));
                foreach (string fontPath in fontPaths)
                {
                    try
                    {
                        fontCount++;
                        // The value is discarded: the read only tests whether the stored write
                        // time can be turned into a DateTime.
                        File.GetLastWriteTimeUtc(fontPath);
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        // corrupt timestamp
                        corruptCount++;
                        Console.WriteLine("WARNING: corrupt timestamp on font file: " + fontPath);
                        WriteException(ex);
                        try
                        {
                            Console.WriteLine("\nFixing corrupt timestamp...");
                            // Overwriting with the current time replaces the bad stored value; a
                            // file counts as fixed only if the re-read below succeeds too,
                            // otherwise it stays counted as corrupt but unfixed.
                            File.SetLastWriteTimeUtc(fontPath, DateTime.UtcNow);
                            // test again
                            File.GetLastWriteTimeUtc(fontPath);
                            Console.WriteLine("Fixed OK");
                            fixedCount++;
                        }
                        catch (Exception ex2)
                        {
                            Console.WriteLine("ERROR: can't fix");
                            WriteException(ex2);
                        }
                    }
                    catch (Exception)
                    {
                        // other exception
                        corruptCount++;
                        // Any other failure is counted as corrupt as well, but no repair is
                        // attempted.
                        Console.WriteLine("ERROR while accessing font file: " + fontPath);
                    }
                }

                Console.WriteLine(string.Format("\nScan results: {0} fonts installed, {1} corrupt, {2} fixed", fontCount, corruptCount, fixedCount));
            }
            catch (Exception ex2)
            {
                Console.WriteLine("ERROR while scanning fonts");
                WriteException(ex2);
            }
        }

        static void EnableService(ServiceController service)
        {
            Console.WriteLine(string.Format("Enabling service {0}...", service.ServiceName));
            // Start value 3 is the Windows setting for manual (demand) start, not automatic.
            WriteServiceStartKey(service.ServiceName, 3);
        }

        static void DisableService(ServiceController service)
        {
            Console.WriteLine(string.Format("Disabling service {0}...", service.ServiceName));
            // Start value 4 is the Windows setting for a disabled service, the same value
            // IsServiceEnabled tests against.
            WriteServiceStartKey(service.ServiceName, 4);
        }

        static void WriteServiceStartKey(string serviceName, int value)
        {
            try
            {
                // Opening for writing needs rights to change HKLM; if the service key is missing,
                // OpenSubKey returns null and SetValue throws, which the catch only prints.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName, true);
                key.SetValue("Start", value);
                key.Close();
            }
            catch (Exception ex)
            {
                WriteException(ex);
            }
        }

        static void ClearFontCache(ServiceController service)
        {
            // Status is the value cached at the last refresh, not a live query.
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                Console.WriteLine("\nWARNING: you need to stop the service before you can clear its font cache");
                return;
            }

            Console.WriteLine(string.Format("Clearing {0} font cache...", service.ServiceName));
            string path = GetCachePath(service);
            if(!File.Exists(path))
            {
                Console.WriteLine(string.Format("\nWARNING: {0} doesn't exist!", path));
                return;
            }

            try
            {
                Console.WriteLine("Deleting file: " + path);
                File.Delete(path);
            }
            catch (Exception ex)
            {
                WriteException(ex);
            }
        }

        static void StartService(ServiceController service)
        {
            try
            {
                Console.WriteLine(string.Format("Starting service {0}...", service.ServiceName));
                service.Start();
            }
            catch (Exception ex)
            {
                WriteException(ex);
            }
        }

        static void StopService(ServiceController service)
        {
            try
            {
                Console.WriteLine(string.Format("Stopping service {0}...", service.ServiceName));
                service.Stop();
            }
            catch (Exception ex)
            {
                WriteException(ex);
            }
        }

        /// <summary>
        /// Builds the allowed digits as one string, for example "12" for two services, so pressing
        /// '2' gives IndexOf 1, the second service; this mapping holds only while there are at most
        /// nine services, each one a single digit.
        /// </summary>
        static void ChangeCurrentService()
        {
            string choices = "";
            for (int i = 0; i < _services.Count; i++)
                choices += i + 1;

            Console.Write(string.Format("Service number? [{0}] ", choices));

            ConsoleKeyInfo key;
            do
            {
                // Keys outside the choices are read without echo and ignored, so the prompt waits
                // until a listed digit is pressed.
                key = Console.ReadKey(true);
            }
            while (!choices.Contains(key.KeyChar));

            Console.WriteLine(key.KeyChar);
            _currentServiceIndex = choices.IndexOf(key.KeyChar);
        }

        static string RequestAction()
        {
            var isServiceRunning = CurrentService.Status != ServiceControllerStatus.Stopped;
            var isServiceEnabled = IsServiceEnabled(CurrentService);
            var fontCacheExist = File.Exists(GetCachePath(CurrentService));
            Console.WriteLine("--- Available actions:\n");
            Console.WriteLine("  a - Auto fix (turn off all services, scan and fix fonts)   <-- RECOMMENDED");
            if (isServiceRunning)
                Console.WriteLine("  s - Stop service");
            else
                Console.WriteLine("  s - Start service");
            if (isServiceEnabled)
                Console.WriteLine("  d - Disable service");
            else
                Console.WriteLine("  e - Enable service");
            if (fontCacheExist)
                Console.WriteLine("  f - Clear font cache");
            if (_services.Count > 1)
                Console.WriteLine("  c - Change selected service");
            Console.WriteLine("  b - scan and fix Windows fonts");
            Console.WriteLine("  r - Refresh");
            Console.WriteLine("  q - Quit");

            Console.Write(string.Format("\nWhat do you want to do? [as{0}{1}{2}brq] ", isServiceEnabled ? "d" : "e", fontCacheExist ? "f" : "", _services.Count > 1 ? "c" : ""));

            // Keys are matched by ConsoleKey, so upper and lower case both work; the letters are
            // accepted even when the menu didn't list them, such as d for a disabled service, and
            // the chosen method then handles that case.
            while (true)
            {
                var key = Console.ReadKey(true);
                switch (key.Key)
                {
                    case ConsoleKey.A:
                        Console.WriteLine("a");
                        return "a";

                    case ConsoleKey.S:
                        Console.WriteLine("s");
                        return "s";

                    case ConsoleKey.D:
                        Console.WriteLine("d");
                        return "d";

                    case ConsoleKey.E:
                        Console.WriteLine("e");
                        return "e";

                    case ConsoleKey.F:
                        Console.WriteLine("f");
                        return "f";

                    case ConsoleKey.C:
                        // c is ignored while only one service exists, keeping the loop waiting.
                        if (_services.Count > 1)
                        {
                            Console.WriteLine("c");
                            return "c";
                        }
                        break;
                    case ConsoleKey.B:
                        Console.WriteLine("b");
                        return "b";
                    case ConsoleKey.R:
                        Console.WriteLine("r");
                        return "r";

                    case ConsoleKey.Q:
                        Console.WriteLine("q");
                        return "q";
                }
            }
        }

        static void DisplayStatus()
        {
            Console.WriteLine("--- Services status:\n");
            for (int i = 0; i < _services.Count; i++)
            {
                // Refresh makes Status reflect the service's current state instead of the value
                // cached when the controller was created or last refreshed.
                _services[i].Refresh();
                Console.WriteLine(
                    string.Format("{0} {1}. {2} (status:{3}, enabled:{4}, cache:{5})",
                                  i == _currentServiceIndex ? "*" : " ",
                                  i + 1,
                                  _services[i].ServiceName,
                                  _services[i].Status,
                                  IsServiceEnabled(_services[i]),
                                  File.Exists(GetCachePath(_services[i]))));
            }
            Console.WriteLine("");
        }

        static void DetectServices()
        {
            foreach (var serviceName in _serviceNames)
            {
                try
                {
                    // The constructor doesn't check that the service exists; reading ServiceName
                    // forces the lookup, which throws for an unknown name, so only services
                    // present on the machine are added, in _serviceNames order.
                    var s = new ServiceController(serviceName);
                    _ = s.ServiceName;
                    _services.Add(s);
                }
                catch
                { }
            }
        }

        static void WriteException(Exception ex)
        {
            Console.WriteLine(string.Format("ERROR: {0} {1}", ex.GetType().ToString(), ex.Message));
            // Only one level of inner exception is printed.
            if(ex.InnerException != null) Console.WriteLine(string.Format("ERROR: {0} {1}", ex.InnerException.GetType().ToString(), ex.InnerException.Message));
        }

        static bool IsServiceEnabled(ServiceController service)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service.ServiceName, false))
                    return (int)key.GetValue("Start") != 4;
            }
            catch (Exception ex)
            {
                WriteException(ex);
                return true;
            }
        }

        static string GetCachePath(ServiceController service)
        {
            string filename = service.ServiceName + ".dat";
            return Path.Combine(Environment.ExpandEnvironmentVariables(Environment.OSVersion.Version.Major == 5
                ? @"%systemdrive%\Documents and Settings\LocalService\Local Settings\Application Data"
                : @"%windir%\ServiceProfiles\LocalService\AppData\Local"), filename);
        }
    }
}
