/*
 * Wraps the native "lotus-camera" library for Unity through P/Invoke. PhotoCapture and
 * VideoCapture each hold an integer handle from a native create call, and nearly every public
 * method forwards that handle to the matching native function and returns its int result
 * unchanged. Both factories first run CameraServer.Init, which on Android gets a Java singleton
 * and has it call InitJNIEnv. Photo frames arrive through a private callback that copies the
 * native pixel memory into a managed CameraFrame before calling the caller's one-shot delegate.
 * Video frames go straight to a delegate the caller supplies, as a raw pointer. LotusLog sends
 * native log lines to the Unity console.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using System.Collections.Generic;

namespace Lotus
{
    /// <summary>
    /// Plain value type describing one frame. PhotoCapture fills it with a managed copy of the
    /// pixel bytes, so _dataSize equals _data.Length there.
    /// </summary>
    public struct CameraFrame
    {
        public Resolution _resolution;
        /// <summary>
        /// Held as a plain int rather than a PixelFormat, so PhotoCapture stores whatever number
        /// the native side reports without checking it against the enum.
        /// </summary>
        public int _format;
        public int _dataSize;
        /// <summary>
        /// A managed array, so it stays readable after the native callback that produced it has
        /// returned.
        /// </summary>
        public byte[] _data;
        public enum PixelFormat
        {
            /// <summary>
            /// Zero is also the default for an unset PixelFormat. These values are passed to and
            /// from native code as ints, so renumbering them changes what the native side receives.
            /// </summary>
            UNKNOW = 0,
            GRAY = 1,
            YUV420 = 2,
            RGBA = 3,
            RGB = 4,
            ALPHA8 = 5, //for shader
            RG = 6,
        };

        public struct Resolution
        {
            public int _width;
            public int _height;
        }
    };

    /// <summary>
    /// 根据设备配置初始化 CameraServer. CameraServer
    /// </summary>
    public class CameraServer
    {
        /// <summary>
        /// Runs on every CreateNewInstance call. Off Android it does nothing. The int that
        /// InitJNIEnv returns is discarded. The using blocks release both Java references as soon
        /// as the call finishes.
        /// </summary>
        public static void Init()
        {
            if (Application.platform == RuntimePlatform.Android)
            {
                using (var cameraService = new AndroidJavaClass("com.evritra.lotus.CameraService"))
                {
                    using (var instance = cameraService.CallStatic<AndroidJavaObject>("GetInstance"))
                    {
                        instance.Call<int>("InitJNIEnv");
                    }
                }
            }
        }
    }

    public class LotusCameraLib
    {
        /// <summary>
        /// The one place the library name is set; every DllImport in this file refers to it.
        /// </summary>
        public const string lotus_camera = "lotus-camera";
    }

    public class LotusLog
    {
        /// <summary>
        /// Native code calls this with each log line; LogMethod matches its signature and adds a
        /// prefix.
        /// </summary>
        internal
        delegate void LogCallback(string message);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern void native_log_enable(bool enable);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern void native_log_registerLogCallback(LogCallback callback);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern void native_log_AddFilter(string filter);

        // Held here so that the collector cannot free it while native code holds the pointer.
        private static readonly LogCallback _logCallback = LogMethod;

        /// <summary>
        /// Registers the callback on every call, even when disabling. Registration comes before
        /// native_log_enable, so lines emitted right after enabling already have a managed target.
        /// </summary>
        public static void
        Enable(bool enable)
        {
            native_log_registerLogCallback(_logCallback);
            native_log_enable(enable);
        }
        public static void
        AddFilter(string filter)
        {
            // The filter string goes to native code unchanged; how it matches is decided there.
            native_log_AddFilter(filter);
        }

        private static void LogMethod(string message)
        {
            Debug.Log("lotus-camera: " + message);
        }
    }

    public class PhotoCapture: System.IDisposable
    {
        /// <summary>
        /// Handle that selects the native object for every forwarded call. Dispose sets it to -1,
        /// and no method checks it before forwarding.
        /// </summary>
        private int _cppObjId;
        public delegate void OnPhotoPreviewStartCallback();
        /// <summary>
        /// Cdecl has to match the convention the native library uses to call back through this
        /// pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void OnPhotoFrameAvaliableNativeCallback(System.IntPtr frameData, int width, int height, int format, int size);
        public delegate void OnPhotoFrameAvaliableCallback(CameraFrame capturedFrame);
        private OnPhotoFrameAvaliableCallback _callback;
        /// <summary>
        /// Bound to this instance in the constructor, so native calls land in
        /// OnPhotoFrameAvaliable, which can then read _callback.
        /// </summary>
        private OnPhotoFrameAvaliableNativeCallback _nativeCallback;

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int photo_capture_create(int cameraId);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int photo_capture_destroy(int objId);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int photo_capture_openCamera(int objId);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern bool photo_capture_supportedPreviewSize(int objId, out int width, out int height);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int photo_capture_setPreviewSize(int objId, int width, int height);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern bool photo_capture_supportedPixelFormat(int objId, out CameraFrame.PixelFormat pixelFormat);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int photo_capture_setPixelFormat(int objId, CameraFrame.PixelFormat pixelFormat);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int photo_capture_enablePreviewAsync(int objId, OnPhotoPreviewStartCallback frameAvaliableCallback);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int photo_capture_takePhotoAsync(int objId, OnPhotoFrameAvaliableNativeCallback frameAvaliableCallback);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int photo_capture_disablePreview(int objId);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int photo_capture_closeCamera(int objId);

        public static PhotoCapture CreateNewInstance(int cameraId)
        {
            Debug.Log("PhotoCapture - CreateNewInstance");
            CameraServer.Init();
            // The id from photo_capture_create is used as-is; no failure value is checked here.
            return new PhotoCapture(photo_capture_create(cameraId));
        }

        private
        PhotoCapture(int cppObjId)
        {
            _cppObjId = cppObjId;
            _callback = null;
            _nativeCallback = OnPhotoFrameAvaliable;
        }
        public void
        Dispose()
        {
            photo_capture_destroy(_cppObjId);
            // A second Dispose passes -1 to photo_capture_destroy.
            _cppObjId = -1;
        }
        public int
        OpenCamera()
        {
            return photo_capture_openCamera(_cppObjId);
        }
        /// <summary>
        /// The native call reports a single size, so the list holds zero or one entries. If the
        /// native call returns false, the list is empty. If it returns 1280 and 720, the list is
        /// one Resolution {1280, 720}.
        /// </summary>
        public IEnumerable<CameraFrame.Resolution>
        SupportedPreviewResolutions()
        {
            var list = new List<CameraFrame.Resolution>();
            int width, height;
            if (photo_capture_supportedPreviewSize(_cppObjId, out width, out height))
            {
                var resolution = new CameraFrame.Resolution()
                {
                    _width = width,
                    _height = height,
                };
                list.Add(resolution);
            }
            return list;
        }
        public int
        SetPreviewSize(CameraFrame.Resolution resolution)
        {
            return photo_capture_setPreviewSize(_cppObjId, resolution._width, resolution._height);
        }
        public IEnumerable<CameraFrame.PixelFormat>
        SupportedPreviewPixelFormat()
        {
            var list = new List<CameraFrame.PixelFormat>();
            CameraFrame.PixelFormat format;
            if (photo_capture_supportedPixelFormat(_cppObjId, out format))
            {
                list.Add(format);
            }
            return list;
        }
        public int
        SetPreviewPixelFormat(CameraFrame.PixelFormat pixelFormat)
        {
            return photo_capture_setPixelFormat(_cppObjId, pixelFormat);
        }
        public int
        EnablePreviewAsync(OnPhotoPreviewStartCallback previewStartCallback)
        {
            // The caller's delegate is passed straight through and is not stored in this class.
            return photo_capture_enablePreviewAsync(_cppObjId, previewStartCallback);
        }

        public int
        TakePhotoAsync(OnPhotoFrameAvaliableCallback frameAvaliableCallback)
        {
            _callback = frameAvaliableCallback;
            // The instance keeps the native delegate, so it stays alive while the native side
            // holds the function pointer.
            return photo_capture_takePhotoAsync(_cppObjId, _nativeCallback);
        }

        public int
        DisablePreview()
        {
            return photo_capture_disablePreview(_cppObjId);
        }

        public int
        CloseCamea()
        {
            return photo_capture_closeCamera(_cppObjId);
        }

        /// <summary>
        /// Native entry for a finished photo. size is taken as given and is not derived from width,
        /// height or format. If size is 0, the frame gets an empty array.
        /// </summary>
        private void OnPhotoFrameAvaliable(System.IntPtr frameData, int width, int height, int format, int size)
        {
            // _callback is read once, so the null check and the call below use the same delegate
            // even if TakePhotoAsync replaces the field in between.
            OnPhotoFrameAvaliableCallback callback = _callback;
            if (callback != null)
            {
                CameraFrame.Resolution resolution = new CameraFrame.Resolution()
                {
                    _width = width,
                    _height = height,
                };

                CameraFrame frame = new CameraFrame()
                {
                    _resolution = resolution,
                    _format = format,
                };
                byte[] data = new byte[size];
                // Copies exactly size bytes out of native memory. After this line the frame no
                // longer depends on frameData.
                Marshal.Copy(frameData, data, 0, size);
                frame._data = data;
                frame._dataSize = size;
                // Cleared before the delivery, so each TakePhotoAsync call reports at most one
                // photo, and a callback that asks for the next photo keeps its request.
                _callback = null;
                callback(frame);
            }
        }
    };

    /// <summary>
    /// Mirrors PhotoCapture but keeps no managed callback state. Frames reach the caller's delegate
    /// as a pointer, typed here with PixelFormat rather than int.
    /// </summary>
    public class VideoCapture: System.IDisposable
    {
        /// <summary>
        /// Same handle rule as in PhotoCapture: set to -1 by Dispose and never checked before use.
        /// </summary>
        private int _cppObjId;
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void OnCapturedFrameAvaliableNativeCallback(System.IntPtr frameData, int width, int height, CameraFrame.PixelFormat format, int size);


        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int video_capture_create(int cameraId);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int video_capture_destroy(int objId);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int video_capture_openCamera(int objId);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern bool video_capture_supportedPreviewSize(int objId, out int width, out int height);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int video_capture_setPreviewSize(int objId, int width, int height);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int video_capture_setPreviewFps(int objId, int fps);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern bool video_capture_supportedPixelFormat(int objId, out CameraFrame.PixelFormat pixelFormat);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int video_capture_setPixelFormat(int objId, CameraFrame.PixelFormat pixelFormat);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int video_capture_startCaptureAsync(int objId, OnCapturedFrameAvaliableNativeCallback frameAvaliableCallback);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int video_capture_stopCaptuer(int objId);

        [DllImport(LotusCameraLib.lotus_camera)]
        internal static extern int video_capture_closeCamera(int objId);

        public static VideoCapture CreateNewInstance(int cameraId)
        {
            Debug.Log("VideoCapture - CreateNewInstance");
            CameraServer.Init();
            // As with photos, the returned id is stored without checking it.
            return new VideoCapture(video_capture_create(cameraId));
        }

        private
        VideoCapture(int cppObjId)
        {
            _cppObjId = cppObjId;
        }
        public void
        Dispose()
        {
            video_capture_destroy(_cppObjId);
            // Calling Dispose twice passes -1 to video_capture_destroy.
            _cppObjId = -1;
        }
        public int
        OpenCamera()
        {
            return video_capture_openCamera(_cppObjId);
        }
        /// <summary>
        /// Returns zero or one resolution, depending on whether the native query reports one.
        /// </summary>
        public IEnumerable<CameraFrame.Resolution>
        SupportedPreviewResolutions()
        {
            var list = new List<CameraFrame.Resolution>();
            int width, height;
            if (video_capture_supportedPreviewSize(_cppObjId, out width, out height))
            {
                var resolution = new CameraFrame.Resolution()
                {
                    _width = width,
                    _height = height,
                };
                list.Add(resolution);
            }
            return list;
        }
        public int
        SetPreviewSize(CameraFrame.Resolution resolution)
        {
            return video_capture_setPreviewSize(_cppObjId, resolution._width, resolution._height);
        }
        public IEnumerable<CameraFrame.PixelFormat>
        SupportedPreviewPixelFormat()
        {
            var list = new List<CameraFrame.PixelFormat>();
            CameraFrame.PixelFormat format;
            if (video_capture_supportedPixelFormat(_cppObjId, out format))
            {
                list.Add(format);
            }
            return list;
        }
        public int
        SetPreviewPixelFormat(CameraFrame.PixelFormat pixelFormat)
        {
            return video_capture_setPixelFormat(_cppObjId, pixelFormat);
        }
        /// <summary>
        /// fps is forwarded without any range check.
        /// </summary>
        public int
        SetPreviewFps(int fps)
        {
            return video_capture_setPreviewFps(_cppObjId, fps);
        }
        /// <summary>
        /// The caller's delegate is handed to native code directly and is not kept by this
        /// instance. Each frame arrives as frameData plus size, and the caller copies the bytes out
        /// itself, as PhotoCapture does with Marshal.Copy.
        /// </summary>
        public int
        StartCaptureAsync(OnCapturedFrameAvaliableNativeCallback frameAvaliableCallback)
        {
            return video_capture_startCaptureAsync(_cppObjId, frameAvaliableCallback);
        }

        public int
        StopCapture()
        {
            // The native entry point's name is spelled differently from the public method name;
            // both must stay as they are to keep the binding intact.
            return video_capture_stopCaptuer(_cppObjId);
        }

        public int
        CloseCamea()
        {
            return video_capture_closeCamera(_cppObjId);
        }
    };
};
