using System;
using System.Threading;
using ZenvoLix;

namespace Example
{
    // Opens the reader on the given port, prints the first card ID it reports and that card's
    // block 00.
    public static class Program
    {
        public static int Main(string[] args)
        {
            NFC_Port nfc = new NFC_Port();
            nfc.Init(args[0]);
            if (!nfc.Open())
            {
                Console.WriteLine("cannot open " + args[0]);
                return 1;
            }
            nfc.start_polling_uid();
            string uid = "";
            for (int i = 0; i < 50 && uid == ""; i++)
            {
                uid = nfc.GetUID();
                Thread.Sleep(100);
            }
            Console.WriteLine("card: " + uid);
            if (uid != "")
            {
                Console.WriteLine("block 00: " + nfc.ReadBlock("00", "AB3F".IndexOf(uid[0])));
            }
            nfc.Close();
            return uid == "" ? 1 : 0;
        }
    }
}
