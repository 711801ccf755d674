/*
 * Builds request frames per channel, sends them over a SerialPort and matches replies, with CRC-16
 * and retries, all driven by a periodic Run call. Request methods such as Block_Read fill a
 * channel's Frame_TX and set its Req_TXRX flag. Run then walks the IDLE, TX_DATA and RX_DATA
 * states and handles one channel at a time. Received bytes go through a ring FIFO until a slice
 * starting with the expected address passes the CRC. On success, or when it gives up, Run writes
 * the channel's Result and sets Flag_TXRX_End. Run never clears Req_TXRX or Flag_TXRX_End, so a
 * channel stays busy until other code resets both.
 */
using System;
using System.IO.Ports;

namespace Debug_UART {
    /// <summary>
    /// Outcome stored in a channel's Result by Run: OK on a CRC match, NOT_OPENED when the port is
    /// closed, FRAME_OVERTIME when no bytes came in before the retries ran out, BYTE_OVERTIME when
    /// bytes came in but never formed a frame with a valid CRC.
    /// </summary>
    public enum RX_RESULT {
        OK = 0x00,
        FRAME_OVERTIME = 0x01,
        CRC_ERROR = 0x02,
        NOT_OPENED = 0x03,
        BYTE_OVERTIME = 0x04,
    }

    /// <summary>
    /// Run moves IDLE to TX_DATA to RX_DATA and back to IDLE or TX_DATA; any other value is reset
    /// to IDLE on the next call.
    /// </summary>
    public enum STATE {
        IDLE = 0x00,
        TX_DATA = 0x01,
        RX_DATA = 0x02,
        RX_DATA1 = 0x03,
    }

    /// <summary>
    /// Serializes transactions for up to 20 channels over one port; only the channel at Index_CH is
    /// in flight at any time.
    /// </summary>
    class State_TXRX {
        public STATE State;
        /// <summary>
        /// Cnt_Frame_Timeover sums Period_mS while waiting for a reply; Cnt_Timeover counts
        /// timeouts in the current transaction; Index_CH is the active channel and Index_CH_Max the
        /// last one Run scans.
        /// </summary>
        public int Cnt_Timeover, Cnt_CRC_Err, Cnt_Frame_Timeover, Cnt_Byte_Timeover, Index_CH, Index_CH_Max;
        /// <summary>
        /// Only the first Num_CH slots are filled by the constructor, so Num_CH must be at most 20
        /// and every Channel argument must be below Num_CH.
        /// </summary>
        public Channel_TXRX[] Interface_TXRX = new Channel_TXRX[20];
        /// <summary>
        /// Scratch area shared by the outgoing frame (address, data, two CRC bytes) and raw serial
        /// reads, which Run caps at 4000 bytes.
        /// </summary>
        private byte[] Buff;

        /// <summary>
        /// Ring buffer of 4096 bytes; Index_In is the slot of the last byte written and Index_Out
        /// the slot of the last byte read, so equal indexes mean empty.
        /// </summary>
        public class FIFO_State_Var {
            public int Index_In, Cnt_Over_In, Index_Out, Len_FIFO;
            public byte[] Data = new byte[4096];

            public FIFO_State_Var() {
                Index_In = 0;
                Cnt_Over_In = 0;
                Index_Out = 0;
                Len_FIFO = 4096;
            }

            /// <summary>
            /// Bytes waiting to be read, with wraparound; e.g. In=2, Out=4090 gives (4096-4090)+2 =
            /// 8.
            /// </summary>
            public int Avail_FIFO() {
                if (Index_In >= Index_Out) {
                    return (Index_In - Index_Out);
                } else {
                    return (Len_FIFO - Index_Out) + Index_In;
                }
            }

            /// <summary>
            /// Space left, always one slot short of full capacity so a full buffer never looks
            /// empty; e.g. In=10, Out=4 gives 4096-10+4-1 = 4089, and Avail plus Free is always
            /// 4095.
            /// </summary>
            public int Free_FIFO() {
                if (Index_Out > Index_In) {
                    return (Index_Out - Index_In - 1);
                } else {
                    return ((Len_FIFO - Index_In) + Index_Out - 1);
                }
            }

