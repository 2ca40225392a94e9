using System;
using System.Diagnostics;
using ReaderStub;

namespace ZenvoLix.Tests
{
    /// <summary>
    /// Each test gets its own reader stand-in, holding the given cards, and an NFC_Port on its path.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        protected readonly Reader reader;
        protected readonly NFC_Port nfc = new NFC_Port();

        protected StandInTest(params string[] cards)
        {
            reader = new Reader(cards);
            nfc.Init(reader.Path);
        }

        public void Dispose()
        {
            nfc.Close();
            reader.Dispose();
        }

        /// <summary>
        /// Calls again and again until the call gives something or the time is up.
        /// </summary>
        protected static string Until(Func<string> call, int milliseconds)
        {
            string ret = "";
            for (Stopwatch watch = Stopwatch.StartNew(); ret == "" && watch.ElapsedMilliseconds < milliseconds;)
            {
                ret = call();
            }
            return ret;
        }
    }
}
