// Stand-in for RhinoCommon's geometry types: not Rhino. Only what SollaVo and the stand-in viewport use.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Vector3d
    {
        public double X, Y, Z;

        public Vector3d(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }

        public static Vector3d operator *(Vector3d v, double t) { return new Vector3d(v.X * t, v.Y * t, v.Z * t); }
        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }

        internal double Length { get { return Math.Sqrt(Dot(this, this)); } }
        internal Vector3d Unit { get { return this * (1 / Length); } }
        internal static double Dot(Vector3d a, Vector3d b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        internal static Vector3d Cross(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        // Turns v by angle (radians) about the axis, right-handed (Rodrigues' formula).
        internal static Vector3d Rotate(Vector3d v, double angle, Vector3d axis)
        {
            Vector3d k = axis.Unit;
            return v * Math.Cos(angle) + Cross(k, v) * Math.Sin(angle) + k * (Dot(k, v) * (1 - Math.Cos(angle)));
        }

        public override string ToString() { return Point3d.Format(X, Y, Z); }
    }

    public struct Point3d
    {
        public double X, Y, Z;

        public Point3d(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public double DistanceTo(Point3d other) { return (this - other).Length; }

        public static Point3d operator +(Point3d p, Vector3d v) { return new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z); }
        public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }

        internal static string Format(double x, double y, double z)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###}", x, y, z);
        }

        public override string ToString() { return Format(X, Y, Z); }
    }

    public struct Point2d
    {
        public double X, Y;

        public Point2d(double x, double y)
        {
            X = x; Y = y;
        }
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;
        /// <summary>
        /// IsValid is set only by Union here, so a default box or one whose Min and Max are
        /// assigned directly stays invalid, unlike RhinoCommon, where IsValid follows from Min and
        /// Max themselves.
        /// </summary>
        public bool IsValid { get; private set; }

        public Point3d Center { get { return Min + (Max - Min) * 0.5; } }

        internal void Union(Point3d p)
        {
            Min = IsValid ? new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z)) : p;
            Max = IsValid ? new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z)) : p;
            IsValid = true;
        }
    }
}
