/*
 * Unit tests that drive State_TXRX directly. Requests go out on /tmp/ttyTest, and the tests write
 * replies or count bytes on the linked peer port. Said captures what one request call writes, and
 * Run_Until_End steps Run until the channel flags the end. xUnit builds a new instance for each
 * test, so each test gets a fresh TXRX and freshly opened ports.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Debug_UART {
    // The rules that the requests rest on, through State_TXRX on /tmp/ttyTest; the tests play the far end, /tmp/ttyTest-peer.
    public class State_TXRX_Tests : IDisposable {
        State_TXRX TXRX = new State_TXRX(1);
        SerialPort Uart = new SerialPort("/tmp/ttyTest");
        SerialPort Peer = new SerialPort("/tmp/ttyTest-peer");
        string PrintOut = "";

        public State_TXRX_Tests() {
            Uart.Open();
            Peer.Open();
            // Clearing both inputs keeps bytes left by an earlier test out of this test's reply.
            Uart.DiscardInBuffer();
            Peer.DiscardInBuffer();
        }

        public void Dispose() {
            Uart.Close();
            Peer.Close();
        }

        string Said(Action Request) {
            PrintOut = "";
            Request();
            return PrintOut;
        }

        string Run_Until_End() {
            string Log = "";
            // Runs at most 1000 steps with a 1 ms pause between them. PrintOut is emptied after
            // each step, so each line appears once in the log.
            for (int i = 0; (i < 1000) && !TXRX.Interface_TXRX[0].Flag_TXRX_End; i++) {
                TXRX.Run(10, ref Uart, ref PrintOut);
                Log += PrintOut;
                PrintOut = "";
                Thread.Sleep(1);
            }
            return Log;
        }

        [Fact]
        public void CRC16_Of_A_Known_Frame() {
            // The request 01 03 00 00 00 01 follows the leading 0xFF. Its CRC 0x0A84 is sent low
            // byte first, as the 84 0A expected in the no-answer test.
            Assert.Equal(0x0A84, TXRX.sCRC16N(new byte[] { 0xFF, 0x01, 0x03, 0x00, 0x00, 0x00, 0x01 }, 1, 6));
        }

        [Fact]
        public void RX_FIFO_Keeps_Order_Across_Wrap_Around_And_Counts_Overflow() {
            State_TXRX.FIFO_State_Var FIFO = TXRX.FIFO_State_RX;
            byte[] Out = new byte[10];
            // Equal indexes mean the FIFO is empty, yet the ten bytes written next run across the
            // wrap-around.
            FIFO.Index_In = FIFO.Index_Out = 4090;
            FIFO.FIFO_Write_N(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, 0, 10);
            Assert.Equal(10, FIFO.Avail_FIFO());
            // Offset 7 counts from the oldest byte at 0, so it sees the eighth byte without taking
            // it; the read that follows still gets all ten.
            Assert.Equal(8, FIFO.FIFO_Watch_One_Offset(7));
            FIFO.FIFO_Read_N(ref Out, 0, 10);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, Out);
            FIFO.FIFO_Write_N(new byte[5000], 0, 5000);
            // After 5000 bytes, 4095 are held and one overflow is counted, not one per lost byte.
            Assert.Equal(4095, FIFO.Avail_FIFO());
            Assert.Equal(1, FIFO.Cnt_Over_In);
        }

        [Fact]
        public void Refusals_Reach_The_Callers_PrintOut() {
            Assert.EndsWith("address out of range!", Said(() => TXRX.Block_Read(0, 256, 1, 0, ref PrintOut)));
            Assert.EndsWith("indexes out of range!", Said(() => TXRX.Block_Write(0, 1, 1, 65535, new ushort[] { 1 }, ref PrintOut)));
            Assert.EndsWith("indexes out of range!", Said(() => TXRX.MFR_Block_Read(0, 1, 1, 65535, ref PrintOut)));
            Assert.EndsWith("address out of range!", Said(() => TXRX.MFR_Block_Write(0, 256, 1, 0, new ushort[] { 1 }, ref PrintOut)));
            Assert.EndsWith("message type out of range!", Said(() => TXRX.CMD_CH_Write_One(0, 1, 8, 0, 1.5f, ref PrintOut)));
            // None of the refused requests left the channel busy.
            Assert.False(TXRX.Interface_TXRX[0].Req_TXRX);
            // Bytes_TX writes nothing but takes the channel, so the next request is refused as
            // busy.
            Assert.Equal("", Said(() => TXRX.Bytes_TX(0, 1, 1, new byte[] { 0x03 }, ref PrintOut)));
            Assert.EndsWith("read-write channel busy!", Said(() => TXRX.Block_Read(0, 1, 1, 0, ref PrintOut)));
        }

        [Fact]
        public void Float_Write_Then_Read_On_The_Same_Channel() {
            Frame Frame_TX = TXRX.Interface_TXRX[0].Frame_TX;
            TXRX.CMD_CH_Write_One(0, 1, 0, 0, 1.5f, ref PrintOut);
            Assert.Equal(new byte[] { 0x3F, 0xC0, 0x00, 0x00 }, Frame_TX.Data.Take(Frame_TX.Len_Data));
            TXRX.Interface_TXRX[0].Req_TXRX = false;
            TXRX.Block_Read(0, 1, 2, 0x10, ref PrintOut);
            TXRX.Run(10, ref Uart, ref PrintOut);
            TXRX.Run(10, ref Uart, ref PrintOut);
            // The trailing space keeps the CRC out of the match.
            Assert.Contains(" TX: 01 03 00 10 00 02 ", PrintOut);
        }

        [Fact]
        public void No_Answer_Gives_Three_Sends_Then_FRAME_OVERTIME() {
            TXRX.Block_Read(0, 1, 1, 0, ref PrintOut);
            string Log = Run_Until_End();
            Assert.Equal(RX_RESULT.FRAME_OVERTIME, TXRX.Interface_TXRX[0].Result);
            Assert.Equal(3, Regex.Matches(Log, " TX: 01 03 00 00 00 01 84 0A").Count);
            Thread.Sleep(100);
            // The peer is never read, so all three 8-byte frames, 24 bytes in all, wait in its
            // buffer.
            Assert.Equal(3 * 8, Peer.BytesToRead);
        }

        [Fact]
        public void A_Reply_With_A_Wrong_CRC_Is_Not_Taken() {
            // This frame ends in 87 where the good reply below ends in 86, so only the CRC is
            // wrong. It is written before the request and still waits in the input.
            Peer.Write(new byte[] { 0x01, 0x03, 0x02, 0x00, 0x07, 0xF9, 0x87 }, 0, 7);
            Thread.Sleep(100);
            TXRX.Block_Read(0, 1, 1, 0, ref PrintOut);
            Assert.DoesNotContain(" RX:", Run_Until_End());
            Assert.NotEqual(RX_RESULT.OK, TXRX.Interface_TXRX[0].Result);
        }

        [Fact]
        public void Stray_Bytes_Before_The_Addressed_Reply_Are_Skipped() {
            Peer.Write(new byte[] { 0x55, 0xAA, 0x01, 0x03, 0x02, 0x00, 0x07, 0xF9, 0x86 }, 0, 9);
            Thread.Sleep(100);
            TXRX.Block_Read(0, 1, 1, 0, ref PrintOut);
            Assert.Contains(" RX: 01 03 02 00 07 F9 86", Run_Until_End());
            Assert.Equal(RX_RESULT.OK, TXRX.Interface_TXRX[0].Result);
            // Frame_RX.Data runs from the function code on, without the address and CRC: 03, byte
            // count 02, then value 00 07.
            Assert.Equal(new byte[] { 0x03, 0x02, 0x00, 0x07 }, TXRX.Interface_TXRX[0].Frame_RX.Data.Take(TXRX.Interface_TXRX[0].Frame_RX.Len_Data));
        }
    }
}