            /// <summary>
            /// Copies Len bytes from Source[Offset..], truncating to the free space and counting
            /// the shortfall in Cnt_Over_In; excess bytes are dropped.
            /// </summary>
            public void FIFO_Write_N(byte[] Source, int Offset, int Len) {
                int Free_Len = Free_FIFO();
                int IN_in, i;

                if (Len > Free_Len) {
                    Cnt_Over_In = Cnt_Over_In + 1;
                    Len = Free_Len;
                }
                // Works on a local copy and publishes Index_In only after the loop, because each
                // write pre-increments to the next slot and wraps at Len_FIFO.
                IN_in = Index_In;
                for (i = 1; i <= Len; i++) {
                    IN_in = IN_in + 1;
                    if (IN_in >= Len_FIFO) {
                        IN_in = 0;
                    }
                    Data[IN_in] = Source[Offset + i - 1];
                }
                Index_In = IN_in;
            }

            /// <summary>
            /// Appends one byte, or drops it and bumps Cnt_Over_In when the buffer is full.
            /// </summary>
            public void FIFO_Write_One(byte Data_One) {
                int IN_in;

                if (1 > Free_FIFO()) {
                    Cnt_Over_In = Cnt_Over_In + 1;
                } else {
                    IN_in = Index_In;
                    IN_in = IN_in + 1;
                    if (IN_in >= Len_FIFO) {
                        IN_in = 0;
                    }
                    Data[IN_in] = Data_One;
                    Index_In = IN_in;
                }
            }

            /// <summary>
            /// Removes up to Len bytes into Dest[Offset..]; if fewer are available it copies only
            /// those and bumps the same Cnt_Over_In counter.
            /// </summary>
            public void FIFO_Read_N(ref byte[] Dest, int Offset, int Len) {
                int Avail_Len = Avail_FIFO();
                int Out_out, i;

                if (Len > Avail_Len) {
                    Cnt_Over_In = Cnt_Over_In + 1;
                    Len = Avail_Len;
                }
                Out_out = Index_Out;
                for (i = 1; i <= Len; i++) {
                    Out_out = Out_out + 1;
                    if (Out_out >= Len_FIFO) {
                        Out_out = 0;
                    }
                    Dest[Offset + i - 1] = Data[Out_out];
                }
                Index_Out = Out_out;
            }

            /// <summary>
            /// Removes one byte; returns 0 on an empty buffer, which looks the same as a real zero
            /// byte, so callers check Avail_FIFO first.
            /// </summary>
            public Byte FIFO_Read_One() {
                int Out_out;
                byte Data_One;

                if (1 > Avail_FIFO()) {
                    Cnt_Over_In = Cnt_Over_In + 1;
                    return 0;
                } else {
                    Out_out = Index_Out;
                    Out_out = Out_out + 1;
                    if (Out_out >= Len_FIFO) {
                        Out_out = 0;
                    }
                    Data_One = Data[Out_out];
                    Index_Out = Out_out;
                    return Data_One;
                }
            }

            /// <summary>
            /// Same copy as FIFO_Read_N but leaves Index_Out unchanged, so Run can test a candidate
            /// frame's CRC before consuming it.
            /// </summary>
            public void FIFO_Watch_N(ref byte[] Dest, int Offset, int Len) {
                int Avail_Len = Avail_FIFO();
                int Out_out, i;

                if (Len > Avail_Len) {
                    Len = Avail_Len;
                }
                Out_out = Index_Out;
                for (i = 1; i <= Len; i++) {
                    Out_out = Out_out + 1;
                    if (Out_out >= Len_FIFO) {
                        Out_out = 0;
                    }
                    Dest[Offset + i - 1] = Data[Out_out];
                }
            }

