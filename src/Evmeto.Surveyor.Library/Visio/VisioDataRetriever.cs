/*
 * Lists names from Visio files and finds stencil files under the installed Visio's folder. Each of
 * the three listing methods starts a hidden Visio instance, adds a blank drawing, opens a file and
 * reads from it. Each one quits the instance in a finally block, even when reading fails.
 * GetActivityStencil reads the masters of the file it is given, while GetDescriptionCallout and
 * GetThemeNames read the callout stencil that GetCallOutTemplateFile locates. The two locator
 * methods read the install folder from six registry keys through GetInstallRoot and append a fixed
 * relative file path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.InteropServices;
using Evmeto.Surveyor.Library.Configuration;
using Evmeto.Surveyor.Library.Tree;
using Microsoft.Office.Interop.Visio;
using Microsoft.Win32;

namespace Evmeto.Surveyor.Library.Visio
{
    /// <summary>
    /// Get information about a visio template
    /// </summary>
    public static class VisioDataRetriever
    {
        /// <summary>
        /// Gets the names of the activities in a template
        /// </summary>
        /// <param name="templateFile">Template file name</param>
        /// <returns>Names of the activities in a template</returns>
        public static IEnumerable<string> GetActivityStencil(string templateFile)
        {
            // A null or empty file name throws before any Visio instance is started.
            if (string.IsNullOrEmpty(templateFile))
            {
                throw new ArgumentNullException("templateFile");
            }

            var list = new List<string>();
            // The invisible Visio instance is started only to read the stencil's master names and
            // is quit before returning, even when reading fails.
            var type = Marshal.GetTypeFromCLSID(new Guid("000D0A26-0000-0000-C000-000000000046"));
            var app = Activator.CreateInstance(type) as InvisibleApp;
            try
            {
                // Only the blank drawing is closed explicitly. The opened stencil goes away with
                // the instance when Quit runs.
                var baseDocument = app.Documents.Add("");
                var stencil = app.Documents.OpenEx(templateFile, (short)VisOpenSaveArgs.visOpenDocked);
                // Master names are added in the stencil's order, duplicates included.
                foreach (Master master in stencil.Masters)
                {
                    list.Add(master.Name);
                }
                baseDocument.Close();
            }
            finally
            {
                app.Quit();
            }
            return list;
        }

        /// <summary>
        /// Returns all the available templates
        /// </summary>
        /// <param name="templateFile">Template file name</param>
        /// <returns>Names of the templates in the template file</returns>
        public static IEnumerable<string> GetDescriptionCallout(string templateFile)
        {
            if (string.IsNullOrEmpty(templateFile))
            {
                throw new ArgumentNullException("templateFile");
            }

            var list = new List<string>();
            var type = Marshal.GetTypeFromCLSID(new Guid("000D0A26-0000-0000-C000-000000000046"));
            var app = Activator.CreateInstance(type) as InvisibleApp;
            try
            {
                var baseDocument = app.Documents.Add("");
                // The stencil is opened hidden from the path GetCallOutTemplateFile returns, and
                // each of its masters' names is listed.
                var stencil = app.Documents.OpenEx(GetCallOutTemplateFile(), (short)VisOpenSaveArgs.visOpenHidden);
                foreach (Master master in stencil.Masters)
                {
                    list.Add(master.Name);
                }
                baseDocument.Close();
            }
            finally
            {
                app.Quit();
            }
            return list;
        }

        /// <summary>
        /// Return all the available themes
        /// </summary>
        /// <param name="templateFile">Template file name</param>
        /// <returns>Names of the themes in the template file</returns>
        public static IEnumerable<string> GetThemeNames(string templateFile)
        {
            if (string.IsNullOrEmpty(templateFile))
            {
                throw new ArgumentNullException("templateFile");
            }

            var type = Marshal.GetTypeFromCLSID(new Guid("000D0A26-0000-0000-C000-000000000046"));
            var app = Activator.CreateInstance(type) as InvisibleApp;
            Array themeNames;
            try
            {
                var baseDocument = app.Documents.Add("");
                // GetThemeNames fills themeNames with the document's color theme names through the
                // out parameter. That array is returned after the instance has quit.
                app.Documents.OpenEx(GetCallOutTemplateFile(), (short)VisOpenSaveArgs.visOpenHidden).GetThemeNames(VisThemeTypes.visThemeTypeColor, out themeNames);
                baseDocument.Close();
            }
            finally
            {
                app.Quit();
            }
            return themeNames as IEnumerable<string>;
        }

        /// <summary>
        /// Returns the Visio callout template file location
        /// </summary>
        public static string GetCallOutTemplateFile()
        {
            // All six keys are read first, then the first non-empty root wins. The order is the
            // plain ClickToRun key, then the ClickToRun Wow6432Node key, then for 16.0 and then
            // 15.0 the Wow6432Node key ahead of the plain one. The root is joined by plain
            // concatenation, so it must end with a separator: root C:\V\ gives C:\V\Visio
            // Content\1033\SDCALL_U.VSSX.
            var installRoot2013_64Bit = GetInstallRoot(@"SOFTWARE\Microsoft\Office\15.0\Visio\InstallRoot");
            var installRoot2013_32Bit = GetInstallRoot(@"SOFTWARE\Wow6432Node\Microsoft\Office\15.0\Visio\InstallRoot");
            var installRoot2016_64Bit = GetInstallRoot(@"SOFTWARE\Microsoft\Office\16.0\Visio\InstallRoot");
            var installRoot2016_32Bit = GetInstallRoot(@"SOFTWARE\Wow6432Node\Microsoft\Office\16.0\Visio\InstallRoot");
            var installRoot2016ClickToRun_32Bit = GetInstallRoot(@"SOFTWARE\Microsoft\Office\ClickToRun\REGISTRY\MACHINE\Software\Wow6432Node\Microsoft\Office\16.0\Visio\InstallRoot");
            var installRoot2016ClickToRun_64Bit = GetInstallRoot(@"SOFTWARE\Microsoft\Office\ClickToRun\REGISTRY\MACHINE\Software\Microsoft\Office\16.0\Visio\InstallRoot");

            if (!string.IsNullOrEmpty(installRoot2016ClickToRun_64Bit))
            {
                return installRoot2016ClickToRun_64Bit + @"Visio Content\1033\SDCALL_U.VSSX";
            }

            if (!string.IsNullOrEmpty(installRoot2016ClickToRun_32Bit))
            {
                return installRoot2016ClickToRun_32Bit + @"Visio Content\1033\SDCALL_U.VSSX";
            }

            if (!string.IsNullOrEmpty(installRoot2016_32Bit))
            {
                return installRoot2016_32Bit + @"Visio Content\1033\SDCALL_U.VSSX";
            }

            if (!string.IsNullOrEmpty(installRoot2016_64Bit))
            {
                return installRoot2016_64Bit + @"Visio Content\1033\SDCALL_U.VSSX";
            }

            if (!string.IsNullOrEmpty(installRoot2013_32Bit))
            {
                return installRoot2013_32Bit + @"Visio Content\1033\SDCALL_U.VSSX";
            }

            if (!string.IsNullOrEmpty(installRoot2013_64Bit))
            {
                return installRoot2013_64Bit + @"Visio Content\1033\SDCALL_U.VSSX";
            }
            // When no install root is found this returns an empty string, whereas
            // GetVisioTemplateFile throws.
            return string.Empty;
        }

        /// <summary>
        /// Gets the Visio template file location
        /// </summary>
        public static string GetVisioTemplateFile()
        {
            // Uses the same keys and order as GetCallOutTemplateFile but appends BASFLO_U.VSSX
            // instead.
            var installRoot2013_64Bit = GetInstallRoot(@"SOFTWARE\Microsoft\Office\15.0\Visio\InstallRoot");
            var installRoot2013_32Bit = GetInstallRoot(@"SOFTWARE\Wow6432Node\Microsoft\Office\15.0\Visio\InstallRoot");
            var installRoot2016_64Bit = GetInstallRoot(@"SOFTWARE\Microsoft\Office\16.0\Visio\InstallRoot");
            var installRoot2016_32Bit = GetInstallRoot(@"SOFTWARE\Wow6432Node\Microsoft\Office\16.0\Visio\InstallRoot");
            var installRoot2016ClickToRun_32Bit = GetInstallRoot(@"SOFTWARE\Microsoft\Office\ClickToRun\REGISTRY\MACHINE\Software\Wow6432Node\Microsoft\Office\16.0\Visio\InstallRoot");
            var installRoot2016ClickToRun_64Bit = GetInstallRoot(@"SOFTWARE\Microsoft\Office\ClickToRun\REGISTRY\MACHINE\Software\Microsoft\Office\16.0\Visio\InstallRoot");

            if (!string.IsNullOrEmpty(installRoot2016ClickToRun_64Bit))
            {
                return installRoot2016ClickToRun_64Bit + @"Visio Content\1033\BASFLO_U.VSSX";
            }

            if (!string.IsNullOrEmpty(installRoot2016ClickToRun_32Bit))
            {
                return installRoot2016ClickToRun_32Bit + @"Visio Content\1033\BASFLO_U.VSSX";
            }

            if (!string.IsNullOrEmpty(installRoot2016_32Bit))
            {
                return installRoot2016_32Bit + @"Visio Content\1033\BASFLO_U.VSSX";
            }

            if (!string.IsNullOrEmpty(installRoot2016_64Bit))
            {
                return installRoot2016_64Bit + @"Visio Content\1033\BASFLO_U.VSSX";
            }

            if (!string.IsNullOrEmpty(installRoot2013_32Bit))
            {
                return installRoot2013_32Bit + @"Visio Content\1033\BASFLO_U.VSSX";
            }

            if (!string.IsNullOrEmpty(installRoot2013_64Bit))
            {
                return installRoot2013_64Bit + @"Visio Content\1033\BASFLO_U.VSSX";
            }
            // Without any install root this throws rather than returning an empty path.
            throw new ApplicationException("An error has occurred locating Visio.  Please verify Visio is installed");
        }

        /// <summary>
        /// Opens HKEY_LOCAL_MACHINE in the 64-bit view on a 64-bit OS, so keys without Wow6432Node
        /// in their path are not redirected. The Wow6432Node keys are reached by their literal
        /// path, and a 32-bit OS uses the 32-bit view. A missing key gives null from OpenSubKey,
        /// which becomes an empty string.
        /// </summary>
        private static string GetInstallRoot(string registryKey)
        {
            var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            using (var installRootKey = localMachineKey.OpenSubKey(registryKey))
            {
                // A key that exists but has no "Path" value counts as no install.
                return installRootKey?.GetValue("Path")?.ToString() ?? string.Empty;
            }
        }
    }
}
