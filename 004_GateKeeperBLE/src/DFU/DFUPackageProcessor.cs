/*
 * Builds a DFUPackage from a zip archive that comes from an embedded resource, a stream or a file
 * path. All three paths lead to ProcessArchive. It reads the init packet entry and the application
 * entry into memory. Only InitPacket and Application are set, so Softdevice and Bootloader stay
 * null and PackageLength reports zero for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace GateKeeper.BLE.DFU
{
    public static class DFUPackageProcessor
    {
        static readonly string ZIP_ARCHIVE_INIT_PACKET_FILENAME = "application.dat";
        static readonly string ZIP_ARCHIVE_APPLICATION_FILENAME = "application.bin";

        public static DFUPackage ProcessResource()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null when no resource has this name. The
            // ZipArchive constructor then throws ArgumentNullException.
            var stream = assembly.GetManifestResourceStream("GateKeeper.BLE.app_147_signed.zip");

            return ProcessStream(stream);
        }

        public static DFUPackage ProcessStream(Stream zipstream)
        {
            var archive = new ZipArchive(zipstream);

            return ProcessArchive(archive);
        }

        public static DFUPackage ProcessFile(string filename)
        {
            var archive = ZipFile.OpenRead(filename);

            return ProcessArchive(archive);
        }

        private static DFUPackage ProcessArchive(ZipArchive archive)
        {
            var result = new DFUPackage();

            // GetEntry returns null for a missing entry, and the Open call below then throws
            // NullReferenceException.
            var initPackageEntry = archive.GetEntry(ZIP_ARCHIVE_INIT_PACKET_FILENAME);
            byte[] initpacketBytes = null;
            using (var ms = new MemoryStream())
            {
                initPackageEntry.Open().CopyTo(ms);
                initpacketBytes = ms.ToArray();
            }

            // The entry must hold the base fields followed by at least 32 signature bytes, or
            // parsing throws.
            var initpacket = new DFUInitPacketHMAC256(initpacketBytes);
            result.InitPacket = initpacket;

            var applicationEntry = archive.GetEntry(ZIP_ARCHIVE_APPLICATION_FILENAME);
            byte[] appBytes = null;
            using (var ms = new MemoryStream())
            {
                applicationEntry.Open().CopyTo(ms);
                appBytes = ms.ToArray();
            }

            result.Application = appBytes;

            return result;
        }
    }
}
