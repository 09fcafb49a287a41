// Stand-in of the host application's and the visualization engine's maths: values with units,
// points, vectors, quantities, boxes and colours. Not the real host; the arithmetic and the unit
// conversions are real.
using System;
using System.Collections.Generic;
using Melmedex.Libraries.MathObjects;
using Ans.SceneGraph.Properties;

namespace Melmedex.Libraries.MathObjects
{
    public static class UnitConverter
    {
        private static readonly Dictionary<string, double> Metres = new Dictionary<string, double>
        {
            { "mm", 0.001 }, { "cm", 0.01 }, { "m", 1 }, { "in", 0.0254 }
        };

        public static double Convert(double value, string fromUnit, string toUnit) =>
            value * Metres[fromUnit] / Metres[toUnit];
    }
}

namespace Melmedex.Study.Core.MathObjects
{
    /// <summary>
    /// A length with its unit; a value added or taken away is first converted to this unit.
    /// </summary>
    public struct ScalarUnited
    {
        public ScalarUnited(double value, string unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; }

        public string Unit { get; }

        public double GetConvertedValue(string unit) => UnitConverter.Convert(Value, Unit, unit);

        public static ScalarUnited operator *(ScalarUnited scalar, double factor) => new ScalarUnited(scalar.Value * factor, scalar.Unit);

        public static ScalarUnited operator +(ScalarUnited left, ScalarUnited right) =>
            new ScalarUnited(left.Value + right.GetConvertedValue(left.Unit), left.Unit);

        public static ScalarUnited operator -(ScalarUnited left, ScalarUnited right) =>
            new ScalarUnited(left.Value - right.GetConvertedValue(left.Unit), left.Unit);
    }

    public struct Point3DUnited
    {
        public Point3DUnited(ScalarUnited x, ScalarUnited y, ScalarUnited z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Point3DUnited(double x, double y, double z, string unit)
            : this(new ScalarUnited(x, unit), new ScalarUnited(y, unit), new ScalarUnited(z, unit))
        {
        }

        public ScalarUnited X { get; }

        public ScalarUnited Y { get; }

        public ScalarUnited Z { get; }

        public static Vector3DUnited operator -(Point3DUnited left, Point3DUnited right) =>
            new Vector3DUnited(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

        public static Point3DUnited operator +(Point3DUnited left, Point3DUnited right) =>
            new Point3DUnited(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    }

    public struct Vector3DUnited
    {
        public Vector3DUnited(ScalarUnited x, ScalarUnited y, ScalarUnited z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public ScalarUnited X { get; }

        public ScalarUnited Y { get; }

        public ScalarUnited Z { get; }

        public ScalarUnited GetMagnitude()
        {
            var unit = X.Unit;
            double x = X.Value, y = Y.GetConvertedValue(unit), z = Z.GetConvertedValue(unit);
            return new ScalarUnited(Math.Sqrt(x * x + y * y + z * z), unit);
        }
    }
}

namespace Melmedex.Utility.SystemFramework
{
    public static class DoubleComparator
    {
        private const double Tolerance = 1e-12;

        public static bool Equals(double left, double right) =>
            Math.Abs(left - right) <= Tolerance * Math.Max(1, Math.Max(Math.Abs(left), Math.Abs(right)));
    }
}

namespace Ans.SceneGraph.Properties
{
    public class Quantity<T>
    {
        public Quantity(T value, string unit) : this(value, null, unit)
        {
        }

        public Quantity(T value, string quantityType, string unit)
        {
            Value = value;
            QuantityType = quantityType;
            Unit = unit;
        }

        public T Value { get; }

        public string QuantityType { get; }

        public string Unit { get; }
    }

    public record BoundingBox(Vector3 Min, Vector3 Max);

    public class Vector3
    {
        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }

        public double Y { get; private set; }

        public double Z { get; private set; }

        public void Normalize()
        {
            var length = Math.Sqrt(X * X + Y * Y + Z * Z);
            X /= length;
            Y /= length;
            Z /= length;
        }

        public override string ToString() => FormattableString.Invariant($"({X:0.#####}, {Y:0.#####}, {Z:0.#####})");
    }

    /// <summary>
    /// A rotation; the identity unless set.
    /// </summary>
    public class Quaternion
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        public double W { get; set; } = 1;
    }

    public record Color3(float R, float G, float B);

    public enum ColorSpaceType
    {
        Linear
    }
}

namespace Melmedex.Utilities
{
    /// <summary>
    /// A colour with linear red, green and blue and an alpha, all from 0 to 1; the byte alpha
    /// is the same alpha from 0 to 255.
    /// </summary>
    public struct Color
    {
        public Color(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            AlphaF = a;
        }

        public float R { get; }

        public float G { get; }

        public float B { get; }

        public float AlphaF { get; private set; }

        public byte Alpha
        {
            get => (byte)Math.Round(AlphaF * 255);
            set => AlphaF = value / 255f;
        }

        public Color3 ToColor3(ColorSpaceType colorSpace) => new Color3(R, G, B);

        public override string ToString() => FormattableString.Invariant($"({R}, {G}, {B}, alpha {Alpha})");
    }

    public static class FeatureFlags
    {
        /// <summary>
        /// Whether a CAD colour may colour a single face; off by default.
        /// </summary>
        public static bool AllowFaceCadColors { get; set; }
    }
}
