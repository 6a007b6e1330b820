// Stand-in for netDxf (DxfDocument, Vector2 and the LINE/CIRCLE/ARC/POINT entities), outside code
// that no registry serves here. It holds only the members the project calls: collect entities and
// save them as a minimal ASCII DXF (group code and value on alternate lines), all on layer "0".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using netDxf.Entities;

namespace netDxf
{
    /// <summary>A 2D point or vector.</summary>
    public struct Vector2
    {
        public Vector2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }

        public double Y { get; private set; }
    }

    /// <summary>A drawing: a list of entities that Save writes as DXF.</summary>
    public class DxfDocument
    {
        private readonly List<EntityObject> entities = new List<EntityObject>();

        public void AddEntity(EntityObject entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            entities.Add(entity);
        }

        /// <summary>Writes the drawing to fileName as ASCII DXF; binary DXF is not supported.</summary>
        public void Save(string fileName, bool binary)
        {
            if (binary)
            {
                throw new NotSupportedException("Binary DXF is not supported; save as ASCII DXF.");
            }
            using (var writer = new StreamWriter(fileName, false, Encoding.ASCII))
            {
                var dxf = new DxfWriter(writer);
                dxf.Pair(0, "SECTION");
                dxf.Pair(2, "HEADER");
                dxf.Pair(9, "$ACADVER");
                dxf.Pair(1, "AC1009");
                dxf.Pair(0, "ENDSEC");
                dxf.Pair(0, "SECTION");
                dxf.Pair(2, "ENTITIES");
                foreach (var entity in entities)
                {
                    entity.Write(dxf);
                }
                dxf.Pair(0, "ENDSEC");
                dxf.Pair(0, "EOF");
            }
        }
    }

    /// <summary>Writes group code/value pairs, numbers in the invariant culture.</summary>
    internal class DxfWriter
    {
        private readonly TextWriter writer;

        internal DxfWriter(TextWriter writer)
        {
            this.writer = writer;
        }

        internal void Pair(int code, string value)
        {
            writer.WriteLine(code.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine(value);
        }

        internal void Pair(int code, double value)
        {
            Pair(code, value.ToString("0.0###############", CultureInfo.InvariantCulture));
        }

        /// <summary>Starts an entity on layer "0".</summary>
        internal void Entity(string name)
        {
            Pair(0, name);
            Pair(8, "0");
        }

        internal void Point(int code, Vector2 point)
        {
            Pair(code, point.X);
            Pair(code + 10, point.Y);
        }
    }
}

namespace netDxf.Entities
{
    /// <summary>A drawing entity.</summary>
    public abstract class EntityObject
    {
        internal abstract void Write(DxfWriter dxf);
    }

    public class Line : EntityObject
    {
        public Line(Vector2 startPoint, Vector2 endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Vector2 StartPoint { get; private set; }

        public Vector2 EndPoint { get; private set; }

        internal override void Write(DxfWriter dxf)
        {
            dxf.Entity("LINE");
            dxf.Point(10, StartPoint);
            dxf.Point(11, EndPoint);
        }
    }

    public class Circle : EntityObject
    {
        public Circle(Vector2 center, double radius)
        {
            Center = center;
            Radius = radius;
        }

        public Vector2 Center { get; private set; }

        public double Radius { get; private set; }

        internal override void Write(DxfWriter dxf)
        {
            dxf.Entity("CIRCLE");
            dxf.Point(10, Center);
            dxf.Pair(40, Radius);
        }
    }

    /// <summary>A circular arc, counter-clockwise from StartAngle to EndAngle (degrees).</summary>
    public class Arc : EntityObject
    {
        public Arc(Vector2 center, double radius, double startAngle, double endAngle)
        {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        public Vector2 Center { get; private set; }

        public double Radius { get; private set; }

        public double StartAngle { get; private set; }

        public double EndAngle { get; private set; }

        internal override void Write(DxfWriter dxf)
        {
            dxf.Entity("ARC");
            dxf.Point(10, Center);
            dxf.Pair(40, Radius);
            dxf.Pair(50, StartAngle);
            dxf.Pair(51, EndAngle);
        }
    }

    public class Point : EntityObject
    {
        public Point(Vector2 position)
        {
            Position = position;
        }

        public Vector2 Position { get; private set; }

        internal override void Write(DxfWriter dxf)
        {
            dxf.Entity("POINT");
            dxf.Point(10, Position);
        }
    }
}
