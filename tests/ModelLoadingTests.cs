/*
 * Checks the model pipeline without drawing: parsing an OBJ and its MTL into per-material meshes,
 * finding texture files beside the OBJ, the exceptions Load throws, and how
 * OpenGLInstance.LoadModel fits the loaded model into the static OrbitCamera. Test data and
 * shaders come from Data and Shaders folders under the test binary's directory. Where ModelLoader
 * is called directly, texture loading is off, so those tests get texture paths but no texture
 * handles.
 */
using OpenTK.Mathematics;
using WpfOpenGLSubwindowingClasses.Camera;
using WpfOpenGLSubwindowingClasses.ModelHandling;
using WpfOpenGLSubwindowingClasses.Renderer;
using Xunit;

// OrbitCamera and the offscreen context are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WpfOpenGLSubwindowing.Tests;

public class ModelLoadingTests
{
    internal static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    internal static string ShaderPath(string name) => Path.Combine(AppContext.BaseDirectory, "Shaders", name);

    internal static OpenGLInstance NewInstance() =>
        new OpenGLInstance(ShaderPath("BasicShader.vert"), ShaderPath("BasicShader.frag"), ShaderPath("ColorShader.vert"), ShaderPath("ColorShader.frag"));

    [Fact]
    public void LoadModel_CentresAndScalesToRadiusTwoAndFocusesTheCamera_AndAMissingFileChangesNothing()
    {
        // OrbitCamera is static, so its size is set here rather than carried over from an earlier
        // test.
        OrbitCamera.Width = OrbitCamera.Height = 0;
        var instance = NewInstance();

        instance.LoadModel(Data("two.obj"));

        Assert.Equal(0f, OrbitCamera.Target.X, 4);
        Assert.Equal(0f, OrbitCamera.Target.Y, 4);
        Assert.Equal(0f, OrbitCamera.Target.Z, 4);
        // The zoom limits scale with the fitted radius: 2 × 1.05 = 2.1 inward and 2 × 50 = 100
        // outward.
        Assert.Equal(2f * 1.05f, OrbitCamera.MinOrbitRadius, 4);
        Assert.Equal(2f * 50f, OrbitCamera.MaxOrbitRadius, 3);
        // Square view at 45°: radius 2 fills half of it at 2 / tan(22.5°), with a margin of 1.2.
        Assert.Equal(2f / MathF.Tan(MathF.PI / 8f) * 1.2f, OrbitCamera.OrbitRadius, 3);

        // A marker value: a failed load must neither throw nor refocus the camera, even when it is
        // asked to replace the current model.
        OrbitCamera.OrbitRadius = 42f;
        instance.LoadModel(Data("missing.obj"), replaceWhenLoaded: true);
        Assert.Equal(42f, OrbitCamera.OrbitRadius);
    }

    [Fact]
    public void Load_MakesOneMeshPerMaterialWithItsColours_AndFansTheQuadIntoTwoTriangles()
    {
        Model model = new ModelLoader().Load(Data("two.obj"), loadTextures: false);

        // Meshes follow the material order, red then blue, and red's indices start at its own
        // first vertex, 0.
        Assert.Equal(2, model.Meshes.Count);
        Mesh red = model.Meshes[0], blue = model.Meshes[1];
        Assert.Equal(new Color4(1f, 0f, 0f, 1f), red.DiffuseColor);
        Assert.Equal(new Color4(0.2f, 0f, 0f, 1f), red.AmbientColor);
        Assert.Equal(new Color4(0.5f, 0.5f, 0.5f, 1f), red.SpecularColor);
        Assert.Equal(16f, red.Shininess);
        // The quad fans out from its first corner: 0-1-2, then 0-2-3.
        Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, red.Indices);
        Assert.Equal(new Vector3(1f, 1f, 0f), red.Vertices[2].Position);
        Assert.Equal(new Color4(0f, 0f, 1f, 1f), blue.DiffuseColor);
        Assert.Equal(3, blue.Indices.Length);
        Assert.Null(red.DiffuseTexturePath);
    }

    [Theory]
    [InlineData("tex.png", "tex.png")]
    [InlineData("sub\\tex.png", "sub/tex.png")]
    [InlineData("elsewhere/tex.png", "sub/tex.png")]
    public void Load_ResolvesTheDiffuseTexturePathBesideTheObj(string mapKd, string found)
    {
        // Each case gets its own temp folder with a sub folder, and the PNG is copied only to the
        // expected place, so the loader can only pass by finding it there.
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.Copy(Data("tex.obj"), Path.Combine(dir, "tex.obj"));
        File.Copy(Data("tex.png"), Path.Combine(dir, found));
        // The written tex.mtl takes its map_Kd from the case: a backslash path must still resolve,
        // and a path through a folder that does not exist falls back to the file of that name
        // under sub.
        File.WriteAllText(Path.Combine(dir, "tex.mtl"), $"newmtl Textured\nmap_Kd {mapKd}\n");

        Mesh mesh = new ModelLoader().Load(Path.Combine(dir, "tex.obj"), loadTextures: false).Meshes.Single();

        Assert.Equal(Path.Combine(dir, found), mesh.DiffuseTexturePath);
        // With loadTextures off, the path is kept but no GL texture is created.
        Assert.Equal(0, mesh.DiffuseTextureHandle);
    }

    [Fact]
    public void Load_ThrowsForABlankPathAMissingFileAndAFileWithoutFaces()
    {
        var loader = new ModelLoader();
        string noFaces = Path.Combine(Directory.CreateTempSubdirectory().FullName, "points.obj");
        File.WriteAllText(noFaces, "v 0 0 0\nv 1 0 0\n");

        Assert.Throws<ArgumentException>(() => loader.Load(" "));
        Assert.Throws<FileNotFoundException>(() => loader.Load(Data("missing.obj")));
        Assert.Throws<InvalidOperationException>(() => loader.Load(noFaces));
    }
}
