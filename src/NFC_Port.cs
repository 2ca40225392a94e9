/*
 * Drives a reader over a serial link in two styles. The first builds byte frames from
 * space-separated hex text (send2, doTimer0, doTimer, find), and parserUID or parserLEGICUID parse
 * the binary replies. The second sends hex-digit text commands (Send, SendForUID, SendForKEY),
 * reads the replies back as ASCII and parses them between '[' and ']'. The text helpers use ec
 * when isEc is set and the ComPort cp otherwise, while the byte-frame path always uses cp, so Init
 * and Open must run first. The card read and write methods issue fixed command sequences, each
 * followed by a fixed sleep and a drain or parse of the reply, and several end with
 * start_polling_uid. State shared across calls: cmd_index steps doTimer0 through its set-up
 * frames, TAG holds the card type from the last parsed text reply, and tmpbyte with notFinish
 * carries a partial binary frame into the next parserUID call.
 */
using System;
using System.Threading;

namespace ZenvoLix
{
    public class NFC_Port
    {
        #region "variables"
        /// <summary>
        /// Created in the constructor and named by Init; send2, send2_t and doTimer0 always use it,
        /// even when isEc is set.
        /// </summary>
        private ComPort cp = null;		
		/// <summary>
		/// Round counter for ReciveKEY and ReciveUID, which allow at most four follow-up reads;
		/// GetUID and the SendFor helpers zero it before each receive.
		/// </summary>
		private int count=0;
        /// <summary>
        /// When isEc is true, the text-command helpers and the read helpers use ec instead of cp;
        /// isEc starts false.
        /// </summary>
        private EC ec=null;
		private bool isEc =false;
		private int tag_type=0;
        /// <summary>
        /// Counts frames sent through send2 and send2_t and also picks doTimer0's next step.
        /// find(true) sets it to 1, and parserUID ignores its input until the count exceeds 1.
        /// </summary>
        private int cmd_index = 0;
        /// <summary>
        /// Number of leading bytes of tmpbyte that parserUID prepends to its next input; zero means
        /// nothing is pending.
        /// </summary>
        private int notFinish = 0;
        private int preEnd = 0;
        private int preLen = 0;
        /// <summary>
        /// Carry-over for partial frames, as long as the longest data that parserUID takes.
        /// </summary>
        byte[] tmpbyte=new byte[3072];
        /// <summary>
        /// Card type that parser_Ti_Pro_UID reads from marker text in a reply; ReciveUID turns it
        /// into the prefix letter 3, A, B or F.
        /// </summary>
        private enum tag
        {
            TAG_14443A,
            TAG_14443B,
            TAG_15693,
            TAG_FELICA

        }
        /// <summary>
        /// States of the ConvertEscapeSequences scanner: plain text, the character after a
        /// backslash, and the two digits after \x.
        /// </summary>
        private enum Expecting : byte
        {
            ANY = 1,
            ESCAPED_CHAR = 2,
            HEX_1ST_DIGIT = 3,
            HEX_2ND_DIGIT = 4
        }
        /// <summary>
        /// Starts as 15693 and is overwritten on every parser_Ti_Pro_UID call, whether or not that
        /// call finds a UID.
        /// </summary>
        tag TAG = tag.TAG_15693;
        #endregion
		/// <summary>
		/// Creates the ComPort without a port name, so Init must run before Open.
		/// </summary>
		public NFC_Port()
		{            
            cp = new ComPort();
        }


        // ComPort 초기화
        public void Init(string COM)
        {
            // Only the ComPort receives the name; ec is left as it is.
            cp.Init(COM);
        }

        // ComPort Open
        public bool Open()
        {
            // On the ComPort path, ComPort.Open swallows errors, so the returned open state is the
            // only sign that opening failed.
            if (isEc)
            {
                ec.Open();
                return ec.IsOpen;
            }
            cp.Open();           
            return cp.IsOpen();
        }

        // ComPort Close
        public bool Close()
        {
            // Returns true when the port ends up closed, including when it was already closed.
            if (isEc)
            {
                ec.Close();
                return !ec.IsOpen;
            }
            cp.Close();
            return  !cp.IsOpen();
        }

