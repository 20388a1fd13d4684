/*
 * Finds a running game process by its process name and picks its largest usable window. It
 * captures that window through Windows.Graphics.Capture on a background task and raises
 * FrameCaptured with each frame scaled to NV12 at the requested size. Start launches
 * CaptureLoopAsync, which creates one Direct3D 11 device for the whole run and keeps calling
 * FindStarCitizenWindow and RunWindowSessionAsync until Stop cancels the shared token. Each
 * session pulls the newest frame from a two-buffer pool at the paced rate and hands its texture to
 * GpuNv12Scaler, which uses the video processor and falls back to a CPU converter if that path
 * throws. Target size and rate sit in fields guarded by _sync, so UpdateTarget can change them
 * while a session runs.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using dorvonix.Relay.Protocol;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace dorvonix.Services.Video;

/// <summary>
/// Captures the Star Citizen game window via Windows.Graphics.Capture (WGC) and
/// delivers scaled NV12 frames.
/// </summary>
public sealed class StarCitizenWindowCapture : IDisposable
{
   /// <summary>
   /// Pause between attempts while no window is found, after a failed session, and when a capture
   /// item cannot be created or has no size.
   /// </summary>
   private const int RetryPollMs = 500;

   // Interface IDs requested from the capture interop interfaces.
   private static readonly Guid IidGraphicsCaptureItem =
      new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
   private static readonly Guid IidD3D11Texture2D =
      new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

   /// <summary>
   /// Target output size and rate. RunWindowSessionAsync reads them under _sync once per frame, so
   /// UpdateTarget changes apply from the next frame.
   /// </summary>
   private int _targetWidth;
   private int _targetHeight;
   private int _targetFps;
   /// <summary>
   /// Non-null while a capture loop runs. Start uses it to ignore repeated calls, and Stop swaps it
   /// to null before cancelling.
   /// </summary>
   private CancellationTokenSource? _cts;
   private Task? _loopTask;
   private bool _disposed;

   /// <summary>
   /// Raised on the capture task with a Y plane followed by an interleaved UV plane at half height.
   /// The array is the scaler's reused buffer, so the next frame of the same size overwrites its
   /// contents.
   /// </summary>
   public event Action<byte[], int, int>? FrameCaptured; // nv12, width, height
   public event Action<VideoFeedStatus>? StatusChanged;

   private readonly object _sync = new();
   /// <summary>
   /// Starts at Connecting, so reporting Connecting before any other status raises no event.
   /// </summary>
   private VideoFeedStatus _lastStatus = VideoFeedStatus.Connecting;

   public StarCitizenWindowCapture(int width, int height, int fps)
   {
      _targetWidth = width;
      _targetHeight = height;
      // Clamped to 1–60 so the frame interval in RunWindowSessionAsync never divides by zero.
      // Width and height are stored as given.
      _targetFps = Math.Clamp(fps, 1, 60);
   }

   public void UpdateTarget(int width, int height, int fps)
   {
      lock (_sync)
      {
         _targetWidth = width;
         _targetHeight = height;
         _targetFps = Math.Clamp(fps, 1, 60);
      }
   }

   /// <summary>
   /// Throws once disposed. A second call while a loop is running returns without starting another
   /// one.
   /// </summary>
   public void Start()
   {
      ObjectDisposedException.ThrowIf(_disposed, this);
      if (_cts != null)
         return;
      _cts = new CancellationTokenSource();
      _loopTask = Task.Run(() => CaptureLoopAsync(_cts.Token));
   }

   /// <summary>
   /// Clears _cts first so a later Start can begin a new loop, then cancels and waits up to one
   /// second for the loop task. The token source is disposed whether or not the wait finished.
   /// </summary>
   public void Stop()
   {
      var cts = _cts;
      _cts = null;
      if (cts != null)
      {
         try
         {
            cts.Cancel();
            _loopTask?.Wait(TimeSpan.FromSeconds(1));
         }
         catch
         {
            // cancellation / shutdown races are expected
         }
         finally
         {
            _loopTask = null;
            cts.Dispose();
         }
      }
   }

   /// <summary>
   /// Sets the flag before stopping, so Start throws from then on; repeated calls do nothing.
   /// </summary>
   public void Dispose()
   {
      if (_disposed)
         return;
      _disposed = true;
      Stop();
   }

   /// <summary>
   /// Raises StatusChanged only when the status differs from the previous one, so the per-poll
   /// reports from both loops don't repeat the same event. Both callers run on the capture task.
   /// </summary>
   private void ReportStatus(VideoFeedStatus status)
   {
      if (_lastStatus == status)
         return;
      _lastStatus = status;
      StatusChanged?.Invoke(status);
   }

   /// <summary>
   /// Runs on a thread-pool task until the token is cancelled. BGRA support matches the BGRA
   /// surfaces the frame pool produces, and video support is what the scaler's video processor
   /// needs. An initialisation failure is logged, reported as EncoderError, and ends this loop.
   /// </summary>
   private async Task CaptureLoopAsync(CancellationToken ct)
   {
      ID3D11Device? d3dDevice = null;
      IDXGIDevice? dxgiDevice = null;
      IDirect3DDevice? winrtDevice = null;

      try
      {
         // An empty feature-level array leaves the choice to the runtime's default list.
         d3dDevice = D3D11.D3D11CreateDevice(
            DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            Array.Empty<FeatureLevel>());
         dxgiDevice = d3dDevice.QueryInterface<IDXGIDevice>();
         // Wraps the DXGI device as the WinRT IDirect3DDevice that the capture frame pool takes.
         winrtDevice = CreateWinRtD3DDevice(dxgiDevice);
      }
      catch (Exception ex)
      {
         App.Log("VIDEO CAPTURE INIT", ex);
         // Releases whichever objects were created before the failure, in reverse order of
         // creation.
         winrtDevice?.Dispose();
         dxgiDevice?.Dispose();
         d3dDevice?.Dispose();
         ReportStatus(VideoFeedStatus.EncoderError);
         return;
      }

      // These device objects live for the whole loop and are shared by every window session. Each
      // session's scaler reuses the immediate context.
      using (d3dDevice)
      using (dxgiDevice)
      using (winrtDevice)
      {
         var context = d3dDevice.ImmediateContext;

         while (!ct.IsCancellationRequested)
         {
            // A zero handle means there is no capturable window. The returned Minimized or
            // GameNotRunning status is reported, and the search is retried after RetryPollMs.
            var status = FindStarCitizenWindow(out nint hwnd, out int initialW, out int initialH);
            if (hwnd == nint.Zero)
            {
               ReportStatus(status);
               try
               {
                  await Task.Delay(RetryPollMs, ct).ConfigureAwait(false);
               }
               catch (OperationCanceledException)
               {
                  return;
               }
               continue;
            }

            try
            {
               // Returns normally when the window closes, is minimized or disappears, and the loop
               // then searches again. Any other exception is logged and followed by a pause before
               // the next search.
               await RunWindowSessionAsync(
                  d3dDevice,
                  context,
                  winrtDevice!,
                  hwnd,
                  initialW,
                  initialH,
                  ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
               return;
            }
            catch (Exception ex)
            {
               App.Log("VIDEO CAPTURE SESSION", ex);
               try
               {
                  await Task.Delay(RetryPollMs, ct).ConfigureAwait(false);
               }
               catch (OperationCanceledException)
               {
                  return;
               }
            }
         }
      }
   }

   /// <summary>
   /// Captures one window until it closes, disappears, is minimized, or the token is cancelled. It
   /// paces itself with nextFrameTicks, drains the pool down to the newest frame, and recreates the
   /// pool when the content size changes. Frames are converted by a scaler that belongs to this
   /// session only.
   /// </summary>
   private async Task RunWindowSessionAsync(
      ID3D11Device d3dDevice,
      ID3D11DeviceContext context,
      IDirect3DDevice winrtDevice,
      nint hwnd,
      int initialWidth,
      int initialHeight,
      CancellationToken ct)
   {
      // A null item means creation threw and was logged. It is reported as GameNotRunning and
      // retried after a pause.
      var item = CreateCaptureItemForWindow(hwnd);
      if (item == null)
      {
         ReportStatus(VideoFeedStatus.GameNotRunning);
         await Task.Delay(RetryPollMs, ct).ConfigureAwait(false);
         return;
      }

      bool closed = false;
      // Closed can arrive on another thread. The flag only ends the frame loop at its next check.
      item.Closed += (_, _) => closed = true;

      SizeInt32 currentSize = item.Size;
      // Falls back to the client size found by FindStarCitizenWindow when the item reports no
      // size. If both are zero, the window is treated as minimized.
      if (currentSize.Width <= 0 || currentSize.Height <= 0)
         currentSize = new SizeInt32(initialWidth, initialHeight);

      if (currentSize.Width <= 0 || currentSize.Height <= 0)
      {
         ReportStatus(VideoFeedStatus.Minimized);
         await Task.Delay(RetryPollMs, ct).ConfigureAwait(false);
         return;
      }

      // Free-threaded pool so frames can be pulled from our background task without
      // dispatcher affinity (Direct3D11CaptureFramePool.CreateFreeThreaded).
      // BGRA8 keeps the surface in the format WGC supports directly.
      using var framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
         winrtDevice,
         DirectXPixelFormat.B8G8R8A8UIntNormalized,
         2,
         currentSize);
      using var session = framePool.CreateCaptureSession(item);
      try
      {
         // Only builds 22000 and later get the border turned off; older builds keep the default.
         if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
            session.IsBorderRequired = false;
      }
      catch
      {
         // Not all systems support this — safe to ignore.
      }

      session.StartCapture();

      // Created per session, so a GPU path disabled after an error is tried again in the next
      // session.
      using var gpuScaler = new GpuNv12Scaler(d3dDevice, context);

      // Due time of the next frame. Starting at now means the first frame is taken without
      // waiting.
      long nextFrameTicks = Environment.TickCount64;
      int emptyReads = 0;

      while (!ct.IsCancellationRequested && !closed)
      {
         // Checked every iteration, so a minimized or destroyed window ends the session without
         // waiting for Closed. A destroyed window reports GameNotRunning and a minimized one
         // reports Minimized.
         if (!IsWindow(hwnd) || IsIconic(hwnd))
         {
            ReportStatus(IsWindow(hwnd) ? VideoFeedStatus.Minimized : VideoFeedStatus.GameNotRunning);
            break;
         }

         int targetW, targetH, targetFps;
         lock (_sync)
         {
            targetW = _targetWidth;
            targetH = _targetHeight;
            targetFps = _targetFps;
         }

         // Interval in milliseconds, never below 16: 30 fps gives 1000/30 = 33, 60 fps gives 16,
         // and 1 fps gives 1000. The next due time is set before the frame is processed, so
         // conversion time counts toward the interval.
         int intervalMs = Math.Max(16, 1000 / Math.Max(1, targetFps));
         long now = Environment.TickCount64;
         long sleepMs = nextFrameTicks - now;
         if (sleepMs > 0)
            await Task.Delay((int)sleepMs, ct).ConfigureAwait(false);
         nextFrameTicks = Environment.TickCount64 + intervalMs;

         // Pull the newest frame only; dispose intermediate ones.
         Direct3D11CaptureFrame? frame = null;
         // Each older frame is disposed as soon as a newer one is found, so only the latest is
         // converted and the others go back to the two-buffer pool.
         while (true)
         {
            var next = framePool.TryGetNextFrame();
            if (next == null)
               break;
            frame?.Dispose();
            frame = next;
         }

         if (frame == null)
         {
            emptyReads++;
            // After more than three seconds' worth of empty intervals (over 90 reads at 30 fps),
            // the window is reported as minimized. The loop keeps running, and a later frame
            // resets the count and reports Live again.
            if (emptyReads > targetFps * 3)
               ReportStatus(VideoFeedStatus.Minimized);
            continue;
         }

         emptyReads = 0;

         using (frame)
         {
            var content = frame.ContentSize;
            // A changed content size recreates the pool at the new size. The frame already in hand
            // is still converted, because the scaler reads the dimensions from each texture.
            if (content.Width > 0 && content.Height > 0 &&
                (content.Width != currentSize.Width || content.Height != currentSize.Height))
            {
               currentSize = content;
               framePool.Recreate(
                  winrtDevice,
                  DirectXPixelFormat.B8G8R8A8UIntNormalized,
                  2,
                  currentSize);
            }

            using var surface = frame.Surface;
            using var texture = GetD3DTextureFromSurface(surface);
            // A surface with no Direct3D texture is skipped without a status change.
            if (texture == null)
               continue;

            // Null comes back only for a zero-sized texture, since the CPU path always returns a
            // buffer.
            byte[]? nv12 = gpuScaler.ConvertToNv12(texture, targetW, targetH);
            if (nv12 == null)
               continue;

            ReportStatus(VideoFeedStatus.Live);
            FrameCaptured?.Invoke(nv12, targetW, targetH);
         }
      }
   }

   /// <summary>
   /// First tries each process's main window. A minimized main window returns Minimized at once, a
   /// positive client size returns that window as Live, and a zero client size returns Minimized.
   /// Only when no main window answered does it enumerate every top-level window of those processes
   /// and keep the visible, non-minimized one with the largest client area. Failing that, it
   /// returns Minimized if any such window was minimized, otherwise GameNotRunning; any exception
   /// also yields GameNotRunning.
   /// </summary>
   private static VideoFeedStatus FindStarCitizenWindow(out nint hwnd, out int width, out int height)
   {
      hwnd = IntPtr.Zero;
      width = 0;
      height = 0;

      try
      {
         // Process ids are copied into pids before the finally disposes every Process object,
         // including on the early returns, so the enumeration below needs only the ids.
         Process[] processes = Process.GetProcessesByName("StarCitizen");
         HashSet<uint> pids = new();

         try
         {
            foreach (Process proc in processes)
            {
               if (proc.Id > 0)
                  pids.Add((uint)proc.Id);

               nint main = proc.MainWindowHandle;
               if (main != IntPtr.Zero && IsWindow(main))
               {
                  if (IsIconic(main))
                     return VideoFeedStatus.Minimized;
                  if (GetClientRect(main, out RECT r))
                  {
                     int w = r.Right - r.Left;
                     int h = r.Bottom - r.Top;
                     if (w > 0 && h > 0)
                     {
                        hwnd = main;
                        width = w;
                        height = h;
                        return VideoFeedStatus.Live;
                     }
                     return VideoFeedStatus.Minimized;
                  }
               }
            }
         }
         finally
         {
            foreach (Process proc in processes)
               proc.Dispose();
         }

         if (pids.Count == 0)
            return VideoFeedStatus.GameNotRunning;

         nint bestHwnd = IntPtr.Zero;
         int bestW = 0, bestH = 0;
         long bestArea = 0;

         // When several windows share the SC process (launcher/dialog), keep the largest visible one.
         bool sawMinimized = false;
         // The callback runs synchronously and returns true to keep enumerating, so the captured
         // locals hold the winner when EnumWindows returns. Example: a 1920x1080 window (area
         // 2073600) beats an 800x600 one (480000).
         EnumWindows((h, _) =>
         {
            GetWindowThreadProcessId(h, out uint pid);
            if (!pids.Contains(pid) || !IsWindow(h))
               return true;

            if (IsIconic(h))
            {
               sawMinimized = true;
               return true;
            }
            if (!IsWindowVisible(h))
               return true;
            if (!GetClientRect(h, out RECT r))
               return true;

            int w = r.Right - r.Left;
            int hh = r.Bottom - r.Top;
            if (w <= 0 || hh <= 0)
               return true;

            // Computed in long so that large client sizes cannot overflow int.
            long area = (long)w * hh;
            if (area > bestArea)
            {
               bestArea = area;
               bestHwnd = h;
               bestW = w;
               bestH = hh;
            }

            return true;
         }, IntPtr.Zero);

         if (bestHwnd != IntPtr.Zero)
         {
            hwnd = bestHwnd;
            width = bestW;
            height = bestH;
            return VideoFeedStatus.Live;
         }

         return sawMinimized ? VideoFeedStatus.Minimized : VideoFeedStatus.GameNotRunning;
      }
      catch
      {
         // Process enumeration should not normally throw, but avoid killing the capture thread.
      }

      return VideoFeedStatus.GameNotRunning;
   }

   /// <summary>
   /// A failing HRESULT from the native call is thrown as an exception. The raw pointer's own
   /// reference is released once the projected object has been created from it.
   /// </summary>
   private static IDirect3DDevice? CreateWinRtD3DDevice(IDXGIDevice dxgiDevice)
   {
      nint ptr;
      Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(
         dxgiDevice.NativePointer,
         out ptr));
      try
      {
         return MarshalInterface<IDirect3DDevice>.FromAbi(ptr);
      }
      finally
      {
         Marshal.Release(ptr);
      }
   }

   /// <summary>
   /// Gets the interop interface from the capture item's activation factory and creates an item for
   /// the window handle. Any exception is logged and turned into null.
   /// </summary>
   private static GraphicsCaptureItem? CreateCaptureItemForWindow(nint hwnd)
   {
      try
      {
         var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
         Guid iid = IidGraphicsCaptureItem;
         nint ptr = interop.CreateForWindow(hwnd, ref iid);
         try
         {
            return MarshalInterface<GraphicsCaptureItem>.FromAbi(ptr);
         }
         finally
         {
            Marshal.Release(ptr);
         }
      }
      catch (Exception ex)
      {
         App.Log("VIDEO CAPTURE INTEROP", ex);
         return null;
      }
   }

   /// <summary>
   /// Reaches the native texture behind the WinRT surface. The returned ID3D11Texture2D takes the
   /// pointer, and the caller's using disposes it.
   /// </summary>
   private static ID3D11Texture2D? GetD3DTextureFromSurface(IDirect3DSurface surface)
   {
      var dxgi = surface.As<IDirect3DDxgiInterfaceAccess>();
      Guid iid = IidD3D11Texture2D;
      nint ptr = dxgi.GetInterface(ref iid);
      return ptr != IntPtr.Zero ? new ID3D11Texture2D(ptr) : null;
   }

   // ── GPU NV12 scaler (VideoProcessor with CPU fallback) ──

   private sealed class GpuNv12Scaler : IDisposable
   {
      private readonly ID3D11Device _device;
      private readonly ID3D11DeviceContext _context;
      /// <summary>
      /// Queried from the caller's device and context. If either is null, every frame goes to the
      /// CPU path.
      /// </summary>
      private readonly ID3D11VideoDevice? _videoDevice;
      private readonly ID3D11VideoContext? _videoContext;
      /// <summary>
      /// GPU-path objects. EnsureVideoResources rebuilds them whenever the input or output size
      /// changes, and ReleaseVideoResources releases them together.
      /// </summary>
      private ID3D11VideoProcessorEnumerator? _enumerator;
      private ID3D11VideoProcessor? _processor;
      private ID3D11Texture2D? _nv12Gpu;
      private ID3D11Texture2D? _nv12Staging;
      private ID3D11VideoProcessorOutputView? _outputView;
      private ID3D11Texture2D? _bgraStaging;
      /// <summary>
      /// Output buffer shared by both paths and reused while the output size stays the same.
      /// </summary>
      private byte[]? _nv12Buffer;
      /// <summary>
      /// Last sizes seen. Both paths share _inW and _inH, and the CPU path also checks _bgraStaging
      /// for null, so a size recorded by the GPU path alone cannot skip creating its staging
      /// texture.
      /// </summary>
      private int _inW, _inH, _outW, _outH;
      /// <summary>
      /// Set after the first GPU exception. From then on this instance converts on the CPU only.
      /// </summary>
      private bool _videoFailed;

      public GpuNv12Scaler(ID3D11Device device, ID3D11DeviceContext context)
      {
         _device = device;
         _context = context;
         _videoDevice = device.QueryInterfaceOrNull<ID3D11VideoDevice>();
         _videoContext = context.QueryInterfaceOrNull<ID3D11VideoContext>();
      }

      /// <summary>
      /// Tries the video processor first. A null from ConvertGpu sends only that frame to the CPU,
      /// while an exception disables the GPU path and releases its objects.
      /// </summary>
      public byte[]? ConvertToNv12(ID3D11Texture2D source, int outW, int outH)
      {
         var desc = source.Description;
         int inW = (int)desc.Width;
         int inH = (int)desc.Height;
         if (inW <= 0 || inH <= 0)
            return null;

         if (!_videoFailed && _videoDevice != null && _videoContext != null)
         {
            try
            {
               byte[]? gpuResult = ConvertGpu(source, inW, inH, outW, outH);
               if (gpuResult != null)
                  return gpuResult;
            }
            catch (Exception ex)
            {
               App.Log("VIDEO GPU SCALER FALLBACK", ex);
               _videoFailed = true;
               ReleaseVideoResources();
            }
         }

         return ConvertCpuFallback(source, inW, inH, outW, outH);
      }

      /// <summary>
      /// Scales and converts the BGRA source into the NV12 render target in one VideoProcessorBlt,
      /// copies it to a staging texture, and reads it back. The source rectangle is the whole input
      /// and the destination the whole output, so the image is stretched to the output size.
      /// </summary>
      private unsafe byte[]? ConvertGpu(ID3D11Texture2D source, int inW, int inH, int outW, int outH)
      {
         EnsureVideoResources(inW, inH, outW, outH);
         if (_enumerator == null || _processor == null || _videoContext == null ||
             _videoDevice == null || _nv12Gpu == null || _nv12Staging == null ||
             _outputView == null)
            return null;

         var inputView = _videoDevice.CreateVideoProcessorInputView(
            source,
            _enumerator,
            new VideoProcessorInputViewDescription
            {
               ViewDimension = VideoProcessorInputViewDimension.Texture2D
            });
         try
         {
            var stream = new VideoProcessorStream
            {
               Enable = true,
               InputSurface = inputView
            };

            _videoContext.VideoProcessorSetStreamSourceRect(_processor, 0, true,
               new RawRect(0, 0, inW, inH));
            _videoContext.VideoProcessorSetStreamDestRect(_processor, 0, true,
               new RawRect(0, 0, outW, outH));
            _videoContext.VideoProcessorSetOutputTargetRect(_processor, true,
               new RawRect(0, 0, outW, outH));

            _videoContext.VideoProcessorBlt(_processor, _outputView, 0, [stream]);
            // Default-usage textures cannot be mapped for reading, so the result goes through the
            // staging copy.
            _context.CopyResource(_nv12Staging, _nv12Gpu);

            var mapped = _context.Map(_nv12Staging, 0, MapMode.Read);
            try
            {
               // For 1280x720 the Y plane is 921600 bytes and the UV plane 460800, 1382400 in
               // total.
               int yPlaneSize = outW * outH;
               int uvPlaneSize = yPlaneSize / 2;
               int totalBytes = yPlaneSize + uvPlaneSize;

               if (_nv12Buffer == null || _nv12Buffer.Length != totalBytes)
                  _nv12Buffer = new byte[totalBytes];

               byte[] result = _nv12Buffer;
               int pitch = (int)mapped.RowPitch;
               byte* src = (byte*)mapped.DataPointer;

               // Rows are copied one at a time because RowPitch can exceed the width. Only outW
               // bytes of each row are kept.
               for (int y = 0; y < outH; y++)
                  Marshal.Copy((nint)(src + y * pitch), result, y * outW, outW);

               // The UV rows are read from offset outH * pitch with the same pitch. There are outH
               // / 2 of them, each holding outW bytes of U,V pairs.
               byte* uvSrc = src + outH * pitch;
               int uvRows = outH / 2;
               for (int y = 0; y < uvRows; y++)
                  Marshal.Copy((nint)(uvSrc + y * pitch), result, yPlaneSize + y * outW, outW);

               return result;
            }
            finally
            {
               _context.Unmap(_nv12Staging, 0);
            }
         }
         finally
         {
            inputView.Dispose();
         }
      }

      /// <summary>
      /// Copies the source into a CPU-readable BGRA staging texture, which is recreated when the
      /// input size changes, and converts it on the CPU. Each output pixel averages four source
      /// samples and gets a luma byte. Each even row and even column also writes one U,V pair for
      /// its 2x2 block.
      /// </summary>
      private unsafe byte[]? ConvertCpuFallback(ID3D11Texture2D source, int inW, int inH, int outW, int outH)
      {
         if (_bgraStaging == null || _inW != inW || _inH != inH)
         {
            _bgraStaging?.Dispose();
            _inW = inW;
            _inH = inH;
            _bgraStaging = _device.CreateTexture2D(new Texture2DDescription
            {
               Width = (uint)inW,
               Height = (uint)inH,
               MipLevels = 1,
               ArraySize = 1,
               Format = Format.B8G8R8A8_UNorm,
               SampleDescription = new SampleDescription(1, 0),
               Usage = ResourceUsage.Staging,
               CPUAccessFlags = CpuAccessFlags.Read
            });
         }

         _context.CopyResource(_bgraStaging, source);
         var mapped = _context.Map(_bgraStaging, 0, MapMode.Read);
         try
         {
            int yPlaneSize = outW * outH;
            int uvPlaneSize = yPlaneSize / 2;
            int totalBytes = yPlaneSize + uvPlaneSize;

            if (_nv12Buffer == null || _nv12Buffer.Length != totalBytes)
               _nv12Buffer = new byte[totalBytes];

            byte[] result = _nv12Buffer;
            int pitch = (int)mapped.RowPitch;
            byte* src = (byte*)mapped.DataPointer;

            // 2x2 box-filter downscale to outW x outH in BGRA input space.
            for (int y = 0; y < outH; y++)
            {
               // Source span for output row y. With inH 1080 and outH 720, row 1 maps to source
               // rows 1 and 3, and row 719 to rows 1078 and 1079 because the upper bound is
               // clamped to the last row.
               int srcY0 = (y * inH) / outH;
               int srcY1 = Math.Min(((y + 1) * inH) / outH, inH - 1);
               int dstYOff = y * outW;
               int uvOff = yPlaneSize + (y >> 1) * outW;
               // Chroma is written only from even rows, and row y shares UV row y >> 1 with its
               // neighbour.
               bool chromaRow = (y & 1) == 0;

               for (int x = 0; x < outW; x++)
               {
                  int srcX0 = (x * inW) / outW;
                  int srcX1 = Math.Min(((x + 1) * inW) / outW, inW - 1);

                  // Sums the four corner samples of the span rather than every pixel inside it,
                  // and the >> 2 below divides by four. In BGRA order blue is at offset 0, green
                  // at 1 and red at 2.
                  int bSum = Sample(src, pitch, srcX0, srcY0) + Sample(src, pitch, srcX1, srcY0) +
                             Sample(src, pitch, srcX0, srcY1) + Sample(src, pitch, srcX1, srcY1);
                  int gSum = Sample(src, pitch, srcX0, srcY0, 1) + Sample(src, pitch, srcX1, srcY0, 1) +
                             Sample(src, pitch, srcX0, srcY1, 1) + Sample(src, pitch, srcX1, srcY1, 1);
                  int rSum = Sample(src, pitch, srcX0, srcY0, 2) + Sample(src, pitch, srcX1, srcY0, 2) +
                             Sample(src, pitch, srcX0, srcY1, 2) + Sample(src, pitch, srcX1, srcY1, 2);
                  int bA = bSum >> 2, gA = gSum >> 2, rA = rSum >> 2;

                  // Integer BT.601 studio-range luma. White (255,255,255) gives (220 * 255 + 128)
                  // >> 8 = 219, plus 16 = 235, and black gives 16.
                  int yv = ((66 * rA + 129 * gA + 25 * bA + 128) >> 8) + 16;
                  result[dstYOff + x] = (byte)Math.Clamp(yv, 16, 235);

                  if (chromaRow && (x & 1) == 0)
                  {
                     // For grey input the weights cancel: white gives (0 + 128) >> 8 = 0, plus 128
                     // = 128. U goes in the even column and V in the byte after it, as NV12
                     // interleaves them.
                     int u = ((-38 * rA - 74 * gA + 112 * bA + 128) >> 8) + 128;
                     int v = ((112 * rA - 94 * gA - 18 * bA + 128) >> 8) + 128;
                     result[uvOff + x] = (byte)Math.Clamp(u, 16, 240);
                     result[uvOff + x + 1] = (byte)Math.Clamp(v, 16, 240);
                  }
               }
            }

            return result;
         }
         finally
         {
            _context.Unmap(_bgraStaging, 0);
         }
      }

      /// <summary>
      /// Each pixel is four bytes and rows are pitch bytes apart. Callers must keep x and y inside
      /// the mapped image, because nothing here checks them.
      /// </summary>
      private static unsafe byte Sample(byte* src, int pitch, int x, int y, int channelOffset = 0)
      {
         return src[y * pitch + x * 4 + channelOffset];
      }

      /// <summary>
      /// Returns early when every GPU object exists for the same sizes. Otherwise it releases them
      /// and builds the enumerator, processor, NV12 render target, matching staging texture and
      /// output view. A throw from any creation reaches ConvertToNv12's catch, which disables the
      /// GPU path.
      /// </summary>
      private void EnsureVideoResources(int inW, int inH, int outW, int outH)
      {
         if (_enumerator != null && _processor != null &&
             _nv12Gpu != null && _nv12Staging != null && _outputView != null &&
             _inW == inW && _inH == inH && _outW == outW && _outH == outH)
            return;

         ReleaseVideoResources();
         _inW = inW;
         _inH = inH;
         _outW = outW;
         _outH = outH;

         // These frame rates are fixed values, independent of the target rate set through
         // UpdateTarget.
         _enumerator = _videoDevice!.CreateVideoProcessorEnumerator(new VideoProcessorContentDescription
         {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational(60, 1),
            InputWidth = (uint)inW,
            InputHeight = (uint)inH,
            OutputFrameRate = new Rational(30, 1),
            OutputWidth = (uint)outW,
            OutputHeight = (uint)outH,
            Usage = VideoUsage.PlaybackNormal
         });

         _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);

         _nv12Gpu = _device.CreateTexture2D(new Texture2DDescription
         {
            Width = (uint)outW,
            Height = (uint)outH,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget
         });

         _nv12Staging = _device.CreateTexture2D(new Texture2DDescription
         {
            Width = (uint)outW,
            Height = (uint)outH,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read
         });

         _outputView = _videoDevice.CreateVideoProcessorOutputView(
            _nv12Gpu,
            _enumerator,
            new VideoProcessorOutputViewDescription
            {
               ViewDimension = VideoProcessorOutputViewDimension.Texture2D
            });
      }

      /// <summary>
      /// Disposes in reverse order of creation and nulls each field so the next
      /// EnsureVideoResources call rebuilds everything.
      /// </summary>
      private void ReleaseVideoResources()
      {
         _outputView?.Dispose();
         _outputView = null;
         _nv12Staging?.Dispose();
         _nv12Staging = null;
         _nv12Gpu?.Dispose();
         _nv12Gpu = null;
         _processor?.Dispose();
         _processor = null;
         _enumerator?.Dispose();
         _enumerator = null;
      }

      /// <summary>
      /// Disposes only what this class created or queried. The device and immediate context passed
      /// in belong to the capture loop.
      /// </summary>
      public void Dispose()
      {
         ReleaseVideoResources();
         _bgraStaging?.Dispose();
         _bgraStaging = null;
         _videoContext?.Dispose();
         _videoDevice?.Dispose();
      }
   }

   // ── user32 / Direct3D interop ──

   private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

   /// <summary>
   /// Wraps a DXGI device pointer as a WinRT Direct3D device and returns an HRESULT.
   /// </summary>
   [DllImport("d3d11.dll")]
   private static extern int CreateDirect3D11DeviceFromDXGIDevice(
      nint dxgiDevice,
      out nint graphicsDevice);

   /// <summary>
   /// Gives access to the native DXGI or Direct3D object behind a WinRT Direct3D surface.
   /// </summary>
   [ComImport]
   [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
   [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   private interface IDirect3DDxgiInterfaceAccess
   {
      nint GetInterface([In] ref Guid iid);
   }

   /// <summary>
   /// Methods are declared in the native vtable order, which must not change.
   /// </summary>
   [ComImport]
   [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
   [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   private interface IGraphicsCaptureItemInterop
   {
      nint CreateForWindow([In] nint window, [In] ref Guid iid);
      nint CreateForMonitor([In] nint monitor, [In] ref Guid iid);
   }

   /// <summary>
   /// Matches the Win32 RECT layout. GetClientRect fills it in client coordinates, so Left and Top
   /// are zero and Right and Bottom give the size.
   /// </summary>
   [StructLayout(LayoutKind.Sequential)]
   private struct RECT
   {
      public int Left;
      public int Top;
      public int Right;
      public int Bottom;
   }

   [DllImport("user32.dll")]
   private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

   [DllImport("user32.dll")]
   private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

   [DllImport("user32.dll")]
   private static extern bool IsWindowVisible(nint hwnd);

   [DllImport("user32.dll")]
   private static extern bool IsWindow(nint hwnd);

   [DllImport("user32.dll")]
   private static extern bool IsIconic(nint hwnd);

   [DllImport("user32.dll")]
   private static extern bool GetClientRect(nint hwnd, out RECT lpRect);
}
