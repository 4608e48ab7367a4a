/*
 * Rebuilds 16-bit RGB565 images from a stream of UDP datagrams and hands finished frames to FPS
 * for display. UDPRecv runs on UDPBase's receive thread: a datagram starting with the four-byte
 * header marker closes the frame being collected and opens a new one, and any other datagram is
 * appended. The first header after Start gives the image size and fixes the bitmap later frames
 * are drawn into. Start and Stop need a successful Init, since m_UDP is null otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows;

namespace NORBEFEN
{
    public class UDPControl
    {
        public bool IsInit=false;
        UDPBase m_UDP;
        List<byte> m_ImageData = new List<byte>();
        bool m_IsFirst = true;
        int m_LineByte;
        int m_ImageHeight;
        int m_ImageWidth;
        /// <summary>
        /// Datagrams since the last header, counting the header as 1.
        /// </summary>
        int m_DataCnt = 0;

        Bitmap bitmap;

        public bool Init(string HostIP, int HostPort, string ClientIP, int ClientPort)
        {
            m_UDP = UDPBase.Init(UDPRecv,HostIP, HostPort, ClientIP, ClientPort);
            if (m_UDP != null)
            {
                return IsInit = true;
            }
            return IsInit=false;
        }

        public void Start()
        {
            m_IsFirst = true;
            m_UDP.Start();
        }

        public void Stop()
        {
            m_UDP.Stop();
        }

        public void UDPRecv(object sender, RecvEventArgs e)
        {
            FPS.UpRx(e.Data.Length);
            if (DataIsHeader(e.Data))
            {
                if (m_IsFirst)
                {
                    if (e.Data.Length < 8)
                    {
                        return;
                    }
                    // Width and height are 16-bit big-endian at bytes 4–5 and 6–7, swapped in
                    // place so BitConverter on a little-endian machine reads them; e.g. 0x01 0x40
                    // gives 320.
                    byte b = e.Data[4];
                    e.Data[4] = e.Data[5];
                    e.Data[5] = b;
                    b = e.Data[6];
                    e.Data[6] = e.Data[7];
                    e.Data[7] = b;
                    int width = BitConverter.ToUInt16(e.Data, 4);
                    int height = BitConverter.ToUInt16(e.Data, 6);
                    if (width == 0 || height == 0)
                    {
                        return;
                    }

                    Bitmap newBitmap;
                    try
                    {
                        newBitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format16bppRgb565);
                    }
                    catch (Exception)
                    {
                        // A failed allocation leaves m_IsFirst set, so the next header tries
                        // again.
                        return;
                    }

                    m_IsFirst = false;
                    m_ImageWidth = width;
                    m_ImageHeight = height;
                    m_LineByte = m_ImageWidth * 2;
                    bitmap = newBitmap;

                    FPS.m_TimeRecord=DateTime.Now;
                }
                // A frame is complete when the header and the datagrams after it number exactly
                // the image height; e.g. height 240 needs the header and 239 more. Any other count
                // drops the collected data without counting a frame.
                if(m_ImageHeight== m_DataCnt)
                {
                    // Only frames seen while FPS.m_count is even are drawn; UpAdd still counts
                    // every complete one.
                    if (FPS.m_count % 2 == 0)
                    {
                        System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(
                                new System.Drawing.Rectangle(0, 0, bitmap.Width,
                                    bitmap.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                System.Drawing.Imaging.PixelFormat.Format16bppRgb565);

                        byte[] data = m_ImageData.ToArray();
                        // Stride is the row size in bytes rounded up to a multiple of 4, e.g.
                        // width 321 gives 642, rounded to 644; shorter data leaves the frame
                        // undrawn.
                        bool complete = data.Length >= bitmapData.Stride * m_ImageHeight;
                        if (complete)
                        {
                            if (BitConverter.IsLittleEndian)
                            {
                                System.Array.Reverse(data);
                            }

                            //交换两图片上下的 每个像素数据
                            byte tmpH;
                            // With exactly Stride × height bytes, the full reversal and this pair
                            // swap keep pixel order but swap each pixel's two bytes: A B C D
                            // becomes D C B A, then B A D C.
                            for (int i = 0, j = bitmapData.Stride * m_ImageHeight - 1; i < j; i += 2, j -= 2)
                            {
                                tmpH = data[i];
                                data[i] = data[j - 1];
                                data[j - 1] = tmpH;
                                tmpH = data[i + 1];
                                data[i + 1] = data[j];
                                data[j] = tmpH;
                            }

                            System.Runtime.InteropServices.Marshal.Copy(data, 0,
                                bitmapData.Scan0, bitmapData.Stride * m_ImageHeight);
                        }
                        bitmap.UnlockBits(bitmapData);

                        if (complete)
                        {
                            // A copy, since UpImage disposes what it is given and this bitmap is
                            // reused for the next frame.
                            FPS.UpImage((Bitmap)bitmap.Clone(), data.Length);
                        }

                    }
                    FPS.UpAdd();
                }
                // The header's last m_LineByte bytes become the first row of the new frame; a
                // header shorter than a row starts it empty.
                if (e.Data.Length >= m_LineByte)
                {
                    byte[] lineData = new byte[m_LineByte];
                    Array.Copy(e.Data, e.Data.Length - m_LineByte, lineData, 0, lineData.Length);
                    m_ImageData = lineData.ToList();
                }
                else
                {
                    m_ImageData = new List<byte>();
                }
                m_DataCnt = 1;
            }
            else
            {
                m_ImageData.AddRange(e.Data);
                m_DataCnt++;
            }
            
        }

        bool DataIsHeader(byte[] Data)
        {
            // False for null or fewer than four bytes; otherwise the first four bytes, written as
            // uppercase two-digit hex, must equal the marker string.
            if (Data == null || Data.Length < 4)
            {
                return false;
            }
            StringBuilder strBuilder = new StringBuilder();
            for (int i = 0; i < 4; i++)
            {
                strBuilder.AppendFormat("{0:X2}", Data[i]);
            }
            if (strBuilder.ToString().Equals("F05AA50F"))
            {
                return true;
            }
            return false;
        }

    }
}
