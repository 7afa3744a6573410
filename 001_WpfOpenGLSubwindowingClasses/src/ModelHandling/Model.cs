/*
 * Groups the meshes of one imported file under a shared translation, rotation and scale, and draws
 * all of them with those values. The centering and scaling helpers read the combined bounding box
 * of every vertex position. CenterModelAroundVec and ApplyUniformScale rewrite the positions in
 * the CPU-side arrays, while ComputeCenterOffset only stores an offset in Translation. Mesh
 * uploads its arrays only once, so the rewrites show up only if they are done before the meshes'
 * GPU buffers are created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using WpfOpenGLSubwindowingClasses.Shader;

namespace WpfOpenGLSubwindowingClasses.ModelHandling
{
    public class Model : IDisposable
    {
        /// <summary>
        /// Starts with identity transforms and unit scale, so a new model draws its meshes where
        /// their vertex positions put them.
        /// </summary>
        public Model(string path, List<Mesh> meshes)
        {
            Path = path;
            Meshes = meshes;
            CenterOffset = Vector3.Zero;
            ModelMatrix = Matrix4.Identity;
            Translation = Vector3.Zero;
            Rotation = Quaternion.Identity;
            Scale = Vector3.One;
        }
        public string Path { get; set; }
        public List<Mesh> Meshes { get; set; }
        /// <summary>
        /// CenterOffset nach Bewegen der Meshs
        /// </summary>
        public Vector3 CenterOffset { get; private set; }
        public Matrix4 ModelMatrix { get; private set; }
        public Vector3 Translation { get; set; }
        public Quaternion Rotation { get; set; }
        public Vector3 Scale { get; set; }
        /// <summary>
        /// Example: bounds from (0,0,0) to (4,2,6) give the center (2,1,3). With the default target
        /// of zero, the offset is (-2,-1,-3) and becomes Translation, so the centering happens at
        /// draw time and the vertices are left as they are.
        /// </summary>
        public void ComputeCenterOffset(Vector3 target = default(Vector3))
        {
            var (globalMin, globalMax) = this.ComputeGlobalBounds();

            Vector3 center = (globalMin + globalMax) * 0.5f;
            this.CenterOffset = target - center;
            this.Translation = CenterOffset;
        }
        /// <summary>
        /// With a null target the center goes to the origin. For example, bounds (-1,0,-1) to
        /// (3,4,1) have the center (1,2,0), so every position shifts by (-1,-2,0) while normals
        /// stay unchanged.
        /// </summary>
        public void CenterModelAroundVec(Vector3? targetCenter = null)
        {
            Vector3 target = Vector3.Zero;
            if (targetCenter != null)
            {
                target = (Vector3)targetCenter;
            }

            var (globalMin, globalMax) = this.ComputeGlobalBounds();

            // current center
            Vector3 center = (globalMin + globalMax) * 0.5f;

            // how far we need to move to get it to targetCenter
            Vector3 deltaOffset = target - center;

            // bake this directly into the model's vertex positions
            foreach (var mesh in this.Meshes)
            {
                var verts = mesh.Vertices;
                for (int i = 0; i < verts.Length; i++)
                {
                    var v = verts[i];
                    verts[i] = new Mesh.Vertex(
                        v.Position + deltaOffset,
                        v.Normal,
                        v.Color,
                        v.TexCoord
                    );
                }

                mesh.Vertices = verts;
            }
        }
        /// <summary>
        /// Starts from the extreme float values so the first vertex sets both corners; if there are
        /// no vertices at all, min stays above max.
        /// </summary>
        public (Vector3 min, Vector3 max) ComputeGlobalBounds()
        {
            var globalMin = new Vector3(float.MaxValue);
            var globalMax = new Vector3(float.MinValue);

            foreach (var mesh in Meshes)
            {
                foreach (var v in mesh.Vertices)
                {
                    globalMin = Vector3.ComponentMin(globalMin, v.Position);
                    globalMax = Vector3.ComponentMax(globalMax, v.Position);
                }
            }

            return (globalMin, globalMax);
        }

        /// <summary>
        /// With no argument, the factor makes the largest bounding-box side 5 units, and a factor
        /// of 0 or less changes nothing. Positions are multiplied about the origin, so centering
        /// first keeps the model in place.
        /// </summary>
        public void ApplyUniformScale(float? s = null)
        {
            if(s is null)
            {
                s = ComputeScaleToMaxExtent(this, 5.0f);
            }
            if (s <= 0.0f)
                return;

            foreach (var mesh in this.Meshes)
            {
                var verts = mesh.Vertices;
                for (int i = 0; i < verts.Length; i++)
                {
                    var v = verts[i];
                    verts[i] = new Mesh.Vertex(
                        v.Position*(float)s,
                        v.Normal,
                        v.Color,
                        v.TexCoord
                    );
                }
                mesh.Vertices = verts;
            }
        }

        /// <summary>
        /// Example: a bounding box of size (2,10,4) has 10 as its largest side, which gives 5/10 =
        /// 0.5. A model with no vertices, or with only one distinct point, gives 1.
        /// </summary>
        static float ComputeScaleToMaxExtent(
            Model model,
            float targetMaxExtent)
        {
            var (min, max) = model.ComputeGlobalBounds();
            var size = max - min;

            float maxExtent = MathF.Max(size.X, MathF.Max(size.Y, size.Z));
            if (maxExtent <= 0.0f)
                return 1.0f;

            return targetMaxExtent / maxExtent;
        }

        public void Draw(
            Shader.Shader shader,
            PrimitiveType? drawModeOverride = null)
        {
            if(drawModeOverride is null)
                drawModeOverride = PrimitiveType.Triangles;

            // Each mesh gets the model's Translation, Rotation and Scale, with an identity matrix
            // as M.
            foreach (var mesh in Meshes)
            {
                mesh.Draw(shader, Matrix4.Identity, Translation, Rotation, Scale, drawModeOverride);
            }
        }

        public void Dispose()
        {
            foreach (var mesh in Meshes)
                mesh.Dispose();

        }
    }
}
