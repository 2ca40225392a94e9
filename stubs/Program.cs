// Stand-in for the NFC reader device (see Reader.cs): run it with the cards on the reader as
// TYPE:ID, then open the path it prints with NFC_Port.
using System;
using System.Threading;

namespace ReaderStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Reader reader = new Reader(args);
            Console.WriteLine(reader.Path);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
