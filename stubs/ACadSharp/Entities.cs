// Stand-in for the DWG library ACadSharp: the entities 007_ArtemisDwgUnico reads, moves, clones and
// counts, with real geometry for boxes and moves. Not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
    public abstract class Entity : CadObject
    {
        public Layer Layer { get; set; }
        public Color Color { get; set; }
        internal BlockRecord Owner { get; set; }

        /// <summary>Box in the coordinates of the block that holds the entity; Null extent when unknown.</summary>
        public virtual BoundingBox GetBoundingBox() { return BoundingBox.Null; }

        /// <summary>
        /// An entity that does not override this, such as Solid, Shape, MultiLeader or
        /// ModelerGeometry, throws here in this stub, unlike ACadSharp, which moves the entity's
        /// geometry.
        /// </summary>
        public virtual void ApplyTranslation(XYZ d)
        {
            throw new NotSupportedException("stand-in: moving a " + ObjectName + " is not modelled");
        }

        internal static BoundingBox Caixa(IEnumerable<XYZ> pontos)
        {
            BoundingBox b = BoundingBox.Null;
            foreach (XYZ p in pontos) b = b.Merge(new BoundingBox(p, p));
            return b;
        }
    }

    public class Line : Entity
    {
        public override string ObjectName => "LINE";
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
        public override BoundingBox GetBoundingBox() { return new BoundingBox(StartPoint, EndPoint); }
        public override void ApplyTranslation(XYZ d) { StartPoint += d; EndPoint += d; }
    }

    public class Circle : Entity
    {
        public override string ObjectName => "CIRCLE";
        public XYZ Center { get; set; }
        public double Radius { get; set; }
        public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
        public override BoundingBox GetBoundingBox()
        {
            return new BoundingBox(Center + new XYZ(-Radius, -Radius, 0), Center + new XYZ(Radius, Radius, 0));
        }
        public override void ApplyTranslation(XYZ d) { Center += d; }
    }

    /// <summary>
    /// Ellipse has no box in this stub: GetBoundingBox gives the Null extent, whereas ACadSharp
    /// computes the box from the ellipse's geometry.
    /// </summary>
    public class Ellipse : Entity
    {
        public override string ObjectName => "ELLIPSE";
        public XYZ Center { get; set; }
        public override void ApplyTranslation(XYZ d) { Center += d; }
    }

    public class TextEntity : Entity
    {
        public override string ObjectName => "TEXT";
        public string Value { get; set; } = "";
        public XYZ InsertPoint { get; set; }
        public XYZ AlignmentPoint { get; set; }
        public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
        public override BoundingBox GetBoundingBox() { return new BoundingBox(InsertPoint, InsertPoint); }
        public override void ApplyTranslation(XYZ d) { InsertPoint += d; AlignmentPoint += d; }
    }

    public class AttributeEntity : TextEntity { public override string ObjectName => "ATTRIB"; }

    public class AttributeDefinition : TextEntity { public override string ObjectName => "ATTDEF"; }

    public class MText : Entity
    {
        public override string ObjectName => "MTEXT";
        public string Value { get; set; } = "";
        public XYZ InsertPoint { get; set; }
        public override BoundingBox GetBoundingBox() { return new BoundingBox(InsertPoint, InsertPoint); }
        public override void ApplyTranslation(XYZ d) { InsertPoint += d; }
    }

    public class Insert : Entity
    {
        public override string ObjectName => "INSERT";
        public BlockRecord Block { get; set; }
        public double Rotation { get; set; }
        public double XScale { get; set; } = 1;
        public double YScale { get; set; } = 1;
        public double ZScale { get; set; } = 1;
        public XYZ InsertPoint { get; set; }
        public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
        public int ColumnCount { get; set; } = 1;
        public int RowCount { get; set; } = 1;
        public List<AttributeEntity> Attributes { get; private set; } = new List<AttributeEntity>();

        /// <summary>The block's box, scaled and turned about Z and placed at the insertion point.</summary>
        public override BoundingBox GetBoundingBox()
        {
            if (Block == null) return BoundingBox.Null;
            BoundingBox b = Block.GetBoundingBox();
            if (b.Extent == BoundingBoxExtent.Null) return b;
            XYZ bp = Block.BlockEntity.BasePoint;
            double cos = Math.Cos(Rotation), sin = Math.Sin(Rotation);
            return Caixa(from x in new[] { b.Min.X, b.Max.X } from y in new[] { b.Min.Y, b.Max.Y } from z in new[] { b.Min.Z, b.Max.Z }
                         let u = (x - bp.X) * XScale let v = (y - bp.Y) * YScale
                         select new XYZ(InsertPoint.X + u * cos - v * sin, InsertPoint.Y + u * sin + v * cos, InsertPoint.Z + (z - bp.Z) * ZScale));
        }

        public override void ApplyTranslation(XYZ d)
        {
            InsertPoint += d;
            foreach (AttributeEntity a in Attributes) a.ApplyTranslation(d);
        }

        protected override void CopyParts() { Attributes = Copy(Attributes, a => (AttributeEntity)a.Clone()); }
    }

    public class Dimension : Entity
    {
        public override string ObjectName => "DIMENSION";
        public XYZ DefinitionPoint { get; set; }
        public XYZ TextMiddlePoint { get; set; }
        public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
        public BlockRecord Block { get; set; }
        /// <summary>
        /// In this stub, a move shifts only DefinitionPoint; TextMiddlePoint stays where it was,
        /// whereas ACadSharp moves all of the dimension's points.
        /// </summary>
        public override void ApplyTranslation(XYZ d) { DefinitionPoint += d; }
    }

    public class LwPolyline : Entity
    {
        public class Vertex
        {
            public XY Location { get; set; }
        }

        public override string ObjectName => "LWPOLYLINE";
        public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
        public double Elevation { get; set; }
        public List<Vertex> Vertices { get; private set; } = new List<Vertex>();
        public override BoundingBox GetBoundingBox() { return Caixa(Vertices.Select(v => new XYZ(v.Location.X, v.Location.Y, Elevation))); }
        public override void ApplyTranslation(XYZ d)
        {
            foreach (Vertex v in Vertices) v.Location = new XY(v.Location.X + d.X, v.Location.Y + d.Y);
            Elevation += d.Z;
        }
        protected override void CopyParts() { Vertices = Copy(Vertices, v => new Vertex { Location = v.Location }); }
    }

    public class Vertex2D
    {
        public XYZ Location { get; set; }
    }

    public class Polyline2D : Entity
    {
        public override string ObjectName => "POLYLINE";
        public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
        public double Elevation { get; set; }
        public List<Vertex2D> Vertices { get; private set; } = new List<Vertex2D>();
        public override BoundingBox GetBoundingBox() { return Caixa(Vertices.Select(v => new XYZ(v.Location.X, v.Location.Y, Elevation))); }
        public override void ApplyTranslation(XYZ d)
        {
            foreach (Vertex2D v in Vertices) v.Location = new XYZ(v.Location.X + d.X, v.Location.Y + d.Y, v.Location.Z);
            Elevation += d.Z;
        }
        protected override void CopyParts() { Vertices = Copy(Vertices, v => new Vertex2D { Location = v.Location }); }
    }

    public class Solid : Entity
    {
        public override string ObjectName => "SOLID";
        public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
        public XYZ FirstCorner { get; set; }
        public XYZ SecondCorner { get; set; }
        public XYZ ThirdCorner { get; set; }
        public XYZ FourthCorner { get; set; }
    }

    public class Shape : Entity
    {
        public override string ObjectName => "SHAPE";
        public XYZ InsertionPoint { get; set; }
        public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
    }

    public abstract class CadWipeoutBase : Entity
    {
        public XYZ InsertPoint { get; set; }
    }

    public class HatchPattern
    {
        public class Line
        {
            public XY BasePoint { get; set; }
        }

        public List<Line> Lines { get; private set; } = new List<Line>();
        internal HatchPattern Copia() { return new HatchPattern { Lines = Lines.Select(l => new Line { BasePoint = l.BasePoint }).ToList() }; }
    }

    public class Hatch : Entity
    {
        public class BoundaryPath
        {
            public abstract class Edge
            {
                internal virtual Edge Copia() { return (Edge)MemberwiseClone(); }
            }

            public class Line : Edge
            {
                public XY Start { get; set; }
                public XY End { get; set; }
            }

            public class Arc : Edge
            {
                public XY Center { get; set; }
                public double Radius { get; set; }
            }

            public class Ellipse : Edge
            {
                public XY Center { get; set; }
            }

            public class Polyline : Edge
            {
                public List<XYZ> Vertices { get; private set; } = new List<XYZ>();
                internal override Edge Copia() { return new Polyline { Vertices = Copy(Vertices) }; }
            }

            public class Spline : Edge
            {
                public List<XYZ> ControlPoints { get; private set; } = new List<XYZ>();
                public List<XY> FitPoints { get; private set; } = new List<XY>();
                internal override Edge Copia() { return new Spline { ControlPoints = Copy(ControlPoints), FitPoints = Copy(FitPoints) }; }
            }

            /// <summary>Boundary objects the path is associated with (references, not owned).</summary>
            public List<Entity> Entities { get; private set; } = new List<Entity>();
            public List<Edge> Edges { get; private set; } = new List<Edge>();
        }

        public override string ObjectName => "HATCH";
        public bool IsAssociative { get; set; }
        public XYZ Normal { get; set; } = new XYZ(0, 0, 1);
        public double Elevation { get; set; }
        public HatchPattern Pattern { get; internal set; } = new HatchPattern();
        public List<BoundaryPath> Paths { get; private set; } = new List<BoundaryPath>();
        public List<XY> SeedPoints { get; private set; } = new List<XY>();

        protected override void CopyParts()
        {
            Pattern = Pattern?.Copia();
            SeedPoints = Copy(SeedPoints);
            Paths = Copy(Paths, p =>
            {
                BoundaryPath c = new BoundaryPath();
                c.Entities.AddRange(p.Entities);
                c.Edges.AddRange(p.Edges.Select(e => e.Copia()));
                return c;
            });
        }
    }

    public class Viewport : Entity
    {
        public override string ObjectName => "VIEWPORT";
        /// <summary>Id 1 is the viewport of the paper itself.</summary>
        public short Id { get; set; }
        public bool RepresentsPaper => Id == 1;
        public XYZ Center { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public XYZ ViewDirection { get; set; } = new XYZ(0, 0, 1);
        public XYZ ViewTarget { get; set; }
        public XY ViewCenter { get; set; }
        public double ViewHeight { get; set; }
        public double TwistAngle { get; set; }
        public double FrontClipPlane { get; set; }
        public double BackClipPlane { get; set; }
        public bool UcsPerViewport { get; set; }
        public XYZ UcsOrigin { get; set; }
        public int Status { get; set; }
        public Entity Boundary { get; set; }
        public List<Layer> FrozenLayers { get; private set; } = new List<Layer>();

        public override BoundingBox GetBoundingBox()
        {
            return new BoundingBox(Center + new XYZ(-Width / 2, -Height / 2, 0), Center + new XYZ(Width / 2, Height / 2, 0));
        }
        public override void ApplyTranslation(XYZ d) { Center += d; }
        protected override void CopyParts() { FrozenLayers = Copy(FrozenLayers); }
    }

    /// <summary>ACIS body (3DSOLID, REGION, BODY, surfaces).</summary>
    public class ModelerGeometry : Entity { public override string ObjectName => "3DSOLID"; }

    public class MultiLeader : Entity { public override string ObjectName => "MULTILEADER"; }

    public class ProxyEntity : Entity { public override string ObjectName => "ACAD_PROXY_ENTITY"; }

    /// <summary>An entity of a type the library has no class for; kept by its DXF name.</summary>
    public class UnknownEntity : Entity
    {
        public string DxfName { get; set; }
        public override string ObjectName => DxfName;
    }
}
