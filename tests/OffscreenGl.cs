/*
 * Gives the tests a real GL context without a window. The first Acquire lazily builds one EGL
 * display, pbuffer and context, which are kept for the whole process. Acquire binds them to the
 * calling thread, and disposing the returned object only unbinds them, so every test in turn uses
 * the same context. GL.LoadBindings resolves OpenTK's functions through GetProcAddress, while
 * frames are read back through a separately bound glReadPixels that fills a managed byte array.
 */
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics.OpenGL4;

namespace WpfOpenGLSubwindowing.Tests;

/// <summary>
/// An offscreen OpenGL 4.5 core context from Mesa through EGL's surfaceless platform, with a
/// pbuffer of Size by Size pixels; no X server is needed. Make it current on the test's thread with
/// Acquire and release it by disposing what Acquire returns.
/// </summary>
public sealed class OffscreenGl : IBindingsContext, IDisposable
{
    public const int Size = 64;
    private const string Egl = "libEGL.so.1";
    /// <summary>
    /// Ends every EGL attribute list below.
    /// </summary>
    private const int EGL_NONE = 0x3038;

    [DllImport(Egl)] private static extern nint eglGetPlatformDisplay(int platform, nint nativeDisplay, nint[]? attribs);
    [DllImport(Egl)] private static extern bool eglInitialize(nint display, out int major, out int minor);
    [DllImport(Egl)] private static extern bool eglChooseConfig(nint display, int[] attribs, nint[] configs, int size, out int count);
    [DllImport(Egl)] private static extern nint eglCreatePbufferSurface(nint display, nint config, int[] attribs);
    [DllImport(Egl)] private static extern bool eglBindAPI(int api);
    [DllImport(Egl)] private static extern nint eglCreateContext(nint display, nint config, nint share, int[] attribs);
    [DllImport(Egl)] private static extern bool eglMakeCurrent(nint display, nint draw, nint read, nint context);
    [DllImport(Egl)] private static extern nint eglGetProcAddress(string name);

    private delegate void ReadPixelsProc(int x, int y, int width, int height, int format, int type, byte[] pixels);

    private static readonly Lazy<OffscreenGl> Shared = new(() => new OffscreenGl());
    private readonly nint _display, _surface, _context;
    private readonly ReadPixelsProc _readPixels;

    private OffscreenGl()
    {
        _display = eglGetPlatformDisplay(0x31DD, 0, null); // EGL_PLATFORM_SURFACELESS_MESA
        if (!eglInitialize(_display, out _, out _))
            throw new InvalidOperationException("eglInitialize failed");
        // There is room for only one config, so the first match is used.
        var configs = new nint[1];
        // Pbuffer surface, OpenGL renderable, RGBA8 with a 24-bit depth buffer.
        int[] configAttribs = { 0x3033, 0x1, 0x3040, 0x8, 0x3024, 8, 0x3023, 8, 0x3022, 8, 0x3021, 8, 0x3025, 24, EGL_NONE };
        if (!eglChooseConfig(_display, configAttribs, configs, 1, out int count) || count == 0)
            throw new InvalidOperationException("eglChooseConfig found no config");
        _surface = eglCreatePbufferSurface(_display, configs[0], new[] { 0x3057, Size, 0x3056, Size, EGL_NONE });
        // This must come before eglCreateContext, which creates a context for whichever API is
        // bound at that moment.
        eglBindAPI(0x30A2); // EGL_OPENGL_API
        // Version 4.5, core profile.
        _context = eglCreateContext(_display, configs[0], 0, new[] { 0x3098, 4, 0x30FB, 5, 0x30FD, 0x1, EGL_NONE });
        // EGL returns a zero handle when either call fails.
        if (_surface == 0 || _context == 0)
            throw new InvalidOperationException("EGL could not create the pbuffer or the context");
        MakeCurrent();
        // Runs after MakeCurrent, so OpenTK's functions are loaded while the context is bound.
        GL.LoadBindings(this);
        _readPixels = Marshal.GetDelegateForFunctionPointer<ReadPixelsProc>(GetProcAddress("glReadPixels"));
    }

    /// <summary>
    /// The first call also creates the context; later calls, on this thread or another, rebind the
    /// same one.
    /// </summary>
    public static OffscreenGl Acquire() => Shared.Value.MakeCurrent();

    private OffscreenGl MakeCurrent()
    {
        if (!eglMakeCurrent(_display, _surface, _surface, _context))
            throw new InvalidOperationException("eglMakeCurrent failed");
        return this;
    }

    public nint GetProcAddress(string procName) => eglGetProcAddress(procName);

    /// <summary>The RGBA bytes of every pixel, bottom row first.</summary>
    public byte[] ReadFrame()
    {
        var pixels = new byte[Size * Size * 4];
        _readPixels(0, 0, Size, Size, 0x1908, 0x1401, pixels); // GL_RGBA, GL_UNSIGNED_BYTE
        return pixels;
    }

    public (byte R, byte G, byte B) Pixel(int x, int y)
    {
        // Each query reads the whole frame again.
        byte[] frame = ReadFrame();
        // Four bytes per pixel, rows counted from the bottom: the centre pixel (32, 32) of a
        // 64-pixel frame starts at (32 × 64 + 32) × 4 = 8320.
        int i = (y * Size + x) * 4;
        return (frame[i], frame[i + 1], frame[i + 2]);
    }

    /// <summary>
    /// Unbinds only; the display, surface and context stay alive for the next Acquire.
    /// </summary>
    public void Dispose() => eglMakeCurrent(_display, 0, 0, 0);
}
