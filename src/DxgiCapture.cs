/*
 * Captures one monitor's desktop image through DXGI Desktop Duplication instead of GDI. TryCreate
 * builds a Direct3D 11 device, finds an output on the first adapter and opens a duplication on it.
 * Each TryGetFrame call then acquires a frame, records its dirty rectangles and copies the pixels
 * into a private BGRA back buffer, either from a CPU-mapped desktop surface or through a staging
 * texture. BlitTo copies that buffer into a bitmap using the pitch TryGetFrame reported. The COM
 * interfaces, vtable delegates and structs below mirror just enough of the native layouts for
 * these calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LetsTalkRemote
{
    // ---------------- COM interfaces (minimal) ----------------
    [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDXGIAdapter1
    {
        /// <summary>
        /// These placeholder methods fill the four IDXGIObject vtable slots so that EnumOutputs
        /// sits at its native offset; IUnknown is supplied by InterfaceIsIUnknown.
        /// </summary>
        void SetPrivateData_(); void SetPrivateDataInterface_(); void GetPrivateData_(); void GetParent_();
        [PreserveSig] int EnumOutputs(uint Output, out IDXGIOutput ppOutput);
        void GetDesc_(); void CheckInterfaceSupport_(); void GetDesc1_();
    }

    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDXGIFactory1
    {
        void SetPrivateData_(); void SetPrivateDataInterface_(); void GetPrivateData_(); void GetParent_();
        void EnumAdapters_(); void MakeWindowAssociation_(); void GetWindowAssociation_();
        void CreateSwapChain_(); void CreateSoftwareAdapter_();
        /// <summary>
        /// EnumAdapters1 is declared after nine placeholders for the same reason: the runtime
        /// dispatches by declaration order, not by name.
        /// </summary>
        [PreserveSig] int EnumAdapters1(uint Adapter, out IDXGIAdapter1 ppAdapter);
        [PreserveSig] int IsCurrent();
    }

    [ComImport, Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDXGIOutput
    {
        /// <summary>
        /// Placeholders keep GetDesc at its native vtable slot; do not remove them.
        /// </summary>
        void SetPrivateData_(); void SetPrivateDataInterface_(); void GetPrivateData_(); void GetParent_();
        void GetDesc(out DXGI_OUTPUT_DESC pDesc);
    }

    [ComImport, Guid("00cddea8-939b-4b83-a340-a685226666cc"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDXGIOutput1
    {
        /// <summary>
        /// Placeholders for the IDXGIObject, IDXGIOutput and IDXGIOutput1 methods ahead of
        /// DuplicateOutput; only the slot count matters, so do not remove or reorder them.
        /// </summary>
        void SetPrivateData_(); void SetPrivateDataInterface_(); void GetPrivateData_(); void GetParent_();
        void GetDesc_(); void GetDisplayModeList_(); void FindClosestMatchingMode_(); void WaitForVBlank_();
        void TakeOwnership_(); void ReleaseOwnership_(); void GetGammaControlCapabilities_(); void SetGammaControl_();
        void GetGammaControl_(); void SetDisplaySurface_(); void GetDisplaySurfaceData_(); void GetFrameStatistics_();
        void GetDisplayModeList1_(); void FindClosestMatchingMode1_(); void GetDisplaySurfaceData1_();
        /// <summary>
        /// The device is passed as a raw pointer because the D3D11 device is held only as an
        /// IntPtr, with no managed interface.
        /// </summary>
        [PreserveSig] int DuplicateOutput(IntPtr pDevice, out IDXGIOutputDuplication ppOutputDuplication);
    }

    [ComImport, Guid("191cfac3-a341-470d-b26e-a864f428319c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDXGIOutputDuplication
    {
        void SetPrivateData_(); void SetPrivateDataInterface_(); void GetPrivateData_(); void GetParent_();
        void GetDesc_();
        /// <summary>
        /// The desktop resource comes back as a raw pointer with a reference the caller owns;
        /// TryGetFrame releases it in its finally block.
        /// </summary>
        [PreserveSig] int AcquireNextFrame(uint TimeoutInMilliseconds, out DXGI_OUTDUPL_FRAME_INFO pFrameInfo, out IntPtr ppDesktopResource);
        [PreserveSig] int GetFrameDirtyRects(uint DirtyRectsBufferSize, [Out, MarshalAs(UnmanagedType.LPArray)] RECT_[] pDirtyRectsBuffer, out uint pDirtyRectsBufferSizeRequired);
        [PreserveSig] int GetFrameMoveRects(uint MoveRectsBufferSize, [Out, MarshalAs(UnmanagedType.LPArray)] DXGI_OUTDUPL_MOVE_RECT[] pMoveRectBuffer, out uint pMoveRectsBufferSizeRequired);
        [PreserveSig] int GetFramePointerShape(uint PointerShapeBufferSize, IntPtr pPointerShapeBuffer, out uint pPointerShapeBufferSizeRequired, IntPtr pPointerShapeInfo);
        [PreserveSig] int MapDesktopSurface(out DXGI_MAPPED_RECT pLockedRect);
        [PreserveSig] int UnMapDesktopSurface();
        [PreserveSig] int ReleaseFrame();
    }

    /// <summary>
    /// HRESULTs are compared as signed ints, so any failure code, which has the high bit set, tests
    /// as less than zero.
    /// </summary>
    public static class D3D
    {
        public const int DXGI_ERROR_ACCESS_LOST = -2005270490;
        public const int DXGI_ERROR_WAIT_TIMEOUT = -2005270489;
        public const int DXGI_ERROR_INVALID_CALL = -2005270527;
        public const int DXGI_ERROR_UNSUPPORTED = -2005270524;
        public const int DXGI_ERROR_NOT_FOUND = -2005270526;
        public const int DXGI_ERROR_SESSION_DISCONNECTED = -2005270488;

        [DllImport("d3d11.dll")]
        public static extern int D3D11CreateDevice(IntPtr pAdapter, uint DriverType, IntPtr Software,
            uint Flags, IntPtr pFeatureLevels, uint FeatureLevels, uint SDKVersion,
            out IntPtr ppDevice, out uint pFeatureLevel, out IntPtr ppImmediateContext);

        [DllImport("dxgi.dll")]
        public static extern int CreateDXGIFactory1(ref Guid riid, out IDXGIFactory1 ppFactory);
    }

    /// <summary>
    /// Calls into native COM objects that have no interface declared here, by vtable slot.
    /// </summary>
    public static class VTable
    {
        /// <summary>
        /// Reads the object's first pointer as its vtable, then the entry at slot * IntPtr.Size; on
        /// 64-bit, slot 47 reads offset 376. The returned delegate takes the object pointer as its
        /// explicit first argument.
        /// </summary>
        public static T Get<T>(IntPtr comObject, int slot)
        {
            IntPtr vtbl = Marshal.ReadIntPtr(comObject);
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size));
        }

        /// <summary>
        /// Each delegate is paired in CopyViaStaging with one fixed slot number on the device or
        /// immediate context pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CreateTexture2DFn(IntPtr device, ref D3D11_TEXTURE2D_DESC desc, IntPtr initialData, out IntPtr texture);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CopyResourceFn(IntPtr context, IntPtr destination, IntPtr source);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int MapFn(IntPtr context, IntPtr resource, uint subresource, uint mapType, uint mapFlags, out D3D11_MAPPED_SUBRESOURCE mapped);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void UnmapFn(IntPtr context, IntPtr resource, uint subresource);
    }

    // ---------------- DXGI Desktop Duplication ----------------
    // Alternative capture path for the log-off / log-on transitions.
    // BitBlt and GDI+ CopyFromScreen both go through GDI and hang in those
    // intervals; DXGI Desktop Duplication reads the composited desktop frame
    // via the display driver.
    //
    // Returns:
    //   Frame   – new desktop image ready to blit
    //   Timeout – AcquireNextFrame timed out (no change since last frame)
    //   Lost    – DXGI_ERROR_ACCESS_LOST / SESSION_DISCONNECTED
    //             (session or desktop going away; caller should reinitialize
    //              against the new desktop after a moment)
    //   Failed  – any other error; see LastError.
    public sealed class DxgiCapture : IDisposable
    {
        public enum Result { Frame, Timeout, Lost, Failed }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int OriginX { get; private set; }
        public int OriginY { get; private set; }
        public string LastError { get; private set; }
        /// <summary>
        /// True only between a successful Init and Dispose, since dup is assigned last in Init and
        /// cleared in Dispose.
        /// </summary>
        public bool Available { get { return dup != null; } }
        // True when the last acquired frame had protected content masked out.
        public bool LastFrameProtected { get; private set; }

        // Per-frame dirty rectangles (monitor-local, top-left origin). Empty
        // if the driver didn't report any — callers then treat the whole
        // frame as dirty.
        readonly List<Rectangle> dirty = new List<Rectangle>();
        /// <summary>
        /// Returns the live list, which TryGetFrame clears and refills on every call, so its
        /// contents describe only the most recent frame.
        /// </summary>
        public IList<Rectangle> DirtyRects { get { return dirty; } }

        /// <summary>
        /// Returns null instead of throwing; on failure the half-built instance is disposed, and
        /// LastError is lost with it.
        /// </summary>
        public static DxgiCapture TryCreate(int monitorIndex)
        {
            var c = new DxgiCapture();
            if (!c.Init(monitorIndex)) { c.Dispose(); return null; }
            return c;
        }

        /// <summary>
        /// A negative monitorIndex is clamped to 0, and an index with no matching output falls back
        /// to output 0. Only adapter 0 is searched. Any exception becomes false with its message in
        /// LastError.
        /// </summary>
        bool Init(int monitorIndex)
        {
            try
            {
                uint fl;
                // A null adapter with the hardware driver type lets D3D pick the default device;
                // device and context are written straight into the fields that Dispose releases.
                int hr = D3D.D3D11CreateDevice(IntPtr.Zero, 1 /*HARDWARE*/, IntPtr.Zero,
                    0, IntPtr.Zero, 0, 7 /*SDK*/, out device, out fl, out context);
                if (hr < 0) { LastError = "D3D11CreateDevice 0x" + hr.ToString("X8"); return false; }

                Guid fid = typeof(IDXGIFactory1).GUID;
                IDXGIFactory1 f;
                hr = D3D.CreateDXGIFactory1(ref fid, out f);
                if (hr < 0) { LastError = "CreateDXGIFactory1 0x" + hr.ToString("X8"); return false; }

                IDXGIAdapter1 adapter;
                if (f.EnumAdapters1(0, out adapter) < 0) { LastError = "no adapter"; return false; }

                IDXGIOutput output;
                if (adapter.EnumOutputs((uint)Math.Max(0, monitorIndex), out output) < 0
                    && adapter.EnumOutputs(0, out output) < 0)
                { LastError = "no output"; return false; }

                DXGI_OUTPUT_DESC od;
                output.GetDesc(out od);
                // Width and Height come from desktop coordinates; for example, left 1920 and right
                // 3840 give Width 1920 and OriginX 1920.
                OriginX = od.DesktopCoordinates.left;
                OriginY = od.DesktopCoordinates.top;
                Width = od.DesktopCoordinates.right - od.DesktopCoordinates.left;
                Height = od.DesktopCoordinates.bottom - od.DesktopCoordinates.top;

                // output1 is stored before DuplicateOutput is attempted, so a failed duplication
                // still leaves it for Dispose to release.
                output1 = (IDXGIOutput1)output;
                IDXGIOutputDuplication d;
                hr = output1.DuplicateOutput(device, out d);
                if (hr < 0)
                {
                    LastError = hr == D3D.DXGI_ERROR_UNSUPPORTED
                        ? "DuplicateOutput unsupported on this adapter (hybrid graphics?)"
                        : "DuplicateOutput 0x" + hr.ToString("X8");
                    return false;
                }
                dup = d;
                // Sized for a tightly packed row of Width*4 bytes; for 1920x1080 that is 8,294,400
                // bytes. EnsureBackBuffer grows it when the driver's pitch is larger.
                backBuffer = new byte[Width * Height * 4];
                return true;
            }
            catch (Exception ex) { LastError = ex.Message; return false; }
        }

        // Back buffer holding the last captured frame, BGRA, at `pitch`
        // bytes per row (pitch may be larger than Width*4).
        byte[] backBuffer;
        IntPtr device = IntPtr.Zero, context = IntPtr.Zero, staging = IntPtr.Zero;

        /// <summary>
        /// The pitch set here is only meaningful when the result is Frame, and callers must pass it
        /// to BlitTo for that frame. Every path after a successful AcquireNextFrame goes through
        /// the finally block, so the frame is always released.
        /// </summary>
        public Result TryGetFrame(int timeoutMs, out int pitch)
        {
            pitch = 0;
            // Cleared before any early return, so a Timeout, Lost or Failed result leaves
            // DirtyRects empty.
            dirty.Clear();
            if (dup == null) return Result.Failed;
            DXGI_OUTDUPL_FRAME_INFO fi;
            IntPtr res;
            int hr = dup.AcquireNextFrame((uint)timeoutMs, out fi, out res);
            if (hr == D3D.DXGI_ERROR_WAIT_TIMEOUT) return Result.Timeout;
            if (hr == D3D.DXGI_ERROR_ACCESS_LOST || hr == D3D.DXGI_ERROR_SESSION_DISCONNECTED)
            { LastError = "access lost"; return Result.Lost; }
            if (hr < 0) { LastError = "AcquireNextFrame 0x" + hr.ToString("X8"); return Result.Failed; }
            try
            {
                LastFrameProtected = fi.ProtectedContentMaskedOut != 0;
                // A frame with no accumulated presents and no metadata is reported as Timeout; the
                // finally block still releases it.
                if (fi.AccumulatedFrames == 0 && fi.TotalMetadataBufferSize == 0)
                    return Result.Timeout; // no new content, keep last blitted frame
                ReadDirtyRects(fi);

                // The desktop image is a BGRA GPU surface. Preferred path:
                // MapDesktopSurface which gives a CPU-mapped view of it.
                DXGI_MAPPED_RECT mapped;
                // MapDesktopSurface succeeds only when the duplicated surface is CPU-accessible;
                // otherwise the acquired resource is copied through a staging texture.
                if (dup.MapDesktopSurface(out mapped) >= 0)
                {
                    try
                    {
                        pitch = mapped.Pitch;
                        EnsureBackBuffer(mapped.Pitch);
                        // The copy is capped at the back buffer length, so a pitch smaller than
                        // Width*4 copies pitch*Height bytes rather than overrunning the source.
                        Marshal.Copy(mapped.pBits, backBuffer, 0, Math.Min(backBuffer.Length, mapped.Pitch * Height));
                    }
                    finally { dup.UnMapDesktopSurface(); }
                    return Result.Frame;
                }

                // Fallback: copy the acquired resource to a staging texture
                // and map that.
                return CopyViaStaging(res, out pitch);
            }
            finally
            {
                // The desktop resource is released before ReleaseFrame; any error ReleaseFrame
                // throws is ignored so it cannot replace the result already computed.
                if (res != IntPtr.Zero) Marshal.Release(res);
                try { dup.ReleaseFrame(); } catch { }
            }
        }

        /// <summary>
        /// The buffer only grows, never shrinks. For example, pitch 8192 at Height 1080 needs
        /// 8,847,360 bytes, more than 1920*1080*4, so it is reallocated.
        /// </summary>
        void EnsureBackBuffer(int rowPitch)
        {
            int needed = rowPitch * Height;
            if (needed > backBuffer.Length) backBuffer = new byte[needed];
        }

        /// <summary>
        /// Queries the desktop resource for ID3D11Texture2D, copies it into a CPU-readable staging
        /// texture, maps that and copies rows into the back buffer. Errors, including exceptions,
        /// return Failed with LastError set.
        /// </summary>
        Result CopyViaStaging(IntPtr resource, out int pitch)
        {
            pitch = 0;
            IntPtr tex = IntPtr.Zero;
            try
            {
                Guid t = IID_ID3D11Texture2D;
                if (Marshal.QueryInterface(resource, ref t, out tex) < 0)
                { LastError = "desktop resource is not a Texture2D"; return Result.Failed; }

                // The staging texture is created once from the Init dimensions and reused for
                // every later frame until Dispose.
                if (staging == IntPtr.Zero)
                {
                    var desc = new D3D11_TEXTURE2D_DESC {
                        Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1,
                        Format = 87 /*B8G8R8A8_UNORM*/, SampleCount = 1, SampleQuality = 0,
                        Usage = 3 /*STAGING*/, BindFlags = 0, CPUAccessFlags = 0x20000 /*READ*/, MiscFlags = 0
                    };
                    var create = VTable.Get<VTable.CreateTexture2DFn>(device, 5);
                    int hr = create(device, ref desc, IntPtr.Zero, out staging);
                    // staging is reset to zero so a failed creation is retried on the next frame
                    // rather than reused.
                    if (hr < 0) { staging = IntPtr.Zero; LastError = "CreateTexture2D(staging) 0x" + hr.ToString("X8"); return Result.Failed; }
                }

                var copy = VTable.Get<VTable.CopyResourceFn>(context, 47);
                // CopyResource needs matching dimensions and format, which is why the staging
                // description uses Width, Height and the BGRA format.
                copy(context, staging, tex);

                D3D11_MAPPED_SUBRESOURCE m;
                var map = VTable.Get<VTable.MapFn>(context, 14);
                // The map type 1 is labeled READ; the mapping must be undone by the Unmap in the
                // finally block before the next CopyResource into staging.
                int h = map(context, staging, 0, 1 /*READ*/, 0, out m);
                if (h < 0) { LastError = "Map(staging) 0x" + h.ToString("X8"); return Result.Failed; }
                try
                {
                    pitch = (int)m.RowPitch;
                    EnsureBackBuffer((int)m.RowPitch);
                    Marshal.Copy(m.pData, backBuffer, 0, Math.Min(backBuffer.Length, (int)m.RowPitch * Height));
                }
                finally
                {
                    VTable.Get<VTable.UnmapFn>(context, 15)(context, staging, 0);
                }
                return Result.Frame;
            }
            catch (Exception ex) { LastError = "staging: " + ex.Message; return Result.Failed; }
            finally { if (tex != IntPtr.Zero) Marshal.Release(tex); }
        }

        /// <summary>
        /// Dirty rectangles are stored as given, with no origin offset applied. If the driver
        /// reports no metadata, or any step fails, the list stays empty and BlitTo copies the whole
        /// frame.
        /// </summary>
        void ReadDirtyRects(DXGI_OUTDUPL_FRAME_INFO info)
        {
            if (info.TotalMetadataBufferSize == 0) return;
            try
            {
                uint req;
                // TotalMetadataBufferSize also covers move rectangles, so this slightly oversizes
                // the array. For example, 48 bytes give n = 3, and the 16-byte RECT_ buffer is 48
                // bytes.
                int n = (int)(info.TotalMetadataBufferSize / (uint)Marshal.SizeOf(typeof(RECT_)));
                // Math.Max guards against a zero-length array when the metadata is smaller than
                // one rectangle.
                var buf = new RECT_[Math.Max(1, n)];
                int hr = dup.GetFrameDirtyRects((uint)(buf.Length * Marshal.SizeOf(typeof(RECT_))), buf, out req);
                if (hr < 0) return;
                // The required byte count, not the buffer size, gives the real number of
                // rectangles. A requirement of 32 bytes yields count 2, and the loop is still
                // bounded by buf.Length.
                int count = (int)(req / (uint)Marshal.SizeOf(typeof(RECT_)));
                for (int i = 0; i < count && i < buf.Length; i++)
                {
                    var r = buf[i];
                    dirty.Add(new Rectangle(r.left, r.top, r.right - r.left, r.bottom - r.top));
                }
            }
            catch { dirty.Clear(); }
        }

        /// <summary>
        /// Interface ID passed to QueryInterface in CopyViaStaging.
        /// </summary>
        static readonly Guid IID_ID3D11Texture2D = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

        // Copy the last captured frame into a Format32bppRgb bitmap (monitor
        // coordinates map 1:1 to (X, Y) in the target). fullFrame forces a
        // full blit; otherwise only the dirty rects are copied from the back
        // buffer.
        public void BlitTo(Bitmap target, int pitch, bool fullFrame)
        {
            // Every source rectangle is clipped to the monitor bounds before locking, so bad
            // driver rectangles cannot index outside the back buffer.
            var r = new Rectangle(0, 0, Width, Height);
            // An empty dirty list means the driver reported nothing, so the full frame is copied,
            // matching an explicit fullFrame request.
            var rects = (fullFrame || dirty.Count == 0) ? new List<Rectangle> { r } : dirty;
            foreach (var raw in rects)
            {
                var rc = Rectangle.Intersect(raw, r);
                if (rc.Width <= 0 || rc.Height <= 0) continue;
                var bd = target.LockBits(rc, ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                try
                {
                    for (int y = 0; y < rc.Height; y++)
                    {
                        // Source rows advance by the driver pitch, not Width*4. For rc at (10,20)
                        // with pitch 7680, row 0 starts at 20*7680+40 = 153,640.
                        int srcOff = (rc.Y + y) * pitch + rc.X * 4;
                        // LockBits on rc makes Scan0 point at rc's top-left pixel, so the
                        // destination needs only the row offset, y times Stride.
                        IntPtr dst = IntPtr.Add(bd.Scan0, y * bd.Stride);
                        Marshal.Copy(backBuffer, srcOff, dst, rc.Width * 4);
                    }
                }
                finally { target.UnlockBits(bd); }
            }
        }

        /// <summary>
        /// Releases the duplication, the output, then the context and device, then the staging
        /// texture, each under its own catch. Fields are reset so a second call releases nothing
        /// again.
        /// </summary>
        public void Dispose()
        {
            try { if (dup != null) Marshal.ReleaseComObject(dup); } catch { }
            try { if (output1 != null) Marshal.ReleaseComObject(output1); } catch { }
            try { if (context != IntPtr.Zero) Marshal.Release(context); } catch { }
            try { if (device != IntPtr.Zero) Marshal.Release(device); } catch { }
            if (staging != IntPtr.Zero) { try { Marshal.Release(staging); } catch { } }
            staging = IntPtr.Zero; dup = null; output1 = null; context = IntPtr.Zero; device = IntPtr.Zero;
        }

        IDXGIOutputDuplication dup;
        IDXGIOutput1 output1;
    }

    /// <summary>
    /// These structs use default sequential layout and mirror the native DXGI and D3D11 structs
    /// field for field; their order and sizes must not change.
    /// </summary>
    public struct DXGI_MAPPED_RECT { public int Pitch; public IntPtr pBits; }

    public struct D3D11_MAPPED_SUBRESOURCE { public IntPtr pData; public uint RowPitch; public uint DepthPitch; }

    public struct POINT_ { public int x; public int y; }
    public struct RECT_ { public int left; public int top; public int right; public int bottom; }

    public struct DXGI_OUTDUPL_MOVE_RECT { public POINT_ SourcePoint; public RECT_ DestinationRect; }

    public struct DXGI_OUTDUPL_POINTER_POSITION { public POINT_ Position; public int Visible; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DXGI_OUTPUT_DESC
    {
        /// <summary>
        /// DeviceName is marshaled as a fixed inline array of 32 UTF-16 characters, which keeps
        /// DesktopCoordinates at its native offset.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public RECT_ DesktopCoordinates; public int AttachedToDesktop; public int Rotation; public IntPtr Monitor;
    }

    public struct DXGI_OUTDUPL_FRAME_INFO
    {
        public long LastPresentTime; public long LastMouseUpdateTime; public uint AccumulatedFrames;
        /// <summary>
        /// Only AccumulatedFrames, ProtectedContentMaskedOut and TotalMetadataBufferSize are read
        /// here; the other fields are needed to keep the native size and offsets.
        /// </summary>
        public int RectsCoalesced; public int ProtectedContentMaskedOut; public DXGI_OUTDUPL_POINTER_POSITION PointerPosition;
        public uint TotalMetadataBufferSize; public uint PointerShapeBufferSize;
    }

    public struct D3D11_TEXTURE2D_DESC
    {
        public uint Width; public uint Height; public uint MipLevels; public uint ArraySize; public uint Format;
        public uint SampleCount; public uint SampleQuality; public uint Usage; public uint BindFlags;
        public uint CPUAccessFlags; public uint MiscFlags;
    }
}
