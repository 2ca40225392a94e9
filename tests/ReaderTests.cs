using Xunit;
using ZenvoLix;

namespace ZenvoLix.Tests
{
    /// <summary>
    /// The text-protocol jobs of NFC_Port, run against the reader stand-in on its pseudo-terminal.
    /// </summary>
    public class ReaderTests : StandInTest
    {
        const string CardA = "A:04A1B2C3";
        /// <summary>
        /// Twelve zero bytes: a type A read returns 16 bytes, the written block and the three after
        /// it, and only the first of those four is ever written.
        /// </summary>
        const string Zeros = "000000000000000000000000";

        string FirstUID()
        {
            return Until(nfc.GetUID, 1500);
        }

        [Fact]
        public void OpenAndCloseTheReader()
        {
            Assert.True(nfc.Open());
            Assert.True(nfc.Close());
        }

        [Fact]
        public void PollingGivesTheCardOnTheReader()
        {
            reader.SetCards(CardA);
            nfc.Open();
            nfc.start_polling_uid();
            Assert.Equal("A,04A1B2C3", FirstUID());
            reader.SetCards("3:E004010012345678");
            Assert.Equal("3,E004010012345678", FirstUID());
            reader.SetCards();
            Assert.Equal("", FirstUID());
        }

        [Fact]
        public void WrittenBlocksReadBackForEachCardType()
        {
            reader.SetCards(CardA);
            nfc.Open();
            Assert.Equal("", nfc.ReadBlock("4", 0));
            Assert.False(reader.Polling);
            nfc.WriteBlock("04", "11223344", 0);
            Assert.Equal("A,11223344" + Zeros, nfc.ReadBlock("04", 0));

            reader.SetCards("B:D0023300AABBCCDD");
            nfc.WriteBlock("05", "55667788", 1);
            Assert.Equal("B,55667788", nfc.ReadBlock("05", 1));

            reader.SetCards("3:E004010012345678");
            nfc.WriteBlock("06", "99AABBCC", 2);
            nfc.WriteBlock("06", "99AA", 2);
            Assert.Equal("3,0099AABBCC", nfc.ReadBlock("06", 2));

            reader.SetCards("F:0123456789ABCDEF");
            nfc.WriteBlock("07", "00112233445566778899AABBCCDDEEFF", 3);
            // Felica reads come back as the 16 data bytes alone, with no type prefix.
            Assert.Equal("00112233445566778899AABBCCDDEEFF", nfc.ReadBlock("07", 3));
        }

        [Fact]
        public void MifareReadAuthenticatesWithTheCardId()
        {
            reader.SetCards(CardA);
            nfc.Open();
            nfc.WriteBlock("08", "CAFEF00D", 0);
            Assert.Equal("A,CAFEF00D" + Zeros, nfc.read_14443a_M("08"));
            reader.SetCards();
            Assert.Equal("", nfc.read_14443a_M("08"));
        }

        [Fact]
        public void Srix4kUidIsRead()
        {
            reader.SetCards("B:D0023300AABBCCDD");
            nfc.Open();
            Assert.Equal("B,D0023300AABBCCDD", nfc.get_srix4k_uid());
        }

        [Fact]
        public void P2pAndCardEmulationReachTheReader()
        {
            nfc.Open();
            nfc.p2p_on();
            Assert.True(reader.P2p);
            nfc.p2p_off();
            Assert.False(reader.P2p);
            nfc.cea_on("04A1B2C3");
            Assert.Equal("A:04A1B2C3", reader.Emulation);
            nfc.ceb_on("11223344");
            Assert.Equal("B:11223344", reader.Emulation);
            nfc.ce_off();
            Assert.Equal("", reader.Emulation);
        }
    }
}
