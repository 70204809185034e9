/*
 * Builds a DFUPackage from a zip archive that comes from an embedded resource, a stream or a file
 * path. All three entry points open the archive and pass it to ProcessArchive. ProcessArchive
 * parses "application.dat" as the HMAC init packet and keeps "application.bin" as the application
 * image. Softdevice and Bootloader are never set here, so PackageLength reports 0 for both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GateKeeper.BLE.DFU
{
	public static class DFUPackageProcessor
	{
		static readonly string ZIP_ARCHIVE_INIT_PACKET_FILENAME = "application.dat";
		static readonly string ZIP_ARCHIVE_APPLICATION_FILENAME = "application.bin";

		public static DFUPackage ProcessResource()
		{
			var assembly = System.Reflection.Assembly.GetExecutingAssembly();
			// The embedded resource is looked up by its full manifest name, so the name must match
			// the one in the assembly exactly.
			var astream = assembly.GetManifestResourceStream("GateKeeper.BLE.app_147_signed.zip");
			return ProcessStream(astream);
		}


		public static DFUPackage ProcessStream (System.IO.Stream zipstream)
		{
			return ProcessArchive(new System.IO.Compression.ZipArchive(zipstream));
		}

		public static DFUPackage ProcessFile (string filename)
		{
			return ProcessArchive(System.IO.Compression.ZipFile.OpenRead(filename));
		}

		static DFUPackage ProcessArchive (System.IO.Compression.ZipArchive archive)
		{
			var package = new DFUPackage();
			// Both entries must be present in the archive, because GetEntry returns null for a
			// missing name and the Open call that follows would then fail.
			var initEntry = archive.GetEntry(ZIP_ARCHIVE_INIT_PACKET_FILENAME);
			byte[] initdata = null;
			using (var ms = new System.IO.MemoryStream ())
			{
				initEntry.Open().CopyTo(ms);
				initdata = ms.ToArray();
			}
			var init = new DFUInitPacketHMAC256(initdata);
			package.InitPacket = init;

			var appEntry = archive.GetEntry(ZIP_ARCHIVE_APPLICATION_FILENAME);
			byte[] appdata = null;
			using (var ms = new System.IO.MemoryStream())
			{
				appEntry.Open().CopyTo(ms);
				appdata = ms.ToArray();
			}
			package.Application = appdata;
			return package;
		}
	}
}