            /// <summary>
            /// Peeks at the byte Offset positions after the next unread one (Offset 0 is the next
            /// byte) and returns 0 when that far is not yet filled; one subtraction is enough to
            /// wrap because Offset stays below Len_FIFO.
            /// </summary>
            public Byte FIFO_Watch_One_Offset(int Offset) {
                int Out_out;
                byte Data_One;

                if ((Offset + 1) > Avail_FIFO()) {
                    return 0;
                } else {
                    Out_out = Index_Out;
                    Out_out = Out_out + Offset + 1;
                    if (Out_out >= Len_FIFO) {
                        Out_out = Out_out - Len_FIFO;
                    }
                    Data_One = Data[Out_out];
                    return Data_One;
                }
            }
        }
        /// <summary>
        /// Holds the candidate reply being checked, so at most 1024 bytes are considered per CRC
        /// test.
        /// </summary>
        public byte[] Buff_Protocol_RX = new byte[1024];

        public FIFO_State_Var FIFO_State_RX = new FIFO_State_Var();

        /// <summary>
        /// Sets up Num_CH channels numbered 0 to Num_CH-1 and starts idle.
        /// </summary>
        public State_TXRX(int Num_CH) {
            State = STATE.IDLE;
            Cnt_Frame_Timeover = 0;
            Cnt_Byte_Timeover = 0;
            Cnt_Timeover = 0;
            Cnt_CRC_Err = 0;
            Index_CH = 0;
            Index_CH_Max = Num_CH - 1;
            for (int i = 0; i < Num_CH; i++) {
                Interface_TXRX[i] = new Channel_TXRX();
            }
            Buff = new byte[4096];
        }

