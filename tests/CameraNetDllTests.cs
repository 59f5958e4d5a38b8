/*
 * Exercises the camera library under xUnit. Photo and video capture follow the same open,
 * configure, start, wait, stop and close sequence a host uses, and further tests cover log
 * filtering, the Android-only server start, and failure codes. Callbacks set events or fill queues
 * that the test thread waits on with timeouts. CaptureOutput swaps Console.Out so that a test can
 * compare the text that was printed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Lotus;
using UnityEngine;
using Xunit;

namespace Lotus.Tests
{
    // One class, so its tests never run in parallel: some capture standard output.
    public class CameraNetDllTests
    {
        /// <summary>
        /// Sends Console.Out to a StringWriter while the action runs and returns the captured text.
        /// The finally restores the previous writer even when the action throws, so a failure
        /// cannot leave later output captured; in that case the exception propagates and the text
        /// is discarded.
        /// </summary>
        private static string CaptureOutput(Action action)
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void PhotoJobDeliversOnePhotoOfTheSetSizeAndFormat()
        {
            using (var photo = PhotoCapture.CreateNewInstance(0))
            {
                Assert.Equal(0, photo.OpenCamera());
                Assert.Equal(0, photo.SetPreviewSize(photo.SupportedPreviewResolutions().Single()));
                Assert.Equal(0, photo.SetPreviewPixelFormat(photo.SupportedPreviewPixelFormat().Single()));
                var started = new ManualResetEventSlim();
                PhotoCapture.OnPhotoPreviewStartCallback onStart = started.Set;
                Assert.Equal(0, photo.EnablePreviewAsync(onStart));
                // Waits at most five seconds, so a missing callback fails the test instead of
                // hanging it.
                Assert.True(started.Wait(5000));
                var frame = new CameraFrame();
                var taken = new ManualResetEventSlim();
                Assert.Equal(0, photo.TakePhotoAsync(photoFrame => { frame = photoFrame; taken.Set(); }));
                Assert.True(taken.Wait(5000));
                // Camera 0 is expected to offer exactly one mode, 640x480 RGBA. That gives 640 *
                // 480 pixels * 4 bytes = 1,228,800 bytes, and both the reported size and the array
                // length must match it.
                Assert.Equal(640, frame._resolution._width);
                Assert.Equal(480, frame._resolution._height);
                Assert.Equal((int)CameraFrame.PixelFormat.RGBA, frame._format);
                Assert.Equal(640 * 480 * 4, frame._dataSize);
                Assert.Equal(frame._dataSize, frame._data.Length);
                // A callback that asks for the next photo gets it.
                var photos = 0;
                var second = new ManualResetEventSlim();
                PhotoCapture.OnPhotoFrameAvaliableCallback next = null;
                // The first invocation requests another photo from inside the callback, and the
                // second invocation sets the event. The test therefore passes only if a request
                // made within a photo callback is honoured.
                next = photoFrame => { if (++photos == 1) photo.TakePhotoAsync(next); else second.Set(); };
                Assert.Equal(0, photo.TakePhotoAsync(next));
                Assert.True(second.Wait(2000));
                Assert.Equal(0, photo.DisablePreview());
                Assert.Equal(0, photo.CloseCamea());
                // Keeps the start delegate reachable until the preview has been disabled.
                GC.KeepAlive(onStart);
            }
        }

        [Fact]
        public void VideoJobDeliversFramesUntilStopped()
        {
            // Camera 1 is expected to offer a single 320x240 YUV420 mode.
            using (var video = VideoCapture.CreateNewInstance(1))
            {
                Assert.Equal(0, video.OpenCamera());
                Assert.Equal(0, video.SetPreviewSize(video.SupportedPreviewResolutions().Single()));
                Assert.Equal(0, video.SetPreviewPixelFormat(video.SupportedPreviewPixelFormat().Single()));
                Assert.Equal(0, video.SetPreviewFps(50));
                var frames = new ConcurrentQueue<string>();
                VideoCapture.OnCapturedFrameAvaliableNativeCallback onFrame =
                    (data, width, height, format, size) => frames.Enqueue($"{width}x{height} {format} {size}");
                Assert.Equal(0, video.StartCaptureAsync(onFrame));
                // Stops waiting at three frames or after five seconds, whichever comes first. A
                // timeout shows up as the failed count assertion after StopCapture.
                SpinWait.SpinUntil(() => frames.Count >= 3, 5000);
                Assert.Equal(0, video.StopCapture());
                GC.KeepAlive(onFrame);
                Assert.True(frames.Count >= 3);
                // YUV420 uses 1.5 bytes per pixel, so 320 * 240 * 3 / 2 = 115,200 bytes must
                // appear in every frame's description.
                Assert.All(frames, frame => Assert.Equal("320x240 YUV420 " + 320 * 240 * 3 / 2, frame));
                Assert.Equal(0, video.CloseCamea());
            }
        }

        [Fact]
        public void LogShowsTheNativeLinesThatMatchAFilter()
        {
            using (var photo = PhotoCapture.CreateNewInstance(0))
            {
                try
                {
                    LotusLog.Enable(true);
                    LotusLog.AddFilter("openCamera");
                    var output = CaptureOutput(() =>
                    {
                        photo.OpenCamera();
                        photo.SupportedPreviewResolutions();
                    });
                    // Only lines matching the openCamera filter may appear. The output must start
                    // with the native openCamera line, and the supportedPreviewSize line from the
                    // next call must be absent.
                    Assert.StartsWith("lotus-camera: photo_capture_openCamera(", output);
                    Assert.DoesNotContain("supportedPreviewSize", output);
                }
                finally
                {
                    // Turns logging off even when an assertion fails, so that logging does not
                    // stay enabled for later tests.
                    LotusLog.Enable(false);
                }
            }
        }

        [Fact]
        public void CameraServerInitCallsTheJavaServiceOnlyOnAndroid()
        {
            try
            {
                Application.platform = RuntimePlatform.Android;
                // On Android, Init must print exactly two Java calls in this order: GetInstance,
                // then InitJNIEnv.
                Assert.Equal("com.evritra.lotus.CameraService.GetInstance\ncom.evritra.lotus.CameraService.InitJNIEnv\n",
                    CaptureOutput(CameraServer.Init));
                Application.platform = RuntimePlatform.LinuxPlayer;
                // On any other platform Init must print nothing.
                Assert.Equal("", CaptureOutput(CameraServer.Init));
            }
            finally
            {
                // The platform is a shared static, so it is reset here even after a failure.
                Application.platform = RuntimePlatform.LinuxPlayer;
            }
        }

        [Fact]
        public void FailedAndDisposedCapturesReturnNonZero()
        {
            var photo = PhotoCapture.CreateNewInstance(0);
            // Before OpenCamera, both supported lists are empty.
            Assert.Empty(photo.SupportedPreviewResolutions());
            Assert.Empty(photo.SupportedPreviewPixelFormat());
            photo.Dispose();
            // After Dispose, these calls must return non-zero codes.
            Assert.NotEqual(0, photo.OpenCamera());
            Assert.NotEqual(0, photo.TakePhotoAsync(frame => { }));
            using (var missing = VideoCapture.CreateNewInstance(7))
            {
                // Camera 7 is expected not to exist, so opening it fails.
                Assert.NotEqual(0, missing.OpenCamera());
            }
            var video = VideoCapture.CreateNewInstance(1);
            video.Dispose();
            Assert.NotEqual(0, video.OpenCamera());
            Assert.NotEqual(0, video.StopCapture());
        }
    }
}
