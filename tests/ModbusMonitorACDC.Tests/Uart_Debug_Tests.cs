/*
 * End-to-end tests that fill the window's fields, click its buttons and read its log, with the
 * module answering on /tmp/ttyACDC. Each test shows a new window and opens the port. Dispose
 * closes the port if the button still reads Close, then closes the window. Press links a click to
 * the exchange that the timer drives.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Debug_UART {
    // The jobs of the window, as a user does them, against the AC/DC module stand-in on /tmp/ttyACDC (tests/run.sh starts it).
    public class Uart_Debug_Tests : IDisposable {
        Uart_Debug Window = new Uart_Debug();

        public Uart_Debug_Tests() {
            Window.Show();
            Set("ComboBox_Port", "/tmp/ttyACDC");
            Press("Button_Open", "opened");
        }

        public void Dispose() {
            if (Find<Button>("Button_Open").Text == "Close") {
                Press("Button_Open", "closed");
            }
            Window.Close();
        }

        T Find<T>(string Name) where T : Control {
            // Searches child controls at every depth. A missing name throws instead of returning
            // null.
            return (T)Window.Controls.Find(Name, true)[0];
        }

        void Set(string Name, string Text) {
            Find<Control>(Name).Text = Text;
        }

        // Clicks, lets the timer tick until the log shows Until (or the time is up), and returns what was logged.
        string Press(string Name, string Until, double Seconds = 5) {
            TextBox Log = Find<TextBox>("TextBox_Log");
            // Only text logged after the click is searched and returned, so earlier lines cannot
            // match Until.
            int Start = Log.Text.Length;
            DateTime Deadline = DateTime.Now.AddSeconds(Seconds);
            Find<Button>(Name).PerformClick();
            while (!Log.Text.Substring(Start).Contains(Until) && (DateTime.Now < Deadline)) {
                // DoEvents lets the window's timer and log updates run on this thread while the
                // test waits.
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // Log puts its line break before each line, so this added break lets the last logged
            // value match a pattern that ends in \r\n.
            return Log.Text.Substring(Start) + "\r\n";
        }

        [Fact]
        public void Write_Then_Read_Registers() {
            Set("TextBox_Index", "100");
            Set("TextBox_Data", "1, 2 300");
            // Index 100 is 00 64, three registers take 06 bytes, and 300 is 01 2C.
            Assert.Contains(" TX: 01 10 00 64 00 03 06 00 01 00 02 01 2C", Press("Button_Write", ": OK"));
            Set("TextBox_Num", "3");
            string Log = Press("Button_Read", ": OK");
            Assert.Contains("[100] 1\r\n", Log);
            Assert.Contains("[101] 2\r\n", Log);
            Assert.Contains("[102] 300\r\n", Log);
        }

        [Fact]
        public void MFR_Registers_Stay_Apart_From_The_Holding_Ones() {
            Set("TextBox_Index", "200");
            Set("TextBox_Data", "5");
            Press("Button_Write", ": OK");
            Set("TextBox_Data", "7");
            Assert.Contains(" TX: 01 44 00 C8 00 01 02 00 07", Press("Button_MFR_Write", ": OK"));
            Assert.Contains("[200] 7\r\n", Press("Button_MFR_Read", ": OK"));
            // Register 200 still reads 5 through the plain read, so the MFR write did not touch
            // it.
            Assert.Contains("[200] 5\r\n", Press("Button_Read", ": OK"));
        }

        [Fact]
        public void Send_Bytes_Gets_The_Reply() {
            // Function 03, start 5, two registers; the address 01 and the CRC are added by the
            // send.
            Set("TextBox_Data", "03 00 05 00 02");
            string Log = Press("Button_Bytes_TX", ": OK");
            Assert.Contains(" TX: 01 03 00 05 00 02 D4 0A", Log);
            Assert.Contains(" RX: 01 03 04 ", Log);
        }

        [Fact]
        public void Write_Float_Sends_Its_Big_Endian_Bytes() {
            Set("TextBox_Data", "1.5");
            Assert.Contains(" TX: 01 3F C0 00 00 ", Press("Button_Write_Float", ": OK"));
        }

        [Fact]
        public void Read_Shows_Int16_UInt32_And_Float() {
            Set("TextBox_Index", "300");
            // 16320 is 0x3FC0, so registers 301 and 302 hold 3F C0 00 00. These read as 1069547520
            // as a UInt32 and as 1.5 as a float, while 65535 reads as -1 as an Int16.
            Set("TextBox_Data", "65535 16320 0");
            Press("Button_Write", ": OK");
            Find<ComboBox>("ComboBox_Format").SelectedIndex = 1;
            Assert.Contains("[300] -1\r\n", Press("Button_Read", ": OK"));
            Set("TextBox_Index", "301");
            Set("TextBox_Num", "2");
            Find<ComboBox>("ComboBox_Format").SelectedIndex = 2;
            Assert.Contains("[301] 1069547520\r\n", Press("Button_Read", ": OK"));
            Find<ComboBox>("ComboBox_Format").SelectedIndex = 3;
            Assert.Contains("[301] 1.5\r\n", Press("Button_Read", ": OK"));
        }

        [Fact]
        public void Read_With_The_Port_Closed_Logs_NOT_OPENED() {
            Press("Button_Open", "closed");
            Assert.Contains("NOT_OPENED", Press("Button_Read", "NOT_OPENED"));
        }

        [Fact]
        public void A_Port_That_Cannot_Be_Opened_Is_Said_In_The_Log() {
            Press("Button_Open", "closed");
            Set("ComboBox_Port", "/tmp/ttyNone");
            // Waits one second for the port name, which the catch logs together with the error.
            string Log = Press("Button_Open", "ttyNone", 1);
            Assert.Contains("ttyNone", Log);
            Assert.DoesNotContain("opened", Log);
            Assert.Equal("Open", Find<Button>("Button_Open").Text);
        }

        [Fact]
        public void A_Field_That_Does_Not_Parse_Sends_Nothing() {
            // "x" fails as a decimal word, "0G" as a hex byte, "one" as a float and "x" as an
            // address. Each failure logs one line and sends nothing.
            Set("TextBox_Data", "1 x");
            string Log = Press("Button_Write", "parse");
            Set("TextBox_Data", "0G");
            Log += Press("Button_Bytes_TX", "parse");
            Set("TextBox_Data", "one");
            Log += Press("Button_Write_Float", "parse");
            Set("TextBox_Addr", "x");
            Log += Press("Button_Read", " TX:", 0.5);
            Assert.Equal(4, Regex.Matches(Log, "does not parse!").Count);
            Assert.DoesNotContain(" TX:", Log);
        }
    }
}
