/*
 * Builds and draws three colored axis lines from one interleaved vertex buffer. Create uploads the
 * geometry and records its attribute layout in a vertex array. Draw binds that array with a
 * shader's view, proj and model matrices. Dispose frees both GL objects. Create must run with a GL
 * context current, and until it does, Draw does nothing.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using WpfOpenGLSubwindowingClasses.Shader;

namespace WpfOpenGLSubwindowingClasses.ModelHandling;

public sealed class AxisLines : IDisposable
{
    private int _vao, _vbo;
    private int _count;

    public void Create(float length = 1f)
    {
        float a = length;

        // Each vertex is six floats, position then RGB: X is red toward +a, Y is green toward +a,
        // and Z is blue toward -a, so a length of 5 puts each end 5 units from the origin.
        float[] data = {
            // pos      color
             0f,0f,0f,  1f,0f,0f,
             a, 0f,0f,  1f,0f,0f,

             0f,0f,0f,  0f,1f,0f,
             0f,a, 0f, 0f,1f,0f,

             0f,0f,0f,  0f,0f,1f,
             0f,0f,-a, 0f,0f,1f,
        };

        // 36 floats / 6 per vertex = 6 vertices, drawn as 3 line pairs.
        _count = data.Length / 6;

        _vao = GL.GenVertexArray();
        _vbo = GL.GenBuffer();

        GL.BindVertexArray(_vao);

        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        GL.BufferData(BufferTarget.ArrayBuffer, data.Length * sizeof(float), data, BufferUsageHint.StaticDraw);

        int stride = 6 * sizeof(float);

        // position layout(location = 0)
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, 0);

        // color layout(location = 1)
        GL.EnableVertexAttribArray(1);
        // Color starts after the three position floats, a 12-byte offset inside the 24-byte
        // stride.
        GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, stride, 3 * sizeof(float));

        GL.BindVertexArray(0);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
    }

    public void Draw(Shader.Shader shader, Matrix4 view, Matrix4 proj, Matrix4 model, float lineWidth = 2f, bool depthTest = true)
    {
        if (_vao == 0)
            return;

        // Optionally draw without depth test so the axes stay visible
        if (!depthTest)
            GL.Disable(EnableCap.DepthTest);

        GL.LineWidth(lineWidth);

        shader.Use();
        shader.SetMatrix4("view", view);
        shader.SetMatrix4("proj", proj);
        shader.SetMatrix4("model", model);

        GL.BindVertexArray(_vao);
        GL.DrawArrays(PrimitiveType.Lines, 0, _count);
        GL.BindVertexArray(0);

        // Depth testing is switched back on, not restored to its earlier state, which matches the
        // enabled state set by OpenGLInstance.Initialize.
        if (!depthTest)
            GL.Enable(EnableCap.DepthTest);

        GL.LineWidth(1f);
    }

    public void Dispose()
    {
        if (_vbo != 0) GL.DeleteBuffer(_vbo);
        if (_vao != 0) GL.DeleteVertexArray(_vao);
        // Zeroed handles turn Draw into a no-op and make a repeated Dispose delete nothing.
        _vbo = _vao = 0;
    }
}