        // request 전송
        public void find(bool on)
        {
            
            // With on set, nothing is sent: cmd_index becomes 1, so the next doTimer0 call sends
            // its step 1 frame and step 0 is skipped. With on cleared, one frame is sent with no
            // wait and no read, and send2 advances cmd_index by one.
            if (on)
            {
                cmd_index = 1;
                return;             
            }
            else if (debug == 1)
            {
                
                // debug chooses between two frame layouts here, the same split that doTimer0 uses.
                send2("27 00 00 0a 8c 00 05 00 00 01 00 00 00 00", 0);
            
            }
            else
            {
                send2("08 0a 00 8c 00 05 00 00 01 00 00 00 00", 0);
            }
        }
        /// <summary>
        /// Turns space-separated hex text into bytes, writes them to cp and advances cmd_index.
        /// When sleep is positive, it also waits that long, reads once and parses the reply with
        /// parserLEGICUID. For example, "0a ff" becomes the two bytes 0x0A and 0xFF. Any exception,
        /// whether from parsing or from the port, is caught and yields an empty string.
        /// </summary>
        private string send2(string cmd, int sleep)
        {
            string ret = "";
            try
            {
                    // 공백문자 
                    char[] cc = new char[1];
                    cc[0] = ' ';
                    // The byte array is sized by token count, so a doubled space creates an empty
                    // token; its slot stays 0 and is still sent.
                    string[] hexArray = cmd.Split(cc);
                    // 공백문자로 구분된 문자열을 Byte로 변경하여 한바이트씩 단말기로 전송                
                    byte[] b = new byte[hexArray.Length];
                    for (int i = 0; i < hexArray.Length; i++)
                    {
                        if (hexArray[i] != "")
                        {
                            int value = int.Parse(hexArray[i], System.Globalization.NumberStyles.HexNumber);
                            // Convert.ToByte throws OverflowException for tokens above ff, such as
                            // "100". The catch then returns "" before the frame is sent or
                            // cmd_index changes.
                            b[i] = Convert.ToByte(value);
                        }
                    }
                    cp.Send2(b);
                    
                
                cmd_index++;
                // With sleep 0 this only yields the thread and no read follows, so the reply stays
                // buffered for a later ReadPortb.
                System.Threading.Thread.Sleep(sleep);
                if (sleep > 0)
                {
                    // ReadPortb returns null when the port is closed; bt.Length then throws, and
                    // the catch turns that into an empty result.
                    byte[] bt = cp.ReadPortb();
                    if (bt.Length > 0)
                    {
                        ret = parserLEGICUID(bt);
                    }
                }

            }catch (Exception){
            }
            return ret;
            
        }
        /// <summary>
        /// Unlike send2, this strips the spaces, writes the hex digits as ASCII text, and parses
        /// any reply with parserUID.
        /// </summary>
        private string send2_t(string cmd, int sleep)
        {
            string ret = "";
            try
            {
                string command = cmd.Replace(" ","");

                cp.Send(command);

                cmd_index++;
                System.Threading.Thread.Sleep(sleep);
                if (sleep > 0)
                {
                    byte[] bt = cp.ReadPortb();
                    if (bt.Length > 0)
                    {
                        ret = parserUID(bt);
                    }
                }

            }catch (Exception){
            }
            return ret;

        }                
        #region "type a"

