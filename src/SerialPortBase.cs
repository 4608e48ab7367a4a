/*
 * Opens a serial port with 8 data bits, no parity, one stop bit and the given baud rate, then
 * polls it on a background thread and passes each chunk of bytes to AnalysisControl.AddData. Start
 * resets FPS and starts the analysis before opening the port; on failure it keeps the message in
 * ErrorMessage, runs Stop and returns false. Stop ends the loop, stops the analysis, closes the
 * port and tells the main window the port has stopped.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;
using NORBEFEN.Analysis;

namespace NORBEFEN
{
    public class SerialPortBase
    {
        public SerialPort sp = new SerialPort();
        public static string ErrorMessage = "";
        private bool m_Listen = false;
        private Thread m_ListenThread;
        public bool Start(string ComName,int BaudRate)
        {
            // While already listening, Start returns true without reopening, so a new port name or
            // baud rate has no effect until Stop.
            if(!m_Listen)
            {
                // A ReadTimeout of -1 means reads wait with no time limit.
                sp = new SerialPort
                {
                    Encoding = Encoding.GetEncoding("GB18030"),
                    StopBits=StopBits.One,
                    DataBits=8,
                    Parity=Parity.None,
                    ReadTimeout=-1,
                    PortName=ComName,
                    BaudRate=BaudRate
                };
                try
                {
                    FPS.Reset();
                    AnalysisControl.Start();
                    sp.Open();

                    m_Listen = true;
                    //开启监听线程
                    m_ListenThread = new Thread(new ThreadStart(Recv));
                    m_ListenThread.IsBackground = true;
                    m_ListenThread.Start();
                    return true;
                }
                catch (Exception e)
                {
                    ErrorMessage = e.Message;
                    Stop();
                }
                return false;
            }
            else
            {
                return true;
            }
        }

        public void Stop()
        {
            try
            {
                m_Listen = false;
                AnalysisControl.Stop();
                sp.Close();
                if(m_ListenThread!=null)
                {
                    m_ListenThread.Abort();
                }
                MainWindow._this.SerialPortStop(true);
            }
            catch
            {

            }
        }

        private void Recv()
        {
            while(m_Listen)
            {
                try
                {
                    if(sp.BytesToRead>0)
                    {
                        byte[] bytes = new byte[sp.BytesToRead];
                        int cnt = sp.Read(bytes, 0, bytes.Length);
                        if (cnt != 0)
                        {
                            AnalysisControl.AddData(bytes);
                        }
                    }
                }
                catch
                {

                }
            }
        }
    }
}
