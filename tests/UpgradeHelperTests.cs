/*
 * Serves a Version.txt over HTTP on loopback and points UpgradeHelper.VersionUrl at it. This lets
 * CheckNet and GetVersion run against known content. Serve has to be called before the
 * UpgradeHelper calls, because it sets the static URL they read. Each test closes its listener so
 * its serving thread stops.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NORBEFEN;
using Xunit;

namespace NORBEFEN.Tests
{
    /// <summary>
    /// The update check that MainWindow.CheckVersion runs, against a Version.txt served on
    /// 127.0.0.1.
    /// </summary>
    public class UpgradeHelperTests
    {
        /// <summary>
        /// Each entry has a version between ##version## tags and info between ##info## tags. A URL
        /// line sits between ##url## and ##urlend##. Newest's info spans two lines to test that the
        /// parser keeps line breaks inside it.
        /// </summary>
        const string Older = "##version##1.0##\r\n##info##first release##\r\n##url##\r\nhttp://127.0.0.1/1.0.zip\r\n##urlend##\r\n";
        const string Newer = "##version##1.2##\r\n##info##faster decoding##\r\n##url##\r\nhttp://127.0.0.1/1.2.zip\r\n##urlend##\r\n";
        const string Newest = "##version##2.0##\r\n##info##new viewer\r\nUDP fixes##\r\n##url##\r\nhttp://127.0.0.1/2.0.zip\r\n##urlend##\r\n";

        /// <summary>
        /// Serves body at /Version.txt and 404 elsewhere, on a free loopback port, and points
        /// VersionUrl at it.
        /// </summary>
        static HttpListener Serve(string body)
        {
            // A TcpListener on port 0 is used only to learn a free port number, because
            // HttpListener cannot bind to port 0 itself.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string prefix = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // A background thread does not keep the test process alive. The loop ends when Close
            // makes GetContext throw or IsListening turn false.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    if (context.Request.Url.AbsolutePath != "/Version.txt")
                    {
                        context.Response.StatusCode = 404;
                        data = new byte[0];
                    }
                    context.Response.ContentLength64 = data.Length;
                    // A HEAD request gets the Content-Length but no body.
                    if (context.Request.HttpMethod != "HEAD")
                    {
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            // VersionUrl is static, so every later UpgradeHelper call in the process uses this
            // server until it is set again.
            UpgradeHelper.VersionUrl = prefix + "Version.txt";
            return listener;
        }

        [Fact]
        public void GetVersionFindsTheNewestEntryAboveVersionNum()
        {
            // The entries are served as 1.0, 2.0, then 1.2, so a correct result of 2.0 shows the
            // highest version is picked rather than the last one listed.
            HttpListener listener = Serve(Older + Newest + Newer);
            try
            {
                Assert.True(UpgradeHelper.CheckNet());
                Assert.True(UpgradeHelper.GetVersion());
                Assert.Equal("2.0", UpgradeHelper.NewVersion);
                Assert.Equal("new viewer\r\nUDP fixes", UpgradeHelper.NewVersionInfo);

                // Any other path gets a 404, and CheckNet then reports false.
                UpgradeHelper.VersionUrl = UpgradeHelper.VersionUrl.Replace("Version.txt", "Missing.txt");
                Assert.False(UpgradeHelper.CheckNet());
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void GetVersionIsFalseWhenNoEntryIsNewer()
        {
            HttpListener listener = Serve(Older);
            try
            {
                // The only entry served is 1.0, and it is not newer, so GetVersion reports false.
                Assert.False(UpgradeHelper.GetVersion());
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
