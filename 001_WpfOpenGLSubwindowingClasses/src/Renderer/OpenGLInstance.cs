/*
 * Holds a scene of loaded models plus optional axis lines and draws it on each Render call, on the
 * thread whose GL context is current. GL setup is lazy: the first Render builds both shaders and
 * the axis buffers and initializes the static OrbitCamera. Each Render then drains a concurrent
 * queue, so resizes and mesh uploads enqueued elsewhere run with the context current. Loading
 * scales a model to radius 2, rotates it and frames the camera on it. Close or a cancelled token
 * makes the next Render free GL resources instead of drawing.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Collections.Concurrent;
using WpfOpenGLSubwindowingClasses;
using WpfOpenGLSubwindowingClasses.Camera;
using WpfOpenGLSubwindowingClasses.ModelHandling;
using WpfOpenGLSubwindowingClasses.Shader;

namespace WpfOpenGLSubwindowingClasses.Renderer;

public class OpenGLInstance
{
    // Flag to track initialization
    private bool _initialized = false;

    // Flag to aid with disposing
    private bool _disposeRequested = false;

    // Shader paths
    private string _modelVertexShaderPath;
    private string _modelFragmentShaderPath;
    private string _axesVertexShaderPath;
    private string _axesFragmentShaderPath;

    // Shaders
    private Shader.Shader _shader;
    private Shader.Shader _colorShader;

    // Axis drawing
    private AxisLines _axisLines;
    /// <summary>
    /// Passed to every Model.Draw; it stays null until SetPolygonMode sets it.
    /// </summary>
    private PrimitiveType? DrawModeOverride;

    // Models
    private List<Model> Models;

    // OpenTK queue
    private readonly ConcurrentQueue<Action> _glQueue;

    /// <summary>
    /// Only stores paths and creates CPU-side objects; no GL call runs here, because shaders and
    /// buffers are made in Initialize during the first Render.
    /// </summary>
    public OpenGLInstance(string modelVertexShaderPath, string modelFragmentShaderPath, string axesVertexShaderPath, string axesFragmentShaderPath)
    {
        _modelVertexShaderPath = modelVertexShaderPath;
        _modelFragmentShaderPath = modelFragmentShaderPath;
        _axesVertexShaderPath = axesVertexShaderPath;
        _axesFragmentShaderPath = axesFragmentShaderPath;

        _axisLines = new AxisLines();

        Models = new List<Model>();

        BackgroundColor = Color4.White;

        _glQueue = new ConcurrentQueue<Action>();
    }

    public bool DisplayAxisLines { get; set; } = false;
    public CancellationToken CancellationToken { get; set; }

    public Color4 BackgroundColor { get; set; }

    // Sets up gl state
    private void Initialize()
    {
        // We need to do all this within the Render stage - for some reason we cannot do it within the constructor it seems

        if (_initialized)
        {
            // Returns on every call after the first until Dispose clears the flag.
            return;
        }

        // This black clear color is replaced by BackgroundColor on each Render.
        GL.ClearColor(0.0f, 0.0f, 0.0f, 0.0f);
        GL.Enable(EnableCap.DepthTest);
        GL.Enable(EnableCap.Multisample);
        GL.Disable(EnableCap.CullFace);

        // Load Shader
        _shader = new Shader.Shader(_modelVertexShaderPath, _modelFragmentShaderPath, false, false);
        _shader.Use();

        // Load Color Shader
        _colorShader = new Shader.Shader(_axesVertexShaderPath, _axesFragmentShaderPath, false, false);

        // Load Lines
        _axisLines.Create(length: 5f);

        // Setup Camera
        OrbitCamera.Initialize(initialPosition: new Vector3(-5f, -3f, 5f), worldUp: Vector3.UnitY);

        _initialized = true;
    }

    // Call this on GL thread to run arbitrary GL work
    public void EnqueueOnGlThread(Action a) => _glQueue.Enqueue(a);

    public void Render()
    {
        // Once Close sets the flag or the token is cancelled, every Render tears down here while
        // the context is current and draws nothing; after the first teardown Dispose returns at
        // once because _initialized is false.
        if (_disposeRequested || CancellationToken.IsCancellationRequested)
        {
            Dispose();
            return;
        }

        if (!_initialized)
            Initialize();

        if (_shader == null || _colorShader == null)
            return;

        // Process queued GL commands
        while (_glQueue.TryDequeue(out var cmd))
            cmd();

        // The queue drained just above runs before any drawing, so a Resize or mesh upload
        // enqueued since the last frame takes effect in this one.
        _shader.Use();

        // Uses the pixel size that Resize stored in OrbitCamera.
        GL.Viewport(0, 0, OrbitCamera.Width, OrbitCamera.Height);

        _shader.SetMatrix4("view", OrbitCamera.View);
        _shader.SetMatrix4("proj", OrbitCamera.Projection);
        _shader.SetVector3("camPos", OrbitCamera.Position);
        _shader.SetVector4("lightColor", new Vector4(1f, 1f, 1f, 1f));

        // The light sits 20 units from the camera, opposite to OrbitCamera.Front.
        Vector3 lightPos = OrbitCamera.Position - OrbitCamera.Front * 20f;
        _shader.SetVector3("lightPos", lightPos);

        GL.ClearColor(BackgroundColor);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

        foreach (Model m in Models)
            m.Draw(_shader, DrawModeOverride);

        // The identity model matrix keeps the axes at the world origin; they are drawn after the
        // models.
        if (DisplayAxisLines)
            _axisLines.Draw(_colorShader, OrbitCamera.View, OrbitCamera.Projection, Matrix4.Identity, lineWidth: 1.0f);
    }

    public void SetPolygonMode(PrimitiveType type)
    {
        DrawModeOverride = type;
    }

    public void Close()
    {
        // Only sets a flag; the GL cleanup happens in the next Render, where the context is
        // current.
        _disposeRequested = true;
    }

    public void Dispose()
    {
        // Before Initialize there are no GL objects to free, and this check also makes repeated
        // calls return early.
        if (!_initialized)
            return;

        // Delete general objects
        GL.BindVertexArray(0);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

        // Delete shader
        _shader?.Dispose();
        _shader = null;

        _colorShader?.Dispose();
        _colorShader = null;

        // Delete axis lines
        _axisLines?.Dispose();

        // Delete model resources
        foreach (Model model in Models)
            model.Dispose();

        // Emptying Models also lets a later load of the same path pass the duplicate check.
        Models.Clear();

        _initialized = false;
    }

    public void Resize(int width, int height)
    {
        OrbitCamera.Width = width;
        OrbitCamera.Height = height;

        // A zero width or height falls back to an aspect of 1 to avoid dividing by zero; 1920x1080
        // gives about 1.78.
        float aspect = width > 0 && height > 0 ? (float)width / height : 1f;
        // OrbitCamera.Zoom is treated as the vertical field of view in degrees.
        OrbitCamera.UpdateProjection(MathHelper.DegreesToRadians(OrbitCamera.Zoom), aspect);
    }

    /// <summary>
    /// Loads on the calling thread, passing true to Load where LoadModelAsync passes false; a path
    /// already in Models, a loader exception or a null result leaves Models unchanged.
    /// </summary>
    public void LoadModel(string path, bool replaceWhenLoaded = false)
    {
        // Return if a model with this path has already been loaded
        if (Models.Any(x => x.Path == path))
            return;

        ModelLoader modelLoader = new ModelLoader(logging: false, logToDebug: false);

        Model model = null;
        try
        {
            model = modelLoader.Load(path, true);
        }
        catch
        {
            return;
        }

        if (model == null)
            return;

        model.CenterModelAroundVec();
        model.ComputeCenterOffset();

        // The scale maps the farthest vertex to 2 units from the bounds center, so a farthest
        // distance of 8 gives 0.25.
        float scale = ComputeScaleToTargetRadius(model, 2f);
        model.ApplyUniformScale(scale);

        // Rotate model to be oriented upwards
        model.Rotation = Quaternion.FromAxisAngle(Vector3.UnitX, MathHelper.DegreesToRadians(-90f));

        // Clearing comes only after a successful load, so a failed load keeps the current models.
        if (replaceWhenLoaded)
            ClearModels();

        Models.Add(model);

        // Create all GPU buffers for the model's meshes
        EnqueueOnGlThread(() =>
        {
            // Mesh buffers are created inside the queued action so their GL calls run in Render
            // with the context current.
            foreach (var mesh in model.Meshes)
            {
                mesh.CreateGpuBuffers();
            }
        });

        // The camera is framed right away from CPU-side vertex data and does not wait for the GPU
        // upload.
        FocusCameraToModel(model);
    }

    /// <summary>
    /// Load runs on a thread-pool task; exceptions from it are swallowed and end the call, and the
    /// centering, scaling, list update and camera framing run after the await.
    /// </summary>
    public async void LoadModelAsync(string path, bool replaceWhenLoaded = false)
    {
        // Return if a model with this path has already been loaded
        if (Models.Any(x => x.Path == path))
            return;

        ModelLoader modelLoader = new ModelLoader(logging: false, logToDebug: false);

        Model model;
        try
        {
            model = await Task.Run(() => modelLoader.Load(path, false));
        }
        catch
        {
            return;
        }

        if (model == null)
            return;

        model.CenterModelAroundVec();
        model.ComputeCenterOffset();

        float scale = ComputeScaleToTargetRadius(model, 2f);
        model.ApplyUniformScale(scale);

        // Rotate model to be oriented upwards
        model.Rotation = Quaternion.FromAxisAngle(Vector3.UnitX, MathHelper.DegreesToRadians(-90f));

        if (replaceWhenLoaded)
            ClearModels();

        Models.Add(model);

        // GL uploads happen on the render thread
        EnqueueOnGlThread(() =>
        {
            foreach (var mesh in model.Meshes)
            {
                // A texture handle of 0 means none is loaded yet; a failed load leaves it at 0,
                // and the remaining meshes still load.
                mesh.CreateGpuBuffers();

                // Load diffuse texture if available and not already loaded
                if (!string.IsNullOrEmpty(mesh.DiffuseTexturePath) && mesh.DiffuseTextureHandle == 0)
                {
                    try
                    {
                        var tex = Texture.LoadFromFile(mesh.DiffuseTexturePath, false, false);
                        mesh.DiffuseTextureHandle = tex.Handle;
                    }
                    catch (Exception)
                    {
                        mesh.DiffuseTextureHandle = 0;
                    }
                }

                // Specular texture loading
                if (!string.IsNullOrEmpty(mesh.SpecularTexturePath) && mesh.SpecularTextureHandle == 0)
                {
                    try
                    {
                        // Specular textures go through TextureManager, while diffuse textures use
                        // Texture.LoadFromFile.
                        var tex = TextureManager.LoadTextureFromFile(mesh.SpecularTexturePath);
                        mesh.SpecularTextureHandle = tex.Handle;
                    }
                    catch (Exception)
                    {
                        mesh.SpecularTextureHandle = 0;
                    }
                }
            }
        });

        FocusCameraToModel(model);
    }

    public void ClearModels()
    {
        // LoadModel calls this before adding the new model, so the new model survives the clear.
        foreach (Model m in Models)
            m.Dispose();
        Models.Clear();
    }

    private static float ComputeScaleToTargetRadius(Model model, float targetRadius)
    {
        (Vector3 min, Vector3 max) = model.ComputeGlobalBounds();
        // The center is the bounds midpoint, not the vertex average, and the radius is the
        // farthest vertex's distance from it.
        Vector3 center = (min + max) * 0.5f;

        float maxDist = 0f;
        foreach (Mesh mesh in model.Meshes)
        {
            foreach (Mesh.Vertex v in mesh.Vertices)
            {
                maxDist = MathF.Max(maxDist, (v.Position - center).Length);
            }
        }

        // A model whose vertices all sit at the center, or that has none, gets a scale of 1
        // instead of a division by zero.
        return maxDist > 0f ? targetRadius / maxDist : 1f;
    }

    public void FocusCameraToModel(Model model)
    {
        (Vector3 min, Vector3 max) = model.ComputeGlobalBounds();

        Vector3 center = (min + max) * 0.5f;

        float maxDist = 0f;
        foreach (Mesh mesh in model.Meshes)
        {
            foreach (Mesh.Vertex v in mesh.Vertices)
            {
                maxDist = MathF.Max(maxDist, (v.Position - center).Length);
            }
        }

        OrbitCamera.Target = center;

        float aspect = (OrbitCamera.Width > 0 && OrbitCamera.Height > 0)
            ? (float)OrbitCamera.Width / OrbitCamera.Height
            : 1f;

        float vfov = MathHelper.DegreesToRadians(OrbitCamera.Zoom);
        // Derives the horizontal FOV from the vertical one: for 45° and aspect 2,
        // tan(22.5°)=0.414, times 2 gives 0.828, so hfov ≈ 2·39.6° = 79.3°.
        float hfov = 2f * MathF.Atan(MathF.Tan(vfov / 2f) * aspect);

        // The distance at which maxDist spans each half-angle: with maxDist 2 and vfov 45°,
        // 2/0.414 ≈ 4.83.
        float distV = maxDist / MathF.Tan(vfov / 2f);
        float distH = maxDist / MathF.Tan(hfov / 2f);

        float margin = 1.2f;

        // The larger distance fits both directions, and the 20% margin turns 4.83 into about 5.8.
        float desiredDistance = MathF.Max(distV, distH) * margin;

        // The orbit is limited to between just outside the model radius and 50 radii, and the
        // clamp keeps the desired distance in that range.
        OrbitCamera.MinOrbitRadius = maxDist * 1.05f;
        OrbitCamera.MaxOrbitRadius = maxDist * 50f;

        OrbitCamera.OrbitRadius = Math.Clamp(desiredDistance, OrbitCamera.MinOrbitRadius, OrbitCamera.MaxOrbitRadius);

        // The position is recomputed from the new target and radius before the projection uses
        // this aspect.
        OrbitCamera.RecalculateCameraPositionAndVectors();

        OrbitCamera.UpdateProjection(vfov, aspect);
    }
}
