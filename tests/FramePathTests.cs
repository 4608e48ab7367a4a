/*
 * Checks the byte-level half of the JPEG frame path: AJPG.SearchData cuts a complete frame out of
 * a buffer, and Util.ByteToBitmap decodes it. Util.ByteToUnit and Util.IsIP are checked against
 * fixed inputs. Jpeg builds real encoded frames, so each test gets genuine JPEG start and end
 * markers.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using NORBEFEN;
using NORBEFEN.Analysis;
using Xunit;

namespace NORBEFEN.Tests
{
    /// <summary>
    /// The JPEG frame path that serial and TCP share: AnalysisControl's thread hands its buffer
    /// to AJPG.SearchData, then the frame it returns to Util.ByteToBitmap.
    /// </summary>
    public class FramePathTests
    {
        static byte[] Jpeg(int width, int height)
        {
            // A new Bitmap is all zero pixels, which is enough to make a valid JPEG of the
            // requested size.
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        [Fact]
        public void SearchDataCutsTheFirstFrameOutOfTheStreamAndItDecodes()
        {
            byte[] prefix = { 1, 2, 3, 0xFF };
            byte[] frame = Jpeg(8, 4);
            // The leading 0xFF and the trailing first six bytes of a second frame test that
            // neither a stray byte before the frame nor a frame with no end marker is taken.
            byte[] data = prefix.Concat(frame).Concat(frame.Take(6)).ToArray();

            int indexEnd = AJPG.SearchData(data, out byte[] refData);

            // The return value is the index just past the frame's end marker, here 4 +
            // frame.Length; anything after it is left for the next call.
            Assert.Equal(prefix.Length + frame.Length, indexEnd);
            Assert.Equal(frame, refData);
            Bitmap bitmap = Util.ByteToBitmap(refData);
            Assert.Equal(8, bitmap.Width);
            Assert.Equal(4, bitmap.Height);
        }

        [Fact]
        public void SearchDataTakesTheLastOfTwoFramesAndNeedsAnEndMarker()
        {
            byte[] first = Jpeg(8, 4);
            byte[] second = Jpeg(6, 2);
            byte[] data = first.Concat(second).ToArray();

            // With two whole frames, the second is returned and the end index is the full buffer
            // length.
            Assert.Equal(data.Length, AJPG.SearchData(data, out byte[] refData));
            Assert.Equal(second, refData);

            // Dropping the last two bytes removes the JPEG end marker, so no frame is found: the
            // result is -1 and refData is empty rather than null.
            Assert.Equal(-1, AJPG.SearchData(first.Take(first.Length - 2).ToArray(), out refData));
            Assert.Empty(refData);
        }

        [Fact]
        public void ByteToUnitGivesTheReceiveSpeedText()
        {
            // 1024 stays in bytes, so the switch to KB happens only above 1024; 1536 / 1024 gives
            // 1.5 and 2048 gives a whole 2 with no decimals.
            Assert.Equal("1024 B", Util.ByteToUnit(1024));
            Assert.Equal("1.5 KB", Util.ByteToUnit(1536));
            Assert.Equal("2 KB", Util.ByteToUnit(2048));
        }

        [Fact]
        public void IsIPTakesOnlyAnOrdinaryIPv4HostAddress()
        {
            Assert.True(Util.IsIP("192.168.3.20"));
            // A host part of 1, a 255 octet and an IPv6 address are all rejected.
            Assert.False(Util.IsIP("192.168.3.1"));
            Assert.False(Util.IsIP("192.168.255.20"));
            Assert.False(Util.IsIP("fe80::1"));
        }
    }
}
