/*
 * Tests two library pieces. The first test writes a ConfigurationData to a temporary file with
 * ConfigurationSerializer, reads it back, and compares every public property through reflection.
 * The second test checks that Folder.ContainsPolicies is false for a tree holding only folders and
 * becomes true once a Policy sits two levels down.
 */
using System;
using System.IO;
using Evmeto.Surveyor.Library.Configuration;
using Evmeto.Surveyor.Library.Tree;
using Xunit;

namespace Evmeto.Surveyor.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void EverySettingComesBackFromTheFile()
        {
            // Each string setting gets a distinct value, so a value read back into the wrong
            // property fails the comparison.
            var data = new ConfigurationData
            {
                DatabaseServer = "server", DatabaseName = "Orchestrator", ExtensionsPath = @"C:\Opalis\Extensions",
                VisioTemplate = "template.vssx", CallOutTemplate = "callout.vssx", VisioStencil = "Process",
                VisioCallOut = "Text Callout", ColorTheme = "None", ImageLocation = "images", LinkFrom = "Bottom",
                LinkTo = "Top", SaveLocationPath = "diagrams.vsd", GroupAssets = false,
                GenerateIndividualDiagrams = true, OpenGeneratedDiagrams = false, GenerateType = (int)GenerateType.Word
            };
            // GetTempFileName already creates an empty file; the finally block deletes it even
            // when an assertion fails.
            var file = Path.GetTempFileName();
            try
            {
                ConfigurationSerializer.Serialize(data, file);
                var read = ConfigurationSerializer.Deserialize(file);

                // Reflection covers every public property, so a property not set above must
                // round-trip at its default value.
                foreach (var property in typeof(ConfigurationData).GetProperties())
                    Assert.Equal(property.GetValue(data), property.GetValue(read));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void OnlyAFolderWithARunbookSomewhereBelowContainsPolicies()
        {
            var empty = new Folder("Runbooks", Guid.NewGuid().ToString());
            var level1 = new Folder("Sales", Guid.NewGuid().ToString());
            level1.Add(new Folder("Empty", Guid.NewGuid().ToString()));
            empty.Add(level1);
            // Two levels of folders with no runbook anywhere below give false.
            Assert.False(empty.ContainsPolicies());

            var level2 = new Folder("Daily", Guid.NewGuid().ToString());
            level2.Add(new Policy("Import", Guid.NewGuid().ToString(), @"Runbooks\Sales\Daily"));
            level1.Add(level2);
            // The Policy sits inside a sub-subfolder, so a true result shows that the check
            // searches nested folders.
            Assert.True(empty.ContainsPolicies());
        }
    }
}
