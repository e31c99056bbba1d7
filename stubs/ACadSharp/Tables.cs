// Stand-in for the DWG library ACadSharp: symbol tables (line types, text styles, layers, dimension
// styles, block records) and the block entity, with real state. Not the real library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;

namespace ACadSharp.Tables
{
    public abstract class TableEntry : CadObject
    {
        public string Name { get; set; }
    }

    /// <summary>A table of named entries; names match ignoring case, and a renamed entry is found by its new name.</summary>
    public class Table<T> : IEnumerable<T> where T : TableEntry
    {
        readonly CadDocument _doc;
        readonly List<T> _entradas = new List<T>();

        internal Table(CadDocument doc) { _doc = doc; }

        T Achar(string nome) { return _entradas.FirstOrDefault(e => string.Equals(e.Name, nome, StringComparison.OrdinalIgnoreCase)); }

        public bool Contains(string name) { return Achar(name) != null; }

        public T this[string name] => Achar(name) ?? throw new KeyNotFoundException(typeof(T).Name + " '" + name + "' not in the table");

        public void Add(T entry)
        {
            if (Contains(entry.Name)) throw new ArgumentException(typeof(T).Name + " '" + entry.Name + "' already in the table");
            _doc.Adotar(entry);
            _entradas.Add(entry);
            if (entry is Layer l && l.LineType != null && l.LineType.Document != _doc) l.LineType = _doc.ImportarEntrada(_doc.LineTypes, l.LineType);
            if (entry is DimensionStyle d && d.Style != null && d.Style.Document != _doc) d.Style = _doc.ImportarEntrada(_doc.TextStyles, d.Style);
            if (entry is BlockRecord b) foreach (Entity e in b.Entities) _doc.Importar(e);
        }

        public bool Remove(string name)
        {
            T e = Achar(name);
            return e != null && _entradas.Remove(e);
        }

        public IEnumerator<T> GetEnumerator() { return _entradas.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class AppId : TableEntry
    {
        public override string ObjectName => "APPID";
        public AppId() { }
        public AppId(string name) { Name = name; }
    }

    public class LineType : TableEntry
    {
        public class Segment
        {
            /// <summary>
            /// A segment here has only a length and flags. The library's line type segments also
            /// carry an offset, rotation, scale, shape number, text style and text for complex line
            /// types.
            /// </summary>
            public double Length { get; set; }
            public int Flags { get; set; }
        }

        public override string ObjectName => "LTYPE";
        public double PatternLength { get; set; }
        public List<Segment> Segments { get; private set; } = new List<Segment>();
        protected override void CopyParts() { Segments = Copy(Segments, s => new Segment { Length = s.Length, Flags = s.Flags }); }
    }

    public class TextStyle : TableEntry
    {
        public override string ObjectName => "STYLE";
        public string Filename { get; set; }
        public string BigFontFilename { get; set; }
        public double Height { get; set; }
        public double Width { get; set; } = 1;
        public double ObliqueAngle { get; set; }
        public int Flags { get; set; }
        public int MirrorFlag { get; set; }
    }

    public class Layer : TableEntry
    {
        public override string ObjectName => "LAYER";
        public Color Color { get; set; } = new Color(7);
        public LineType LineType { get; set; }
        public short LineWeight { get; set; } = -3;
        public int Flags { get; set; }
        public bool PlotFlag { get; set; } = true;
        public bool IsOn { get; set; } = true;
    }

    public class DimensionStyle : TableEntry
    {
        public override string ObjectName => "DIMSTYLE";
        public double ScaleFactor { get; set; } = 1;
        public double ArrowSize { get; set; } = 2.5;
        public double TextHeight { get; set; } = 2.5;
        public double LinearScaleFactor { get; set; } = 1;
        public TextStyle Style { get; set; }
        public double ExtensionLineOffset { get; set; }
        public double ExtensionLineExtension { get; set; }
        public int DimensionUnit { get; set; }
        public short DecimalPlaces { get; set; }
    }

    /// <summary>A block definition; the model and each paper layout have one too.</summary>
    public class BlockRecord : TableEntry
    {
        public override string ObjectName => "BLOCK_RECORD";
        public BlockRecord() { Entities = new EntityCollection(this); }
        public BlockRecord(string name) : this() { Name = name; }

        public EntityCollection Entities { get; private set; }
        public Block BlockEntity { get; internal set; } = new Block();
        public BlockTypeFlags Flags { get; set; }
        public Layout Layout { get; internal set; }
        public bool IsAnonymous => Name != null && Name.StartsWith("*") && Layout == null
            && !Name.StartsWith("*Model", StringComparison.OrdinalIgnoreCase) && !Name.StartsWith("*Paper", StringComparison.OrdinalIgnoreCase);

        public BoundingBox GetBoundingBox()
        {
            BoundingBox b = BoundingBox.Null;
            foreach (Entity e in Entities) b = b.Merge(e.GetBoundingBox());
            return b;
        }
    }

    /// <summary>The entities of one block, in drawing order.</summary>
    public class EntityCollection : IEnumerable<Entity>
    {
        readonly BlockRecord _dono;
        readonly List<Entity> _lista = new List<Entity>();

        internal EntityCollection(BlockRecord dono) { _dono = dono; }

        public void Add(Entity e)
        {
            _lista.Add(e);
            e.Owner = _dono;
            if (_dono.Document != null) _dono.Document.Importar(e);
        }

        public bool Remove(Entity e) { return _lista.Remove(e); }
        public void Clear() { _lista.Clear(); }
        public IEnumerator<Entity> GetEnumerator() { return _lista.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace ACadSharp.Blocks
{
    /// <summary>
    /// Only the block type bits worth 1 to 8 have names here. The DXF block flags, which the
    /// library follows, also have 16 for externally dependent, 32 for a resolved xref and 64 for a
    /// referenced xref.
    /// </summary>
    [Flags]
    public enum BlockTypeFlags { None = 0, Anonymous = 1, NonConstantAttributeDefinitions = 2, XRef = 4, XRefOverlay = 8 }

    /// <summary>The BLOCK entity of a block record: base point and, for an xref, the file path.</summary>
    public class Block
    {
        /// <summary>
        /// Block here is a plain class with two properties, while in the library it derives from
        /// Entity and so also has a layer, color, handle and owner like other entities.
        /// </summary>
        public string XRefPath { get; set; }
        public XYZ BasePoint { get; set; }
    }
}
