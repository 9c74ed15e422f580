using System.Runtime.CompilerServices;

namespace DRALATO.Passkey.Tests;

internal static class TestSetup
{
    /// <summary>The software security key's model name in the key-model list written below.</summary>
    internal const string KeyModel = "Software security key";

    /// <summary>
    /// Runs before any test: the app's files go to a new folder (LocalApplicationData follows XDG_DATA_HOME on
    /// Linux), the browser stand-in in stubs/bin comes first on PATH, and the key-model list is a fresh cache file,
    /// so nothing reaches for the network.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var data = Directory.CreateTempSubdirectory("passkey-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "bin"))) root = Path.GetDirectoryName(root)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));

        var cache = Path.Combine(Helpers.AppPaths.Root, "aaguid-names.json");
        Directory.CreateDirectory(Helpers.AppPaths.Root);
        File.WriteAllText(cache, $$"""
            [{"aaguid": "{{DSInternals.Win32.WebAuthn.WebAuthnApi.Aaguid}}", "name": "{{KeyModel}}"},
             {"aaguid": "CB69481E-8FF7-4039-93EC-0A2729A154A8", "name": "YubiKey 5 Series"},
             {"aaguid": null, "name": "skipped"}]
            """);
    }
}
