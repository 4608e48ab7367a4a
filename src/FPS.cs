/*
 * Tracks receive statistics for the main window: a frame rate measured over ten-frame windows, a
 * running byte total, a bytes-per-second figure and the latest image, which can also be saved as a
 * JPEG file. UpRx, UpAdd and UpImage hand their text and image updates to the UI thread with
 * BeginInvoke. Reset, run when a session starts, restarts the frame window and a one-second timer
 * that takes and clears the byte count UpRx adds to; m_RxSpeedLock guards that count between the
 * two threads.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows;
using System.Windows.Media.Imaging;

namespace NORBEFEN
{
    public static class FPS
    {
        /// <summary>
        /// Start of the current frame-rate window; UDPControl also sets it when it learns the image
        /// size.
        /// </summary>
        public static DateTime m_TimeRecord = DateTime.Now;
        /// <summary>
        /// Frames counted in the current window; UDPControl reads its parity to decide which frames
        /// to draw.
        /// </summary>
        public static int m_count = 0;
        public static long m_Rx = 0;

        public static object m_RxSpeedLock = new object();
        public static long m_RxSpeed = 0;
        static System.Windows.Threading.DispatcherTimer m_RxSpeedDispatcherTimer = null;


        public static String m_SaveImagePath = string.Empty;

        public static void Reset()
        {
            m_TimeRecord = DateTime.Now;
            m_count = 0;

            if (m_RxSpeedDispatcherTimer != null && m_RxSpeedDispatcherTimer.IsEnabled)
            {
                m_RxSpeedDispatcherTimer.Stop();
            }
            // A DispatcherTimer ticks on the dispatcher of the thread that creates it, and the
            // Tick handler writes a text block directly, so Reset has to be called from the UI
            // thread.
            m_RxSpeedDispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            m_RxSpeedDispatcherTimer.Interval = TimeSpan.FromSeconds(1);
            m_RxSpeedDispatcherTimer.Tick += new EventHandler(RxSpeedTimer_Tick);
            m_RxSpeedDispatcherTimer.Start();

        }

        private static void RxSpeedTimer_Tick(object sender, EventArgs e)
        {
            long rxSpeed;
            // Reading and zeroing under one lock keeps bytes added in between from being lost;
            // they count toward the next second.
            lock (m_RxSpeedLock)
            {
                rxSpeed = m_RxSpeed;
                m_RxSpeed = 0;
            }
            MainWindow._this.TextBlockRxSpeed.Text = Util.ByteToUnit(rxSpeed) + "/s";
        }

        public static void ResetRx()
        {
            m_Rx = 0;
            MainWindow._this.Dispatcher.BeginInvoke(new Action(() =>
            {
                MainWindow._this.TextBlockRx.Text = m_Rx.ToString();
            }));
        }

        public static void UpAdd()
        {
            // The window closes at ten frames; e.g. ten frames in 500 ms gives 10 / 500 × 1000 =
            // 20 frames per second.
            if (m_count == 10)
            {
                DateTime curTime = DateTime.Now;
                TimeSpan elapseTime = curTime.Subtract(m_TimeRecord);

                //每秒多少帧=图像数量/所提时间
                double fps = m_count / elapseTime.TotalMilliseconds * 1000;

                MainWindow._this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MainWindow._this.TextBlockFPS.Text = Math.Round(fps, 2).ToString();
                }));

                // m_count is then raised to 1 with the new start time, so each later window spans
                // ten intervals between calls.
                m_count = 0;
                m_TimeRecord = DateTime.Now;
            }

            m_count++;
        }

        public static void UpRx(int count)
        {
            m_Rx += count;
            lock (m_RxSpeedLock)
            {
                m_RxSpeed += count;
            }
            MainWindow._this.Dispatcher.BeginInvoke(new Action(() =>
            {
                MainWindow._this.TextBlockRx.Text = m_Rx.ToString();
            }));
        }


        public static void UpImage(Bitmap bitmap, int len)
        {
            // Takes ownership of bitmap, which is disposed on the UI thread after conversion; len
            // is shown as the frame size.
            MainWindow._this.Dispatcher.BeginInvoke(new Action(() =>
            {
                MainWindow._this.TextBlockHorizontal.Text = bitmap.Width.ToString();
                MainWindow._this.TextBlockVertical.Text = bitmap.Height.ToString();
                MainWindow._this.TextBlockFrameSize.Text = len.ToString();
                BitmapSource imageBytes = Util.ToBitmapSource(bitmap);
                // The pixels are copied into imageBytes, so the bitmap is no longer needed.
                bitmap.Dispose();
                try
                {
                    // An empty path turns saving off; otherwise each frame is written at quality
                    // 80 to a file named from the current time down to milliseconds, and a write
                    // failure is ignored so the frame is still shown.
                    if (m_SaveImagePath != string.Empty)
                    {
                        using (FileStream fileStream = new FileStream(m_SaveImagePath + "\\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".jpg", FileMode.Create))
                        {
                            JpegBitmapEncoder jpegBitmapEncoder = new JpegBitmapEncoder();
                            jpegBitmapEncoder.Frames.Add(BitmapFrame.Create(imageBytes));
                            jpegBitmapEncoder.QualityLevel = 80;
                            jpegBitmapEncoder.Save(fileStream);

                            fileStream.Flush();
                        }
                    }
                }
                #pragma warning disable
                catch (Exception ex)
                {

                }
                #pragma warning restore

                MainWindow._this.ImageShow.Source = imageBytes;
            }));
        }
    }
}
