/*
 * Runs FolderPermissionsHelper.exe under Mono with no console input and checks its report. The
 * folder path it prints must exist, the permission step for that path must be reported, and the
 * closing summary and finish prompt must follow. The folder is deleted afterwards only when the
 * run says it created it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class FolderPermissionsHelperTests
{
    [Fact]
    public void CreatesTheSharedFolderAndReportsThePermissionStep()
    {
        var start = new ProcessStartInfo("mono", "FolderPermissionsHelper.exe")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        // MONO_IOMAP=all lets Mono map Windows-style paths, with backslashes and any letter case,
        // onto the Linux file system.
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        string output;
        using (var process = Process.Start(start))
        {
            // Closing input at once means the read at the finish prompt gets end of input instead
            // of waiting for a key.
            process.StandardInput.Close();
            output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(30000), output);
        }

        // Group 1 records whether the folder was created or already existed, and group 2 holds the
        // path printed on the next line.
        var folder = Regex.Match(output, "(Creating folder|Setting permissions for folder):\n(.*)\n");
        Assert.True(folder.Success, output);
        var path = folder.Groups[2].Value;
        try
        {
            Assert.True(Directory.Exists(path), output);
            Assert.Contains("Setting permissions for folder:\n" + path + "\n", output);
            // Off Windows there are no ACLs, so the step reports its error; on Windows it reports OK.
            Assert.Matches("\n(OK|ERROR: .*)\n\n\n(All permissions set successfully.|Errors occurred while setting folder permissions.*)\nPress any key to finish...", output);
        }
        finally
        {
            if (folder.Groups[1].Value == "Creating folder")
                Directory.Delete(path);
        }
    }
}
