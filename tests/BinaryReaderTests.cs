using System;
using System.Text;
using Xunit;
using ZenvoLix;

namespace ZenvoLix.Tests
{
    /// <summary>
    /// The binary reader's set-up and inventory, the LEGIC search, raw sends and the frame parsers.
    /// </summary>
    public class BinaryReaderTests : StandInTest
    {
        // The first ID carries bytes that a terminal would otherwise take as line ends or flow
        // control.
        const string First = "30000a0d111303e2801160600207";
        const string Second = "3000e28011606000020712345678";

        public BinaryReaderTests() : base("A:" + First, "A:" + Second)
        {
        }

        string Inventory(int milliseconds)
        {
            return Until(nfc.doTimer0, milliseconds);
        }

        [Fact]
        public void InventoryGivesTheCardsUntilStoppedAndAgainAfterARestart()
        {
            nfc.Open();
            Assert.Equal(First + "," + Second, Inventory(2000));
            nfc.find(false);
            Inventory(400);
            Assert.Equal("", Inventory(600));
            nfc.find(true);
            Assert.Equal(First + "," + Second, Inventory(2000));
        }

        [Fact]
        public void LegicSearchGivesTheCardsOfAKnownFamilyOnly()
        {
            nfc.Open();
            Assert.Equal(First + "," + Second, nfc.doTimer(1));
            Assert.Equal("", nfc.doTimer(9));
        }

        [Fact]
        public void RawBytesReachTheReader()
        {
            nfc.Open();
            nfc.Send2(Encoding.ASCII.GetBytes("0108000304EE0000"));
            Assert.True(reader.P2p);
        }

        [Fact]
        public void ParsersFinishACutFrameAndRefuseAMisfitLength()
        {
            NFC_Port parser = new NFC_Port();
            parser.Init("/dev/no-such-reader");
            parser.doTimer0();
            parser.doTimer0();
            byte[] frame = new byte[32];
            frame[0] = 0x70;
            frame[8] = 23;
            frame[11] = 1;
            frame[17] = 14;
            Convert.FromHexString(Second).CopyTo(frame, 18);
            Assert.Equal("", parser.parserUID(frame[..20]));
            Assert.Equal(Second, parser.parserUID(frame[20..]));

            byte[] answer = { 9, 1, 0, 1, 5, 0x12, 0x34, 0x56, 0x78, 0x9a };
            Assert.Equal("123456789a", parser.parserLEGICUID(answer));
            answer[0] = 10;
            Assert.Equal("", parser.parserLEGICUID(answer));
        }
    }
}
