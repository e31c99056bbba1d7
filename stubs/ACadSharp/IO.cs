// Stand-in for the DWG library ACadSharp: reader and writer. They do NOT read or write DWG: they keep
// the stand-in's document model in a plain text format of its own, one object per line, so that
// programs built on the stand-in can run end to end on files it wrote.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.IO
{
    public class CadReaderConfiguration
    {
        /// <summary>On a line the reader cannot take, notify and go on instead of failing.</summary>
        public bool Failsafe { get; set; }
        /// <summary>Keep an entity of an unknown type as an UnknownEntity.</summary>
        public bool KeepUnknownEntities { get; set; }
        /// <summary>
        /// This reader never reads this flag. A line of an unknown type that is not under an
        /// Entities property is reported and dropped with every line indented under it, or throws
        /// without Failsafe, whereas the library keeps such objects as unknown non-graphical
        /// objects when the flag is set.
        /// </summary>
        public bool KeepUnknownNonGraphicalObjects { get; set; }
    }

    public class DwgReaderConfiguration : CadReaderConfiguration { }

    public static class DwgReader
    {
        /// <summary>
        /// The library's reader decodes a binary DWG, but this one takes only text that this stub's
        /// DwgWriter wrote. A file whose first line is not the signature throws
        /// InvalidDataException whatever Failsafe says. Layer, style, block and entity-handle
        /// references are resolved only after every line has been read.
        /// </summary>
        public static CadDocument Read(string fileName, DwgReaderConfiguration configuration, NotificationEventHandler notification)
        {
            return new FormatoTexto.Leitor(configuration ?? new DwgReaderConfiguration(), notification).Ler(fileName);
        }
    }

    public static class DwgWriter
    {
        /// <summary>
        /// The library writes a binary DWG. Here the document goes out as UTF-8 text in this stub's
        /// own format, which only this stub's DwgReader reads back, and an existing file is
        /// overwritten.
        /// </summary>
        public static void Write(string fileName, CadDocument document)
        {
            FormatoTexto.Escrever(fileName, document);
        }
    }

    /// <summary>
    /// The file: a first line that says what it is, then one line per object,
    /// "&lt;indent&gt;&lt;property of the parent, or *&gt;\t&lt;type&gt;\t&lt;Property=value&gt;...".
    /// The indent (one space a level) places a line under the object above it. Tables, layers,
    /// blocks and entities that an object points at are written by name or handle.
    /// </summary>
    internal static class FormatoTexto
    {
        internal const string Assinatura = "ACADSHARP STAND-IN TEXT DRAWING 1 - THIS IS NOT A DWG FILE";
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// The property pass skips the properties named here and every property of type Layout;
        /// extended data is written separately below. Reactors, which a DWG file stores, are not
        /// saved at all, so they are empty after a read, and a block gets its layout back only
        /// through a top-level layout's AssociatedBlock.
        /// </summary>
        static readonly HashSet<string> Fora = new HashSet<string> { "Handle", "Document", "ObjectName", "ExtendedData", "Reactors", "RepresentsPaper", "IsAnonymous", "ModelSpace" };

        static IEnumerable<PropertyInfo> Propriedades(Type t)
        {
            return t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && !Fora.Contains(p.Name) && p.PropertyType != typeof(Layout));
        }

        static bool Simples(Type t)
        {
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(XYZ) || t == typeof(XY) || t == typeof(Color) || t == typeof(PaperMargin);
        }

        static Type Item(Type lista) { return lista.IsGenericType && lista.GetGenericTypeDefinition() == typeof(List<>) ? lista.GetGenericArguments()[0] : null; }

        static string D(double d) { return d.ToString("R", CI); }

        static string Formatar(object v)
        {
            switch (v)
            {
                case XYZ p: return D(p.X) + "," + D(p.Y) + "," + D(p.Z);
                case XY p: return D(p.X) + "," + D(p.Y);
                case PaperMargin m: return D(m.Left) + "," + D(m.Bottom) + "," + D(m.Right) + "," + D(m.Top);
                case Color c: return c.IsByLayer ? "BL" : c.IsByBlock ? "BB" : c.IsTrueColor ? "T" + c.R + "," + c.G + "," + c.B : "I" + c.Index;
                case double d: return D(d);
                case IFormattable f: return f.ToString(null, CI);
                default: return Convert.ToString(v, CI);
            }
        }

        static object Valor(string s, Type t)
        {
            double[] n = t != typeof(XYZ) && t != typeof(XY) && t != typeof(PaperMargin) ? null : s.Split(',').Select(x => double.Parse(x, NumberStyles.Float, CI)).ToArray();
            if (t == typeof(string)) return s;
            if (t == typeof(XYZ)) return new XYZ(n[0], n[1], n[2]);
            if (t == typeof(XY)) return new XY(n[0], n[1]);
            if (t == typeof(PaperMargin)) return new PaperMargin(n[0], n[1], n[2], n[3]);
            if (t == typeof(Color))
            {
                if (s == "BL") return new Color(256);
                if (s == "BB") return new Color(0);
                if (s[0] == 'I') return new Color(short.Parse(s.Substring(1), CI));
                byte[] rgb = s.Substring(1).Split(',').Select(x => byte.Parse(x, CI)).ToArray();
                return new Color(rgb[0], rgb[1], rgb[2]);
            }
            return t.IsEnum ? Enum.Parse(t, s) : Convert.ChangeType(s, t, CI);
        }

        static string Escapar(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }

        static string Desescapar(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------ gravacao

        internal static void Escrever(string arquivo, CadDocument doc)
        {
            using (StreamWriter w = new StreamWriter(arquivo, false, new UTF8Encoding(false)))
            {
                w.WriteLine(Assinatura);
                Objeto(w, doc.Header, 0, "*", null);
                IEnumerable<object> todos = doc.LineTypes.Cast<object>().Concat(doc.TextStyles).Concat(doc.Layers).Concat(doc.DimensionStyles)
                    .Concat(doc.BlockRecords).Concat(doc.Layouts).Concat(doc.ImageDefinitions);
                foreach (object o in todos) Objeto(w, o, 0, "*", null);
            }
        }

        static void Objeto(TextWriter w, object o, int nivel, string prop, string extra)
        {
            List<string> campos = new List<string> { new string(' ', nivel) + prop, o.GetType().FullName };
            if (extra != null) campos.Add(extra);
            CadObject co = o as CadObject;
            if (co != null) campos.Add("H=" + co.Handle.ToString("X", CI));
            List<Action> filhos = new List<Action>();
            foreach (PropertyInfo p in Propriedades(o.GetType()))
            {
                object v = p.GetValue(o);
                if (v == null) continue;
                Type t = p.PropertyType, item = Item(t);
                bool gravavel = p.GetSetMethod(true) != null;
                if (Simples(t) && gravavel) campos.Add(p.Name + "=" + Escapar(Formatar(v)));
                else if (typeof(TableEntry).IsAssignableFrom(t) && gravavel) campos.Add(p.Name + "=" + Escapar(((TableEntry)v).Name));
                else if (t == typeof(Entity)) campos.Add(p.Name + "=" + ((Entity)v).Handle.ToString("X", CI));
                else if (item != null && Simples(item)) campos.Add(p.Name + "=" + string.Join(";", ((IEnumerable)v).Cast<object>().Select(Formatar)));
                else if (item != null && typeof(TableEntry).IsAssignableFrom(item)) campos.Add(p.Name + "=" + Escapar(string.Join(";", ((IEnumerable)v).Cast<TableEntry>().Select(x => x.Name))));
                // a list of plain Entity holds references (hatch boundaries); a list of a given entity type holds its own parts
                else if (item == typeof(Entity)) campos.Add(p.Name + "=" + string.Join(";", ((IEnumerable)v).Cast<Entity>().Select(x => x.Handle.ToString("X", CI))));
                else if (v is IEnumerable lista && !(v is string)) filhos.Add(() => { foreach (object x in lista) Objeto(w, x, nivel + 1, p.Name, null); });
                else if (!Simples(t)) filhos.Add(() => Objeto(w, v, nivel + 1, p.Name, null));
            }
            if (co != null)
                foreach (KeyValuePair<AppId, ExtendedData> kv in co.ExtendedData)
                    filhos.Add(() => Objeto(w, kv.Value, nivel + 1, "ExtendedData", "App=" + Escapar(kv.Key.Name)));
            w.WriteLine(string.Join("\t", campos));
            foreach (Action f in filhos) f();
        }

        // ------------------------------------------------------------------ leitura

        internal sealed class Leitor
        {
            readonly DwgReaderConfiguration _cfg;
            readonly NotificationEventHandler _aviso;
            readonly CadDocument _doc = new CadDocument(true);
            readonly Dictionary<ulong, Entity> _porHandle = new Dictionary<ulong, Entity>();
            readonly List<Action> _referencias = new List<Action>();

            internal Leitor(DwgReaderConfiguration cfg, NotificationEventHandler aviso) { _cfg = cfg; _aviso = aviso; }

            void Avisar(string m)
            {
                if (!_cfg.Failsafe) throw new InvalidDataException(m);
                if (_aviso != null) _aviso(this, new NotificationEventArgs(m));
            }

            internal CadDocument Ler(string arquivo)
            {
                string[] linhas = File.ReadAllLines(arquivo, Encoding.UTF8);
                if (linhas.Length == 0 || linhas[0] != Assinatura)
                    throw new InvalidDataException("'" + Path.GetFileName(arquivo) + "' is not a drawing in the ACadSharp stand-in's text format (the stand-in reads no real DWG)");
                List<object> pilha = new List<object>();
                int pular = int.MaxValue;
                for (int i = 1; i < linhas.Length; i++)
                {
                    if (linhas[i].Trim().Length == 0) continue;
                    int nivel = linhas[i].Length - linhas[i].TrimStart(' ').Length;
                    if (nivel > pular) continue;
                    pular = int.MaxValue;
                    string[] campos = linhas[i].TrimStart(' ').Split('\t');
                    object o;
                    try { o = Objeto(campos, nivel == 0 ? null : pilha[nivel - 1]); }
                    catch (Exception e) when (!(e is InvalidDataException))
                    {
                        Avisar("line " + (i + 1) + ": " + e.Message);
                        o = null;
                    }
                    if (o == null) { pular = nivel; continue; }
                    pilha.RemoveRange(nivel, pilha.Count - nivel);
                    pilha.Add(o);
                }
                foreach (Action r in _referencias) r();
                return _doc;
            }

            object Objeto(string[] campos, object pai)
            {
                string prop = campos[0];
                Type t = typeof(CadDocument).Assembly.GetType(campos[1]);
                if (t == null)
                {
                    // KeepUnknownEntities works here only by type name. An unreadable type on a
                    // line under an Entities property becomes an UnknownEntity whose DxfName is
                    // the type name as written, not a DXF class name as in the library.
                    if (!(_cfg.KeepUnknownEntities && prop == "Entities")) { Avisar("unknown type " + campos[1]); return null; }
                    t = typeof(UnknownEntity);
                }
                object o = t == typeof(global::ACadSharp.Header.CadHeader) ? _doc.Header
                    : t == typeof(ExtendedData) ? new ExtendedData(new ExtendedDataRecord[0])
                    : Activator.CreateInstance(t, true);
                if (o is UnknownEntity u && u.DxfName == null) u.DxfName = campos[1];
                string app = null;
                foreach (string campo in campos.Skip(2))
                {
                    int k = campo.IndexOf('=');
                    string nome = campo.Substring(0, k), valor = Desescapar(campo.Substring(k + 1));
                    if (nome == "App") app = valor;
                    else if (nome == "H") { ((CadObject)o).Document = _doc; ((CadObject)o).Handle = ulong.Parse(valor, NumberStyles.HexNumber, CI); }
                    else Campo(o, o.GetType().GetProperty(nome), valor);
                }
                if (o is Entity e && e.Handle != 0) _porHandle[e.Handle] = e;
                Colocar(o, prop, pai, app);
                return o;
            }

            void Campo(object o, PropertyInfo p, string valor)
            {
                Type t = p.PropertyType, item = Item(t);
                string[] partes = valor.Length == 0 ? new string[0] : valor.Split(';');
                if (Simples(t)) p.SetValue(o, Valor(valor, t));
                else if (typeof(TableEntry).IsAssignableFrom(t)) _referencias.Add(() => p.SetValue(o, Entrada(t, valor)));
                else if (t == typeof(Entity)) _referencias.Add(() => p.SetValue(o, PorHandle(valor)));
                else if (item != null && Simples(item)) foreach (string x in partes) ((IList)p.GetValue(o)).Add(Valor(x, item));
                else if (typeof(TableEntry).IsAssignableFrom(item)) _referencias.Add(() => { foreach (string x in partes) ((IList)p.GetValue(o)).Add(Entrada(item, x)); });
                else if (item == typeof(Entity)) _referencias.Add(() => { foreach (string x in partes) ((IList)p.GetValue(o)).Add(PorHandle(x)); });
            }

            Entity PorHandle(string h)
            {
                Entity e;
                if (!_porHandle.TryGetValue(ulong.Parse(h, NumberStyles.HexNumber, CI), out e)) Avisar("no entity with handle " + h);
                return e;
            }

            object Entrada(Type t, string nome)
            {
                IEnumerable<TableEntry> tabela = t == typeof(Layer) ? _doc.Layers : t == typeof(LineType) ? _doc.LineTypes
                    : t == typeof(TextStyle) ? _doc.TextStyles : t == typeof(DimensionStyle) ? (IEnumerable<TableEntry>)_doc.DimensionStyles : _doc.BlockRecords;
                TableEntry e = tabela.FirstOrDefault(x => string.Equals(x.Name, nome, StringComparison.OrdinalIgnoreCase));
                if (e == null) Avisar(t.Name + " '" + nome + "' is not in the file");
                return e;
            }

            /// <summary>A top line goes into its table or collection; a line under another one into the property it names.</summary>
            void Colocar(object o, string prop, object pai, string app)
            {
                if (pai == null)
                {
                    switch (o)
                    {
                        case LineType lt: _doc.LineTypes.Add(lt); break;
                        case TextStyle ts: _doc.TextStyles.Add(ts); break;
                        case Layer la: _doc.Layers.Add(la); break;
                        case DimensionStyle ds: _doc.DimensionStyles.Add(ds); break;
                        case BlockRecord br: _doc.BlockRecords.Add(br); break;
                        case ImageDefinition im: _doc.ImageDefinitions.Add(im); break;
                        case Layout l:
                            _doc.Layouts.Add(l);
                            _referencias.Add(() => { if (l.AssociatedBlock != null) l.AssociatedBlock.Layout = l; });
                            break;
                    }
                    return;
                }
                if (prop == "ExtendedData") { ((CadObject)pai).ExtendedData.Add(app, (ExtendedData)o); return; }
                PropertyInfo p = pai.GetType().GetProperty(prop);
                object atual = p.GetValue(pai);
                if (atual is EntityCollection ec) ec.Add((Entity)o);
                else if (atual is IList lista && Item(p.PropertyType) != null) lista.Add(o);
                else p.SetValue(pai, o);
            }
        }
    }
}
