// Stand-in for the AC/DC power module: a Modbus RTU slave on a serial port (here the far end of a socat pty pair).
// 0x03 and 0x10 read and write 65536 holding registers; 0x43 and 0x44 do the same on a separate bank (the maker's registers).
// Any other function code gets an exception reply (function | 0x80, code 01). Bytes that never form a frame addressed
// to it with a right CRC are dropped after a pause, with no reply. Each request and reply is printed in hex.
// Usage: mono AcDcDevice.exe PORT [ADDRESS]   (address 1 by default)
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace AcDcDevice {
    static class Program {
        static ushort[] Holding = new ushort[65536];
        static ushort[] MFR = new ushort[65536];

        static void Main(string[] args) {
            SerialPort Port = new SerialPort(args[0], 9600);
            byte Addr = (byte)((args.Length > 1) ? int.Parse(args[1]) : 1);
            List<byte> Frame = new List<byte>();
            byte[] Buff = new byte[4096];
            int Idle_mS = 0;

            Port.Open();
            Console.WriteLine("AC/DC module stand-in at address " + Addr + " on " + args[0]);
            while (true) {
                if (Port.BytesToRead == 0) {
                    Thread.Sleep(5);
                    Idle_mS += 5;
                    if ((Idle_mS >= 100) && (Frame.Count > 0)) {
                        Console.WriteLine("dropped: " + Hex(Frame));
                        Frame.Clear();
                    }
                    continue;
                }
                Idle_mS = 0;
                int Len = Port.Read(Buff, 0, Math.Min(Port.BytesToRead, Buff.Length));
                for (int i = 0; i < Len; i++) {
                    Frame.Add(Buff[i]);
                }
                if ((Frame.Count >= 4) && (Frame[0] == Addr) && (CRC16(Frame, Frame.Count - 2) == (Frame[Frame.Count - 2] | (Frame[Frame.Count - 1] << 8)))) {
                    Console.WriteLine("request: " + Hex(Frame));
                    List<byte> Reply = Answer(Frame);
                    int CRC = CRC16(Reply, Reply.Count);
                    Reply.Add((byte)CRC);
                    Reply.Add((byte)(CRC >> 8));
                    Port.Write(Reply.ToArray(), 0, Reply.Count);
                    Console.WriteLine("reply:   " + Hex(Reply));
                    Frame.Clear();
                }
            }
        }

        static List<byte> Answer(List<byte> Frame) {
            byte Function = Frame[1];
            ushort[] Bank = ((Function == 0x43) || (Function == 0x44)) ? MFR : Holding;
            List<byte> Reply = new List<byte> { Frame[0], Function };
            int Index = (Frame.Count >= 8) ? ((Frame[2] << 8) | Frame[3]) : 0;
            int Num = (Frame.Count >= 8) ? ((Frame[4] << 8) | Frame[5]) : 0;

            if (((Function == 0x03) || (Function == 0x43)) && (Frame.Count == 8) && (Num <= 125) && (Index + Num <= 65536)) {
                Reply.Add((byte)(Num * 2));
                for (int i = 0; i < Num; i++) {
                    Reply.Add((byte)(Bank[Index + i] >> 8));
                    Reply.Add((byte)Bank[Index + i]);
                }
            } else if (((Function == 0x10) || (Function == 0x44)) && (Frame.Count > 8) && (Frame.Count == 9 + Frame[6]) && (Frame[6] == Num * 2) && (Index + Num <= 65536)) {
                for (int i = 0; i < Num; i++) {
                    Bank[Index + i] = (ushort)((Frame[7 + i * 2] << 8) | Frame[8 + i * 2]);
                }
                Reply.AddRange(Frame.GetRange(2, 4));
            } else {
                Reply[1] = (byte)(Function | 0x80);
                Reply.Add((byte)(((Function == 0x03) || (Function == 0x10) || (Function == 0x43) || (Function == 0x44)) ? 0x03 : 0x01));
            }
            return Reply;
        }

        static int CRC16(List<byte> Data, int Len) {
            int CRC = 0xFFFF;
            for (int i = 0; i < Len; i++) {
                CRC ^= Data[i];
                for (int Bit = 0; Bit < 8; Bit++) {
                    CRC = ((CRC & 1) != 0) ? ((CRC >> 1) ^ 0xA001) : (CRC >> 1);
                }
            }
            return CRC;
        }

        static string Hex(List<byte> Data) {
            return BitConverter.ToString(Data.ToArray()).Replace('-', ' ');
        }
    }
}
