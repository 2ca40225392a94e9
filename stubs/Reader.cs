// Stand-in for the NFC reader device, not a rebuild of one: it makes its own pseudo-terminal,
// answers the library's text and binary commands from the cards it holds in memory, and prints
// each command it understood. Polling and inventory answers come about 200 ms after the last
// command or answer.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ReaderStub
{
    /// <summary>
    /// A card on the reader: its type letter (A, B, 3 or F), its ID and 256 blocks, zero at start.
    /// </summary>
    public class Card
    {
        public char Type;
        public byte[] Id;
        public byte[] Memory;

        public Card(string spec)
        {
            Type = char.ToUpperInvariant(spec[0]);
            Id = Convert.FromHexString(spec.Substring(2));
            Memory = new byte[256 * (Type == 'F' ? 16 : 4)];
        }

        public byte[] Read(int block, int count)
        {
            byte[] data = new byte[count];
            int start = block * Memory.Length / 256;
            for (int i = 0; i < count; i++)
            {
                data[i] = Memory[(start + i) % Memory.Length];
            }
            return data;
        }

        public void Write(int block, byte[] data)
        {
            Array.Copy(data, 0, Memory, block * Memory.Length / 256, data.Length);
        }

        public string Banner()
        {
            switch (Type)
            {
                case 'A': return "ISO14443 type A";
                case 'B': return "ISO14443 type B";
                case '3': return "ISO15693";
                default: return "Felica";
            }
        }
    }

    public class Reader : IDisposable
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fd, nuint count, int timeout);
        [DllImport("libc")] static extern int close(int fd);

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
        const short POLLIN = 1;
        static readonly byte[] InventoryOn = { 0x8c, 0x00, 0x05, 0x00, 0x00, 0x01, 0x01 };
        static readonly byte[] InventoryOff = { 0x8c, 0x00, 0x05, 0x00, 0x00, 0x01, 0x00 };

        public string Path;
        public bool Polling, Inventory, P2p;
        /// <summary>
        /// "" when no card is emulated, else the emulated type and uid, as "A:uid" or "B:uid".
        /// </summary>
        public string Emulation = "";

        List<Card> _cards = new List<Card>();
        int _authBlock = -1;
        int _fd;
        volatile bool _stop;
        DateTime _last = DateTime.Now;
        readonly object _gate = new object();
        Thread _listener, _ticker;

        public Reader(params string[] cards)
        {
            SetCards(cards);
            _fd = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (_fd < 0 || grantpt(_fd) != 0 || unlockpt(_fd) != 0)
            {
                throw new InvalidOperationException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            Path = Marshal.PtrToStringAnsi(ptsname(_fd));
            _listener = new Thread(Listen) { IsBackground = true };
            _ticker = new Thread(Tick) { IsBackground = true };
            _listener.Start();
            _ticker.Start();
        }

        /// <summary>
        /// Puts these cards, each "TYPE:ID" in hex, on the reader in place of the ones there.
        /// </summary>
        public void SetCards(params string[] cards)
        {
            lock (_gate)
            {
                _cards = new List<Card>();
                foreach (string spec in cards)
                {
                    _cards.Add(new Card(spec));
                }
            }
        }

        public void Dispose()
        {
            _stop = true;
            _listener.Join();
            _ticker.Join();
            close(_fd);
        }

        void Listen()
        {
            byte[] buffer = new byte[4096];
            while (!_stop)
            {
                // A burst is all that arrives until the line has been quiet for 30 ms. While no
                // side has the slave open, poll reports a hang-up and read fails: wait and retry.
                List<byte> burst = new List<byte>();
                PollFd fd = new PollFd { Fd = _fd, Events = POLLIN };
                while (poll(ref fd, 1, burst.Count == 0 ? 100 : 30) > 0)
                {
                    nint n = read(_fd, buffer, buffer.Length);
                    if (n <= 0)
                    {
                        Thread.Sleep(50);
                        break;
                    }
                    burst.AddRange(new ArraySegment<byte>(buffer, 0, (int)n));
                }
                if (burst.Count > 0)
                {
                    lock (_gate)
                    {
                        _last = DateTime.Now;
                        try
                        {
                            Take(burst.ToArray());
                        }
                        catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
                        {
                            Console.WriteLine("not understood: " + Convert.ToHexString(burst.ToArray()));
                        }
                    }
                }
            }
        }

        void Tick()
        {
            while (!_stop)
            {
                Thread.Sleep(10);
                lock (_gate)
                {
                    if (DateTime.Now - _last < TimeSpan.FromMilliseconds(200))
                    {
                        continue;
                    }
                    _last = DateTime.Now;
                    if (Polling && _cards.Count > 0)
                    {
                        Answer(_cards[0], _cards[0].Id);
                    }
                    if (Inventory)
                    {
                        List<byte> frames = new List<byte>();
                        foreach (Card card in _cards)
                        {
                            // byte 0 = 0x70, bytes 7-8 = length less 9, byte 11 = ID count,
                            // byte 17 = ID length, then the ID.
                            byte[] frame = new byte[18 + card.Id.Length];
                            frame[0] = 0x70;
                            frame[7] = (byte)((frame.Length - 9) >> 8);
                            frame[8] = (byte)(frame.Length - 9);
                            frame[11] = 1;
                            frame[17] = (byte)card.Id.Length;
                            card.Id.CopyTo(frame, 18);
                            frames.AddRange(frame);
                        }
                        Write(frames.ToArray());
                    }
                }
            }
        }

        void Write(byte[] data)
        {
            write(_fd, data, data.Length);
        }

        void Answer(Card card, byte[] data)
        {
            Write(Encoding.ASCII.GetBytes(card.Banner() + "\r\n[" + Convert.ToHexString(data) + "]\r\n"));
        }

        static bool Holds(byte[] burst, byte[] part)
        {
            return burst.AsSpan().IndexOf(part) >= 0;
        }

        static byte[] Join(params byte[][] parts)
        {
            List<byte> all = new List<byte>();
            foreach (byte[] part in parts)
            {
                all.AddRange(part);
            }
            return all.ToArray();
        }

        /// <summary>
        /// A text command is ASCII hex "01 LL 00 03 04 command 00 00", LL being its byte count;
        /// anything else is taken as binary frames.
        /// </summary>
        void Take(byte[] burst)
        {
            byte[] b = null;
            try
            {
                b = Convert.FromHexString(Encoding.ASCII.GetString(burst));
            }
            catch (FormatException)
            {
            }
            if (b != null && b.Length >= 7 && b[0] == 1 && b[1] == b.Length && b[2] == 0 && b[3] == 3 && b[4] == 4)
            {
                Command(b[5..^2]);
            }
            else if (Holds(burst, InventoryOn))
            {
                Inventory = true;
                Console.WriteLine("inventory on");
            }
            else if (Holds(burst, InventoryOff))
            {
                Inventory = false;
                Console.WriteLine("inventory off");
            }
            else if (burst.Length == 5 && burst[0] == 4 && burst[1] == 1)
            {
                // LEGIC search: [length less 1] [01] [count] then each ID's length and the ID.
                List<byte> answer = new List<byte> { 0, 1, (byte)(_cards.Count >> 8), (byte)_cards.Count };
                foreach (Card card in _cards)
                {
                    answer.Add((byte)card.Id.Length);
                    answer.AddRange(card.Id);
                }
                answer[0] = (byte)(answer.Count - 1);
                Write(answer.ToArray());
                Console.WriteLine("LEGIC search " + burst[2]);
            }
        }

        void Command(byte[] c)
        {
            Card card = _cards.Count > 0 ? _cards[0] : null;
            string note = "";
            switch (c.Length > 0 ? c[0] : 0)
            {
                case 0xCA:
                    Polling = true;
                    note = "polling on";
                    break;
                case 0xFC:
                case 0xFF:
                    Polling = false;
                    note = "polling off";
                    break;
                case 0xEE:
                    P2p = true;
                    note = "p2p on";
                    break;
                case 0xEF:
                    P2p = false;
                    note = "p2p off";
                    break;
                case 0xCE:
                    Emulation = (c[1] == 0 ? "A:" : "B:") + Convert.ToHexString(c, 2, c.Length - 2);
                    note = "emulating " + Emulation;
                    break;
                case 0xCF:
                    Emulation = "";
                    note = "emulation off";
                    break;
                case 0xA0:
                    if (card != null && card.Type == 'A')
                    {
                        Answer(card, IdWithBcc(card));
                    }
                    break;
                case 0xC1:
                    _authBlock = card != null && card.Type == 'A' && c[3..].AsSpan().SequenceEqual(IdWithBcc(card)) ? c[2] : -1;
                    note = _authBlock < 0 ? "authentication refused" : "authenticated";
                    break;
                case 0xC8:
                    if (card != null && c[1] == 0x30 && c[2] == _authBlock)
                    {
                        Answer(card, card.Read(c[2], 16));
                    }
                    break;
                case 0x18:
                    if (card != null)
                    {
                        ToCard(card, c[1..]);
                    }
                    break;
            }
            Console.WriteLine(Convert.ToHexString(c) + (note == "" ? "" : "  " + note));
        }

        static byte[] IdWithBcc(Card card)
        {
            byte bcc = 0;
            foreach (byte b in card.Id)
            {
                bcc ^= b;
            }
            return Join(card.Id, new byte[] { bcc });
        }

        void ToCard(Card card, byte[] c)
        {
            if (card.Type == 'A' && c[0] == 0x30)
            {
                Answer(card, card.Read(c[1], 16));
            }
            else if (card.Type == 'A' && c[0] == 0xA2)
            {
                card.Write(c[1], c[2..6]);
            }
            else if (card.Type == 'B' && c[0] == 0x06)
            {
                // The SRIX4K's one-byte chip id is its ID's last byte.
                Answer(card, card.Id[^1..]);
            }
            else if (card.Type == 'B' && c[0] == 0x0B)
            {
                Answer(card, card.Id);
            }
            else if (card.Type == 'B' && c[0] == 0x08)
            {
                Answer(card, card.Read(c[1], 4));
            }
            else if (card.Type == 'B' && c[0] == 0x09)
            {
                card.Write(c[1], c[2..6]);
            }
            else if (card.Type == '3' && c[1] == 0x20)
            {
                Answer(card, Join(new byte[] { 0 }, card.Read(c[2], 4)));
            }
            else if (card.Type == '3' && c[1] == 0x21)
            {
                card.Write(c[2], c[3..7]);
            }
            else if (card.Type == 'F' && c[0] == 0x06)
            {
                Answer(card, Join(new byte[] { 1 }, card.Id, new byte[8]));
            }
            else if (card.Type == 'F' && c[1] == 0x06)
            {
                Answer(card, Join(new byte[] { 7 }, card.Id, new byte[] { 0, 0, 1 }, card.Read(c[15], 16)));
            }
            else if (card.Type == 'F' && c[1] == 0x08)
            {
                card.Write(c[15], c[16..32]);
                Answer(card, Join(new byte[] { 9 }, card.Id, new byte[] { 0, 0 }));
            }
        }
    }
}
