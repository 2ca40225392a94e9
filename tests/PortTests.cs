/*
 * Opening NFC_Port on a path where no device exists returns false without throwing, and Close
 * still returns true afterwards.
 */
using Xunit;
using ZenvoLix;

namespace ZenvoLix.Tests
{
    public class PortTests
    {
        [Fact]
        public void OpenFailsQuietlyOnAMissingPortAndCloseStillSucceeds()
        {
            NFC_Port nfc = new NFC_Port();
            nfc.Init("/dev/no-such-reader");
            Assert.False(nfc.Open());
            Assert.True(nfc.Close());
        }
    }
}
