/*
 * Keeps the port drop-down in step with the serial ports found through WMI and forwards Start and
 * Stop to its single SerialPortBase, whose port state the refresh also checks.
 */
using System;
using System.Net.Sockets;
using System.Windows;

namespace NORBEFEN
{
    public class SerialPortControl
    {
        SerialPortBase serialPortBase = new SerialPortBase();
        public void searchAvailableSerialPort()
        {
            // The earlier choice is matched by showName because the list is rebuilt from new
            // SerialPortModel objects, which are never the same references as the old ones.
            SerialPortModel selected = null;
            if(MainWindow._this.ComboBoxSerialPort.SelectedItem!=null)
            {
                selected = MainWindow._this.ComboBoxSerialPort.SelectedItem as SerialPortModel;
            }
            var ArrayPort = Util.MulGetCOM();
            MainWindow._this.ComboBoxSerialPort.Items.Clear();
            bool haveSel = false;
            foreach (var port in ArrayPort)
            {
                MainWindow._this.ComboBoxSerialPort.Items.Add(port);
                if(selected!=null && port.showName.Equals(selected.showName))
                {
                    MainWindow._this.ComboBoxSerialPort.SelectedItem = port;
                    haveSel = true;
                }
            }
            // When the earlier port is gone, or nothing was chosen, the first entry is selected.
            if (!haveSel)
            {
                MainWindow._this.ComboBoxSerialPort.SelectedIndex = 0;
            }
            // The button shows "关闭" (close) while a port is open; if it still does but the port is
            // closed, e.g. the device was unplugged, SerialPortStop(false) stops the port as well.
            if(!serialPortBase.sp.IsOpen && MainWindow._this.ButtonOpenSerialPort.Content.Equals("关闭"))
            {
                MainWindow._this.SerialPortStop(false);
            }
        }

        public bool Start(string ComName, int BaudRate)
        {
            return serialPortBase.Start(ComName, BaudRate);
        }

        public void Stop()
        {
            serialPortBase.Stop();
        }
    }
}
