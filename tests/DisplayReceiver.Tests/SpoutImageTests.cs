/*
 * Exercises SpoutImage with a binary PPM (P6) file as the frame source. The image size is width ×
 * height × 3 bytes, so 3 × 2 gives 18 bytes. The file is read again on each call, so rewriting it
 * changes the size without calling Initialize again. A file that does not exist gives no data.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DisplayWrapper;
using Xunit;

namespace DisplayReceiver.Tests
{
    public class SpoutImageTests
    {
        [Fact]
        public void ReceivesTheSendersFrame()
        {
            var path = Path.GetTempFileName();
            var pixels = Enumerable.Range(0, 3 * 2 * 3).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("P6\n3 2\n255\n").Concat(pixels).ToArray());
            var image = new SpoutImage();
            Assert.True(image.Initialize(path));

            Assert.True(image.HasData());
            Assert.Equal(18, image.GetImageSize());
            var buffer = Marshal.AllocHGlobal(18);
            try
            {
                // A 12-byte buffer is smaller than the 18-byte frame, so the call fails.
                Assert.False(image.ReceiveImage(buffer, 12));
                Assert.True(image.ReceiveImage(buffer, 18));
                var received = new byte[18];
                Marshal.Copy(buffer, received, 0, 18);
                Assert.Equal(pixels, received);

                // A 1 × 2 frame gives 1 × 2 × 3 = 6 bytes.
                File.WriteAllBytes(path, Encoding.ASCII.GetBytes("P6\n1 2\n255\n").Concat(pixels.Take(6)).ToArray());
                Assert.Equal(6, image.GetImageSize());
                Assert.True(image.ReceiveImage(buffer, 6));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                image.Close();
                File.Delete(path);
            }
        }

        [Fact]
        public void MissingFrameHasNoData()
        {
            var image = new SpoutImage();
            image.Initialize(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ppm"));
            Assert.False(image.HasData());
            // With no frame, the call fails before it uses the zero pointer.
            Assert.False(image.ReceiveImage(IntPtr.Zero, 0));
            image.Close();
        }
    }
}
