/*
 * Holds the merger's state and the shared helpers for reading sheets, naming layouts, measuring
 * where each sheet sits in model space and refusing sheets the merge cannot carry. The counters
 * and caches belong to one instance. _caixaBloco is cleared after each sheet, while the others
 * keep growing across all sheets of one Montar call. Ler and the Conferir checks run right after
 * each sheet is read. RegiaoModel combines entity boxes from CaixaInsert and CaixaXref with
 * viewport windows from JanelaWcs into the region Montar uses for placement. BaseDcs, Meias and
 * DeslocarVista supply the view-plane maths used by placement and by Checar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace Artemis.DwgUnico
{
    /// <summary>
    /// A juncao em si: junta N arquivos de prancha em um DWG so, sem AutoCAD.
    /// </summary>
    public sealed partial class JuncaoDwg
    {
        readonly OpcoesJuncao _op;
        /// <summary>
        /// Counter behind the new names of anonymous blocks; it only grows.
        /// </summary>
        int _anon;
        /// <summary>
        /// Counter behind the "*Paper_Space" block names of new layouts.
        /// </summary>
        int _papelSeq;
        /// <summary>
        /// Failed XData copies; only the first two produce a warning.
        /// </summary>
        int _falhasXData;
        /// <summary>
        /// Signature per destination table entry, keyed by the entry object.
        /// </summary>
        readonly Dictionary<object, string> _sigCache = new Dictionary<object, string>();
        /// <summary>
        /// Box per block definition in the current sheet. A null value is cached too, for blocks
        /// with no finite box.
        /// </summary>
        readonly Dictionary<BlockRecord, BoundingBox?> _caixaBloco = new Dictionary<BlockRecord, BoundingBox?>();
        /// <summary>
        /// Xref blocks whose path was already rewritten; CorrigirCaminhosXref skips them when
        /// source and destination are the same document.
        /// </summary>
        readonly HashSet<BlockRecord> _jaCorrigidos = new HashSet<BlockRecord>();

        public JuncaoDwg(OpcoesJuncao op)
        {
            // Null options mean default options.
            _op = op ?? new OpcoesJuncao();
        }

        // ------------------------------------------------------------------
        // leitura/gravacao do documento
        // ------------------------------------------------------------------

        public static CadDocument Ler(string arquivo)
        {
            // A missing file is an input error, raised before the reader is created.
            if (!File.Exists(arquivo))
                throw new FalhaJuncao(CodigoSaida.Entrada,
                    "Arquivo da prancha nao encontrado: " + arquivo);

            // Failsafe: nunca jogar excecao numa entidade ruim.
            // KeepUnknown*: preservar classe de entidade/objeto que a lib nao
            // implemente.
            DwgReaderConfiguration cfg = new DwgReaderConfiguration
            {
                Failsafe = true,
                KeepUnknownEntities = true,
                KeepUnknownNonGraphicalObjects = true
            };

            try
            {
                // Reader notifications go to an empty handler and are discarded.
                return DwgReader.Read(arquivo, cfg, delegate (object s, NotificationEventArgs e) { });
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new FalhaJuncao(CodigoSaida.Entrada,
                    "Nao consegui ler o DWG da prancha '" + Path.GetFileName(arquivo) + "': " + e.Message, e);
            }
        }

        /// <summary>
        /// Nome de folha: sem &lt; &gt; / \ " : ; ? * | , = ` e sem duplicata.
        /// As letras proibidas viram '-'.
        /// </summary>
        public static string SanitizarNomeLayout(string bruto, ICollection<string> usados, int maxLen = 255)
        {
            // Forbidden characters become '-' and control characters become spaces. "Planta:
            // Terreo" gives "Planta- Terreo".
            StringBuilder sb = new StringBuilder();
            foreach (char c in bruto ?? "")
            {
                if ("<>/\\\":;?*|,=`".IndexOf(c) >= 0) sb.Append('-');
                else if (char.IsControl(c)) sb.Append(' ');
                else sb.Append(c);
            }
            // Runs of whitespace collapse to one space. A name that ends up empty, including a
            // null input, becomes "Folha".
            string lim = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            if (lim.Length == 0) lim = "Folha";
            // "Model" e nome reservado do layout do model space.
            if (string.Equals(lim, "Model", StringComparison.OrdinalIgnoreCase)) lim = "Model (folha)";
            // Truncated to maxLen before the uniqueness check.
            if (lim.Length > maxLen) lim = lim.Substring(0, maxLen).TrimEnd();
            string baseNome = lim;
            int n = 2;
            // Case-insensitive clash adds " (2)", " (3)", … until free. The base is cut so the
            // suffix still fits in maxLen: "Folha" already used gives "Folha (2)".
            while (usados.Any(delegate (string u) { return string.Equals(u, lim, StringComparison.OrdinalIgnoreCase); }))
            {
                string suf = " (" + (n++) + ")";
                lim = (baseNome.Length + suf.Length > maxLen ? baseNome.Substring(0, maxLen - suf.Length).TrimEnd() : baseNome) + suf;
            }
            // The chosen name is added to usados, so callers must pass the same collection for
            // every name that has to stay unique.
            usados.Add(lim);
            return lim;
        }

        // ==================================================================
        // montagem
        // ==================================================================

        static List<Layout> LayoutsDePapelUteis(CadDocument doc)
        {
            // Paper layouts only, skipping Model and any layout without a block, in tab order.
            List<Layout> papeis = doc.Layouts.Where(delegate (Layout l) { return l.Name != "Model" && l.AssociatedBlock != null; })
                                             .OrderBy(delegate (Layout l) { return l.TabOrder; }).ToList();
            // Layout que so tem o viewport do papel fica fora; se todos forem
            // assim, mantem so o primeiro para o arquivo unico nao ficar sem folha.
            List<Layout> com = papeis.Where(delegate (Layout l)
            {
                return l.AssociatedBlock.Entities.Any(delegate (Entity e)
                {
                    // A layout counts as useful if it has any entity other than the viewport that
                    // represents the paper itself.
                    return !(e is Viewport) || !((Viewport)e).RepresentsPaper;
                });
            }).ToList();
            return com.Count > 0 ? com : papeis.Take(1).ToList();
        }

        // ==================================================================
        // Extensoes
        // ==================================================================

        static bool Finita(BoundingBox b)
        {
            // Only finite or single-point boxes whose six coordinates are all finite count.
            if (b.Extent != BoundingBoxExtent.Finite && b.Extent != BoundingBoxExtent.Point) return false;
            foreach (double v in new double[] { b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z })
                if (double.IsNaN(v) || double.IsInfinity(v)) return false;
            return true;
        }

        /// <summary>Sistema de coordenadas da vista de um viewport (origem no alvo).</summary>
        internal struct Dcs
        {
            /// <summary>
            /// View target, the origin of view coordinates.
            /// </summary>
            public XYZ O;
            /// <summary>
            /// View X axis after the twist is applied.
            /// </summary>
            public XYZ X;
            public XYZ Y;
            /// <summary>
            /// Unit view direction.
            /// </summary>
            public XYZ N;
        }

        internal static Dcs BaseDcs(Viewport vp)
        {
            XYZ n = vp.ViewDirection;
            double len = Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
            // A zero view direction is treated as plan view, (0,0,1).
            n = len > 0 ? new XYZ(n.X / len, n.Y / len, n.Z / len) : new XYZ(0, 0, 1);
            // algoritmo do eixo arbitrario
            XYZ x = Math.Abs(n.X) < 0.015625 && Math.Abs(n.Y) < 0.015625 ? Cruz(new XYZ(0, 1, 0), n) : Cruz(new XYZ(0, 0, 1), n);
            x = Unit(x);
            XYZ y = Unit(Cruz(n, x));
            // The axes are rotated by minus the twist angle, matching how ViewCenter is expressed.
            double cos = Math.Cos(-vp.TwistAngle);
            double sin = Math.Sin(-vp.TwistAngle);
            XYZ xt = new XYZ(x.X * cos + y.X * sin, x.Y * cos + y.Y * sin, x.Z * cos + y.Z * sin);
            XYZ yt = new XYZ(-x.X * sin + y.X * cos, -x.Y * sin + y.Y * cos, -x.Z * sin + y.Z * cos);
            return new Dcs { O = vp.ViewTarget, X = xt, Y = yt, N = n };
        }

        internal static bool Planta(Viewport vp)
        {
            XYZ d = vp.ViewDirection;
            // Plan means looking straight down +Z, within 1e-9.
            return Math.Abs(d.X) < 1e-9 && Math.Abs(d.Y) < 1e-9 && d.Z > 0;
        }

        static bool Meias(Viewport vp, out double hw, out double hh)
        {
            hw = hh = 0;
            // Half-sizes of the view window in view units. The height comes from ViewHeight and
            // the width from the viewport's aspect: Width 200, Height 100, ViewHeight 50 give hh
            // 25, hw 50. Any non-positive size returns false.
            if (vp.Height <= 0 || vp.Width <= 0 || vp.ViewHeight <= 0) return false;
            hh = vp.ViewHeight / 2;
            hw = hh * (vp.Width / vp.Height);
            return !double.IsNaN(hw) && !double.IsInfinity(hw) && !double.IsNaN(hh) && !double.IsInfinity(hh);
        }

        /// <summary>Caixa em coordenadas do mundo da janela que o viewport enxerga.</summary>
        internal static BoundingBox? JanelaWcs(Viewport vp)
        {
            double hw, hh;
            if (!Meias(vp, out hw, out hh)) return null;
            Dcs d = BaseDcs(vp);
            BoundingBox? caixa = null;
            // The window's four corners are taken through the view axes into world space and
            // merged into a box.
            foreach (double sx in new double[] { -1, 1 })
            {
                foreach (double sy in new double[] { -1, 1 })
                {
                    double u = vp.ViewCenter.X + sx * hw;
                    double v = vp.ViewCenter.Y + sy * hh;
                    XYZ p = new XYZ(d.O.X + d.X.X * u + d.Y.X * v, d.O.Y + d.X.Y * u + d.Y.Y * v, d.O.Z + d.X.Z * u + d.Y.Z * v);
                    BoundingBox b = new BoundingBox(p, p);
                    caixa = caixa.HasValue ? caixa.Value.Merge(b) : b;
                }
            }
            return caixa;
        }

        static void DeslocarVista(Viewport vp, XYZ d)
        {
            Dcs b = BaseDcs(vp);
            // The shift is split into view-plane components, added to ViewCenter, and a component
            // along the view direction, added to both clip planes. For a plan view with twist 0, a
            // shift of (63000, 2000, 0) adds exactly that to ViewCenter and leaves the clips
            // alone.
            double dz = d.X * b.N.X + d.Y * b.N.Y + d.Z * b.N.Z;
            vp.ViewCenter = new XY(vp.ViewCenter.X + (d.X * b.X.X + d.Y * b.X.Y + d.Z * b.X.Z),
                                   vp.ViewCenter.Y + (d.X * b.Y.X + d.Y * b.Y.Y + d.Z * b.Y.Z));
            if (Math.Abs(dz) > 1e-9)
            {
                vp.FrontClipPlane += dz;
                vp.BackClipPlane += dz;
            }
            // A viewport with its own UCS has its UCS origin moved with the model.
            if (vp.UcsPerViewport)
                vp.UcsOrigin = vp.UcsOrigin + d;
        }

        static XYZ Cruz(XYZ a, XYZ b)
        {
            return new XYZ(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        static XYZ Unit(XYZ a)
        {
            double len = Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
            // A zero or NaN length returns the vector unchanged.
            if (!(len > 0)) return a;
            return new XYZ(a.X / len, a.Y / len, a.Z / len);
        }

        /// <summary>
        /// Caixa de uma insercao de xref: le o arquivo da propria xref e leva a
        /// caixa do model dele para o ponto de insercao.
        /// </summary>
        static BoundingBox? CaixaXref(Insert ins, string pastaFonte)
        {
            // Any failure, including a FalhaJuncao from Ler on an unreadable xref, gives null, and
            // the insert then adds nothing to the region.
            try
            {
                string caminho = ins.Block.BlockEntity != null ? ins.Block.BlockEntity.XRefPath : null;
                if (string.IsNullOrEmpty(caminho)) return null;
                string arq = Path.IsPathRooted(caminho) ? caminho : Path.GetFullPath(Path.Combine(pastaFonte, caminho));
                // A stored path that does not resolve is retried as the bare file name in the
                // sheet's own folder.
                if (!File.Exists(arq)) arq = Path.Combine(pastaFonte, Path.GetFileName(caminho));
                if (!File.Exists(arq)) return null;

                CadDocument xref = Ler(arq);
                BoundingBox? caixa = null;
                foreach (Entity e in xref.ModelSpace.Entities)
                {
                    try
                    {
                        BoundingBox b = e.GetBoundingBox();
                        if (Finita(b)) caixa = caixa.HasValue ? caixa.Value.Merge(b) : b;
                    }
                    catch { }
                }
                if (!caixa.HasValue) return null;

                // Each corner is taken from the block base point, scaled, rotated and moved to the
                // insertion point. Only X and Y are used and Z is set to 0.
                double cos = Math.Cos(ins.Rotation);
                double sin = Math.Sin(ins.Rotation);
                XYZ bp = ins.Block.BlockEntity.BasePoint;
                BoundingBox? r = null;
                foreach (double x in new double[] { caixa.Value.Min.X, caixa.Value.Max.X })
                {
                    foreach (double y in new double[] { caixa.Value.Min.Y, caixa.Value.Max.Y })
                    {
                        double u = (x - bp.X) * ins.XScale;
                        double v = (y - bp.Y) * ins.YScale;
                        XYZ p = new XYZ(ins.InsertPoint.X + u * cos - v * sin, ins.InsertPoint.Y + u * sin + v * cos, 0);
                        BoundingBox pb = new BoundingBox(p, p);
                        r = r.HasValue ? r.Value.Merge(pb) : pb;
                    }
                }
                return r;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Regiao ocupada pela prancha no model: entidades (xref pela caixa do
        /// arquivo dela) mais as janelas dos viewports das folhas.
        /// </summary>
        BoundingBox? RegiaoModel(CadDocument doc, IEnumerable<Layout> layouts, string pastaFonte)
        {
            BoundingBox? regiao = null;
            foreach (Entity e in doc.ModelSpace.Entities)
            {
                try
                {
                    Insert ins = e as Insert;
                    // An xref insert is measured by the model of the file it references, since its
                    // block holds no entities here.
                    if (ins != null && EhXref(ins.Block))
                    {
                        BoundingBox? x = CaixaXref(ins, pastaFonte);
                        if (x.HasValue) regiao = regiao.HasValue ? regiao.Value.Merge(x.Value) : x.Value;
                        continue;
                    }
                    // Other inserts go through CaixaInsert; everything else uses the library's
                    // box.
                    BoundingBox b = ins != null ? CaixaInsert(ins) : e.GetBoundingBox();
                    if (Finita(b)) regiao = regiao.HasValue ? regiao.Value.Merge(b) : b;
                }
                catch { }
            }
            foreach (Layout l in layouts)
            {
                // Windows of all viewports except the main one are added, so the region covers
                // what the sheet's layouts show even where the model is empty.
                Viewport geral = AcharGeral(l.AssociatedBlock);
                foreach (Viewport vp in l.AssociatedBlock.Entities.OfType<Viewport>().Where(delegate (Viewport v) { return v != geral; }))
                {
                    BoundingBox? j = JanelaWcs(vp);
                    if (j.HasValue && Finita(j.Value)) regiao = regiao.HasValue ? regiao.Value.Merge(j.Value) : j.Value;
                }
            }
            return regiao;
        }

        /// <summary>
        /// Caixa de uma insercao em planta a partir da caixa da definicao do bloco
        /// (guardada por bloco); nos outros casos, a caixa da propria lib.
        /// </summary>
        BoundingBox CaixaInsert(Insert ins)
        {
            XYZ n = ins.Normal;
            // Non-plan normals, arrayed inserts and inserts without a block use the library's own
            // box.
            if (Math.Abs(n.X) > 1e-9 || Math.Abs(n.Y) > 1e-9 || n.Z <= 0 || ins.ColumnCount > 1 || ins.RowCount > 1 || ins.Block == null)
                return ins.GetBoundingBox();

            BoundingBox? caixa;
            if (!_caixaBloco.TryGetValue(ins.Block, out caixa))
            {
                caixa = null;
                foreach (Entity e in ins.Block.Entities)
                {
                    // Attribute definitions are skipped when building the block's box.
                    if (e is AttributeDefinition) continue;
                    try
                    {
                        // Nested inserts are measured the same way, so they use and fill the cache
                        // too.
                        BoundingBox b = e is Insert ? CaixaInsert((Insert)e) : e.GetBoundingBox();
                        if (Finita(b)) caixa = caixa.HasValue ? caixa.Value.Merge(b) : b;
                    }
                    catch { }
                }
                _caixaBloco[ins.Block] = caixa;
            }
            // A block with no finite content falls back to the library's box.
            if (!caixa.HasValue) return ins.GetBoundingBox();

            XYZ bp = ins.Block.BlockEntity != null ? ins.Block.BlockEntity.BasePoint : XYZ.Zero;
            double cos = Math.Cos(ins.Rotation);
            double sin = Math.Sin(ins.Rotation);
            BoundingBox? r = null;
            foreach (double x in new double[] { caixa.Value.Min.X, caixa.Value.Max.X })
            {
                foreach (double y in new double[] { caixa.Value.Min.Y, caixa.Value.Max.Y })
                {
                    foreach (double z in new double[] { caixa.Value.Min.Z, caixa.Value.Max.Z })
                    {
                        // All eight corners of the definition box are transformed: move by the
                        // base point, scale per axis, rotate in XY, add the insertion point. The
                        // loops always run, so r has a value.
                        double u = (x - bp.X) * ins.XScale;
                        double v = (y - bp.Y) * ins.YScale;
                        double w = (z - bp.Z) * ins.ZScale;
                        XYZ p = new XYZ(ins.InsertPoint.X + u * cos - v * sin, ins.InsertPoint.Y + u * sin + v * cos, ins.InsertPoint.Z + w);
                        BoundingBox pb = new BoundingBox(p, p);
                        r = r.HasValue ? r.Value.Merge(pb) : pb;
                    }
                }
            }
            return r.Value;
        }

        // ------------------------------------------------------------------
        // Conferencia de versao e geometria APOS a leitura
        // ------------------------------------------------------------------

        static bool EhXref(BlockRecord b)
        {
            // Both attached and overlay xrefs count.
            return b != null && (b.Flags & (BlockTypeFlags.XRef | BlockTypeFlags.XRefOverlay)) != 0;
        }

        static void ConferirVersaoEntrada(CadDocument doc, string arquivo)
        {
            // Only AC1032 files are accepted; anything else stops the merge with a version error.
            if (doc.Header.Version != ACadVersion.AC1032)
                throw new FalhaJuncao(CodigoSaida.Versao,
                    "A prancha '" + Path.GetFileName(arquivo) + "' esta em DWG " + doc.Header.Version +
                    "; a juncao sem AutoCAD so le DWG 2018 (AC1032) — lendo 2013/2010 o arquivo unico sai ilegivel no AutoCAD (medido).");
        }

        /// <summary>
        /// Recusa a prancha que tem entidade que a juncao sem AutoCAD nao
        /// preserva, contando por tipo em todos os blocos.
        /// </summary>
        static void ConferirGeometria(CadDocument doc, string arquivo)
        {
            // Counts, by type name in ordinal order, the entities that Translacao.NaoPreservado
            // reports, over every block including model and paper spaces.
            SortedDictionary<string, int> nao = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (BlockRecord bl in doc.BlockRecords)
            {
                foreach (Entity e in bl.Entities)
                {
                    string t = Translacao.NaoPreservado(e);
                    if (t == null) continue;
                    int n = 0;
                    nao.TryGetValue(t, out n);
                    nao[t] = n + 1;
                }
            }
            if (nao.Count == 0) return;
            // 3D solids, regions or bodies add advice on exporting them as polymesh to the
            // message.
            bool corpo = nao.Keys.Any(delegate (string k) { return k == "3DSOLID" || k == "REGION" || k == "BODY"; });
            throw new FalhaJuncao(CodigoSaida.Geometria,
                "A prancha '" + Path.GetFileName(arquivo) + "' tem " +
                string.Join(", ", nao.Select(delegate (KeyValuePair<string, int> kv) { return kv.Value + " " + kv.Key; })) +
                ": sem o AutoCAD o DWG unico perderia essa geometria (ou sairia ilegivel)" +
                (corpo ? ". Solidos 3D (ACIS) vem de vista 3D/isometrica: exportar os solidos como 'Malha Poligonal (Polymesh)' evita o problema." : "."));
        }

        /// <summary>
        /// Xref nao se junta sem o AutoCAD (Bind embute o grafo externo): com a
        /// politica de recusa, a prancha com xref para a juncao.
        /// </summary>
        void ConferirXref(CadDocument doc, string arquivo)
        {
            // Only the Rejeitar policy checks; with the others, xrefs are kept and their paths
            // rewritten later.
            if (_op.Xref != PoliticaXref.Rejeitar) return;
            List<string> xr = doc.BlockRecords.Where(EhXref).Select(delegate (BlockRecord b) { return b.Name; }).ToList();
            if (xr.Count > 0)
                throw new FalhaJuncao(CodigoSaida.XrefPrecisaBind,
                    "A prancha '" + Path.GetFileName(arquivo) + "' tem " + xr.Count + " referencia(s) externa(s) (xref: " +
                    string.Join(", ", xr.Take(3)) + (xr.Count > 3 ? "..." : "") + "). O DWG unico precisa embutir o xref, e isso so o AutoCAD faz.");
        }
    }
}
