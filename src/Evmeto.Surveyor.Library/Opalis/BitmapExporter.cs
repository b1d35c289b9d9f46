/*
 * Pulls icon bitmaps out of native resource libraries listed in XML files in an extensions folder
 * and saves each one as a JPEG in a destination folder. Export first copies a fixed set of support
 * DLLs into the destination. It then reads each XML file for a resource file name and a list of
 * object entries. For each entry, GetBitmap maps the library, copies the named bitmap into a
 * managed Bitmap and frees the native handles, and ReplaceColour recolours black pixels before the
 * image is saved under the entry's object type.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using System.Collections;
using System;
using System.Runtime.InteropServices;

namespace Evmeto.Surveyor.Library.Opalis
{
	public class BitmapExporter
	{
		/// <summary>
		/// Win32 imports used only by GetBitmap: LoadLibrary maps a resource library and LoadBitmap
		/// takes a bitmap handle from it. DeleteObject and FreeLibrary then release the handle and
		/// the module.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern IntPtr LoadLibrary(string fileName);
		[DllImport("user32.dll")]
		private static extern IntPtr LoadBitmap(IntPtr hInstance, string lpBitmapName);
		[DllImport("gdi32.dll")]
		private static extern bool DeleteObject(IntPtr hObject);
		[DllImport("kernel32.dll", SetLastError=true)]
		private static extern bool FreeLibrary(IntPtr hModule);

		public void Export(string extensionsFolder, string destinationFolder)
		{
			if (string.IsNullOrEmpty(extensionsFolder)) {
                throw new ArgumentNullException(nameof(extensionsFolder));
            }

            if (string.IsNullOrEmpty(destinationFolder)) {
                throw new ArgumentNullException(nameof(destinationFolder));
            }

			if (!Directory.Exists(extensionsFolder))
                throw new ApplicationException("Extensions folder does not exist.");

            // This runs before the XML loop, so the support libraries are copied even when no XML
            // file yields a bitmap.
            CopyDlls(extensionsFolder, destinationFolder);

            foreach (string path in Directory.GetFiles(extensionsFolder, "*.xml"))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(Path.Combine(extensionsFolder, path));

                // A file with no Categories/ResourceFile element is skipped entirely; the resource
                // file name is resolved against the extensions folder.
                XmlNode node = xmlDocument.SelectSingleNode("//Categories/ResourceFile");
                if (node != null)
                {
                    string resourceFile = node.InnerText;

                    XmlNodeList list = xmlDocument.SelectNodes("//Objects/Object");
                    if (list != null)
                    {
                        foreach (XmlNode objectNode in list)
                        {
                            // Each Object needs ObjectType and Bitmap32 children: a missing one
                            // makes the indexer return null, and InnerText then throws, which ends
                            // the whole export.
                            string id = objectNode["ObjectType"].InnerText;
                            string bitmapId = objectNode["Bitmap32"].InnerText;

                            // The library is loaded and freed again for every object. A null
                            // result, where the library or the bitmap was not found, just skips
                            // the entry.
                            using (Bitmap bitmap = this.GetBitmap(Path.Combine(extensionsFolder, resourceFile), bitmapId))
                            {
                                if (bitmap != null)
                                {
                                    bitmap.Save(Path.Combine(destinationFolder, id + ".jpg"), ImageFormat.Jpeg);
                                }
                            }
                        }
                    }
                }
            }
		}

		/// <summary>
		/// Copies a listed library only when it exists in the extensions folder and is not yet in
		/// the destination, so existing files are never overwritten and absent ones are silently
		/// skipped.
		/// </summary>
		private void CopyDlls(string extensionsFolder, string destinationFolder)
		{
			if(string.IsNullOrEmpty(extensionsFolder))
				{
					throw new ArgumentNullException("extensionsFolder");
				}
				
			if(string.IsNullOrEmpty(destinationFolder))
				{
					throw new ArgumentNullException("destinationFolder");
				}
            ArrayList libraries = new ArrayList();

            libraries.Add("msvcp71.dll");
            libraries.Add("msvcr71.dll");
            libraries.Add("ACEXML_Parser.dll");
            libraries.Add("RuntimeExecutionData.dll");
            libraries.Add("ACE.dll");
            libraries.Add("ACEXML.dll");
            libraries.Add("Base.dll");

            foreach (string libraryFile in libraries)
            {
                string source = Path.Combine(extensionsFolder, libraryFile);
                string destination = Path.Combine(destinationFolder, libraryFile);

                if (!File.Exists(destination) & File.Exists(source))
                    File.Copy(source, destination);
            }
		}

		/// <summary>
		/// Returns a managed bitmap for resource id in the library at path, or null when either the
		/// library or the resource cannot be loaded.
		/// </summary>
		private Bitmap GetBitmap(string path, string id)
		{
			if(string.IsNullOrEmpty(path))
				{
					throw new ArgumentNullException("path");
				}
				
			if(string.IsNullOrEmpty(id))
				{
					throw new ArgumentNullException("id");
				}
            IntPtr hMod = LoadLibrary(path);

            try
            {
                if (hMod != IntPtr.Zero)
                {
                    IntPtr hBmp = LoadBitmap(hMod, id);

                    if (hBmp != IntPtr.Zero)
                    {
                        // FromHbitmap copies the pixels into a new managed bitmap, so the GDI
                        // handle can be deleted at once; the finally block frees the module
                        // whether or not a bitmap was found.
                        Bitmap bmp = Image.FromHbitmap(hBmp);

                        DeleteObject(hBmp);

                        this.ReplaceColour(bmp);

                        return bmp;
                    }
                }
            }
            finally
            {
                FreeLibrary(hMod);
            }

            return null;
		}

		/// <summary>
		/// Only the RGB channels are compared, so black at any alpha becomes transparent white:
		/// ARGB (255,0,0,0) turns into (0,255,255,255). GetPixel and SetPixel run per pixel, so a
		/// 32 by 32 icon makes 1024 calls of each.
		/// </summary>
		private void ReplaceColour(Bitmap bitmap)
		{
			for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    Color pixelColour = bitmap.GetPixel(x, y);

                    if (pixelColour.R == Color.Black.R && pixelColour.G == Color.Black.G && pixelColour.B == Color.Black.B)
                        bitmap.SetPixel(x, y, Color.FromArgb(0, Color.White));
                }
            }
		}
	}
}
