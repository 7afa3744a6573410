using System;
using System.Runtime.InteropServices;

namespace WpfOpenGLSubwindowingClasses.Interop;

/// <summary>
/// The Win32 and WGL calls OpenGlHwndHost and the GLWpfControl stand-in make for their windows and
/// contexts. Windows only.
/// </summary>
public static class Wgl
{
    private const uint PFD_DOUBLEBUFFER = 0x1;
    private const uint PFD_DRAW_TO_WINDOW = 0x4;
    private const uint PFD_SUPPORT_OPENGL = 0x20;
    private const byte PFD_TYPE_RGBA = 0;

    private const int WGL_CONTEXT_MAJOR_VERSION_ARB = 0x2091;
    private const int WGL_CONTEXT_MINOR_VERSION_ARB = 0x2092;
    private const int WGL_CONTEXT_FLAGS_ARB = 0x2094;
    private const int WGL_CONTEXT_PROFILE_MASK_ARB = 0x9126;
    private const int WGL_CONTEXT_DEBUG_BIT_ARB = 0x1;
    private const int WGL_CONTEXT_CORE_PROFILE_BIT_ARB = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct PIXELFORMATDESCRIPTOR
    {
        public ushort nSize, nVersion;
        public uint dwFlags;
        public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift;
        public byte cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits;
        public byte cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
        public uint dwLayerMask, dwVisibleMask, dwDamageMask;
    }

    private delegate nint CreateContextAttribsARB(nint hdc, nint shareHglrc, int[] attribList);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(nint hwnd);

    [DllImport("gdi32.dll")]
    public static extern bool SwapBuffers(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern int ChoosePixelFormat(nint hdc, ref PIXELFORMATDESCRIPTOR pfd);

    [DllImport("gdi32.dll")]
    private static extern bool SetPixelFormat(nint hdc, int format, ref PIXELFORMATDESCRIPTOR pfd);

    [DllImport("opengl32.dll")]
    private static extern nint wglCreateContext(nint hdc);

    [DllImport("opengl32.dll")]
    public static extern bool wglMakeCurrent(nint hdc, nint hglrc);

    [DllImport("opengl32.dll")]
    public static extern bool wglDeleteContext(nint hglrc);

    [DllImport("opengl32.dll")]
    private static extern bool wglShareLists(nint hglrc1, nint hglrc2);

    [DllImport("opengl32.dll", CharSet = CharSet.Ansi)]
    internal static extern nint wglGetProcAddress(string name);

    /// <summary>
    /// Chooses and sets a double-buffered RGBA OpenGL pixel format with the given bits. A DC takes a
    /// pixel format only once.
    /// </summary>
    public static bool ApplyDefaultPixelFormat(nint hdc, int colorBits, int depthBits, int stencilBits)
    {
        var pfd = new PIXELFORMATDESCRIPTOR
        {
            nSize = (ushort)Marshal.SizeOf<PIXELFORMATDESCRIPTOR>(),
            nVersion = 1,
            dwFlags = PFD_DRAW_TO_WINDOW | PFD_SUPPORT_OPENGL | PFD_DOUBLEBUFFER,
            iPixelType = PFD_TYPE_RGBA,
            cColorBits = (byte)colorBits,
            cAlphaBits = 8,
            cDepthBits = (byte)depthBits,
            cStencilBits = (byte)stencilBits
        };

        int format = ChoosePixelFormat(hdc, ref pfd);
        return format != 0 && SetPixelFormat(hdc, format, ref pfd);
    }

    /// <summary>
    /// Makes the newest core context that wglCreateContextAttribsARB gives, sharing lists with
    /// shareHglrc when it is not zero. Without that extension a wglCreateContext context is kept and
    /// shared through wglShareLists. Single or double buffering comes from the pixel format already
    /// set on hdc, so singleBufferedRequested can't change it here. Leaves no context current.
    /// </summary>
    public static nint CreateBestContext(nint hdc, nint shareHglrc, bool debug, bool singleBufferedRequested)
    {
        // The extension can only be looked up with a context current.
        nint legacy = wglCreateContext(hdc);
        if (legacy == IntPtr.Zero)
            return IntPtr.Zero;
        wglMakeCurrent(hdc, legacy);

        nint context = IntPtr.Zero;
        nint proc = wglGetProcAddress("wglCreateContextAttribsARB");
        if (proc != IntPtr.Zero)
        {
            var create = Marshal.GetDelegateForFunctionPointer<CreateContextAttribsARB>(proc);
            (int major, int minor)[] versions = { (4, 6), (4, 5), (4, 4), (4, 3), (4, 2), (4, 1), (4, 0), (3, 3), (3, 2) };
            foreach (var (major, minor) in versions)
            {
                int[] attribs =
                {
                    WGL_CONTEXT_MAJOR_VERSION_ARB, major,
                    WGL_CONTEXT_MINOR_VERSION_ARB, minor,
                    WGL_CONTEXT_PROFILE_MASK_ARB, WGL_CONTEXT_CORE_PROFILE_BIT_ARB,
                    WGL_CONTEXT_FLAGS_ARB, debug ? WGL_CONTEXT_DEBUG_BIT_ARB : 0,
                    0
                };
                context = create(hdc, shareHglrc, attribs);
                if (context != IntPtr.Zero)
                    break;
            }
        }

        wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
        if (context != IntPtr.Zero)
        {
            wglDeleteContext(legacy);
            return context;
        }

        if (shareHglrc != IntPtr.Zero)
            wglShareLists(shareHglrc, legacy);
        return legacy;
    }
}
