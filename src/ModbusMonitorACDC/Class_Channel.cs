/*
 * Holds the state of one transmit/receive exchange: a request flag, an end flag, a millisecond
 * timeout and a result, plus one frame to send and one to receive. Each frame pairs a byte-field
 * header with a fixed 256-byte data buffer and a count of used bytes. These types hold no logic,
 * so other code sets and reads the fields.
 */
using System;

namespace Debug_UART
{
    class Channel_TXRX
    {
        public bool                                 Req_TXRX;
        public RX_RESULT                             Result;

        public bool                             Flag_TXRX_End;
        public int                                Timeover_mS;
        public Frame                        Frame_TX      = new Frame();
        public Frame                        Frame_RX      = new Frame();
        public Channel_TXRX()
        {
            Frame_TX        = new Frame();
            Frame_RX        = new Frame();

            Req_TXRX        = false;
            Flag_TXRX_End   = false;
            // Default timeout is 500 ms until a caller changes it.
            Timeover_mS     = 500;
        }
    }
    class Frame
    {
        public Frame_Header     Header;
        public byte[]               Data;
        /// <summary>
        /// Counts the used bytes of Data; the buffer itself always stays 256 long.
        /// </summary>
        public int              Len_Data;
        public Frame()
        {
            Header      = new Frame_Header();
            Data        = new byte[256];
            Len_Data    = 0;
        }
    }
    class Frame_Header
    {
        public byte           Symbol1;
        public byte           Symbol2;
        public byte               Pro;
        public byte               Len;
        public byte               LLL;
        public byte              Addr;
        public byte           Sumcheck;
        public byte           Message;
        public byte               Num;
        public int              Index;
        public Frame_Header()
        {
            // Three header bytes get fixed defaults; every other field starts at zero.
            Symbol1     = 0xAA;
            Symbol2     = 0x55;
            Pro         = 0x01;
            Len         = 0x00;
            LLL         = 0x00;
            Addr        = 0x00;
            Sumcheck    = 0x00;
            Message     = 0x00;
            Num         = 0x00;
            Index       = 0x00;
        }
    }
}
