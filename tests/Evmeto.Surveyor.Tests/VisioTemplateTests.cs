/*
 * Tests how VisioDataRetriever finds Visio's template files from the install root that the
 * registry records. The static constructor points Mono's HKEY_LOCAL_MACHINE at a temporary folder
 * before any test touches the registry. The tests write install-root keys and then read the
 * template paths, and Dispose deletes the SOFTWARE tree so that each test starts with no keys.
 */
using System;
using System.IO;
using Evmeto.Surveyor.Library.Visio;
using Microsoft.Win32;
using Xunit;

namespace Evmeto.Surveyor.Tests
{
    /// <summary>
    /// Mono keeps HKEY_LOCAL_MACHINE in the folder that MONO_REGISTRY_PATH names, here a
    /// temporary one, so the lookups read the keys that these tests write.
    /// </summary>
    public class VisioTemplateTests : IDisposable
    {
        private const string Visio2013 = @"SOFTWARE\Microsoft\Office\15.0\Visio\InstallRoot";
        private const string Visio2016 = @"SOFTWARE\Microsoft\Office\ClickToRun\REGISTRY\MACHINE\Software\Microsoft\Office\16.0\Visio\InstallRoot";

        /// <summary>
        /// The folder is static, so both tests share it; only the Dispose cleanup keeps their keys
        /// apart.
        /// </summary>
        private static readonly string RegistryFolder = Path.Combine(Path.GetTempPath(), "evmeto-registry-" + Guid.NewGuid());

        static VisioTemplateTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryFolder);
        }

        public void Dispose()
        {
            // Passing false means no exception is thrown when SOFTWARE was never created, as in
            // the test without Visio.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
        }

        [Fact]
        public void TheNewestInstalledVisioGivesTheTemplates()
        {
            SetInstallRoot(Visio2013, "/visio15/");
            // The stored path is prefixed exactly as written, so the trailing slash of the value
            // is what separates it from "Visio Content".
            Assert.Equal(@"/visio15/Visio Content\1033\BASFLO_U.VSSX", VisioDataRetriever.GetVisioTemplateFile());

            // The 2013 key is still present, yet the 2016 ClickToRun key now takes priority.
            SetInstallRoot(Visio2016, "/visio16/");
            Assert.Equal(@"/visio16/Visio Content\1033\BASFLO_U.VSSX", VisioDataRetriever.GetVisioTemplateFile());
            Assert.Equal(@"/visio16/Visio Content\1033\SDCALL_U.VSSX", VisioDataRetriever.GetCallOutTemplateFile());
        }

        [Fact]
        public void WithoutVisioTheTemplateLookupFailsAndTheCalloutIsEmpty()
        {
            Assert.Throws<ApplicationException>(() => VisioDataRetriever.GetVisioTemplateFile());
            // A missing callout template gives an empty string, while a missing main template
            // throws.
            Assert.Equal(string.Empty, VisioDataRetriever.GetCallOutTemplateFile());
        }

        private static void SetInstallRoot(string key, string path)
        {
            // CreateSubKey also creates every missing key along the path.
            using (var installRoot = Registry.LocalMachine.CreateSubKey(key))
                installRoot.SetValue("Path", path);
        }
    }
}
