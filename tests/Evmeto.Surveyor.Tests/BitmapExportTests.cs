/*
 * Checks that exporting bitmaps reads an extensions folder and fills an image folder. The first
 * test writes an extension description that points at a resource library and one object type, then
 * expects a copy of Base.dll and a 16 by 16 JPEG named after that type. The second test expects a
 * missing extensions folder to be refused with a fixed message. Each test instance gets fresh
 * temporary folders, and Dispose deletes them.
 */
using System;
using System.Drawing;
using System.IO;
using Evmeto.Surveyor.Library.Opalis;
using Xunit;

namespace Evmeto.Surveyor.Tests
{
    public class BitmapExportTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so these GUID-suffixed paths keep runs
        /// apart; Dispose removes only the folders that exist.
        /// </summary>
        private readonly string _extensions = Path.Combine(Path.GetTempPath(), "evmeto-extensions-" + Guid.NewGuid());
        private readonly string _images = Path.Combine(Path.GetTempPath(), "evmeto-images-" + Guid.NewGuid());

        public void Dispose()
        {
            foreach (var folder in new[] { _extensions, _images })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
        }

        [Fact]
        public void EachObjectsIconIsSavedWithBlackTurnedWhiteAndTheRuntimeLibrariesCopied()
        {
            Directory.CreateDirectory(_extensions);
            Directory.CreateDirectory(_images);
            // Resources.dll comes from the Data folder beside the test assembly; the Standard.xml
            // below names it as the ResourceFile and asks for bitmap #101 for the single object
            // type.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Resources.dll"), Path.Combine(_extensions, "Resources.dll"));
            // Plain text is enough here, because the test only checks that these bytes reach the
            // image folder unchanged.
            File.WriteAllText(Path.Combine(_extensions, "Base.dll"), "runtime");
            File.WriteAllText(Path.Combine(_extensions, "Standard.xml"),
                "<Extension><Categories><ResourceFile>Resources.dll</ResourceFile></Categories>"
                + "<Objects><Object><ObjectType>{11111111-2222-3333-4444-555555555555}</ObjectType><Bitmap32>#101</Bitmap32></Object>"
                + "</Objects></Extension>");

            new OpalisController().ExportBitmaps(_extensions, _images);

            Assert.Equal("runtime", File.ReadAllText(Path.Combine(_images, "Base.dll")));
            // The exported icon's file name is the ObjectType GUID, with its braces, plus .jpg.
            using (var icon = new Bitmap(Path.Combine(_images, "{11111111-2222-3333-4444-555555555555}.jpg")))
            {
                Assert.Equal(new Size(16, 16), icon.Size);
                // Colours are compared with a tolerance because JPEG compression shifts pixel
                // values slightly.
                AssertNear(Color.White, icon.GetPixel(2, 8));
                AssertNear(Color.FromArgb(0xE0, 0x40, 0x20), icon.GetPixel(13, 8));
            }
        }

        [Fact]
        public void AMissingExtensionsFolderIsRefused()
        {
            // Nothing is created in this test, so the extensions folder does not exist when the
            // export runs.
            var error = Assert.Throws<ApplicationException>(() => new OpalisController().ExportBitmaps(_extensions, _images));
            Assert.Equal("Extensions folder does not exist.", error.Message);
        }

        private static void AssertNear(Color expected, Color actual)
        {
            // Each channel may differ by at most 39; for example, an expected white channel of 255
            // accepts values from 216 to 255.
            Assert.True(Math.Abs(expected.R - actual.R) < 40 && Math.Abs(expected.G - actual.G) < 40 && Math.Abs(expected.B - actual.B) < 40,
                $"expected about {expected}, got {actual}");
        }
    }
}
