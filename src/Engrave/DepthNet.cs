/*
 * Estimates a 0…1 depth map for an interleaved RGB image by loading onnxruntime from the data
 * directory's ai folder and calling its C API through function pointers bound to delegates.
 * Estimate resamples the image to the model's input size as a normalized planar float buffer, runs
 * the cached Session, min-max normalizes the output and resamples it back to the image size. The
 * Session constructor resolves the API table, creates the environment and session, and reads the
 * input/output names and input shape once. The lock and cache fields share one Session per ai
 * folder between Estimate and Availability, so an Availability check also warms the cache.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TorveFen.Engrave
{
    /// <summary>
    /// Monocular depth estimation on onnxruntime.dll, driven straight through the
    /// C API pointer table with plain delegates (no .NET wrapper package).
    ///
    /// Contract: Data\ai\onnxruntime.dll (win-x86 build) + Data\ai\depth-small.onnx
    /// (one float32 NCHW input [1,3,H,W], ImageNet normalized; output a single RELATIVE
    /// depth map, so the result is min-max normalized).
    /// </summary>
    public static class DepthNet
    {
        /// <summary>
        /// Both files are looked up in the ai subfolder of the data directory; a null data
        /// directory becomes an empty path, so the lookup turns relative to the current directory.
        /// </summary>
        public const string DllName = "onnxruntime.dll";
        public const string ModelName = "depth-small.onnx";

        /// <summary>True when both pack files are present in <paramref name="dataDir"/>.</summary>
        public static bool PackPresent(string dataDir)
            => File.Exists(Path.Combine(dataDir ?? "", "ai", DllName)) &&
               File.Exists(Path.Combine(dataDir ?? "", "ai", ModelName));

        // ---- win32: load the runtime by full path from the data dir ----
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);
        /// <summary>
        /// Export names are narrow strings, so the name is marshalled as ANSI, and ExactSpelling
        /// stops the marshaller from also searching for suffixed A/W variants.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        /// <summary>
        /// Each delegate mirrors one C API signature with the StdCall convention; where an IntPtr
        /// is returned it is a status pointer that Check turns into an exception when non-zero,
        /// except DGetApi and DGetErrMsg, which return a table pointer and a narrow message string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DGetApi(uint version);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DGetErrMsg(IntPtr status);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void DRelease(IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DCreateEnv(int level, [MarshalAs(UnmanagedType.LPStr)] string id, out IntPtr env);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DCreateSessionOptions(out IntPtr opts);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DSetGraphOpt(IntPtr opts, int level);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DSetIntraOpNumThreads(IntPtr opts, int n);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DCreateSession(IntPtr env, [MarshalAs(UnmanagedType.LPWStr)] string model, IntPtr opts, out IntPtr sess);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DSessionGetCount(IntPtr sess, out UIntPtr n);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DSessionGetName(IntPtr sess, UIntPtr i, IntPtr alloc, out IntPtr name);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DSessionGetTypeInfo(IntPtr sess, UIntPtr i, out IntPtr typeInfo);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DCastToTensorInfo(IntPtr typeInfo, out IntPtr tensorInfo);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DCreateCpuMemInfo(int allocType, int memType, out IntPtr info);
        /// <summary>
        /// The data pointer and its length in bytes describe caller-owned memory, so Run keeps the
        /// buffer pinned until the created value is released.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DCreateTensor(IntPtr memInfo, IntPtr data, UIntPtr dataLen, [In] long[] shape, UIntPtr shapeLen, int elemType, out IntPtr value);
        /// <summary>
        /// Input and output names go out as arrays of narrow strings; the outputs array is passed
        /// in and out so the runtime can fill slot 0.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DRun(IntPtr sess, IntPtr runOpts, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] inNames, [In] IntPtr[] inputs, UIntPtr inCount, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] outNames, UIntPtr outCount, [In, Out] IntPtr[] outputs);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DGetTensorInfo(IntPtr value, out IntPtr info);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DGetDimsCount(IntPtr info, out UIntPtr n);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DGetDims(IntPtr info, [Out] long[] dims, UIntPtr n);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DGetElemCount(IntPtr info, out UIntPtr n);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DGetTensorData(IntPtr value, out IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DGetAllocator(out IntPtr alloc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DAllocatorFree(IntPtr alloc, IntPtr p);

        /// <summary>
        /// Per-channel mean and standard deviation in R, G, B order, applied as (byte/255 −
        /// Mean)/Std; a red byte of 255 gives (1 − 0.485)/0.229 ≈ 2.25.
        /// </summary>
        private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
        private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };

        /// <summary>
        /// Guards the cache pair below; _cachedDir holds the combined ai path, not the raw data
        /// directory.
        /// </summary>
        private static readonly object _lock = new object();
        private static Session _cached;
        private static string _cachedDir;

        /// <summary>One ORT session, made once per data dir, bound from the
        /// api table by struct offset (index = field order of OrtApi).</summary>
        private sealed class Session
        {
            /// <summary>
            /// Returns the address of the base struct whose first slot holds the GetApi function.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr DApiBase();

            private readonly IntPtr _api, _env, _sess;
            private readonly DRun _run;
            private readonly DCreateTensor _createTensor;
            private readonly DCreateCpuMemInfo _cpuInfo;
            private readonly DGetTensorData _tensorData;
            private readonly DGetTensorInfo _tensorInfo;
            private readonly DGetDimsCount _dimsCount;
            private readonly DGetDims _dims;
            private readonly DGetElemCount _elemCount;
            private readonly DRelease _relValue, _relMemInfo, _relShapeInfo;
            private readonly DGetErrMsg _errMsg;
            private readonly DRelease _relStatus;
            private readonly string _inName, _outName;
            public readonly int InW, InH; // model's input size (256 when the model leaves it open)

            /// <summary>
            /// Reads slot number ordinal from the API table; on a 32-bit process IntPtr.Size is 4,
            /// so ordinal 9 is read at byte offset 36. A zero slot throws instead of producing a
            /// delegate over a null pointer.
            /// </summary>
            private T Fn<T>(int ordinal) where T : class
            {
                var p = Marshal.ReadIntPtr(_api, ordinal * IntPtr.Size);
                if (p == IntPtr.Zero) throw new InvalidOperationException("OrtApi[" + ordinal + "] is null");
                return (T)(object)Marshal.GetDelegateForFunctionPointer(p, typeof(T));
            }

            /// <summary>
            /// A zero status means success; otherwise the message is copied to a managed string
            /// before the status is released, and only then is the exception thrown.
            /// </summary>
            private void Check(IntPtr status, string what)
            {
                if (status == IntPtr.Zero) return;
                var msg = Marshal.PtrToStringAnsi(_errMsg(status)) ?? "unknown";
                _relStatus(status);
                throw new InvalidOperationException(what + ": " + msg);
            }

            /// <summary>
            /// Each step either succeeds or throws, so a half-built Session never reaches the
            /// cache; EnsureSession simply retries on the next call.
            /// </summary>
            public Session(string dllPath, string modelPath)
            {
                // Loading by full path makes the copy in the ai folder the one used; SetLastError
                // on the import lets the Win32 error code be reported on failure.
                var mod = LoadLibrary(dllPath);
                if (mod == IntPtr.Zero)
                    throw new InvalidOperationException("onnxruntime.dll would not load (win-x86 build required) — Win32 error " + Marshal.GetLastWin32Error());
                var proc = GetProcAddress(mod, "OrtGetApiBase");
                if (proc == IntPtr.Zero) throw new InvalidOperationException("OrtGetApiBase export missing — not an onnxruntime.dll");
                var apiBase = (DApiBase)Marshal.GetDelegateForFunctionPointer(proc, typeof(DApiBase));
                // The pointer read at offset 0 of the base struct is the GetApi function.
                var getApi = (DGetApi)Marshal.GetDelegateForFunctionPointer(
                    Marshal.ReadIntPtr(apiBase()), typeof(DGetApi)); // GetApi is slot 0

                _api = IntPtr.Zero;
                // Asks for the newest version first and walks down, keeping the first non-null
                // table; with v unsigned, the loop ends at 7 without wrapping.
                for (uint v = 14; v >= 8 && _api == IntPtr.Zero; v--) _api = getApi(v);
                if (_api == IntPtr.Zero) throw new InvalidOperationException("this onnxruntime does not offer C-API version 8–14");

                // The error-message and status-release functions are bound before everything else
                // because every later Check call depends on them.
                _errMsg = Fn<DGetErrMsg>(2);
                _relStatus = Fn<DRelease>(93);
                // Ordinals from the OrtApi struct order.
                DCreateEnv createEnv = Fn<DCreateEnv>(3);
                DCreateSessionOptions createOpts = Fn<DCreateSessionOptions>(10);
                DSetGraphOpt setGraphOpt = Fn<DSetGraphOpt>(23);
                DSetIntraOpNumThreads setThreads = Fn<DSetIntraOpNumThreads>(24);
                DCreateSession createSess = Fn<DCreateSession>(7);
                DRelease release = Fn<DRelease>(100);
                _run = Fn<DRun>(9);
                _createTensor = Fn<DCreateTensor>(49);
                _cpuInfo = Fn<DCreateCpuMemInfo>(69);
                _tensorData = Fn<DGetTensorData>(51);
                _tensorInfo = Fn<DGetTensorInfo>(65);
                _dimsCount = Fn<DGetDimsCount>(61);
                _dims = Fn<DGetDims>(62);
                _elemCount = Fn<DGetElemCount>(64);
                _relValue = Fn<DRelease>(96);
                _relMemInfo = Fn<DRelease>(94);
                _relShapeInfo = Fn<DRelease>(99);
                DGetAllocator getAlloc = Fn<DGetAllocator>(78);
                DAllocatorFree allocFree = Fn<DAllocatorFree>(76);
                var getInCount = Fn<DSessionGetCount>(30);
                var getOutCount = Fn<DSessionGetCount>(31);
                var getInName = Fn<DSessionGetName>(36);
                var getOutName = Fn<DSessionGetName>(37);
                var getTypeInfo = Fn<DSessionGetTypeInfo>(33);
                var castTensor = Fn<DCastToTensorInfo>(55);
                DRelease releaseTypeInfo = Fn<DRelease>(98);

                // Creation runs in the order env, options, session; the options are only needed
                // while the session is created and are released right after.
                Check(createEnv(2 /*ORT_LOGGING_LEVEL_WARNING*/, "helm-depth", out _env), "CreateEnv");
                Check(createOpts(out var opts), "CreateSessionOptions");
                Check(setGraphOpt(opts, 99 /*ORT_ENABLE_ALL*/), "SetGraphOptimization");
                Check(setThreads(opts, 1), "SetIntraOpNumThreads");
                Check(createSess(_env, modelPath, opts, out _sess), "CreateSession(model)");
                release(opts);

                Check(getAlloc(out var alloc), "GetAllocator");
                Check(getInCount(_sess, out var inCount), "GetInputCount");
                Check(getOutCount(_sess, out var outCount), "GetOutputCount");
                // Exactly one input and at least one output are required; only output 0 is ever
                // named or read.
                if (inCount.ToUInt32() != 1 || outCount.ToUInt32() < 1)
                    throw new InvalidOperationException("expected a 1-input depth model (got " + inCount + " in / " + outCount + " out)");
                // Both names are allocated by the runtime's default allocator, copied into managed
                // strings, then freed through that same allocator.
                Check(getInName(_sess, UIntPtr.Zero, alloc, out var namePtr), "GetInputName");
                _inName = Marshal.PtrToStringAnsi(namePtr);
                allocFree(alloc, namePtr);
                Check(getOutName(_sess, UIntPtr.Zero, alloc, out namePtr), "GetOutputName");
                _outName = Marshal.PtrToStringAnsi(namePtr);
                allocFree(alloc, namePtr);

                // Input shape [1,3,H,W] from the session.
                Check(getTypeInfo(_sess, UIntPtr.Zero, out var ti), "GetInputTypeInfo");
                // The tensor info from the cast is not released on its own; ti is released only
                // after the dimensions have been read from it.
                Check(castTensor(ti, out var tensorInfo), "CastToTensorInfo");
                Check(_dimsCount(tensorInfo, out var nd), "GetDimensionsCount");
                var dims = new long[(int)nd.ToUInt32()];
                Check(_dims(tensorInfo, dims, nd), "GetDimensions");
                releaseTypeInfo(ti);
                // A channel dimension of -1 is accepted as dynamic. Example: [1,3,518,518] gives a
                // 518×518 input, while [1,3,-1,-1] falls back to 256×256.
                if (dims.Length != 4 || (dims[1] != 3 && dims[1] != -1))
                    throw new InvalidOperationException("expected NCHW [1,3,H,W] input, model says [" + string.Join(",", Array.ConvertAll(dims, d => d.ToString())) + "]");
                InH = dims[2] > 0 ? (int)dims[2] : 256;
                InW = dims[3] > 0 ? (int)dims[3] : 256;
            }

            /// <summary>CHW float32 input → single depth map (row-major) at the model's
            /// output resolution; the caller resizes it to the source image.</summary>
            public float[] Run(float[] chw, out int ow, out int oh)
            {
                // Memory info, the pinned handle and both values are created per call and all
                // released in the finally block, success or failure.
                Check(_cpuInfo(0 /*ALLOC_DEVICE*/, 0 /*CPU*/, out var meminfo), "CreateCpuMemoryInfo");
                // Pinning keeps the array's address fixed while the native tensor points into it.
                var h = GCHandle.Alloc(chw, GCHandleType.Pinned);
                IntPtr input = IntPtr.Zero;
                var outv = new IntPtr[1];
                try
                {
                    // The shape comes from the session, so chw must hold 3·InH·InW floats, as
                    // Estimate builds it.
                    var shape = new long[] { 1, 3, InH, InW };
                    // The length is in bytes: a 256×256 input is 196608 floats, or 786432 bytes.
                    Check(_createTensor(meminfo, h.AddrOfPinnedObject(),
                        (UIntPtr)(ulong)(chw.Length * 4), shape, (UIntPtr)4, 1 /*FLOAT*/, out input), "CreateTensor");
                    Check(_run(_sess, IntPtr.Zero, new[] { _inName }, new[] { input }, (UIntPtr)1,
                        new[] { _outName }, (UIntPtr)1, outv), "Run");
                    Check(_tensorInfo(outv[0], out var info), "GetOutputShape");
                    Check(_dimsCount(info, out var nd), "GetOutputDimsCount");
                    var dims = new long[(int)nd.ToUInt32()];
                    Check(_dims(info, dims, nd), "GetOutputDims");
                    Check(_elemCount(info, out var count), "GetOutputElemCount");
                    _relShapeInfo(info);
                    // The last two dimensions are taken as height and width whatever the rank, so
                    // [1,H,W] and [1,1,H,W] both pass, while the element-count check rejects
                    // multi-channel outputs.
                    oh = (int)dims[dims.Length - 2];
                    ow = (int)dims[dims.Length - 1];
                    int n = (int)count.ToUInt32();
                    if (n != ow * oh) throw new InvalidOperationException("depth output is not a single map (n=" + n + " vs " + ow + "x" + oh + ")");
                    Check(_tensorData(outv[0], out var dataPtr), "GetTensorData");
                    var result = new float[n];
                    // The data is copied into a managed array before the output value is released
                    // in finally.
                    Marshal.Copy(dataPtr, result, 0, n);
                    return result;
                }
                finally
                {
                    if (outv[0] != IntPtr.Zero) _relValue(outv[0]);
                    if (input != IntPtr.Zero) _relValue(input);
                    _relMemInfo(meminfo);
                    h.Free();
                }
            }
        }

        /// <summary>Estimate a depth map (w*h floats, normalized 0…1) for the
        /// given top-down RGB. Returns null (with <paramref name="error"/> set) when
        /// anything's off.</summary>
        public static float[] Estimate(string dataDir, byte[] rgbTopDown, int w, int h, out string error)
        {
            // error stays null on success; every failure path returns null with a message.
            error = null;
            try
            {
                // May throw while loading or creating the session; the catch below turns that into
                // the error text.
                var s = EnsureSession(dataDir);
                int smallW = s.InW, smallH = s.InH;

                // Bilinear resample to the model size as planar CHW, ImageNet-normalized.
                var chw = new float[3 * smallH * smallW];
                for (int y = 0; y < smallH; y++)
                {
                    // Corner-aligned mapping: the first and last model rows land on source rows 0
                    // and h−1. With h = 480 and smallH = 256, y = 128 gives sy ≈ 240.44, so y0 =
                    // 240 and fy ≈ 0.44.
                    double sy = (h - 1) * (smallH == 1 ? 0.0 : (double)y / (smallH - 1));
                    int y0 = (int)sy; double fy = sy - y0;
                    // At the last row y0 would be h−1, so it steps back one row with fy = 1, which
                    // samples row h−1 exactly; a one-row image gets y0 = 0 and fy = 0.
                    if (y0 >= h - 1) { y0 = Math.Max(0, h - 2); fy = h > 1 ? 1 : 0; }
                    for (int x = 0; x < smallW; x++)
                    {
                        double sx = (w - 1) * (smallW == 1 ? 0.0 : (double)x / (smallW - 1));
                        int x0 = (int)sx; double fx = sx - x0;
                        if (x0 >= w - 1) { x0 = Math.Max(0, w - 2); fx = w > 1 ? 1 : 0; }
                        for (int k = 0; k < 3; k++)
                        {
                            // The four neighbours come from interleaved RGB bytes, three per
                            // pixel; Math.Min keeps the right and lower neighbours inside the
                            // image for one-pixel-wide or one-pixel-tall sources.
                            double r = rgbTopDown[(y0 * w + x0) * 3 + k];
                            double r1 = rgbTopDown[(y0 * w + Math.Min(w - 1, x0 + 1)) * 3 + k];
                            double b0 = rgbTopDown[(Math.Min(h - 1, y0 + 1) * w + x0) * 3 + k];
                            double ra0 = rgbTopDown[(Math.Min(h - 1, y0 + 1) * w + Math.Min(w - 1, x0 + 1)) * 3 + k];
                            double v = ((r * (1 - fx) + r1 * fx) * (1 - fy) + (b0 * (1 - fx) + ra0 * fx) * fy);
                            // Planar layout: channel k fills its own smallH·smallW block, so green
                            // for pixel (x, y) sits at smallH·smallW + y·smallW + x.
                            chw[k * smallH * smallW + y * smallW + x] = (float)((v / 255.0 - Mean[k]) / Std[k]);
                        }
                    }
                }

                var raw = s.Run(chw, out int ow, out int oh);
                // Min-max normalize the model's relative depth (scale/offset unknown).
                float mn = float.MaxValue, mx = float.MinValue;
                // Finds the minimum and maximum of the raw output in one pass.
                foreach (var v in raw) { if (v < mn) mn = v; if (v > mx) mx = v; }
                float range = mx - mn;
                // A near-zero range would divide by almost nothing, so a flat output is reported
                // as an error instead.
                if (range < 1e-9f) { error = "the model returned a flat depth map — the picture has no readable structure"; return null; }
                // Example: with raw values spanning 2…10, a value of 6 becomes (6 − 2)/8 = 0.5.
                for (int i = 0; i < raw.Length; i++) raw[i] = (raw[i] - mn) / range;
                var up = new float[w * h];
                for (int y = 0; y < h; y++)
                {
                    // The same corner-aligned bilinear mapping, now from the model's output grid
                    // back to the w×h image.
                    double sy = (oh - 1) * (h == 1 ? 0.0 : (double)y / (h - 1));
                    int y0 = (int)sy; double fy = sy - y0;
                    if (y0 >= oh - 1) { y0 = Math.Max(0, oh - 2); fy = oh > 1 ? 1 : 0; }
                    // Rows are written in reverse order, so the first row of the result holds the
                    // bottom row of the top-down source.
                    int row = (h - 1 - y) * w;
                    for (int x = 0; x < w; x++)
                    {
                        double sx = (ow - 1) * (w == 1 ? 0.0 : (double)x / (w - 1));
                        int x0 = (int)sx; double fx = sx - x0;
                        if (x0 >= ow - 1) { x0 = Math.Max(0, ow - 2); fx = ow > 1 ? 1 : 0; }
                        double a = raw[y0 * ow + x0], bb = raw[y0 * ow + Math.Min(ow - 1, x0 + 1)];
                        double c = raw[Math.Min(oh - 1, y0 + 1) * ow + x0], d = raw[Math.Min(oh - 1, y0 + 1) * ow + Math.Min(ow - 1, x0 + 1)];
                        up[row + x] = (float)((a * (1 - fx) + bb * fx) * (1 - fy) + (c * (1 - fx) + d * fx) * fy);
                    }
                }
                return up;
            }
            catch (Exception ex)
            {
                // Any exception from loading, running or resampling ends here, and its message is
                // returned behind a fixed prefix.
                error = "3D AI failed: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns the cached Session while the ai path is unchanged; a different path builds a new
        /// Session and replaces the cache.
        /// </summary>
        private static Session EnsureSession(string dataDir)
        {
            lock (_lock)
            {
                var dir = Path.Combine(dataDir ?? "", "ai");
                if (_cached != null && _cachedDir == dir) return _cached;
                // If construction throws, the cache fields are left unchanged, so the next call
                // tries again.
                var s = new Session(Path.Combine(dir, DllName), Path.Combine(dir, ModelName));
                _cached = s;
                _cachedDir = dir;
                return s;
            }
        }

        /// <summary>Availability line for the 3D tab: null when .Estimate() can
        /// run for real (pack present AND the session loads).</summary>
        public static string Availability(string dataDir)
        {
            var dir = Path.Combine(dataDir ?? "", "ai");
            var dll = Path.Combine(dir, DllName);
            var model = Path.Combine(dir, ModelName);
            // Checks run from both files missing, to one missing, to a failed load; null means a
            // session loaded and is now cached for Estimate.
            if (!File.Exists(dll) && !File.Exists(model))
                return "The 3D AI pack is not installed (Data\\ai\\onnxruntime.dll + depth-small.onnx — ask for the AI pack).";
            if (!File.Exists(dll)) return "Data\\ai\\onnxruntime.dll is missing.";
            if (!File.Exists(model)) return "Data\\ai\\depth-small.onnx is missing.";
            try
            {
                EnsureSession(dataDir);
                return null;
            }
            catch (Exception ex)
            {
                return "The 3D AI pack failed to load: " + ex.Message;
            }
        }
    }
}
