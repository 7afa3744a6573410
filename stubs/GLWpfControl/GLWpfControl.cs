// Stand-in for OpenTK's GLWpfControl, which the package registry here does not serve. The real
// control is a renderer (an OpenGL context shown in WPF through DirectX) and is not rebuilt: this
// one shows nothing. Start makes an OpenGL context on a hidden window through the library's Wgl and
// loads the GL bindings in it; each WPF frame it makes that context current, raises Render and
// releases it. It paints its area transparent so that mouse input reaches it. Windows only.
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using OpenTK.Graphics.OpenGL4;
using WpfOpenGLSubwindowingClasses.Interop;

namespace OpenTK.Wpf
{
    public class GLWpfControlSettings
    {
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public int Samples { get; set; }
    }

    public class GLWpfControl : FrameworkElement
    {
        private readonly Stopwatch _sinceLastFrame = new Stopwatch();
        private nint _hdc;
        private nint _hglrc;

        /// <summary>Raised each frame once started, with the time since the last frame.</summary>
        public event Action<TimeSpan>? Render;

        public bool RenderContinuously { get; set; } = true;

        public void Start(GLWpfControlSettings settings)
        {
            // A top-level window without WS_VISIBLE: it only carries the pixel format for the context.
            nint hwnd = Wgl.CreateWindowEx(0, "STATIC", "", 0, 0, 0, 1, 1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            _hdc = Wgl.GetDC(hwnd);
            if (_hdc == IntPtr.Zero || !Wgl.ApplyDefaultPixelFormat(_hdc, 24, 24, 8))
                throw new InvalidOperationException("GetDC or SetPixelFormat failed.");

            _hglrc = Wgl.CreateBestContext(_hdc, IntPtr.Zero, debug: false, singleBufferedRequested: false);
            if (_hglrc == IntPtr.Zero)
                throw new InvalidOperationException("wglCreateContext/CreateBestContext failed.");

            Wgl.wglMakeCurrent(_hdc, _hglrc);
            GL.LoadBindings(new WglBindingsContext());
            Wgl.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);

            _sinceLastFrame.Restart();
            CompositionTarget.Rendering += OnRendering;
        }

        private void OnRendering(object? sender, EventArgs e)
        {
            if (!RenderContinuously)
                return;
            TimeSpan delta = _sinceLastFrame.Elapsed;
            _sinceLastFrame.Restart();
            Wgl.wglMakeCurrent(_hdc, _hglrc);
            Render?.Invoke(delta);
            Wgl.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        }
    }
}
