/*
 * Drives DxgiCapture end to end by writing desktops as PPM files and pointing the loaded dxgi.dll
 * at them through environment variables. Rewriting or deleting the same file between TryGetFrame
 * calls produces updates, timeouts and loss. BlitFull and AssertPixels compare the copied bitmap
 * pixel by pixel with the function that drew the file. Dispose clears both variables and removes
 * the temporary directory after each test.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace LetsTalkRemote.Tests
{
    // Runs DxgiCapture on the dxgi.dll stand-in (stubs/dxgi) over desktops written here as PPM files.
    // The stand-in reads this process's environment, so the tests stay in one class and run one at a time.
    // 40 pixels make 160-byte rows, which the stand-in's staging texture pads to a 256-byte pitch.
    public sealed class DxgiCaptureTests : IDisposable
    {
        const int W = 40, H = 30;
        static readonly Rectangle band = new Rectangle(5, 10, 15, 5);
        /// <summary>
        /// Red is 6x, green 8y and blue 0x40, so every pixel of the 40x30 desktop has its own color
        /// without carries: (1,2) gives 0x061040, and (39,29) gives 0xEAE840.
        /// </summary>
        static int Gradient(int x, int y) { return x * 0x60000 + y * 0x800 + 0x40; }
        /// <summary>
        /// The band covers x 5 to 19 and y 10 to 14; its yellow differs from every gradient pixel,
        /// whose blue byte is 0x40.
        /// </summary>
        static int Banded(int x, int y) { return band.Contains(x, y) ? 0xFFFF00 : Gradient(x, y); }

        // The count of devices and immediate contexts not yet released, kept by the d3d11.dll copy of the stand-in.
        [DllImport("d3d11.dll")] static extern int StubLiveDevices();

        /// <summary>
        /// Each test instance gets its own random directory, so the desktop.ppm paths of different
        /// tests never share a file.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STUB_DXGI_DESKTOP", null);
            Environment.SetEnvironmentVariable("STUB_DXGI_SYSMEM", null);
            Directory.Delete(dir, true);
        }

        // Writes a binary PPM whose pixel (x, y) is rgb(x, y) as 0xRRGGBB.
        string WritePpm(string name, int w, int h, Func<int, int, int> rgb)
        {
            string path = Path.Combine(dir, name);
            var data = new byte[w * h * 3];
            for (int i = 0; i < w * h; i++)
            {
                // i % w and i / w turn the flat index into (x, y), so rows go top to bottom with
                // red, green, blue per pixel.
                int c = rgb(i % w, i / w);
                data[i * 3] = (byte)(c >> 16); data[i * 3 + 1] = (byte)(c >> 8); data[i * 3 + 2] = (byte)c;
            }
            byte[] header = Encoding.ASCII.GetBytes("P6\n" + w + " " + h + "\n255\n");
            using (var f = File.Create(path)) { f.Write(header, 0, header.Length); f.Write(data, 0, data.Length); }
            return path;
        }

        string Desktop(Func<int, int, int> rgb)
        {
            string path = WritePpm("desktop.ppm", W, H, rgb);
            Environment.SetEnvironmentVariable("STUB_DXGI_DESKTOP", path);
            return path;
        }

        static Bitmap BlitFull(DxgiCapture capture, int pitch)
        {
            var bmp = new Bitmap(capture.Width, capture.Height, PixelFormat.Format32bppRgb);
            capture.BlitTo(bmp, pitch, true);
            return bmp;
        }

        static void AssertPixels(Bitmap bmp, Func<int, int, int> expected)
        {
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    Assert.True(expected(x, y) == (bmp.GetPixel(x, y).ToArgb() & 0xFFFFFF), "pixel (" + x + "," + y + ")");
        }

        [Fact]
        public void TryCreate_OpensTheChosenOutputOrFallsBackToOutputZero()
        {
            string left = WritePpm("left.ppm", W, H, Gradient), right = WritePpm("right.ppm", 24, 20, Gradient);
            // Two colon-joined paths give two outputs; the second is expected at x = W, right of
            // the first, with its own 24x20 size.
            Environment.SetEnvironmentVariable("STUB_DXGI_DESKTOP", left + ":" + right);
            using (var second = DxgiCapture.TryCreate(1))
            {
                Assert.True(second.Available);
                Assert.Equal(new[] { W, 0, 24, 20 }, new[] { second.OriginX, second.OriginY, second.Width, second.Height });
            }
            // Index 5 does not exist among two outputs, so output 0 with the full 40x30 size is
            // opened instead.
            using (var fallback = DxgiCapture.TryCreate(5))
                Assert.Equal(new[] { 0, 0, W, H }, new[] { fallback.OriginX, fallback.OriginY, fallback.Width, fallback.Height });

            // With no output, Init fails after creating the device, which is released again.
            Environment.SetEnvironmentVariable("STUB_DXGI_DESKTOP", null);
            // Comparing the live count before and after the failing TryCreate shows whether the
            // device it created was released.
            int live = StubLiveDevices();
            Assert.Null(DxgiCapture.TryCreate(0));
            Assert.Equal(live, StubLiveDevices());
        }

        [Fact]
        public void TryGetFrame_ThroughStaging_GivesFrameTimeoutDirtyBandAndLost()
        {
            string file = Desktop(Gradient);
            using (var capture = DxgiCapture.TryCreate(0))
            {
                int pitch;
                Assert.Equal(DxgiCapture.Result.Frame, capture.TryGetFrame(100, out pitch));
                // The pitch exceeds Width * 4 here, which is why BlitTo takes it instead of
                // computing the row size.
                Assert.True(pitch > W * 4, "staging pitch " + pitch);
                using (var bmp = BlitFull(capture, pitch)) AssertPixels(bmp, Gradient);

                // The file is unchanged, so the next acquire times out and leaves the dirty list
                // empty.
                Assert.Equal(DxgiCapture.Result.Timeout, capture.TryGetFrame(30, out pitch));
                Assert.Empty(capture.DirtyRects);

                // Rewriting the same file with the band changes only those pixels, and exactly
                // that rectangle comes back as dirty.
                WritePpm("desktop.ppm", W, H, Banded);
                Assert.Equal(DxgiCapture.Result.Frame, capture.TryGetFrame(100, out pitch));
                Assert.Equal(new[] { band }, capture.DirtyRects);

                // A missing desktop file makes the next acquire report Lost with a LastError
                // message.
                File.Delete(file);
                Assert.Equal(DxgiCapture.Result.Lost, capture.TryGetFrame(100, out pitch));
                Assert.NotNull(capture.LastError);
            }
        }

        [Fact]
        public void TryGetFrame_MapsTheDesktopWhenItIsInSystemMemory()
        {
            Desktop(Gradient);
            // With the desktop in system memory it is mapped directly, and the pitch is exactly
            // 160 bytes.
            Environment.SetEnvironmentVariable("STUB_DXGI_SYSMEM", "1");
            using (var capture = DxgiCapture.TryCreate(0))
            {
                int pitch;
                Assert.Equal(DxgiCapture.Result.Frame, capture.TryGetFrame(100, out pitch));
                Assert.Equal(W * 4, pitch);
                using (var bmp = BlitFull(capture, pitch)) AssertPixels(bmp, Gradient);
            }
        }

        [Fact]
        public void BlitTo_DirtyOnly_CopiesTheChangedBandAndNothingElse()
        {
            Desktop(Gradient);
            using (var capture = DxgiCapture.TryCreate(0))
            // Format32bppArgb: locking a sub-rectangle in the bitmap's own format (seen with
            // Format32bppRgb), libgdiplus 6.1 returns the bitmap's origin as Scan0; another format is copied through a buffer.
            using (var target = new Bitmap(W, H, PixelFormat.Format32bppArgb))
            {
                int pitch;
                Assert.Equal(DxgiCapture.Result.Frame, capture.TryGetFrame(100, out pitch));
                WritePpm("desktop.ppm", W, H, Banded);
                Assert.Equal(DxgiCapture.Result.Frame, capture.TryGetFrame(100, out pitch));
                // false copies only the dirty rectangles, so every pixel outside the band must
                // keep the 0 the new bitmap starts with.
                capture.BlitTo(target, pitch, false);
                AssertPixels(target, (x, y) => band.Contains(x, y) ? Banded(x, y) : 0);
            }
        }

        [Fact]
        public void Dispose_ReleasesTheCaptureOnce()
        {
            Desktop(Gradient);
            var capture = DxgiCapture.TryCreate(0);
            // After Dispose the capture reports unavailable and TryGetFrame returns Failed; the
            // second Dispose must complete without throwing.
            capture.Dispose();
            Assert.False(capture.Available);
            int pitch;
            Assert.Equal(DxgiCapture.Result.Failed, capture.TryGetFrame(100, out pitch));
            capture.Dispose();
        }
    }
}
