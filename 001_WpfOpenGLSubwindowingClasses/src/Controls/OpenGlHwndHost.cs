using OpenTK.Graphics.OpenGL4;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using WpfOpenGLSubwindowingClasses.Interop;
using WpfOpenGLSubwindowingClasses.Renderer;

namespace WpfOpenGLSubwindowingClasses.Controls;

/// <summary>
/// Hosts a Win32 child window with its own WGL context inside WPF. It renders Instance on every WPF
/// composition frame on the UI thread.
/// </summary>
public class OpenGlHwndHost : HwndHost
{
    public static readonly DependencyProperty InstanceProperty = DependencyProperty.Register("Instance", typeof(OpenGLInstance), typeof(OpenGlHwndHost), new PropertyMetadata(null, OnInstanceChanged));
    public static readonly DependencyProperty ShareResourcesWithFirstProperty = DependencyProperty.Register("ShareResourcesWithFirst", typeof(bool), typeof(OpenGlHwndHost), new PropertyMetadata(true));
    private static nint s_sharedMasterCtx = IntPtr.Zero;

    private nint _hwnd;
    private nint _hdc;
    private nint _hglrc;
    private bool _initializedBindings;

    // Win32
    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;

    // DPI
    private double _dpiX = 1.0;
    private double _dpiY = 1.0;

    public OpenGlHwndHost()
    {
    }

    public OpenGLInstance Instance
    {
        get => (OpenGLInstance)GetValue(InstanceProperty);
        set => SetValue(InstanceProperty, value);
    }

    public bool ShareResourcesWithFirst
    {
        get => (bool)GetValue(ShareResourcesWithFirstProperty);
        set => SetValue(ShareResourcesWithFirstProperty, value);
    }

    public bool DebugContext { get; set; } = false;

    public OpenGlHwndHost(OpenGLInstance instance)
    {
        Instance = instance ?? throw new ArgumentNullException(nameof(instance));
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // DPI is read once from the main window and used by GetPixelSize for every later resize.
        DpiScale dpi = VisualTreeHelper.GetDpi(Application.Current.MainWindow);
        _dpiX = dpi.DpiScaleX;
        _dpiY = dpi.DpiScaleY;

        // The 1x1 size is only initial; HwndHost positions and sizes the child window during
        // layout.
        _hwnd = Wgl.CreateWindowEx(
            0,
            "STATIC",
            "",
            WS_CHILD | WS_VISIBLE,
            0,
            0,
            1,
            1,
            hwndParent.Handle,
            IntPtr.Zero,
            IntPtr.Zero,
            IntPtr.Zero
        );

        _hdc = Wgl.GetDC(_hwnd);
        if (_hdc == IntPtr.Zero)
            throw new InvalidOperationException("GetDC failed.");

        // The pixel format must be set before a context is created, and a DC's pixel format can be
        // set only once.
        if (!Wgl.ApplyDefaultPixelFormat(_hdc, 24, 24, 8))
            throw new InvalidOperationException("SetPixelFormat failed.");

        // Create context with optional sharing.
        // - Debug flag is independent of sharing; request debug if host instance wants it.
        // - Sharing: pass master hglrc if available and ShareResourcesWithFirst == true; otherwise Zero.
        nint shareHglrc = (ShareResourcesWithFirst && s_sharedMasterCtx != IntPtr.Zero) ? s_sharedMasterCtx : IntPtr.Zero;

        _hglrc = Wgl.CreateBestContext(_hdc, shareHglrc, DebugContext, singleBufferedRequested: true);

        if (_hglrc == IntPtr.Zero)
            throw new InvalidOperationException("wglCreateContext/CreateBestContext failed.");

        // If this is the first context created and sharing is enabled by host, set as master
        if (s_sharedMasterCtx == IntPtr.Zero && ShareResourcesWithFirst)
            s_sharedMasterCtx = _hglrc;

        // Make current on this host so the bindings can be loaded.
        Wgl.wglMakeCurrent(_hdc, _hglrc);

        // Loading bindings requires a current context, hence after wglMakeCurrent.
        if (!_initializedBindings)
        {
            GL.LoadBindings(new WglBindingsContext());
            _initializedBindings = true;
        }

        // Apply initial size
        (int pw, int ph) = GetPixelSize();
        // Goes through the GL queue, so the size takes effect at the next Render.
        InstanceResize(pw, ph);

        // Subscribe to render loop to drive rendering on the window's thread
        CompositionTarget.Rendering += OnRendering;

        return new HandleRef(this, _hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        CompositionTarget.Rendering -= OnRendering;

        // The context is released before it is deleted, and the DC is released before its window
        // is destroyed.
        Wgl.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
        if (_hglrc != IntPtr.Zero)
        {
            Wgl.wglDeleteContext(_hglrc);
            // A later host then becomes the master instead of sharing with a deleted context.
            if (s_sharedMasterCtx == _hglrc)
                s_sharedMasterCtx = IntPtr.Zero;
            _hglrc = IntPtr.Zero;
        }

        if (_hdc != IntPtr.Zero)
        {
            Wgl.ReleaseDC(_hwnd, _hdc);
            _hdc = IntPtr.Zero;
        }

        if (hwnd.Handle != IntPtr.Zero)
            Wgl.DestroyWindow(hwnd.Handle);

        // Exceptions from disposing the instance are ignored so window teardown always completes.
        try { Instance?.Dispose(); } catch { }
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // Resize the viewport on the next render
        (int pw, int ph) = GetPixelSize();
        InstanceResize(pw, ph);
    }

    /// <summary>
    /// Make current, render, swap, then release. This lets several hosts on the same UI thread each
    /// draw with their own context.
    /// </summary>
    private void OnRendering(object sender, EventArgs e)
    {
        // Called on UI thread via composition loop; ensure HWND is current and render.
        if (_hdc == IntPtr.Zero || _hglrc == IntPtr.Zero || Instance == null)
            return;

        // Make current (safe to call repeatedly)
        Wgl.wglMakeCurrent(_hdc, _hglrc);

        // Render a frame
        Instance.Render();

        // Present
        Wgl.SwapBuffers(_hdc);

        // Unbind to avoid cross-context issues between repaints:
        Wgl.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
        // Some implementations prefer keeping it current; unbinding is safest for multi-context hosts.
    }

    /// <summary>
    /// 300 logical units at 1.5 scale give 450 pixels. The minimum of 1 avoids a zero-sized
    /// viewport.
    /// </summary>
    private (int width, int height) GetPixelSize()
    {
        // Convert logical size to device pixels using captured DPI
        int w = (int)Math.Max(1, Math.Round(ActualWidth * _dpiX));
        int h = (int)Math.Max(1, Math.Round(ActualHeight * _dpiY));
        return (w, h);
    }

    /// <summary>
    /// A null Instance throws inside the try and is ignored, so that size is dropped.
    /// </summary>
    private void InstanceResize(int pixelWidth, int pixelHeight)
    {
        try
        {
            // Resize happens on GL thread; enqueue to be processed at next Render draw call
            Instance.EnqueueOnGlThread(() => Instance.Resize(pixelWidth, pixelHeight));
        }
        catch
        {
        }
    }

    private static void OnInstanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var host = (OpenGlHwndHost)d;

        // Before BuildWindowCore there is no window. The resize is sent there instead.
        if (host._hwnd != IntPtr.Zero && host.Instance != null)
        {
            (int pw, int ph) = host.GetPixelSize();
            host.InstanceResize(pw, ph);
        }
    }

    public IntPtr Hwnd => _hwnd;
    public IntPtr Hglrc => _hglrc;
}
