using GateKeeper.Common;
using GateKeeper.NFC;
using Xunit;

namespace GateKeeper.NFC.Tests
{
    public class NFCControllerTests
    {
        [Fact]
        public void StartWithoutPCSCStaysStoppedWithNoReaders()
        {
            // No PC/SC here (winscard.dll is Windows-only, no reader attached).
            var changes = 0;
            // Counts reader-state events. With no PC/SC, Start must raise none, so the count has
            // to stay 0.
            using (var nfc = new NFCController { ReaderStateChanged = (s, e) => changes++ })
            {
                nfc.Start();

                Assert.Equal(OperationalState.Stopped, nfc.State);
                Assert.Empty(nfc.CurrentDevices);
                Assert.Empty(nfc.CurrentReaderStates);
                Assert.Null(nfc.CurrentCardId);
                Assert.Equal(0, changes);
            }
        }
    }
}
