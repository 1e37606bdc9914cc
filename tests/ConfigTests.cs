/*
 * Tests Module1.AddSupportToConfigFile and AddAPLSupport against config files built in a fresh
 * temp folder, with Mono's registry store redirected into that folder so that the InstallRoot
 * value is written there.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Xunit;

// Job 23: the Telsalin compiler is registered in web.config and in the machine.config files
// under the .NET Framework folder the registry's InstallRoot names (Mono's registry store).
public unsafe class ConfigTests
{
    static XmlDocument Load(string file)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(file);
        return doc;
    }

    static int Compilers(XmlDocument doc) { return doc.SelectNodes("//compilers/compiler[@language='telsalin']").Count; }

    [Fact]
    public void CompilerEntriesGoIntoWebConfigOnceAndIntoEachV2MachineConfig()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "job23-" + Guid.NewGuid())).FullName;
        string web = Path.Combine(dir, "web.config");
        File.WriteAllText(web, "<configuration><system.web><compilation/></system.web></configuration>");
        // The second call answers 1 and the count stays 4, so a repeated call adds no duplicate
        // compiler entries.
        Module1.AddSupportToConfigFile(web, 0);
        Assert.Equal(1, Module1.AddSupportToConfigFile(web, 0));
        Assert.Equal(4, Compilers(Load(web)));

        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(dir, "registry"));
        // Before InstallRoot exists, AddAPLSupport answers 0.
        Assert.Equal(0, Module1.AddAPLSupport(null));
        // The trailing slash lets the version folders be appended by plain concatenation below.
        string fw = Path.Combine(dir, "Framework") + "/";
        foreach (string v in new[] { "v2.0.50727", "v4.0.30319" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(fw + v + "/config").FullName, "machine.config"), "<configuration/>");
        // Stored through the redirected registry, this value tells AddAPLSupport where the
        // Framework folders lie.
        Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\.NETFramework").SetValue("InstallRoot", fw);
        Assert.Equal(1, Module1.AddAPLSupport(null));
        XmlDocument doc = Load(fw + "v2.0.50727/config/machine.config");
        Assert.Equal(4, Compilers(doc));
        Assert.Null(doc.SelectSingleNode("//@debug | //processModel"));     // no debug build, no worker run as SYSTEM
        // The v4 machine.config is left without any telsalin compiler entry.
        Assert.Equal(0, Compilers(Load(fw + "v4.0.30319/config/machine.config")));
        Directory.Delete(dir, true);
    }
}
