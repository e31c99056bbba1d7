// Stand-in for the DWG library ACadSharp: the document, its objects, colours and versions, with real
// in-memory state (tables, blocks, layouts, entities and handles). Not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Collections;
using ACadSharp.Tables;
using ACadSharp.XData;

namespace ACadSharp
{
    public enum ACadVersion { Unknown, AC1018, AC1021, AC1024, AC1027, AC1032 }

    public class NotificationEventArgs : EventArgs
    {
        public string Message { get; }
        public NotificationEventArgs(string message) { Message = message; }
    }

    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    /// <summary>Colour: by layer (the default), by block, an index (1-255) or a true colour.</summary>
    public struct Color
    {
        readonly byte _tipo;   // 0 by layer, 1 by block, 2 index, 3 true colour
        readonly short _indice;
        readonly byte _r, _g, _b;

        public Color(short index) : this() { _tipo = (byte)(index == 256 ? 0 : index == 0 ? 1 : 2); _indice = index; }
        public Color(byte r, byte g, byte b) : this() { _tipo = 3; _r = r; _g = g; _b = b; }

        public bool IsByLayer => _tipo == 0;
        public bool IsByBlock => _tipo == 1;
        public bool IsTrueColor => _tipo == 3;
        public short Index => _tipo == 0 ? (short)256 : _tipo == 1 ? (short)0 : _tipo == 2 ? _indice : (short)-1;
        public byte R => _r;
        public byte G => _g;
        public byte B => _b;
    }

    /// <summary>Base of every object a document holds.</summary>
    public abstract class CadObject
    {
        List<CadObject> _reatores = new List<CadObject>();

        public ulong Handle { get; internal set; }
        public abstract string ObjectName { get; }
        public CadDocument Document { get; internal set; }
        public ExtendedDataDictionary ExtendedData { get; private set; } = new ExtendedDataDictionary();
        public IReadOnlyList<CadObject> Reactors => _reatores;

        public void AddReactor(CadObject o) { if (!_reatores.Contains(o)) _reatores.Add(o); }

        /// <summary>A copy that belongs to no document, with no handle, extended data or reactors.</summary>
        public virtual CadObject Clone()
        {
            CadObject c = (CadObject)MemberwiseClone();
            c.Handle = 0;
            c.Document = null;
            c.ExtendedData = new ExtendedDataDictionary();
            c._reatores = new List<CadObject>();
            c.CopyParts();
            return c;
        }

        /// <summary>Replaces the lists an object owns with copies, so a clone shares none of them.</summary>
        protected virtual void CopyParts() { }

        internal static List<T> Copy<T>(List<T> l, Func<T, T> item = null) { return l.Select(item ?? (x => x)).ToList(); }
    }

    public class CadDocument
    {
        ulong _proximoHandle = 1;

        public global::ACadSharp.Header.CadHeader Header { get; } = new global::ACadSharp.Header.CadHeader();
        public Table<LineType> LineTypes { get; }
        public Table<TextStyle> TextStyles { get; }
        public Table<Layer> Layers { get; }
        public Table<DimensionStyle> DimensionStyles { get; }
        public Table<BlockRecord> BlockRecords { get; }
        public LayoutCollection Layouts { get; }
        public List<ImageDefinition> ImageDefinitions { get; } = new List<ImageDefinition>();
        public BlockRecord ModelSpace => BlockRecords["*Model_Space"];

        /// <summary>A new drawing: layer 0, the standard line types and styles, the model and one paper layout.</summary>
        public CadDocument() : this(false)
        {
            foreach (string n in new[] { "ByLayer", "ByBlock", "Continuous" }) LineTypes.Add(new LineType { Name = n });
            Layers.Add(new Layer { Name = "0", Color = new Color(7), LineType = LineTypes["Continuous"] });
            TextStyles.Add(new TextStyle { Name = "Standard", Filename = "txt", Height = 0, Width = 1 });
            DimensionStyles.Add(new DimensionStyle { Name = "Standard", Style = TextStyles["Standard"] });
            Layout model = new Layout("Model", "*Model_Space");
            model.AssociatedBlock.Entities.Clear();
            Layouts.Add(model);
            Layouts.Add(new Layout("Layout1", "*Paper_Space") { TabOrder = 1 });
        }

        internal CadDocument(bool vazio)
        {
            LineTypes = new Table<LineType>(this);
            TextStyles = new Table<TextStyle>(this);
            Layers = new Table<Layer>(this);
            DimensionStyles = new Table<DimensionStyle>(this);
            BlockRecords = new Table<BlockRecord>(this);
            Layouts = new LayoutCollection(this);
        }

        /// <summary>Takes an object in: a new handle when it comes from elsewhere.</summary>
        internal void Adotar(CadObject o)
        {
            if (o.Document == this && o.Handle != 0) { _proximoHandle = Math.Max(_proximoHandle, o.Handle + 1); return; }
            o.Document = this;
            o.Handle = _proximoHandle++;
        }

        /// <summary>An entity added to one of this document's blocks: its layer, block and attributes
        /// become this document's, by name (a name the document lacks brings the entry along).</summary>
        internal void Importar(Entity e)
        {
            Adotar(e);
            if (e.Layer == null) e.Layer = Layers.Contains("0") ? Layers["0"] : null;
            else if (e.Layer.Document != this) e.Layer = ImportarEntrada(Layers, e.Layer);
            if (e is Insert ins)
            {
                ins.Block = ImportarBloco(ins.Block);
                foreach (AttributeEntity a in ins.Attributes) Importar(a);
            }
            if (e is Dimension d) d.Block = ImportarBloco(d.Block);
        }

        internal T ImportarEntrada<T>(Table<T> tabela, T entrada) where T : TableEntry
        {
            if (tabela.Contains(entrada.Name)) return tabela[entrada.Name];
            tabela.Add(entrada);
            return entrada;
        }

        BlockRecord ImportarBloco(BlockRecord b)
        {
            return b == null || b.Document == this ? b : ImportarEntrada(BlockRecords, b);
        }
    }
}
