// Stands in for Rhino: the few geometry types that the plug-in and the example host use.
namespace Rhino.Geometry
{
    /// <summary>
    /// Unlike RhinoCommon's Point3d, whose X, Y and Z can be set and which has arithmetic
    /// operators, this stub's is read-only and has none.
    /// </summary>
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public Point3d Min { get; }
        public Point3d Max { get; }

        public bool IsValid
        {
            get { return Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z; }
        }

        public Point3d Center
        {
            get { return new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2); }
        }
    }

    public abstract class GeometryBase
    {
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }

        public Point3d Location { get; }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            return new BoundingBox(Location, Location);
        }
    }
}
