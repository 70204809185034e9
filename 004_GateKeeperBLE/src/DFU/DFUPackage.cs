/*
 * Holds a firmware package's images and its signed init packet. PackageLength builds the 12-byte
 * size record that the updater writes before any image data. The record is three uint32 sizes in
 * softdevice, bootloader and application order. An image that is null counts as zero bytes.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace GateKeeper.BLE.DFU
{
    public class DFUPackage
    {
        public byte[] Application { get; set; }

        public byte[] Softdevice { get; set; }

        public byte[] Bootloader { get; set; }

        public DFUInitPacketHMAC256 InitPacket { get; set; }

        public DFUPackage()
        {
            
        }

        /// <summary>
        /// Example: with only a 40000-byte application, the result holds 0, 0 and 40000 as three
        /// 4-byte values in host byte order.
        /// </summary>
        public byte[] PackageLength()
        {
            var packageLengthBytes = new byte[12];

            // The null-conditional operator gives a null int? when an image is absent. The checks
            // below turn that into zero.
            var applicationLength = this.Application?.Length;
            var softdeviceLength = this.Softdevice?.Length;
            var bootloaderLength = this.Bootloader?.Length;
            
            // A MemoryStream built over an existing array writes into that array in place and
            // cannot grow. The three 4-byte writes fill it exactly, and returning the array
            // returns what was written.
            using (MemoryStream ms = new MemoryStream(packageLengthBytes))
            {
                //        IMAGE1             IMAGE2               IMAGE3
                //**********************|**********************|....
                //Softdevice             Bootloader             Application
                //Size in bytes

                if (softdeviceLength.HasValue)
                    ms.Append(BitConverter.GetBytes((uint)softdeviceLength.Value));
                else
                    ms.Append(BitConverter.GetBytes((uint)0));

                if (bootloaderLength.HasValue)
                    ms.Append(BitConverter.GetBytes((uint)bootloaderLength.Value));
                else
                    ms.Append(BitConverter.GetBytes((uint)0));

                if (applicationLength.HasValue)
                    ms.Append(BitConverter.GetBytes((uint)applicationLength.Value));
                else
                    ms.Append(BitConverter.GetBytes((uint)0));
            }

            return packageLengthBytes;
        }
    }
}