        /// <summary>
        /// Extracts UIDs from binary reader frames as lowercase hex joined by commas, and does
        /// nothing until cmd_index exceeds 1. A frame is accepted when it is at least 32 bytes
        /// long, the high nibble of its first byte is 7 and its second byte is 0. In the header,
        /// bytes 7 and 8 hold a big-endian length to which 9 is added, byte 11 holds a UID count
        /// and byte 17 the first UID's length; the first UID starts at byte 18.
        /// </summary>
        public string parserUID(byte[] data)
        {
            string ret = "";
            int len = 0;
            int data_len = 0;
            int uid_count = 0;
            int total_len = 0;
            
            if (cmd_index > 1)
            {
                 

                int index = 0;
                // Prepends the saved bytes. data grows by notFinish and its old bytes move right,
                // copied from the end so none is overwritten before it moves; then tmpbyte fills
                // the front. With notFinish 3 and 5 new bytes, the result is 8 bytes: saved bytes
                // at 0 to 2 and new ones at 3 to 7.
                if(notFinish>0)
                {
                    int oldLen = data.Length;
                    Array.Resize<byte>(ref data, oldLen + notFinish);
                    index = oldLen - 1;
                    for(int i=oldLen+ notFinish-1; i>= notFinish;i--)
                    {
                        data[i] = data[index--];
                    }
                    index = notFinish - 1;
                    for (int i = notFinish - 1; i >= 0; i--)
                    {
                        data[i] = tmpbyte[index--];
                    }
                    index = 0;
                    notFinish = 0;
                }
                total_len = data.Length;
                // Inputs of 3072 bytes or more, the size of tmpbyte, are not parsed, so every
                // leftover copied below fits in tmpbyte.
                if (total_len > 0 && total_len < 3072)
                {
                    if (total_len >= 32 && ((data[index] >> 4) == 7) && (data[index + 1] == 0))
                    {
                        int index2 = index + 18;
                        // Example: bytes 7 and 8 of 0x00 and 0x17 give len 23 + 9 = 32. With byte
                        // 17 equal to 4, the first pass copies bytes 18 to 21 as eight hex
                        // characters, and total_len and len both drop from 32 to 10.
                        len = (data[index + 7] << 8 | data[index + 8]) + 9;
                        data_len = data[index + 17];
                        uid_count = data[index + 11];
                        // Each pass consumes one UID entry or one 16-byte frame with a zero count.
                        // total_len counts the bytes not yet consumed, and len the bytes the
                        // current frame still needs.
                        while (total_len >= len && total_len > 0)
                        {
                            // index stays 0 until a UID has been copied; after that, each pass
                            // starts where the previous entry ended and first adds a separating
                            // comma.
                            if (index > 0)
                            {   
                                ret+= ",";
                                // Fewer than 20 unread bytes cannot hold another entry, so len is
                                // set to 20 to end the loop and the bytes from index on are saved
                                // after it. In the 32-byte example, 10 bytes remain, so bytes 22
                                // to 31 go to tmpbyte with notFinish 10.
                                if (total_len >= 20)
                                {
                                    // A zero count means the previous frame is finished and a new
                                    // frame header begins at index; it is read at the same offsets
                                    // as the first one.
                                    if (uid_count == 0)
                                    {
                                        index2 = index + 18;
                                        len = (data[index + 7] << 8 | data[index + 8]) + 9;
                                        data_len = data[index + 17];
                                        uid_count = data[index + 11];

                                        if (uid_count > 0)
                                        {

                                            if (total_len >= len)
                                            {
                                                total_len -= 18;

                                                for (index = index2; index < index2 + data_len; index++)
                                                {
                                                    ret += IntTo2byteHex(data[index]);
                                                    total_len--;
                                                }
                                                uid_count--;
                                                len -= 18 + data_len;
                                            }
                                            else
                                            {
                                                for (int i = index; i < data.Length; i++)
                                                {
                                                    tmpbyte[i - index] = data[i];
                                                }
                                                notFinish = data.Length - index;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            // A frame whose UID count is zero is treated as 16
                                            // bytes long and removed by shifting the later bytes
                                            // left over it and shrinking the array.
                                            total_len -= 16;
                                            if (total_len > 0)
                                            {

                                                for (int i = index + 16; i < data.Length; i++)
                                                {
                                                    data[i - 16] = data[i];
                                                }
                                                Array.Resize<byte>(ref data, data.Length - 16);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Within one frame, each UID after the first has a 6-byte
                                        // prefix whose last byte, at index + 5, is its length, so
                                        // the UID bytes start at index + 6.
                                        index2 = index + 6;
                                        data_len = data[index + 5];
                                        if (total_len >= data_len + 6)
                                        {

                                            total_len -= 6;
                                            for (index = index2; index < index2 + data_len; index++)
                                            {

                                                ret += IntTo2byteHex(data[index]);
                                                total_len--;
                                            }
                                            uid_count--;
                                            len -= 6 + data_len;
                                        }
                                        else
                                        {
                                            // When this entry runs past the end of data, the bytes
                                            // from index on are copied to tmpbyte and total_len is
                                            // zeroed to leave the loop.
                                            for (int i = index; i < data.Length; i++)
                                            {
                                                tmpbyte[i - index] = data[i];
                                            }
                                            notFinish = data.Length - index;
                                            total_len = 0;
                                        }
                                    }
                                }
                                else
                                {
                                    len = 20;
                                }
                            }
                            else
                            {
                                ret = "";
                                if (uid_count > 0)
                                {

                                    // The first entry needs its 18 header bytes plus data_len UID
                                    // bytes to be present before any are copied.
                                    if (total_len >= data_len + 18)
                                    {
                                        total_len -= 18;

                                        for (index = index2; index < index2 + data_len; index++)
                                        {
                                            ret += IntTo2byteHex(data[index]);
                                            total_len--;
                                        }
                                        uid_count--;
                                        len -= 18 + data_len;
                                    }
                                    else
                                    {
                                        for (int i = index; i < data.Length; i++)
                                        {
                                            tmpbyte[i - index] = data[i];
                                        }
                                        notFinish = data.Length - index;
                                        total_len = 0;
                                    }
                                }
                                else
                                {
                                    // Same 16-byte removal as for later frames, done here at the
                                    // start of the array.
                                    total_len -= 16;
                                    if (total_len > 0)
                                    {

                                        for (int i = 16; i < data.Length; i++)
                                        {
                                            data[i - 16] = data[i];
                                        }
                                        Array.Resize<byte>(ref data, data.Length - 16);
                                        // After the empty frame is dropped, the next header is
                                        // read from the new start if at least 20 bytes remain;
                                        // otherwise len 20 ends the loop.
                                        if (total_len >= 20)
                                        {
                                            len = (data[index + 7] << 8 | data[index + 8]) + 9;
                                            data_len = data[index + 17];
                                            uid_count = data[index + 11];
                                        }
                                        else
                                        {
                                            len = 20;
                                        }
                                    }
                                }

                            }
                        }
                        // Bytes still unconsumed, as counted by total_len, are copied from index
                        // onward into tmpbyte for the next call.
                        if(total_len == 0)
                        {
                            notFinish = 0;
                        }
                        else
                        {
                            for (int i = index; i < data.Length; i++)
                            {
                                tmpbyte[i - index] = data[i];
                            }
                            notFinish = data.Length - index;
                        }
                    }
                    else
                    {
                        // Input too short to be a full frame is discarded when it is a 16-byte
                        // frame with a zero count, or when its first two bytes do not match the
                        // frame start. Otherwise it is kept whole in tmpbyte so it can be joined
                        // with the next read.
                        if ((total_len == 16 && data[index + 11] == 0) || (((data[index] >> 4) != 7) || (total_len > 1 && data[index + 1] != 0)))
                        {
                            tmpStr = "";
                            notFinish = 0;
                        }
                        else
                        {
                            for (int i = index; i < data.Length; i++)
                            {
                                tmpbyte[i- index] = data[i];
                            }
                            notFinish = data.Length - index;
                        }
                    }
                }
                // A zero or oversized remaining count leaves nothing pending.
                if (total_len == 0 || total_len > 3072)
                {
                    
                    notFinish = 0;
                }
            }
            return ret;
            
        }
        #endregion
        #region "LeGic type"
        /// <summary>
        /// Parses one length-prefixed reply. Byte 0 counts the bytes after it and must exceed 8,
        /// byte 1 must be 1, and bytes 2 and 3 give a big-endian UID count. Each UID is stored as a
        /// length byte followed by its bytes, starting at byte 4. UIDs come back as lowercase hex
        /// joined by commas, and any other input returns "". Example: 0A 01 00 02 03 11 22 33 02 44
        /// 55 gives "112233,4455".
        /// </summary>
        public string parserLEGICUID(byte[] data)
        {
            string ret = "";
            int index = 5;
            int len = 0;
            int data_len = 0;
            int uid_count = 0;
            int total_len = 0;
            total_len = data.Length;
            
            if (data.Length == data[0]+1 && data[0] > 8 && data[1] ==1)
            {                
                len = 5;

                data_len = data[4]; 
                uid_count = (data[2]<<8)+data[3];
                
                if (uid_count > 0 && total_len >= len+ data_len)
                {                    
                    for (index = len; index < len + data_len; index++)
                    {
                        
                        ret += IntTo2byteHex(data[index]);                       
                    }
                    uid_count--;

                    // A later entry that runs past the end is skipped without lowering uid_count;
                    // the loop still ends because index grows by at least one per pass and stops
                    // at total_len.
                    while (uid_count > 0 && total_len > index)
                    {
                        data_len = data[index++];
                        len = index;
                        ret += ",";
                        if (total_len >= len + data_len)
                        {
                            for (index = len; index < len + data_len; index++)
                            {

                                ret += IntTo2byteHex(data[index]);
                            }
                            uid_count--;
                        }
                        
                    }
                }
            }
            return ret;
        }
        #endregion
        /// <summary>
        /// Chooses the frame layout in find and doTimer0; its initial value 1 selects the first
        /// layout in each.
        /// </summary>
        int debug = 1;
        string tmpStr = "";
        private bool ch(int index, int len)
        {
            if (index < len)
                return true;
            else
                return false;
        }
       
        /// <summary>
        /// Sends a leading frame and then one frame picked by tag 1 to 5. Each send is followed by
        /// a 70 ms wait and one read parsed by parserLEGICUID, and only the second reply is
        /// returned. Any other tag value sends just the first frame and returns "". Both sends
        /// advance cmd_index.
        /// </summary>
        public string doTimer(int tag)
        {
            string ret = "";
            send2("04 00 02 79 40", 70);
            if (tag == 1)
            {
                ret = send2("04 01 00 43 8A", 70);
            }
            else if (tag == 2)
            {
                ret = send2("04 01 01 52 03", 70);
            }
            else if (tag == 3)
            {
                ret = send2("04 01 02 60 98", 70);
            }
            else if (tag == 4)
            {
                ret = send2("04 01 03 71 11", 70);
            }
            else if (tag == 5)
            {
                ret = send2("04 01 05 14 27", 70);
            }
            return ret;
        }
        /// <summary>
        /// Call repeatedly: cmd_index 0..8 picks the next set-up frame, and after that every call
        /// reads and parses UIDs. cmd_index 4 has no frame and is passed over.
        /// </summary>
        public string doTimer0()
        {
            string ret = "";
            if (cmd_index == 4)
                cmd_index++;
            
                if (debug == 1)
                {                       
                    if (cmd_index == 0)
                    {
                        // Set-up frames use sleep 0, so send2 returns "" without reading; their
                        // replies stay in the port and can be picked up by the first read at step
                        // 9.
                        ret = send2("00 07 04 03 01 04 04", 0);
                    }
                    else if (cmd_index == 1)
                    {
                        ret = send2("00 01 00 05 66 00 00 00 40", 0);

                    }
                    else if (cmd_index == 2)
                    {
                        ret = send2("00 02 00 05 67 00 00 00 03", 0);
                    }
                    else if (cmd_index == 3)
                    {
                        ret = send2("00 03 00 07 00 00 02 00 0a 00 4d", 0); // reg b04 on


                    }
                    else if (cmd_index == 5)
                    {
                        ret = send2("00 04 00 07 69 00 02 00 01 01 0a", 0);

                    }
                    else if (cmd_index == 6)
                    {
                        ret = send2("00 05 00 07 69 00 02 00 01 01 09", 0);

                    }
                    else if (cmd_index == 7)
                    {
                        ret = send2("00 06 00 07 69 00 02 00 01 01 0d", 0);

                    }
                    else if (cmd_index == 8)
                    {

                       ret = send2("00 07 00 11 86 00 02 00 00 00 0d 8c 00 05 00 00 01 01 00 01 06", 0);


                    }
                    else
                    {
                    // From step 9 on nothing is sent, so cmd_index stops changing. Every call does
                    // one read, waiting up to the 50 ms ReadTimeout set by ComPort.Open, and
                    // passes any bytes to parserUID.
                    byte[] bt = cp.ReadPortb();

                        if (bt != null && bt.Length >0)
                        {

                            ret = parserUID(bt);
                        }
                        
                    }
                }
                else
                {
                    // Same nine steps using the second frame layout, taken when debug is not 1.
                    if (cmd_index == 0)
                    {
                        ret = send2("07 04 03 01 04 04", 0);
                    }
                    else if (cmd_index == 1)
                    {
                        ret = send2("01 05 00 66 00 00 00 40", 0);

                    }
                    else if (cmd_index == 2)
                    {
                        ret = send2("02 05 00 67 00 00 00 03", 0);
                    }
                    else if (cmd_index == 3)
                    {
                        ret = send2("03 07 00 00 00 02 00 0a 00 4d", 0); // reg b04 on


                    }
                    else if (cmd_index == 5)
                    {
                        ret = send2("04 07 00 69 00 02 00 01 01 0a", 0);

                    }
                    else if (cmd_index == 6)
                    {
                        ret = send2("05 07 00 69 00 02 00 01 01 09", 0);

                    }
                    else if (cmd_index == 7)
                    {
                        ret = send2("06 07 00 69 00 02 00 01 01 0d", 0);

                    }
                    else if (cmd_index == 8)
                    {

                        ret = send2("07 11 00 86 00 02 00 00 00 0d 8c 00 05 00 00 01 01 00 01 06", 0);


                    }
                    else
                    {
                        byte[] bt = cp.ReadPortb();
                        if (bt != null && bt.Length > 0)
                        {
                            ret = parserUID(bt);
                        }
                    }
                }
            
            return ret;
        }
        
        /// <summary>
        /// Builds lowercase hex by peeling off the low nibble each pass, so digits come out least
        /// significant first, then reverses them and adds a leading 0 when the digit count is odd.
        /// Examples: 10 gives "a" and then "0a"; 0 gives "00"; 499 (0x1F3) gives "3f1", reversed
        /// and padded to "01f3". Negative input skips the loop and also gives "00".
        /// </summary>
        private string IntTo2byteHex(int value)
        {
            int dist = 0;
            char a;
            string res = "";
            string res2;
            while (value > 0)
            {
                dist = value & 15;
                if (dist > 9)
                {
                    a = (Char)(dist - 10 + 97);
                }
                else
                {
                    a = (Char)(dist + 48);
                }
                res += a;
                value = value >> 4;
            }
            if (res == "")
            {
                res = "0";
            }
            
            res2 = "";            
            int res_len = res.Length;
            if (res_len % 2 == 1)
            {
                res2 = "0";
            }
            for (int i = res_len - 1; i >= 0; i--)
            {
                res2 += res[i];
            }            
            return res2;
        }
        
        // UID를 인식한다.
        // UID가 하나일 경우 : A,FSGGSD
        // UID가 여러개일 경우 : A,FSGGSD,FSGGSD,FSGGSD,FSGGSD
        // 13.56MGHz 카드는 타입을 반환한다. : A, B, 3, F
        public string GetUID()
        {
            count = 0;
            return  ReciveUID();
        }

        // 레가시 카드의 펌웨어 버전을 확인한다. 리더당 한번만 확인한다.
        private string ReadFWDate(string Block)
        {
            Send("010C00030410002101000000", 100);
            Send("0109000304F0000000", 100);
            Send("0109000304F1FF0000", 100);
            return SendForUID("0108000304FF0000", 100);
        }

        // 카드종류에따른 블록읽기
        public string ReadBlock(string Block,int type)
        {
            if (type == 0)
            {
                return read_14443a(Block);
            }
            else if (type == 1)// b
            {
                return read_14443b(Block);
            }
            else if (type == 2)//15693
            {
                return t15693_read(Block);
            }
            else// F
            {
                return felica_read(Block);
            }
        }
      
        // 카드종류에따른 블록쓰기
        public string WriteBlock(string Block, string Data, int type)
        { 
            if (type == 0)
            {
                return write_14443a(Block, Data);
            }
            else if (type == 1)// b
            {
                return write_14443b(Block, Data);
            }
            else if (type == 2)//15693
            {
                return t15693_write(Block, Data);
            }
            else// F
            {
                return felica_write(Block, Data);
            }
        }

        #region "iso 15693 function"
        /// <summary>
        /// Accepts only a two-character block, which is spliced as hex text into the read command
        /// along with flag; any other length returns "" without sending. The result is the bracket
        /// content of the reply with its type prefix, and polling is restarted afterward.
        /// </summary>
        private string t15693_read(string block)
        {
            string flag = "00";// option flag
            string ret = "";
            if (block.Length == 2)
            {
                Send("010C00030410002101000000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                ret = SendForUID("010B00030418" + flag + "20" + block + "0000", 100);
                start_polling_uid();

            }
            return ret;
        }
        /// <summary>
        /// Needs a two-character block and eight characters of data. Always returns "", since Send
        /// drains every reply.
        /// </summary>
        private string t15693_write(string block, string data)
        {
            string flag = "40";
            if (block.Length == 2 && data.Length == 8)
            {
                Send("010C00030410002101000000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                Send("010F00030418" + flag + "21" + block + data + "0000" , 100);
                start_polling_uid();
            }
            return "";
        }
        #endregion
        #region "feliKa function"
        /// <summary>
        /// Offsets count from the start of SendForUID's result, which begins with a two-character
        /// type prefix. The poll reply must be longer than 18 characters, and its characters 4 to
        /// 17 are spliced into the read command. The read reply must be longer than 57 characters,
        /// and its characters 26 to 57 are returned. Polling restarts only when a read succeeds.
        /// </summary>
        private string felica_read(string block)
        {
            string data = "";
            if (block.Length == 2)
            {
                SendForUID("0108000304FC0000", 100);
                SendForUID("010C000304100021011A0000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                string tmp = SendForUID("010E000304180600FFFF00000000", 100);
                if (tmp.Length > 18)
                {
                    tmp = tmp.Substring(4, 14);
                    SendForUID("010E000304180600FFFF00000000", 100);
                    data = SendForUID("0118000304181006" + tmp + "000109000180" + block + "0000", 100);
                    if (data.Length > 57)
                    {
                        data = data.Substring(26,32);
                        start_polling_uid();
                    }
                    else
                    {
                        data = "";
                    }
                }
             }
            return data;
        }
        /// <summary>
        /// Runs the same poll as felica_read. It then pads data on the right with '0' up to 32
        /// characters, so "1234" gains 28 zeros, and returns the parsed reply; longer data is sent
        /// as given. Polling restarts whenever block has two characters, even if the poll failed.
        /// </summary>
        private string felica_write(string block, string data)
        {
            string ret = "";
            if (block.Length == 2)
            {
                SendForUID("0108000304FC0000", 100);
                SendForUID("010C000304100021011A0000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                string tmp = SendForUID("010E000304180600FFFF00000000", 100);
                if (tmp.Length > 18)
                {
                    tmp = tmp.Substring(4, 14);
                    SendForUID("010E000304180600FFFF00000000", 100);
                    for (;data.Length < 32;) data += '0';

                    ret = SendForUID("0128000304182008" + tmp + "000109000180" + block + data + "0000", 100);

                }
                start_polling_uid();
            }
            return ret;
            
        }
        private void felica_set_protocol()
        {
            Send("0108000304FC0000", 100);
            Send("010C000304100021011A0000", 100);
            Send("0109000304F0000000", 100);
            Send("0109000304F1FF0000", 100);
        }
        // felica reader의 카드 읽어들임 유무 확인
        private string felica_check_picc()
        {
            string value = SendForUID("010E000304180600FFFF00000000", 100);
            value = value.Substring(4);
            return value;
        }
        #endregion
        #region "p2p function"
        // Card Emulration B ON
        public void p2p_on()
        {

            Send("0108000304EE0000", 100);

        }
        // Card Emulration B OFF
        public void p2p_off()
        {
            Send("0108000304EF0000", 100);
        }
        #endregion
        #region "card emulration"
        // reader의 polling 받아들이지 않음
        private void stop_polling_uid()
        {
            Send("0108000304FF0000", 100);
        }
        // reader의 polling 받아들임
        public void start_polling_uid()
        {
            Send("0108000304CA0000", 100);
        }
        // rader의 카드 언됨, UID 입력. Type A
        public void cea_on(string uid)
        {
            // uid is spliced into the command text as given, with no length check.
            Send("010D000304CE00" + uid + "0000", 100);
        }
        // rader의 카드 언됨, UID 입력. Type B
        public void ceb_on(string uid)
        {
            Send("010D000304CE01" + uid + "0000", 100);
        }

        // Card Emulration off
        public void ce_off()
        {
            Send("0108000304CF0000", 100);
        }
        #endregion
        #region "tag type a function"
        // aimic M1 card read
        public string read_14443a_M(string Block)
        {
            string data;
            string Key = "00";
            Send("0108000304FD0000", 100);// felica off
            Send("010A0003041000010000", 100);// Felica 스캔 Stop
            Send("010C00030410002101080000", 100);// 카드 모드 Detect
            // [^1] keeps the part after the last comma, which drops the type prefix. With several
            // UIDs only the last is used, and an empty reply yields "".
            data = SendForUID("0109000304A0010000", 100).Split(',')[^1];// 카드 UID
            Send("010A0003041000200000", 100);// Felica 스캔 Start
            Send("010A0003041850000000", 100);// 연결된 카드 정보 읽기
            Send("010D000304A2" + data + "0000", 100);
            Send("010E000304C0" + Key + "0000", 100);
            Send("010F000304C160" + Block + data + "0000", 100);
            Send("010C000304C23D6E98990000", 200);
            data = SendForUID("010A000304C830" + Block + "0000", 200);
            return data;
        }
        // aimic M1 card write
        private string write_14443a_m(string Block, string Data)
        {
            string data;
            string Key = "00";
            Send("010C00030410002101090000", 100);
            Send("0109000304F0000000", 100);
            Send("0109000304F1FF0000", 100);
            data = SendForUID("0109000304A0010000", 100);
         
            Send("0108000304FD0000", 100);
            Send("010A0003041000010000", 100);
            Send("010C00030410002101080000", 100);
            Send("010A0003041850000000", 100);
            Send("010D000304A2" + data + "0000", 100);
            Send("010E000304C0" + Key + "0000", 100);
            Send("010F000304C160" + Block + data + "0000", 100);
            Send("010C000304C23D6E98990000", 100);
            Send("010A000304C8A0" + Block + "0000", 100);
            Send("0118000304C8" + Data + "0000", 100);
            return "";
        }
        // 레가시 카드 읽기
        public string read_14443a(string Block)
        {
            string RetStr ="";
            if (Block.Length == 2)
            {
                SendForUID("0108000304FC0000", 100);                
                Send("010C00030410002101090000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                Send("0109000304A0010000", 100);               
                RetStr = SendForUID(    "010A0003041830" + Block + "0000", 100);                               
                start_polling_uid();
            }
            return RetStr;
        }
        // 레가시 카드 쓰기
        private string write_14443a(string Block, string Data)
        {
            string RetStr="";
            if (Block.Length == 2 && Data.Length == 8)
            {
                SendForUID("0108000304FC0000", 100);
                                
                Send("010C00030410002101090000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                Send( "0109000304A0010000", 100);
                SendForUID("010A0003041830" + Block + "0000", 100);
                SendForUID("010E00030418A2" + Block + Data + "0000", 100);                
                start_polling_uid();
            }
            return RetStr;
        }
        // srix4k 고유번호 읽기
        public string get_srix4k_uid()
        {                        
            string Key;
            string data="";
            SendForUID("0108000304FC0000", 100);
            SendForUID("010C000304100021010C0000", 100);
            Send("0109000304F0000000", 100);
            Send("0109000304F1FF0000", 100);
            Key= SendForKEY("010A0003041806000000", 100);
            if(Key.Length == 2)
            {
                Send("010A000304180E" + Key + "0000", 100);
                data= SendForUID("0109000304180B0000", 100);
                start_polling_uid();
            }
            return data;
        }
        #endregion
        #region "tag type b"
        // 14443b 카드 읽기
        public string read_14443b(string block)
        {
            string ret = "";
            string data;
            if (block.Length == 2)
            {
                SendForUID("0108000304FC0000", 100);
                SendForUID("010C000304100021010C0000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                data = SendForKEY("010A0003041806000000", 100);
                if (data.Length == 2)
                {
                    Send("010A000304180E" + data + "0000", 100);
                    SendForUID("0109000304180B0000", 100);
                    Send("010A000304180E" + data + "0000", 100);
                   ret= SendForUID("010A0003041808"+block+"0000",100);
                    start_polling_uid();
                }
            }
            return ret;
        }
       
        // 14443b 카드 쓰기
        public string write_14443b( string block,string data)
        {

            string ret = "";
            string Key;
            if (block.Length == 2 && data.Length == 8)
            {
                SendForUID("0108000304FC0000", 100);
                SendForUID("010C000304100021010C0000", 100);
                Send("0109000304F0000000", 100);
                Send("0109000304F1FF0000", 100);
                Key = SendForKEY("010A0003041806000000", 100);
                if (Key.Length == 2)
                {
                    Send("010A000304180E" + Key + "0000", 100);
                    SendForUID("0109000304180B0000", 100);
                    Send("010A000304180E" + Key + "0000", 100);
                    Send("010E0003041809" + block + data + "0000", 100);
                    ret = SendForUID("010A0003041808" + block + "0000", 100);
                    start_polling_uid();
                }
            }
            return ret;
        }
        #endregion
        #region "ultra light"
        // ultra light Read
        private string ul_read(string block)
        {
            Send("0108000304FF0000", 100);
            Send("0108000304FD0000", 100);
            Send("010A0003041000010000", 100);
            Send("010C00030410002101080000", 100);
            Send("0109000304A0010000", 100);
            string ret = SendForUID("010A0003041830" + block + "0000", 100);
            ret = ret.Substring(0, 8);
            return ret;          
        }
        //Ultra Light write
        private void ul_write(string block, string data)
        {
            Send("0108000304FD0000", 100);
            Send("010A0003041000010000", 100);
            Send("010C00030410002101080000", 100);
            Send("0109000304A0010000", 100);
            Send("010A0003041830" + block + "0000", 100);
            Send("010A00030418A0000000", 100);
            Send("011800030418" + data + "05060708090A0B0C0D0E0F110000", 100);
        }
        #endregion
        #region "ISO 15693"
        // ISO15693   커맨드용
  
         
        private string getInfo()
        {
            return SendForUID("010A00030418002B0000", 100);
        }
        private string getInfoWithUID(string uid)
        {
            return SendForUID("011200030418202B" + uid + "0000", 100);
        }
        private void WriteAFI(string AFI)
        {
            Send("010B000304184027" + AFI + "0000", 100);
        }
        private void WriteDSFID(string DSFID)
        {
            Send("010B000304184029" + DSFID + "0000", 100);
        }

        /// <summary>
        /// Block is spliced as given, and the reply is parsed and dropped.
        /// </summary>
        private void LockBlock(string Block)
        {
            SendForUID("010B000304184022" + Block + "0000", 100);
        }
        #endregion
        #region "String Parser"
        /// <summary>
        /// Maps one hex digit in either case to 0 to 15; any other character, such as 'g', maps to
        /// 0.
        /// </summary>
        private static int GetHexDigit(char c)
        {
            if ('0' <= c && c <= '9')
                return (c - '0');
            if ('a' <= c && c <= 'f')
                return ((c - 'a') + 10);
            if ('A' <= c && c <= 'F')
                return ((c - 'A') + 10);
            return (0);
        }
        // 명령어 문자열을 스트링으로 변경 (한글은 안됨)
        private string ConvertEscapeSequences(string s)
        {
            Expecting curr_state = Expecting.ANY;
            int hex_value = 0;
            string retString = "";
            foreach (char c in s)
            {
                switch (curr_state)
                {
                    case Expecting.ANY:
                        if (c == '\\')
                        {
                            curr_state = Expecting.ESCAPED_CHAR;
                        }
                        else
                        {
                            if (c >= '0' && c <= '9')
                            {
                                hex_value++;
                            }
                            else if (c >= 'A' && c <= 'F')
                            {
                                hex_value++;
                            }
                            else if (c >= 'a' && c <= 'f')
                            {
                                hex_value++;
                            }else
                            {
                                    hex_value++;                                
                            }
                            retString = string.Concat(retString, c);
                        }
                        break;
                    case Expecting.ESCAPED_CHAR:
                        if (c == 'x')
                        {
                            curr_state = Expecting.HEX_1ST_DIGIT;
                        }
                        else
                        {
                            Char c2 = c;
                            switch (c)
                            {
                                case 'n':
                                    c2 = '\n';
                                    break;
                                case 'r':
                                    c2 = '\r';
                                    break;
                                case 't':
                                    c2 = '\t';
                                    break;
                                case 's':
                                    break;
                                default:
                                    c2 = c;
                                    break;
                            }
                            retString = string.Concat(retString, c2);
                            curr_state = Expecting.ANY;
                        }
                        break;
                    case Expecting.HEX_1ST_DIGIT:
                        // The first digit supplies the high nibble and the second adds the low
                        // one, so "\x4f" becomes the character with code 0x4F.
                        hex_value = (GetHexDigit(c) * 16);
                        curr_state = Expecting.HEX_2ND_DIGIT;
                        break;
                    case Expecting.HEX_2ND_DIGIT:
                        hex_value = hex_value + GetHexDigit(c);
                        retString = string.Concat(retString, (char)hex_value);
                        curr_state = Expecting.ANY;
                        break;
                }
            }
            return retString;
        }
        #endregion
        #region "communication"
        // 맨처음 명령어 전송
        private string SendForKEY(string command, int delay)
        {
            if (command.Length > 0)
            {
                
                    command = ConvertEscapeSequences(command);
                    if (isEc)
                    {
                        ec.Send(command);
                    }
                    else
                    {
                        cp.Send(command);
                    }
                    if (delay > 0)
                    {
                        System.Threading.Thread.Sleep(delay);
                    }
                    count = 0;
               
                return ReciveKEY();
            }
            return "";
        }
        // KEY 수신
        private string ReciveKEY()
        {
            string tmp="";
            string ret = "";
		    if(isEc)
            {
                tmp = ec.ReadPort();
            }else
            {
                tmp = cp.ReadPort();
            }
            count = 0;
            while (tmp.Length > 0 && count < 4)
            {
                if (ret == "")
                {
                    ret = parser_KEY(tmp);
                }
                System.Threading.Thread.Sleep(20);
                if (isEc)
                {
                    if (ret == "")
                    {
                        tmp += ec.ReadPort();
                    }
                    else
                    {
                        tmp = ec.ReadPort();
                    }
                }
                else
                {
                    if (ret == "")
                    {
                        tmp += cp.ReadPort();
                    }
                    else
                    {
                        tmp = cp.ReadPort();
                    }
                }
                count++;
            }

            return ret;
        }
        // KEY 파서
        private string parser_KEY(string stream)
        {
            int last = stream.IndexOf(']');
            int start = stream.IndexOf('[');
            // When a stray ']' comes before the first '[', the search restarts from '[', so
            // "]x[12]" still yields "12".
            if (last < start)
            {
                last = stream.IndexOf(']', start);
            }
            string Ret="";
            if (start >= 0 && last >= 0)
            {


                if (last > start)
                {
                    if (last - start > 1)
                    {
                        Ret = stream.Substring(start + 1, last - start - 1);

                    }
                }
            }
            char[] cc = new char[1];
                cc[0] = ',';
                string[] hexArray = Ret.Split(cc);
                return hexArray[0];
                      
        }
        // 명령어 전송
        private string SendForUID(string command, int delay)
        {
            if (command.Length > 0)
            {
                command = ConvertEscapeSequences(command);
                if (isEc)
                {
                    ec.Send(command);
                }
                else
                {
                    cp.Send(command);
                }
                if (delay > 0)
                {
                    System.Threading.Thread.Sleep(delay);
                }
                count = 0;
                return ReciveUID();
            }
            return "";
        }

        /// <summary>
        /// Returns the raw text of a single read after the wait, with no parsing and no further
        /// reads.
        /// </summary>
        private string SendForString(string command, int delay)
        {
            if (command.Length > 0)
            {
                command = ConvertEscapeSequences(command);
                
	
                if (isEc)
                {
                    ec.Send(command);
                }
                else
                {
                    cp.Send(command);
                }
                if (delay > 0)
                {
                    System.Threading.Thread.Sleep(delay);
                }
                count = 0;
                return ReciveString();
            }
            return "";
        }


        /// <summary>
        /// Writes bytes to cp only when isEc is false, but sleeps 100 ms in either case; an empty
        /// array does nothing.
        /// </summary>
        public void Send2(byte[] data)
        {
            if (data.Length > 0)
            {

                if (!isEc)
                {  cp.Send2(data);  }

                System.Threading.Thread.Sleep(100);
               
            }
        }
        // 명령어 전송
        private void Send(string command, int delay)
        {
            if (command.Length > 0)
            {
                command = ConvertEscapeSequences(command);               
                if (isEc)
                {
                    ec.Send(command);
                }
                else
                {
                    cp.Send(command);
                }
                if (delay > 0)
                {
                    System.Threading.Thread.Sleep(delay);
                }
                Recive();
            }
        }

        // 수신
        private void Recive()
        {
            string tmp="";
		    if(isEc)
            {
                tmp = ec.ReadPort();
            }else
            {
                tmp = cp.ReadPort();
            }  
            while (tmp.Length > 0 )
            {
                if (isEc)
                {
                    tmp = ec.ReadPort();
                }
                else
                {
                    tmp = cp.ReadPort();
                }
                System.Threading.Thread.Sleep(20);
            }
            
        }

        // 수신(String)
        private string ReciveString()
        {
            string tmp =  "";
		    
		    if(isEc)
            {
                tmp = ec.ReadPort();
            }else
            {
                tmp = cp.ReadPort();
            }
               
            return tmp;
            
        }

        // UID 수신
        private string ReciveUID()
        {
            string tmp="";
            string ret="";            
            if(isEc)
            {
                tmp = ec.ReadPort();
            }else
            {
                tmp = cp.ReadPort();
            }
            count = 0;
            while (tmp.Length > 0 && count < 4)
            {
                if (ret == "")
                {
                    ret = parser_Ti_Pro_UID(tmp);
                    if (ret != "")
                    {
                        if (TAG == tag.TAG_15693)
                        {
                            ret = "3," + ret;
                        }
                        else if(TAG == tag.TAG_14443A)
                        {
                            ret = "A," + ret;
                        }
                        else if (TAG == tag.TAG_14443B)
                        {
                            ret = "B," + ret;
                        }
                        else if (TAG == tag.TAG_FELICA)
                        {
                            ret = "F," + ret;
                        }
                    }
                }
                System.Threading.Thread.Sleep(20);
                if (isEc)
                {
                    if (ret == "")
                    {
                        tmp += ec.ReadPort();
                    }
                    else
                    {
                        tmp = ec.ReadPort();
                    }
                }
                else
                {
                    if (ret == "")
                    {
                        tmp += cp.ReadPort();
                    }
                    else
                    {
                        tmp = cp.ReadPort();
                    }
                }
                count++;
            }
            return ret;
        }
        // UID 파서
        private string parser_Ti_Pro_UID(string stream)
        {
            // tag set
            if (stream.Contains("ISO15693"))
            {
                TAG = tag.TAG_15693;
            }
            else if(stream.Contains("ISO14443 type A"))
            {
                TAG = tag.TAG_14443A;
            }
            else if (stream.Contains("Felica"))
            {
                TAG = tag.TAG_FELICA;

            }else
            {
                TAG = tag.TAG_14443B;
            }
            int last = stream.IndexOf(']');
            int start = stream.IndexOf('[');

            // As in parser_KEY, a ']' before the first '[' is skipped by searching again from '['.
            if (last < start)
            {
                last = stream.IndexOf(']', start);
            }
            string Ret = "";
            if (start >= 0 && last >= 0)
            {
                if (last > start)
                {
                    if (last - start > 7)
                    {
                        Ret = stream.Substring(start + 1, last - start - 1);

                    }
                }
            }
            char[] cc=new char[1];
            cc[0] = ',';
            string[] hexArray = Ret.Split(cc);
            return hexArray[0];
                      
        }
        #endregion
    }
}
