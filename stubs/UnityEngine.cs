// Stand-in of Unity's API (UnityEngine): only the members that src/, example/ and the tests call.
// Nothing is rendered: Graphics.DrawMesh records each call in Graphics.Drawn for the host to show.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    /// <summary>Holds only the turn about the vertical axis, in degrees.</summary>
    public struct Quaternion { public float angle; }

    public struct Matrix4x4
    {
        public Vector3 position, scale;
        public Quaternion rotation;
        /// <summary>
        /// Keeps the three parts as given, whereas Unity's TRS builds a full 4×4 transform matrix.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { position = pos, rotation = q, scale = s };
    }

    /// <summary>
    /// Has no alpha channel, unlike Unity's Color, whose three-argument constructor sets alpha to
    /// 1.
    /// </summary>
    public struct Color
    {
        public float r, g, b;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; }
    }

    public struct Rect { }
    public class Shader { }
    public class Texture2D { }
    public class Mesh { public string name; }
    public class Material { public string name; public Color color; }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public static class Graphics
    {
        public static List<string> Drawn = new List<string>();
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) =>
            Drawn.Add(FormattableString.Invariant($"{mesh.name} {material.name} at {matrix.position} size {matrix.scale.x:0.##}x{matrix.scale.z:0.##} turned {matrix.rotation.angle}"));
    }
}
