using System;
using System.Collections.Generic;
using System.Linq;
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

        /// <summary>
        /// One inventory frame: an 18-byte header with the ID count at 11 and the first ID's length
        /// at 17, then that ID and each later one behind a 6-byte header with its length at 5. With
        /// no IDs it is the bare 16-byte header.
        /// </summary>
        static byte[] Frame(params string[] ids)
        {
            List<byte> frame = new List<byte>(new byte[ids.Length == 0 ? 16 : 17]);
            foreach (string id in ids)
            {
                if (frame.Count > 17)
                {
                    frame.AddRange(new byte[5]);
                }
                frame.Add((byte)(id.Length / 2));
                frame.AddRange(Convert.FromHexString(id));
            }
            frame[0] = 0x70;
            frame[7] = (byte)((frame.Count - 9) >> 8);
            frame[8] = (byte)(frame.Count - 9);
            frame[11] = (byte)ids.Length;
            return frame.ToArray();
        }

        [Fact]
        public void ParsersFinishACutFrameAfterAnIdleReadAndRefuseAMisfitLength()
        {
            nfc.Open();
            reader.SetCards();
            Inventory(300);
            byte[] frame = Frame(Second);
            Assert.Equal("", nfc.parserUID(frame[..20]));
            Assert.Equal("", nfc.doTimer0());
            Assert.Equal(Second, nfc.parserUID(frame[20..]));

            byte[] answer = { 9, 1, 0, 1, 5, 0x12, 0x34, 0x56, 0x78, 0x9a };
            Assert.Equal("123456789a", nfc.parserLEGICUID(answer));
            answer[0] = 10;
            Assert.Equal("", nfc.parserLEGICUID(answer));
        }

        [Fact]
        public void ParserGivesEveryIdOfALongCutFrameAndTheIdsBehindAnEmptyHeader()
        {
            NFC_Port parser = new NFC_Port();
            parser.Init("/dev/no-such-reader");
            parser.doTimer0();
            parser.doTimer0();
            string[] ids = new string[30];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = Second[..^2] + i.ToString("x2");
            }
            byte[] reply = Frame(First).Concat(Frame(ids)).ToArray();
            Assert.Equal(First + ",", parser.parserUID(reply[..^12]));
            Assert.Equal(string.Join(",", ids), parser.parserUID(reply[^12..]));

            Assert.Equal(Second, parser.parserUID(Frame().Concat(Frame(Second)).ToArray()));
        }
    }
}
