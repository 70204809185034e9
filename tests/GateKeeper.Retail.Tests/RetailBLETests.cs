/*
 * Checks that parsing a read-by-type reply keeps every handle-value pair, not only the first.
 */
using System.Linq;
using GateKeeper.BLE.BLEHci.ATTEvents;
using Xunit;

namespace GateKeeper.Retail.Tests
{
    public class RetailBLETests
    {
        [Fact]
        public void ReadByTypeReplyKeepsEveryHandleValuePair()
        {
            // 04 FF len, ATT_ReadByTypeRsp, success, handle 0, PduLen 7 = 1 + 2 pairs of Length 3.
            var rsp = new ATT_ReadByTypeRsp(new byte[] { 0x04, 0xFF, 0x0D, 0x09, 0x05, 0x00, 0x00, 0x00, 0x07, 0x03, 0x10, 0x00, 0xAA, 0x20, 0x00, 0xBB });

            // Item1 of each pair is its handle and Item2 its value bytes. Both pairs must come out
            // in order.
            Assert.Equal(new ushort[] { 0x10, 0x20 }, rsp.Values.Select(v => v.Item1));
            Assert.Equal(new byte[] { 0xAA, 0xBB }, rsp.Values.Select(v => v.Item2[0]));
        }
    }
}