        /// <summary>
        /// Queues a read of Num registers from Index at device Addr: e.g. Index 0x1234, Num 2 gives
        /// Data 03 12 34 00 02 with Len_Data 5, and Run adds the address before it and the CRC
        /// after it.
        /// </summary>
        public void Block_Read(int Channel, int Addr, int Num, int Index, ref string PrintOut) {
            // A channel with a pending request, or with a finished result not yet cleared, is
            // refused and only a message is appended to PrintOut.
            if (((Interface_TXRX[Channel].Req_TXRX) || (Interface_TXRX[Channel].Flag_TXRX_End))) {
                PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : read-write channel busy!";
                return;
            } else {
                if (Addr > 255) {
                    PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : address out of range!";
                    return;
                } else {
                    // Header fields are written before the Index check, so a rejected request can
                    // still leave them changed, but without Req_TXRX set.
                    Interface_TXRX[Channel].Frame_TX.Header.Addr = (byte)Addr;
                    Interface_TXRX[Channel].Frame_TX.Header.Index = Index;
                    Interface_TXRX[Channel].Frame_TX.Header.Num = (byte)Num;
                    // Accepts Index 0 to 65534; both bytes go into Data[1..2] high byte first.
                    if (!(Index < 65535)) {
                        PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : indexes out of range!";
                        return;
                    } else {
                        Interface_TXRX[Channel].Frame_TX.Header.Index = Index;
                        Interface_TXRX[Channel].Frame_TX.Data[0] = 0x03;
                        Interface_TXRX[Channel].Frame_TX.Data[1] = (byte)((Index >> 8) & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Data[2] = (byte)(Index & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Data[3] = (byte)((Num >> 8) & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Data[4] = (byte)(Num & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Len_Data = 5;
                        // Hands the frame to Run, which picks it up on its next IDLE pass.
                        Interface_TXRX[Channel].Req_TXRX = true;
                    }
                }
            }
        }

        /// <summary>
        /// Queues a write of Num 16-bit values starting at Index: e.g. Num 2, Data {0x0001, 0xABCD}
        /// gives 10 00 00 .. 00 02 04 00 01 AB CD after the index bytes, with Len_Data 6+2*2 = 10.
        /// </summary>
        public void Block_Write(int Channel, int Addr, int Num, int Index, ushort[] Data, ref string PrintOut) {
            int i;
            if (((Interface_TXRX[Channel].Req_TXRX) || (Interface_TXRX[Channel].Flag_TXRX_End))) {
                PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : read-write channel busy!";
                return;
            } else {
                if (Addr > 255) {
                    PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : address out of range!";
                    return;
                } else {
                    Interface_TXRX[Channel].Frame_TX.Header.Addr = (byte)Addr;
                    Interface_TXRX[Channel].Frame_TX.Header.Index = Index;
                    Interface_TXRX[Channel].Frame_TX.Header.Num = (byte)Num;
                    if (!(Index < 65535)) {
                        PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : indexes out of range!";
                        return;
                    } else {
                        Interface_TXRX[Channel].Frame_TX.Header.Index = Index;
                        Interface_TXRX[Channel].Frame_TX.Data[0] = 0x10;
                        Interface_TXRX[Channel].Frame_TX.Data[1] = (byte)((Index >> 8) & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Data[2] = (byte)(Index & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Data[3] = (byte)((Num >> 8) & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Data[4] = (byte)(Num & 0xFF);
                        // Byte count of the payload, Num*2, stored in one byte.
                        Interface_TXRX[Channel].Frame_TX.Data[5] = (byte)(Num * 2);
                        for (i = 0; i < Num; i++) {
                            // Each value goes high byte first, starting at Data[6].
                            Interface_TXRX[Channel].Frame_TX.Data[6 + i * 2] = (byte)((Data[i] >> 8) & 0xFF);
                            Interface_TXRX[Channel].Frame_TX.Data[6 + i * 2 + 1] = (byte)(Data[i] & 0xFF);
                        }
                        Interface_TXRX[Channel].Frame_TX.Len_Data = 6 + Num * 2;
                        Interface_TXRX[Channel].Req_TXRX = true;
                    }
                }
            }
        }

        /// <summary>
        /// Queues Num_Byte raw bytes as the frame body with no function code or index added; Run
        /// still prepends Addr and appends the CRC.
        /// </summary>
        public void Bytes_TX(int Channel, int Addr, int Num_Byte, byte[] Data, ref string PrintOut) {
            int i;
            if (((Interface_TXRX[Channel].Req_TXRX) || (Interface_TXRX[Channel].Flag_TXRX_End))) {
                PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : read-write channel busy!";
                return;
            } else {
                if (Addr > 255) {
                    PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : address out of range!";
                    return;
                } else {
                    Interface_TXRX[Channel].Frame_TX.Header.Addr = (byte)Addr;
                    for (i = 0; i < Num_Byte; i++) {
                        Interface_TXRX[Channel].Frame_TX.Data[i] = Data[i];
                    }
                    Interface_TXRX[Channel].Frame_TX.Len_Data = Num_Byte;
                    Interface_TXRX[Channel].Req_TXRX = true;
                }
            }
        }

        /// <summary>
        /// Same layout as Block_Read, with first data byte 0x43.
        /// </summary>
        public void MFR_Block_Read(int Channel, int Addr, int Num, int Index, ref string PrintOut) {
            if (((Interface_TXRX[Channel].Req_TXRX) || (Interface_TXRX[Channel].Flag_TXRX_End))) {
                PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : read-write channel busy!";
                return;
            } else {
                if (Addr > 255) {
                    PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : address out of range!";
                    return;
                } else {
                    Interface_TXRX[Channel].Frame_TX.Header.Addr = (byte)Addr;
                    Interface_TXRX[Channel].Frame_TX.Header.Index = Index;
                    Interface_TXRX[Channel].Frame_TX.Header.Num = (byte)Num;
                    if (!(Index < 65535)) {
                        PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : indexes out of range!";
                        return;
                    } else {
                        Interface_TXRX[Channel].Frame_TX.Header.Index = Index;
                        Interface_TXRX[Channel].Frame_TX.Data[0] = 0x43;
                        Interface_TXRX[Channel].Frame_TX.Data[1] = (byte)((Index >> 8) & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Data[2] = (byte)(Index & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Data[3] = (byte)((Num >> 8) & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Data[4] = (byte)(Num & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Len_Data = 5;
                        Interface_TXRX[Channel].Req_TXRX = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same layout as Block_Write, with first data byte 0x44.
        /// </summary>
        public void MFR_Block_Write(int Channel, int Addr, int Num, int Index, ushort[] Data, ref string PrintOut) {
            int i;
            if (((Interface_TXRX[Channel].Req_TXRX) || (Interface_TXRX[Channel].Flag_TXRX_End))) {
                PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : read-write channel busy!";
                return;
            } else {
                if (Addr > 255) {
                    PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : address out of range!";
                    return;
                } else {
                    Interface_TXRX[Channel].Frame_TX.Header.Addr = (byte)Addr;
                    Interface_TXRX[Channel].Frame_TX.Header.Index = Index;
                    Interface_TXRX[Channel].Frame_TX.Header.Num = (byte)Num;
                    if (!(Index < 65535)) {
                        PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : indexes out of range!";
                        return;
                    } else {
                        Interface_TXRX[Channel].Frame_TX.Header.Index = Index;
                        Interface_TXRX[Channel].Frame_TX.Data[0] = 0x44;
                        Interface_TXRX[Channel].Frame_TX.Data[1] = (byte)((Index >> 8) & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Data[2] = (byte)(Index & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Data[3] = (byte)((Num >> 8) & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Data[4] = (byte)(Num & 0xFF);
                        Interface_TXRX[Channel].Frame_TX.Data[5] = (byte)(Num * 2);
                        for (i = 0; i < Num; i++) {
                            Interface_TXRX[Channel].Frame_TX.Data[6 + i * 2] = (byte)((Data[i] >> 8) & 0xFF);
                            Interface_TXRX[Channel].Frame_TX.Data[6 + i * 2 + 1] = (byte)(Data[i] & 0xFF);
                        }
                        Interface_TXRX[Channel].Frame_TX.Len_Data = 6 + Num * 2;
                        Interface_TXRX[Channel].Req_TXRX = true;
                    }
                }
            }
        }

        /// <summary>
        /// Queues one float for Index as a 4-byte body; Message 0 to 7 is stored as 0x80 to 0x87 in
        /// the header.
        /// </summary>
        public void CMD_CH_Write_One(int Channel, int Addr, int Message, int Index, float Data_In, ref string PrintOut) {
            if (((Interface_TXRX[Channel].Req_TXRX) || (Interface_TXRX[Channel].Flag_TXRX_End))) {
                PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : read-write channel busy!";
                return;
            } else {
                // Header Len, LLL, Message and Num are kept on the channel; Run sends only
                // Header.Addr plus Data.
                Interface_TXRX[Channel].Frame_TX.Header.Len = 13;
                Interface_TXRX[Channel].Frame_TX.Header.LLL = 0;
                if (Addr > 255) {
                    PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : address out of range!";
                    return;
                } else {
                    Interface_TXRX[Channel].Frame_TX.Header.Addr = (byte)Addr;
                    if (Message >= 8) {
                        PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : message type out of range!";
                        return;
                    } else {
                        Interface_TXRX[Channel].Frame_TX.Header.Message = (byte)(Message + 0x80);
                        Interface_TXRX[Channel].Frame_TX.Header.Num = 1;
                        if (!(Index < 65535)) {
                            PrintOut += "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : indexes out of range!";
                            return;
                        } else {
                            Interface_TXRX[Channel].Frame_TX.Header.Index = Index;
                            Interface_TXRX[Channel].Frame_TX.Len_Data = 4;
                            // The float's bytes fill Data[0..3] in the order given by float2byte.
                            float2byte(Data_In).CopyTo(Interface_TXRX[Channel].Frame_TX.Data, 0);
                            Interface_TXRX[Channel].Req_TXRX = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses BitConverter's byte order, so on a little-endian host the result is most
        /// significant byte first.
        /// </summary>
        public byte[] float2byte(float Data_In) {
            byte[] Data = new byte[4];
            byte[] buf = System.BitConverter.GetBytes(Data_In);
            Data[0] = buf[3];
            Data[1] = buf[2];
            Data[2] = buf[1];
            Data[3] = buf[0];
            return Data;
        }

        /// <summary>
        /// Reads the big-endian float at Data[Offset..Offset+3], reversing into host order for
        /// BitConverter on a little-endian host; Offset is a local copy, so the caller's value is
        /// unchanged.
        /// </summary>
        public float byte2float(byte[] Data, int Offset) {
            byte[] Data1 = new byte[4];
            Data1[3] = Data[Offset];
            Offset++;
            Data1[2] = Data[Offset];
            Offset++;
            Data1[1] = Data[Offset];
            Offset++;
            Data1[0] = Data[Offset];
            Offset++;
            return System.BitConverter.ToSingle(Data1, 0);
        }

        /// <summary>
        /// Big-endian 16-bit read; e.g. bytes 12 34 at Offset give 0x1234.
        /// </summary>
        public UInt16 byte2UInt16(byte[] Data, int Offset) {
            byte[] Data1 = new byte[2];
            Data1[1] = Data[Offset];
            Offset++;
            Data1[0] = Data[Offset];
            Offset++;
            return System.BitConverter.ToUInt16(Data1, 0);
        }
        /// <summary>
        /// Same byte order as byte2UInt16, read as signed; e.g. FF FE gives -2.
        /// </summary>
        public Int16 byte2Int16(byte[] Data, int Offset) {
            byte[] Data1 = new byte[2];
            Data1[1] = Data[Offset];
            Offset++;
            Data1[0] = Data[Offset];
            Offset++;
            return System.BitConverter.ToInt16(Data1, 0);
        }
        /// <summary>
        /// Big-endian 32-bit read of Data[Offset..Offset+3].
        /// </summary>
        public UInt32 byte2UInt32(byte[] Data, int Offset) {
            byte[] Data1 = new byte[4];
            Data1[3] = Data[Offset];
            Offset++;
            Data1[2] = Data[Offset];
            Offset++;
            Data1[1] = Data[Offset];
            Offset++;
            Data1[0] = Data[Offset];
            Offset++;
            return System.BitConverter.ToUInt32(Data1, 0);
        }
        /// <summary>
        /// Advances the state machine one step per call; Period_mS is the caller's call interval
        /// and is added to the reply timer, so it must match the real timing for Timeover_mS to
        /// mean milliseconds.
        /// </summary>
        public void Run(int Period_mS, ref SerialPort Uart, ref string PrintOut) {
            int i, Len_Read = 0, Len_Data_RX, CRC_TX, CRC_RX;
            if (State == STATE.IDLE) { 
                // The lowest-numbered channel with a pending, unfinished request wins; the others
                // wait for later IDLE passes.
                for (i = 0; i <= Index_CH_Max; i++) {
                    if ((Interface_TXRX[i].Req_TXRX == true) && (Interface_TXRX[i].Flag_TXRX_End == false)) {
                        State = STATE.TX_DATA;
                        Index_CH = i;
                        break;
                    }
                }
                // Zeroing every idle tick gives each new transaction fresh timers and retry
                // counts.
                Cnt_Frame_Timeover = 0;
                Cnt_Byte_Timeover = 0;
                Cnt_Timeover = 0;
                Cnt_CRC_Err = 0;
            } else {
                if (State == STATE.TX_DATA) {
                    // PrintOut is replaced, not appended, so text left by earlier calls is lost
                    // unless the caller already read it.
                    PrintOut = "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + " TX:";
                    if (!(Uart.IsOpen)) {
                        Interface_TXRX[Index_CH].Result = RX_RESULT.NOT_OPENED;
                        Interface_TXRX[Index_CH].Flag_TXRX_End = true;
                        State = STATE.IDLE;
                        PrintOut += " " + RX_RESULT.NOT_OPENED;
                    } else {
                        // Frame on the wire is Addr, then Len_Data body bytes, then CRC low and
                        // high; Len_Data+3 must fit in Buff.
                        Buff[0] = Interface_TXRX[Index_CH].Frame_TX.Header.Addr;
                        for (i = 0; i < Interface_TXRX[Index_CH].Frame_TX.Len_Data; i++) {
                            Buff[i + 1] = Interface_TXRX[Index_CH].Frame_TX.Data[i];
                        }
                        // The CRC covers the address and the body, Len_Data+1 bytes.
                        CRC_TX = sCRC16N(Buff, 0, Interface_TXRX[Index_CH].Frame_TX.Len_Data + 1);
                        Buff[Interface_TXRX[Index_CH].Frame_TX.Len_Data + 1] = (byte)(CRC_TX);
                        Buff[Interface_TXRX[Index_CH].Frame_TX.Len_Data + 2] = (byte)(CRC_TX >> 8);
                        Uart.Write(Buff, 0, Interface_TXRX[Index_CH].Frame_TX.Len_Data + 3);
                        // Retries also come back through TX_DATA and resend the same Frame_TX,
                        // because nothing here changes it.
                        State = STATE.RX_DATA;
                        for (i = 0; i < Interface_TXRX[Index_CH].Frame_TX.Len_Data + 3; i++) {
                            PrintOut = PrintOut + ' ' + Buff[i].ToString("X2");
                        }
                    }
                } else {
                    if (State == STATE.RX_DATA) {
                        if (!(Uart.IsOpen)) {
                            Interface_TXRX[Index_CH].Result = RX_RESULT.NOT_OPENED;
                            Interface_TXRX[Index_CH].Flag_TXRX_End = true;
                            State = STATE.IDLE;
                            PrintOut += RX_RESULT.NOT_OPENED + "\n";
                        } else {
                            Len_Read = Uart.BytesToRead;
                            if (Len_Read > 0) {
                                // Keeps each read within Buff's 4096 bytes.
                                if (Len_Read > 4000) {
                                    Len_Read = 4000;
                                }
                                Uart.Read(Buff, 0, Len_Read);
                                // Bytes beyond the FIFO's free space are dropped inside
                                // FIFO_Write_N.
                                FIFO_State_RX.FIFO_Write_N(Buff, 0, Len_Read);
                                // Four bytes is the smallest candidate: address, at least one body
                                // byte, and two CRC bytes.
                                while (FIFO_State_RX.Avail_FIFO() >= 4) {
                                    // Address 255 in the request accepts a reply from any address.
                                    if (FIFO_State_RX.FIFO_Watch_One_Offset(0) == Interface_TXRX[Index_CH].Frame_TX.Header.Addr ||
                                        (Interface_TXRX[Index_CH].Frame_TX.Header.Addr == 255)) {
                                        // Takes everything buffered, up to 1024 bytes, as one
                                        // candidate, so the frame must end at the last byte
                                        // received; a partial frame fails the CRC and waits for
                                        // more bytes.
                                        Len_Data_RX = FIFO_State_RX.Avail_FIFO();
                                        if (Len_Data_RX > Buff_Protocol_RX.Length) {
                                            Len_Data_RX = Buff_Protocol_RX.Length;
                                        }
                                        FIFO_State_RX.FIFO_Watch_N(ref Buff_Protocol_RX, 0, Len_Data_RX);
                                        // The received CRC is low byte first, matching how TX_DATA
                                        // sends it.
                                        CRC_RX = Buff_Protocol_RX[Len_Data_RX - 1];
                                        CRC_RX <<= 8; CRC_RX += Buff_Protocol_RX[Len_Data_RX - 2];
                                        if (sCRC16N(Buff_Protocol_RX, 0, Len_Data_RX - 2) == CRC_RX) {
                                            // Body length is total minus address and two CRC
                                            // bytes; e.g. 7 bytes received gives Len_Data 4.
                                            Interface_TXRX[Index_CH].Frame_RX.Len_Data = (byte)(Len_Data_RX - 3);
                                            // The bytes are consumed only after the CRC matched.
                                            FIFO_State_RX.FIFO_Read_N(ref Buff_Protocol_RX, 0, Len_Data_RX);
                                            PrintOut = "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + " RX:";
                                            for (i = 0; i < Len_Data_RX; i++) {
                                                PrintOut = PrintOut + ' ' + Buff_Protocol_RX[i].ToString("X2");
                                            }
                                            Interface_TXRX[Index_CH].Frame_RX.Header.Addr = Buff_Protocol_RX[0];
                                            for (i = 0; i < Interface_TXRX[Index_CH].Frame_RX.Len_Data; i++) {
                                                Interface_TXRX[Index_CH].Frame_RX.Data[i] = Buff_Protocol_RX[i + 1];
                                            }
                                            Interface_TXRX[Index_CH].Result = RX_RESULT.OK;
                                            Interface_TXRX[Index_CH].Flag_TXRX_End = true;
                                            State = STATE.IDLE;
                                        } else {
                                            // On a CRC mismatch the bytes stay in the FIFO and the
                                            // timer keeps running, so a reply split across calls
                                            // can complete.
                                            Cnt_Frame_Timeover = Cnt_Frame_Timeover + Period_mS;
                                            if (Cnt_Frame_Timeover >= Interface_TXRX[Index_CH].Timeover_mS) {
                                                // On timeout the buffered bytes are thrown away so a
                                                // late reply is not mixed with the next attempt.
                                                FIFO_Discard_RX();
                                                // The third timeout ends the transaction; the first
                                                // two send the frame again.
                                                if (++Cnt_Timeover >= 3) {
                                                    Interface_TXRX[Index_CH].Result = RX_RESULT.BYTE_OVERTIME;
                                                    Interface_TXRX[Index_CH].Flag_TXRX_End = true;
                                                    State = STATE.IDLE;
                                                } else {
                                                    State = STATE.TX_DATA;
                                                    Cnt_Frame_Timeover = 0;
                                                }
                                                PrintOut = PrintOut + "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : ";
                                                PrintOut = PrintOut + RX_RESULT.BYTE_OVERTIME + " " + Cnt_Timeover.ToString("D1");
                                            }
                                        }
                                        // Only one candidate is checked per call; it waits here or
                                        // finishes without dropping bytes.
                                        break;
                                    }
                                    // A leading byte that is not the expected address is dropped,
                                    // letting the scan resync on the next byte.
                                    FIFO_State_RX.FIFO_Read_One();
                                }
                            } else {
                                // No bytes this tick: the same timeout and retry path, reported as
                                // FRAME_OVERTIME.
                                Cnt_Frame_Timeover = Cnt_Frame_Timeover + Period_mS;
                                if (Cnt_Frame_Timeover >= Interface_TXRX[Index_CH].Timeover_mS) {
                                    FIFO_Discard_RX();
                                    if (++Cnt_Timeover >= 3) {
                                        Interface_TXRX[Index_CH].Result = RX_RESULT.FRAME_OVERTIME;
                                        Interface_TXRX[Index_CH].Flag_TXRX_End = true;
                                        State = STATE.IDLE;
                                    } else {
                                        State = STATE.TX_DATA;
                                        Cnt_Frame_Timeover = 0;
                                    }
                                    PrintOut = PrintOut + "\r\n" + System.DateTime.Now.ToString("HH:mm:ss.fff") + "   : ";
                                    PrintOut = PrintOut + RX_RESULT.FRAME_OVERTIME + " " + Cnt_Timeover.ToString("D1");
                                }
                            }
                        }
                    } else {
                        // Any unknown state falls back to IDLE.
                        State = STATE.IDLE;
                    }
                }
            }
        }

        /// <summary>
        /// Empties the FIFO in chunks of at most 1024 bytes, because FIFO_Read_N copies into
        /// Buff_Protocol_RX.
        /// </summary>
        private void FIFO_Discard_RX() {
            int Len;
            while ((Len = FIFO_State_RX.Avail_FIFO()) > 0) {
                if (Len > Buff_Protocol_RX.Length) {
                    Len = Buff_Protocol_RX.Length;
                }
                FIFO_State_RX.FIFO_Read_N(ref Buff_Protocol_RX, 0, Len);
            }
        }

        /// <summary>
        /// One byte step of a reflected CRC-16 with polynomial 0xA001: XOR the byte in, then eight
        /// shift-right steps, XORing 0xA001 whenever the dropped bit was 1.
        /// </summary>
        public int sCRC16(byte ubDataIn, int uwCrcIn) {
            int i, u;
            u = uwCrcIn ^ (ubDataIn & 0x0ff);
            for (i = 0; i < 8; i++) {
                if ((u & 1) != 0) {
                    u = ((u >> 1) ^ 0xa001);
                } else {
                    u = (u >> 1);
                }
            }
            return u;
        }

        /// <summary>
        /// Modbus-style CRC-16 over uwlen bytes from Offset, starting at 0xFFFF; the result fits in
        /// 16 bits and is sent low byte first.
        /// </summary>
        public int sCRC16N(byte[] Buffer, int Offset, int uwlen) {
            int i;
            int u = 0xFFFF;
            for (i = 0; i < uwlen; i++) {
                u = sCRC16(Buffer[i + Offset], u);
            }
            return u;
        }
    }
}
