// Stand-in for OpenTK's GLWpfControl, which the package registry here does not serve. The real
// control is a renderer (an OpenGL context shown in WPF through DirectX) and is not rebuilt: this
// one makes no context and shows nothing. It raises Render once per WPF frame after Start, and
// paints its area transparent so that mouse input reaches it.
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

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

        /// <summary>Raised each frame once started, with the time since the last frame.</summary>
        public event Action<TimeSpan>? Render;

        public bool RenderContinuously { get; set; } = true;

        public void Start(GLWpfControlSettings settings)
        {
            _sinceLastFrame.Restart();
            CompositionTarget.Rendering += OnRendering;
        }

        private void OnRendering(object? sender, EventArgs e)
        {
            if (!RenderContinuously)
                return;
            TimeSpan delta = _sinceLastFrame.Elapsed;
            _sinceLastFrame.Restart();
            Render?.Invoke(delta);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        }
    }
}
