// Stand-in for the UIElements drawing API. There is no renderer here: generateVisualContent is
// never called, and every drawing call does nothing.
namespace UnityEngine.UIElements
{
    public enum FillRule { NonZero, OddEven }
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }

    public class Painter2D
    {
        public Color fillColor { get; set; }
        public Color strokeColor { get; set; }
        public float lineWidth { get; set; }
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, float startAngle, float endAngle) { }
        public void ClosePath() { }
        public void Fill(FillRule fillRule) { }
        public void Stroke() { }
    }

    public struct Vertex
    {
        public const float nearZ = -1f;
        public Vector3 position;
        public Color tint;
    }

    public class MeshWriteData
    {
        public void SetNextVertex(Vertex vertex) { }
        public void SetNextIndex(ushort index) { }
    }

    public class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
        /// <summary>
        /// Both counts are ignored and the writer keeps nothing, whereas Unity reserves storage for
        /// that many vertices and indices.
        /// </summary>
        public MeshWriteData Allocate(int vertexCount, int indexCount) => new MeshWriteData();
    }
}
