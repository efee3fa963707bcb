/*
 * Reaches the launcher's internal Program class by reflection to check its file hashing, its
 * version normalisation for comparisons, and the PowerShell script embedded in its assembly.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

public class ProgramTests {
    // Program is internal to the launcher, so it is reached through its built assembly.
    static readonly Assembly Launcher = Assembly.Load("EvtarioBoost");

    static object Call(string name, params object[] args) {
        // Only non-public static methods are matched, so a renamed or public method leaves m null
        // and the test fails at Invoke.
        var m = Launcher.GetType("Program", true).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        return m.Invoke(null, args);
    }

    [Fact]
    public void UpdateCheckHashesAndComparesVersionsAsInfoTxtExpects() {
        string f = Path.GetTempFileName();
        try {
            File.WriteAllText(f, "abc");
            // This is the standard SHA-256 digest of the bytes "abc", so Sha256File must return
            // lowercase hex without separators.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Call("Sha256File", f));
        } finally { File.Delete(f); }
        // Version(1, 2) has build -1, which Norm turns into 0.
        Assert.Equal(new Version(1, 2, 0), Call("Norm", new Version(1, 2)));
        // the revision is dropped, so 1.2.3.9 is not newer than a 1.2.3 launcher
        var pending = (Version)Call("Norm", new Version(1, 2, 3, 9));
        Assert.False(pending > (Version)Call("Norm", new Version(1, 2, 3)));
    }

    [Fact]
    public void ExeEmbedsTheScriptUnderTheNameMainLooksFor() {
        // Manifest resource names are exact, so a different embedded name yields null here.
        using (var s = Launcher.GetManifestResourceStream("EvtarioBoost.ps1")) {
            Assert.NotNull(s);
            string text = new StreamReader(s).ReadToEnd();
            Assert.Contains("[switch]$NoElevate", text);
            Assert.Contains("[string]$LauncherPath", text);
        }
    }
}
