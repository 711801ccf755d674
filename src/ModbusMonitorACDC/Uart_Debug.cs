/*
 * A Windows Forms window for sending Modbus requests over a serial port and watching the traffic.
 * Button handlers parse the text boxes and hand a request for channel 0 to the shared State_TXRX
 * object. A timer then drives TXRX.Run with the same SerialPort, and when the channel flags the
 * end it logs the result and, for a good register read, decodes the values. Both paths write into
 * PrintOut, which Show_PrintOut moves into the log box.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace Debug_UART {
    public partial class Uart_Debug : Form {
        State_TXRX TXRX = new State_TXRX(1);
        SerialPort Uart = new SerialPort();
        /// <summary>
        /// The TXRX calls write into this by ref; Show_PrintOut copies it to the log and clears it,
        /// so each line shows once.
        /// </summary>
        string PrintOut = "";

        public Uart_Debug() {
            InitializeComponent();
            ComboBox_Port.Items.AddRange(SerialPort.GetPortNames());
            ComboBox_Format.SelectedIndex = 0;
        }

        private string time(string Format) {
            return System.DateTime.Now.ToString(Format);
        }

        private void Log(string Text) {
            TextBox_Log.AppendText("\r\n" + time("HH:mm:ss.fff") + "   : " + Text);
        }

        private void Show_PrintOut() {
            TextBox_Log.AppendText(PrintOut);
            PrintOut = "";
        }

        private void Timer_TXRX_Tick(object sender, EventArgs e) {
            Channel_TXRX Channel = TXRX.Interface_TXRX[0];
            TXRX.Run(10, ref Uart, ref PrintOut);
            Show_PrintOut();
            if (Channel.Flag_TXRX_End) {
                Log(Channel.Result.ToString());
                // Values are shown only for a good reply to a register read, function 0x03 or
                // 0x43. Frame_RX.Data starts at the function code, so Data[1] is the byte count
                // and the values begin at offset 2.
                if ((Channel.Result == RX_RESULT.OK) && ((Channel.Frame_RX.Data[0] == 0x03) || (Channel.Frame_RX.Data[0] == 0x43))) {
                    Show_Values(Channel.Frame_RX.Data, Channel.Frame_TX.Header.Index);
                }
                // Clearing both flags frees the channel; while Req_TXRX stays set, the next
                // request is refused as busy.
                Channel.Flag_TXRX_End = false;
                Channel.Req_TXRX = false;
            }
        }

        /// <summary>
        /// Index is the first register asked for. Formats 0 and 1 take 2 bytes per value, and 2 and
        /// 3 take 4. A value is shown only while it fits in the Data[1] bytes, so 6 bytes read as
        /// UInt32 give only i = 0. A register holds 2 bytes, so labels run Index + i / 2, for
        /// example 301, 303.
        /// </summary>
        private void Show_Values(byte[] Data, int Index) {
            int Size = (ComboBox_Format.SelectedIndex < 2) ? 2 : 4;
            for (int i = 0; i + Size <= Data[1]; i += Size) {
                string Value;
                switch (ComboBox_Format.SelectedIndex) {
                    case 0: Value = TXRX.byte2UInt16(Data, 2 + i).ToString(); break;
                    case 1: Value = TXRX.byte2Int16(Data, 2 + i).ToString(); break;
                    case 2: Value = TXRX.byte2UInt32(Data, 2 + i).ToString(); break;
                    default: Value = TXRX.byte2float(Data, 2 + i).ToString(); break;
                }
                Log("[" + (Index + i / 2) + "] " + Value);
            }
        }

        private void Button_Open_Click(object sender, EventArgs e) {
            if (Uart.IsOpen) {
                Uart.Close();
                Log(Uart.PortName + " closed");
            } else {
                try {
                    Uart.PortName = ComboBox_Port.Text;
                    Uart.BaudRate = int.Parse(ComboBox_Baud.Text);
                    Uart.Open();
                    Log(Uart.PortName + " opened");
                } catch (Exception Error) {
                    Log(ComboBox_Port.Text + " : " + Error.Message);
                }
            }
            // This is set from IsOpen after either branch, so a failed open leaves the button at
            // Open.
            Button_Open.Text = Uart.IsOpen ? "Close" : "Open";
        }

        private bool Parse_Int(TextBox Box, out int Value) {
            if (!int.TryParse(Box.Text, out Value)) {
                Log("\"" + Box.Text + "\" does not parse!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Splits on spaces and commas, so "1, 2 300" gives 1, 2 and 300. Each word must parse in
        /// Style and lie in 0..Max. The first word that fails is logged and null is returned, so
        /// the caller sends nothing. An empty box gives an empty array, not null.
        /// </summary>
        private int[] Parse_Data(System.Globalization.NumberStyles Style, int Max) {
            string[] Words = TextBox_Data.Text.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            int[] Data = new int[Words.Length];
            for (int i = 0; i < Words.Length; i++) {
                if (!int.TryParse(Words[i], Style, null, out Data[i]) || (Data[i] < 0) || (Data[i] > Max)) {
                    Log("\"" + Words[i] + "\" does not parse!");
                    return null;
                }
            }
            return Data;
        }

        private void Button_Read_Click(object sender, EventArgs e) {
            int Addr, Num, Index;
            if (Parse_Int(TextBox_Addr, out Addr) && Parse_Int(TextBox_Num, out Num) && Parse_Int(TextBox_Index, out Index)) {
                if (sender == Button_MFR_Read) {
                    TXRX.MFR_Block_Read(0, Addr, Num, Index, ref PrintOut);
                } else {
                    TXRX.Block_Read(0, Addr, Num, Index, ref PrintOut);
                }
            }
            // Shows what the request method wrote, such as a range refusal or a busy channel.
            Show_PrintOut();
        }

        private void Button_Write_Click(object sender, EventArgs e) {
            int Addr, Index;
            int[] Data;
            if (Parse_Int(TextBox_Addr, out Addr) && Parse_Int(TextBox_Index, out Index) && ((Data = Parse_Data(System.Globalization.NumberStyles.Integer, 0xFFFF)) != null)) {
                // These casts cannot wrap, because Parse_Data kept every value within 0..0xFFFF.
                ushort[] Registers = Array.ConvertAll(Data, Value => (ushort)Value);
                if (sender == Button_MFR_Write) {
                    TXRX.MFR_Block_Write(0, Addr, Registers.Length, Index, Registers, ref PrintOut);
                } else {
                    TXRX.Block_Write(0, Addr, Registers.Length, Index, Registers, ref PrintOut);
                }
            }
            Show_PrintOut();
        }

        private void Button_Bytes_TX_Click(object sender, EventArgs e) {
            int Addr;
            int[] Data;
            // Words are hex bytes with no 0x prefix, so "03 00 05" gives 3, 0 and 5. The address
            // is passed on its own.
            if (Parse_Int(TextBox_Addr, out Addr) && ((Data = Parse_Data(System.Globalization.NumberStyles.HexNumber, 0xFF)) != null)) {
                TXRX.Bytes_TX(0, Addr, Data.Length, Array.ConvertAll(Data, Value => (byte)Value), ref PrintOut);
            }
            Show_PrintOut();
        }

        private void Button_Write_Float_Click(object sender, EventArgs e) {
            int Addr, Message, Index;
            float Data;
            if (Parse_Int(TextBox_Addr, out Addr) && Parse_Int(TextBox_Message, out Message) && Parse_Int(TextBox_Index, out Index)) {
                // float.TryParse follows the current culture, so the decimal separator depends on
                // the machine.
                if (float.TryParse(TextBox_Data.Text, out Data)) {
                    TXRX.CMD_CH_Write_One(0, Addr, Message, Index, Data, ref PrintOut);
                } else {
                    Log("\"" + TextBox_Data.Text + "\" does not parse!");
                }
            }
            Show_PrintOut();
        }
    }
}
