using System.Runtime.InteropServices;
using OpenTK;

namespace WpfOpenGLSubwindowingClasses.Interop;

/// <summary>
/// Resolves OpenGL functions for GL.LoadBindings in the current WGL context. Windows only.
/// </summary>
public class WglBindingsContext : IBindingsContext
{
    private static readonly nint s_openGl32 = NativeLibrary.Load("opengl32.dll");

    public nint GetProcAddress(string procName)
    {
        nint address = Wgl.wglGetProcAddress(procName);

        // wglGetProcAddress gives nothing (0, or 1, 2, 3 or -1 on some drivers) for the OpenGL 1.1
        // functions, which opengl32.dll exports itself.
        if (address is 0 or 1 or 2 or 3 or -1)
            NativeLibrary.TryGetExport(s_openGl32, procName, out address);
        return address;
    }
}
