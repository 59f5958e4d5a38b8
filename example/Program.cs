/*
 * Takes one photo and then captures about a second of video from a camera chosen on the command
 * line, printing what arrives. Every library call goes through Check, which ends the process on
 * any non-zero result, so each later step can assume the earlier ones succeeded. Async steps are
 * awaited with ManualResetEventSlim signals that callbacks set.
 */
using System;
using System.Linq;
using System.Threading;

namespace Lotus.Example
{
    /// <summary>
    /// Does the host's part: uses the library as a Unity script would, takes a photo and captures
    /// video for about a second. Arguments: [cameraId] [logFilter].
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Stops the program with a non-zero exit code when a call returns non-zero.
        /// </summary>
        private static void Check(string call, int result)
        {
            // Zero means success. Any other value is printed with the call's name and ends the
            // process at once, so no later step runs.
            if (result != 0)
            {
                Console.WriteLine(call + " returned " + result);
                Environment.Exit(1);
            }
        }

        public static void Main(string[] args)
        {
            // Defaults to camera 0. A non-numeric first argument makes int.Parse throw
            // FormatException.
            int cameraId = args.Length > 0 ? int.Parse(args[0]) : 0;
            LotusLog.Enable(true);
            if (args.Length > 1)
            {
                // With logging enabled, only log lines matching this filter are printed, as the
                // tests check.
                LotusLog.AddFilter(args[1]);
            }

            using (var photo = PhotoCapture.CreateNewInstance(cameraId))
            {
                Check("PhotoCapture.OpenCamera", photo.OpenCamera());
                // The supported lists are read only after OpenCamera has succeeded. On an unopened
                // capture they are empty, and First would then throw InvalidOperationException.
                Check("PhotoCapture.SetPreviewSize", photo.SetPreviewSize(photo.SupportedPreviewResolutions().First()));
                Check("PhotoCapture.SetPreviewPixelFormat", photo.SetPreviewPixelFormat(photo.SupportedPreviewPixelFormat().First()));
                var started = new ManualResetEventSlim();
                // Held in a named variable so that GC.KeepAlive below can keep the delegate
                // reachable while the preview may still call it.
                PhotoCapture.OnPhotoPreviewStartCallback onStart = started.Set;
                Check("PhotoCapture.EnablePreviewAsync", photo.EnablePreviewAsync(onStart));
                // Blocks with no timeout until the preview-start callback fires, so the photo is
                // requested only after the preview is running.
                started.Wait();
                var taken = new ManualResetEventSlim();
                Check("PhotoCapture.TakePhotoAsync", photo.TakePhotoAsync(frame =>
                {
                    Console.WriteLine($"photo: {frame._resolution._width}x{frame._resolution._height} " +
                        $"{(CameraFrame.PixelFormat)frame._format}, {frame._dataSize} bytes");
                    taken.Set();
                }));
                taken.Wait();
                // Keeps the start delegate from being collected until the preview has been fully
                // used.
                GC.KeepAlive(onStart);
                Check("PhotoCapture.DisablePreview", photo.DisablePreview());
                Check("PhotoCapture.CloseCamea", photo.CloseCamea());
            }

            using (var video = VideoCapture.CreateNewInstance(cameraId))
            {
                Check("VideoCapture.OpenCamera", video.OpenCamera());
                Check("VideoCapture.SetPreviewSize", video.SetPreviewSize(video.SupportedPreviewResolutions().First()));
                Check("VideoCapture.SetPreviewPixelFormat", video.SetPreviewPixelFormat(video.SupportedPreviewPixelFormat().First()));
                Check("VideoCapture.SetPreviewFps", video.SetPreviewFps(30));
                int frames = 0;
                string last = "none";
                // Counts frames and remembers the latest frame's description. Both values are read
                // only after StopCapture.
                VideoCapture.OnCapturedFrameAvaliableNativeCallback onFrame = (data, width, height, format, size) =>
                {
                    frames++;
                    last = $"{width}x{height} {format}, {size} bytes";
                };
                Check("VideoCapture.StartCaptureAsync", video.StartCaptureAsync(onFrame));
                // Captures for roughly one second. At the 30 fps set above that is about 30
                // frames, though the real count depends on the camera.
                Thread.Sleep(1000);
                Check("VideoCapture.StopCapture", video.StopCapture());
                // Keeps the frame delegate reachable until capture has stopped, so it cannot be
                // collected while frames may still arrive.
                GC.KeepAlive(onFrame);
                Console.WriteLine($"video: {frames} frames, last {last}");
                Check("VideoCapture.CloseCamea", video.CloseCamea());
            }
        }
    }
}
