/*
 * Captures one frame of a chosen monitor and saves it as a PNG. It opens the capture and retries
 * acquisition while it times out. It then copies the frame into a bitmap using the pitch that
 * TryGetFrame reported, and prints that pitch and the dirty-rectangle count.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace LetsTalkRemote
{
    // Opens a monitor, takes one frame and saves it as a PNG: Example.exe [monitor] [out.png]
    static class Program
    {
        static int Main(string[] args)
        {
            // With no arguments, monitor 0 and capture.png are used; a non-numeric first argument
            // makes int.Parse throw.
            int monitor = args.Length > 0 ? int.Parse(args[0]) : 0;
            string file = args.Length > 1 ? args[1] : "capture.png";
            using (var capture = DxgiCapture.TryCreate(monitor))
            {
                if (capture == null) { Console.WriteLine("no capture could be opened for monitor " + monitor); return 1; }
                Console.WriteLine("monitor at ({0},{1}), {2}x{3}", capture.OriginX, capture.OriginY, capture.Width, capture.Height);
                int pitch = 0;
                var result = DxgiCapture.Result.Timeout;
                // Up to ten attempts of 500 ms each; the first result other than Timeout ends the
                // loop, and only Frame reaches the copy.
                for (int i = 0; i < 10 && result == DxgiCapture.Result.Timeout; i++)
                    result = capture.TryGetFrame(500, out pitch);
                if (result != DxgiCapture.Result.Frame) { Console.WriteLine(result + ": " + capture.LastError); return 1; }
                using (var bmp = new Bitmap(capture.Width, capture.Height, PixelFormat.Format32bppRgb))
                {
                    // The pitch must come from this frame's TryGetFrame; true copies the whole
                    // frame, not only dirty rectangles.
                    capture.BlitTo(bmp, pitch, true);
                    bmp.Save(file, ImageFormat.Png);
                }
                Console.WriteLine("pitch {0}, {1} dirty rectangle(s), saved {2}", pitch, capture.DirtyRects.Count, file);
                return 0;
            }
        }
    }
}
