/*
 * Draws into the shared offscreen context and checks the pixels read back. Each test acquires the
 * context on its thread and builds an OpenGLInstance that has been sized to the pbuffer and
 * rendered once. It then changes one thing, renders again, and inspects either the centre pixel or
 * a count of pixels that pass a colour test. Wherever lighting shades a colour, it is checked
 * against thresholds rather than exact values.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using WpfOpenGLSubwindowingClasses.Camera;
using WpfOpenGLSubwindowingClasses.ModelHandling;
using WpfOpenGLSubwindowingClasses.Renderer;
using WpfOpenGLSubwindowingClasses.Shader;
using Xunit;
using static WpfOpenGLSubwindowing.Tests.ModelLoadingTests;

namespace WpfOpenGLSubwindowing.Tests;

public class RenderTests
{
    /// <summary>
    /// 32, the middle pixel of the 64-pixel frame.
    /// </summary>
    private const int Centre = OffscreenGl.Size / 2;

    private static OpenGLInstance Rendered()
    {
        var instance = NewInstance();
        // The instance is sized to the pbuffer before its first frame is drawn.
        instance.Resize(OffscreenGl.Size, OffscreenGl.Size);
        instance.Render();
        return instance;
    }

    private static int Count(byte[] frame, Func<byte, byte, byte, bool> match)
    {
        int count = 0;
        for (int i = 0; i < frame.Length; i += 4)
            if (match(frame[i], frame[i + 1], frame[i + 2]))
                count++;
        return count;
    }

    /// <summary>
    /// Loose enough to accept a lit or shaded red, and strict enough to reject the white background
    /// and green or blue surfaces.
    /// </summary>
    private static bool Red(byte r, byte g, byte b) => r > 80 && g < 30 && b < 30;

    [Fact]
    public void Render_ClearsToBackgroundColorWithTheCameraAtItsStart_AndShowsAChangeInTheNextFrame()
    {
        using var gl = OffscreenGl.Acquire();
        var instance = Rendered();
        // The default background is white.
        Assert.Equal(((byte)255, (byte)255, (byte)255), gl.Pixel(Centre, Centre));
        // The first frame places the camera at its start position.
        Assert.True((OrbitCamera.Position - new Vector3(-5f, -3f, 5f)).Length < 1e-4f, $"camera at {OrbitCamera.Position.X}, {OrbitCamera.Position.Y}, {OrbitCamera.Position.Z}");

        // No other call is needed; the next Render clears to the new colour.
        instance.BackgroundColor = new Color4(0f, 0f, 1f, 1f);
        instance.Render();

        Assert.Equal(((byte)0, (byte)0, (byte)255), gl.Pixel(Centre, Centre));
        instance.Dispose();
    }

    [Fact]
    public void LoadModel_DrawsTheModelLitInItsMaterialColour_AndReplaceWhenLoadedDrawsOnlyTheNewOne()
    {
        using var gl = OffscreenGl.Acquire();
        var instance = Rendered();

        instance.LoadModel(Data("two.obj"));
        instance.Render();
        var (r, g, b) = gl.Pixel(Centre, Centre);
        // Ambient alone gives 51 (Ka 0.2); above that the light reaches it.
        Assert.True(Red(r, g, b) && r < 255, $"centre {r},{g},{b}");

        // tex.obj shows green at the centre, so any red pixel left over would mean the first model
        // was still being drawn.
        instance.LoadModel(Data("tex.obj"), replaceWhenLoaded: true);
        instance.Render();
        Assert.Equal(0, Count(gl.ReadFrame(), Red));
        (r, g, b) = gl.Pixel(Centre, Centre);
        Assert.True(g > 80 && r < 30 && b < 30, $"centre {r},{g},{b}");
        instance.Dispose();
    }

    [Fact]
    public void DisplayAxisLines_DrawsTheRedGreenAndBlueAxes()
    {
        using var gl = OffscreenGl.Acquire();
        var instance = Rendered();
        instance.BackgroundColor = new Color4(0f, 0f, 0f, 1f);
        instance.DisplayAxisLines = true;
        instance.Render();

        byte[] frame = gl.ReadFrame();
        Assert.True(Count(frame, (r, g, b) => r > 200 && g < 50 && b < 50) > 0, "red axis");
        Assert.True(Count(frame, (r, g, b) => g > 200 && r < 50 && b < 50) > 0, "green axis");
        Assert.True(Count(frame, (r, g, b) => b > 200 && r < 50 && g < 50) > 0, "blue axis");
        instance.Dispose();
    }

    [Fact]
    public void SetPolygonMode_LinesAndPointsDrawLessOfTheModelThanTriangles()
    {
        using var gl = OffscreenGl.Acquire();
        var instance = Rendered();
        instance.LoadModel(Data("two.obj"));
        // Counts every pixel that is not near-white background, so the number measures how much of
        // the frame the model covers.
        int Drawn(PrimitiveType type)
        {
            instance.SetPolygonMode(type);
            instance.Render();
            return Count(gl.ReadFrame(), (r, g, b) => r < 250 || g < 250 || b < 250);
        }

        int triangles = Drawn(PrimitiveType.Triangles);
        // Outlines and points must show something, yet cover fewer pixels than the filled
        // triangles do.
        Assert.InRange(Drawn(PrimitiveType.Lines), 1, triangles - 1);
        Assert.InRange(Drawn(PrimitiveType.Points), 1, triangles - 1);
        instance.Dispose();
    }

    [Fact]
    public void LoadModelAsync_LoadsTheDiffuseTextureInTheQueuedGlWork()
    {
        using var gl = OffscreenGl.Acquire();
        var instance = Rendered();
        // Zero marks the camera as not yet focused; the load sets a positive limit when it
        // finishes.
        OrbitCamera.MaxOrbitRadius = 0f;

        instance.LoadModelAsync(Data("tex.obj"));
        // Focusing the camera is the last step of the load.
        Assert.True(SpinWait.SpinUntil(() => OrbitCamera.MaxOrbitRadius > 0f, 10000));
        // This Render runs the GL work the load queued, including the texture upload, before it
        // draws.
        instance.Render();

        var (r, g, b) = gl.Pixel(Centre, Centre);
        Assert.True(g > 80 && r < 30 && b < 30, $"centre {r},{g},{b}");
        instance.Dispose();
    }

    [Fact]
    public void Close_DisposesOnTheNextRenderInsteadOfDrawing_AndLaterRendersDrawNothing()
    {
        using var gl = OffscreenGl.Acquire();
        var instance = Rendered();
        instance.LoadModel(Data("two.obj"));
        instance.Render();

        instance.Close();
        // The frame is filled with green by hand, so any drawing by the next Render would show up.
        GL.ClearColor(0f, 1f, 0f, 1f);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        instance.Render();
        Assert.Equal(((byte)0, (byte)255, (byte)0), gl.Pixel(Centre, Centre));

        // Once the instance is disposed, a Render must leave every pixel green; no Dispose call
        // follows, because Close already led to disposal.
        instance.Render();
        Assert.Equal(0, Count(gl.ReadFrame(), (r, g, b) => (r, g, b) != (0, 255, 0)));
    }

    [Fact]
    public void Texture_LoadFromFileGivesHandleZeroForAMissingOrUndecodableFile_AndTextureManagerCaches()
    {
        using var gl = OffscreenGl.Acquire();
        string dir = Directory.CreateTempSubdirectory().FullName;
        string undecodable = Path.Combine(dir, "bad.png"), png = Path.Combine(dir, "tex.png");
        File.WriteAllText(undecodable, "not an image");
        File.Copy(Data("tex.png"), png);

        // Both failures return an object with handle 0 instead of throwing.
        Assert.Equal(0, Texture.LoadFromFile(Path.Combine(dir, "missing.png")).Handle);
        Assert.Equal(0, Texture.LoadFromFile(undecodable).Handle);
        Texture texture = TextureManager.LoadTextureFromFile(png);
        Assert.NotEqual(0, texture.Handle);
        // A second request for the same path returns the cached instance.
        Assert.Same(texture, TextureManager.LoadTextureFromFile(png));
    }

    [Fact]
    public void Shader_LogsACompileFailureInsteadOfThrowing()
    {
        using var gl = OffscreenGl.Acquire();
        string broken = Path.Combine(Directory.CreateTempSubdirectory().FullName, "broken.frag");
        // The unclosed parameter list makes the fragment shader fail to compile.
        File.WriteAllText(broken, "#version 330 core\nvoid main( {\n");
        var log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try
        {
            new Shader(ShaderPath("BasicShader.vert"), broken, logging: true).Dispose();
        }
        finally
        {
            // Restored in finally, so a throw from Shader cannot leave later output captured.
            Console.SetOut(console);
        }
        Assert.Contains("Error compiling FragmentShader", log.ToString());
    }
}
