/*
 * Helpers for the rest of the program: turning bytes or GDI+ bitmaps into images, listing serial
 * ports through WMI, choosing a local IPv4 address and formatting byte counts. The serial list
 * yields the SerialPortModel objects for the port drop-down, and ToBitmapSource is how FPS shows
 * each frame in WPF.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Management;

namespace NORBEFEN
{
    public static class Util
    {
        /// <summary>将字节数组类型的数据还原为图片
        /// </summary>
        public static Bitmap ByteToBitmap(byte[] data)
        {
            Bitmap bitmap;
            try
            {

                //将数据还原为图片
                //MemoryStream类 用于实现存储于内存中的流字节。使用字节数组中的数据显式地初始化 MemoryStream
                // GDI+ reads the stream for as long as the bitmap lives, so it is left open.
                MemoryStream ms = new MemoryStream(data);
                bitmap = new Bitmap(ms);
            }
            catch
            {
                // Bytes that do not form a readable image give a 1×1 bitmap, so callers never get
                // null.
                bitmap = new Bitmap(1, 1);
            }
            return bitmap;
        }

        [DllImport("gdi32", EntryPoint = "DeleteObject")]

        static extern int DeleteObject(IntPtr o);
        public static BitmapSource ToBitmapSource(Bitmap image)
        {
            // GetHbitmap creates a GDI object the caller must free; the WPF source copies the
            // pixels, so the handle is deleted right after.
            IntPtr intPtr = image.GetHbitmap();
            BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(intPtr, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            DeleteObject(intPtr);
            return bitmapSource;
        }

        /// <summary>
        /// Lists serial ports through WMI as devices whose name contains "(COM"; a failure
        /// retries after 100 ms, up to retries times, then returns what was found.
        /// </summary>
        public static List<SerialPortModel> MulGetCOM(int retries = 10)
        {
            List<SerialPortModel> com = new List<SerialPortModel>();

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_PnPEntity where Name like '%(COM%'"))
                {
                    foreach (var mo in searcher.Get())
                    {
                        if (mo.Properties["Name"].Value != null)
                        {
                            com.Add(proceStrForSerialPort(mo.Properties["Name"].Value.ToString()));
                        }
                    }
                    searcher.Dispose();
                }
                return com;
            }
            catch
            {
                if (retries > 0)
                {
                    Thread.Sleep(100);
                    // Each retry is a recursive call with one fewer, so at most retries + 1
                    // queries run.
                    com = MulGetCOM(retries - 1);
                }
            }

            return com;
        }

        /// <summary>
        /// Splits at the last '(' and the last ')'; e.g. "USB Serial Device (COM3)" gives name
        /// "USB Serial Device " with its trailing space, and comName "COM3".
        /// </summary>
        private static SerialPortModel proceStrForSerialPort(string str)
        {
            // Relies on the '(' that the WMI filter requires in every name.
            SerialPortModel serialPortModel = new SerialPortModel(str.Substring(0,str.LastIndexOf('(')),
                str.Substring(str.LastIndexOf('(') + 1, str.LastIndexOf(')') - str.LastIndexOf('(') - 1));
            return serialPortModel;
        }

        public static string GetIPAddress()
        {
            // Addresses are checked in the order DNS lists them; IPv6 ones fail IsIP because they
            // do not split into four numeric dot-separated parts.
            IPAddress[] ipAddr = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            if(ipAddr.Length==0)
            {
                return "";
            }
            for(int i=0;i<ipAddr.Length;i++)
            {
                if(IsIP(ipAddr[i].ToString()))
                {
                    return ipAddr[i].ToString();
                }
            }
            return "";

        }

        /// <summary>
        /// Needs four dot-separated parts, each a number from 0 to 254, and rejects a last part of
        /// exactly "1"; "01" passes that check, and a part too long for Int32 makes Convert throw.
        /// </summary>
        public static bool IsIP(string ip)
        {
            string[] ipArr = ip.Split('.');   //截取字符串    
            if (ipArr.Length != 4)    //无'.'分割的split length为1   
                return false;
            for (int i = 0; i < 4; i++)
            {
                if (!CheckNumber(ipArr[i]) || Convert.ToInt32(ipArr[i]) >= 255 || Convert.ToInt32(ipArr[i]) < 0)
                {
                    return false;
                }
            }
            if (ipArr[3] == "1")
            {
                return false;
            }
            return true;
        }

        public static bool CheckNumber(string number)
        {
            if (string.IsNullOrEmpty(number))
            {
                return false;
            }
            // Allows an optional minus sign and decimal part, so IsIP checks the range itself.
            Regex regex = new Regex(@"^(-)?\d+(\.\d+)?$");
            return regex.IsMatch(number);
        }

        public static string ByteToUnit(double uNum)
        {

            string[] name = new string[] { " KB", " MB", " GB" };

            double retunit = uNum;
            string retname = " B";
            for (int i = 0; i < name.Length; i++)
            {
                // Divides only while the value is strictly above 1024, at most three times: 1536
                // gives "1.5 KB", while 1024 stays "1024 B".
                if (retunit > 1024)
                {
                    retunit = retunit / 1024;
                    retname = name[i];
                }
                else
                {
                    break;
                }
            }

            // Trailing zeros and then a bare point are trimmed, so 2.50 shows as 2.5 and 3.00 as
            // 3.
            return retunit.ToString("f2").TrimEnd(new char[] { '0' }).TrimEnd(new char[] { '.' }) + retname;


        }

    }

    public class SerialPortModel
    {
        public string showName { get; set; }
        public string name;
        public string comName;
        public SerialPortModel(string name, string comName) 
        {
            this.name = name;
            this.comName = comName;
            // Puts the port first, e.g. "COM3:USB Serial Device ", and is what
            // searchAvailableSerialPort compares across refreshes.
            showName = comName + ":" + name;
        }
    }
}
