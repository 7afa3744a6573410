// Stand-in for OpenTK 4's IBindingsContext: resolves OpenGL function names for GL.LoadBindings.
namespace OpenTK
{
    public interface IBindingsContext
    {
        nint GetProcAddress(string procName);
    }
}
