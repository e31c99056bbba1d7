/*
 * Resolves name clashes between a sheet being merged and the destination document, and picks a
 * paper size for layouts whose page setup is empty. ResolverNomes calls ResolverTabela for line
 * types, text styles, layers, dimension styles and named blocks. When both documents have an entry
 * with the same name but a different signature, the source entry is renamed to name$NN. Every
 * anonymous internal block of the source gets a fresh name. Destination signatures are computed
 * only for clashing names and cached in _sigCache, which lasts across sheets. MidiaPdf, NomePapel,
 * MmPorUnidade and ExtensaoPapel turn a paper extent into millimetres and a media name for
 * ConfigurarPagina.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace Artemis.DwgUnico
{
    /// <summary>
    /// Tabelas da prancha: conflito de camada/estilo/tipo de linha/bloco e
    /// midia de plotagem.
    /// </summary>
    public sealed partial class JuncaoDwg
    {
        /// <summary>
        /// Invariant culture, so numbers in generated names and report lines always use '.' as
        /// decimal separator, whatever the machine's locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Names that are never renamed even when the two definitions differ; the destination's
        /// definition is kept and the difference is reported. Matching ignores case, so "defpoints"
        /// is also protected.
        /// </summary>
        static readonly HashSet<string> CamadasIntocaveis = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "0", "Defpoints" };
        static readonly HashSet<string> TiposLinhaIntocaveis = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ByLayer", "ByBlock", "Continuous" };
        static readonly HashSet<string> EstilosIntocaveis = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Standard" };
        /// <summary>
        /// Empty set used for blocks, so any clashing named block may be renamed.
        /// </summary>
        static readonly HashSet<string> Nenhum = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>As assinaturas de uma tabela, calculadas SOB DEMANDA para so
        /// os nomes que realmente colidem.</summary>
        sealed class SigLazy
        {
            /// <summary>
            /// Signature function for a destination entry; it is called on every TryGetValue hit,
            /// so any caching has to happen inside it.
            /// </summary>
            readonly Func<string, string> _f;
            /// <summary>
            /// Names that exist in the destination table, compared without case.
            /// </summary>
            readonly HashSet<string> _nomes;

            public SigLazy(Func<string, string> f, IEnumerable<string> nomes)
            {
                _f = f;
                _nomes = new HashSet<string>(nomes, StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// An unknown name returns false without calling _f. That is how ResolverTabela tells
            /// "free name" apart from "taken with signature X".
            /// </summary>
            public bool TryGetValue(string nome, out string sig)
            {
                if (!_nomes.Contains(nome)) { sig = null; return false; }
                sig = _f(nome);
                return true;
            }
        }

        /// <summary>
        /// For each source entry whose name also exists in the destination, compares sig(source)
        /// with the cached sig(destination). An entry with the same signature is left alone, so the
        /// destination definition is reused. A different one is renamed in the source document
        /// before anything is cloned. sig must give equal strings for definitions that count as the
        /// same.
        /// </summary>
        void ResolverTabela<T>(IEnumerable<T> fonte, IEnumerable<T> destino,
            Func<T, string> sig, string rotulo, FolhaRelatorio rel, ISet<string> intocaveis) where T : TableEntry
        {
            Dictionary<string, T> porNome = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            // With duplicate names (case-insensitive), the later destination entry wins.
            foreach (T d in destino) porNome[d.Name] = d;
            SigLazy dest = new SigLazy(delegate (string nome)
            {
                T d;
                if (!porNome.TryGetValue(nome, out d)) return null;
                string s;
                // Cached per destination entry object, so each destination signature is computed
                // at most once for the whole merge, not once per sheet.
                if (!_sigCache.TryGetValue(d, out s)) { s = sig(d); _sigCache[d] = s; }
                return s;
            }, porNome.Keys);

            // Iterates a copied list, so entries of fonte can be renamed inside the loop without
            // enumerating the collection being changed.
            foreach (T e in fonte.ToList())
            {
                string atual;
                // A name the destination does not have is imported unchanged.
                if (!dest.TryGetValue(e.Name, out atual)) continue;
                string mine = sig(e);
                if (mine == atual) continue;
                // Reserved names such as "0" or "Standard" cannot be renamed; the conflict goes to
                // Falhas and a warning, and the sheet's entities use the destination's definition.
                if (intocaveis.Contains(e.Name))
                {
                    string svc = rotulo + " '" + e.Name + "' difere entre pranchas mas nao pode ser renomeada (fica a da 1a)";
                    rel.Falhas.Add(svc);
                    _op.Aviso(svc);
                    continue;
                }
                string livre = null;
                // Candidates run from name$02 to name$999. Format "00" pads to two digits, so
                // "Cota" tries "Cota$02", "Cota$03", … "Cota$99", "Cota$100".
                for (int n = 2; n < 1000; n++)
                {
                    string c = e.Name + "$" + n.ToString("00", CI);
                    // Skips a candidate that another source entry already uses, so two source
                    // entries cannot end up with one name.
                    if (fonte.Any(delegate (T x) { return !ReferenceEquals(x, e) && string.Equals(x.Name, c, StringComparison.OrdinalIgnoreCase); })) continue;
                    string s;
                    // A candidate the destination lacks is free.
                    if (!dest.TryGetValue(c, out s)) { livre = c; break; }
                    // The destination already has this candidate with an identical definition,
                    // usually from an earlier sheet, so the entry reuses that name.
                    if (s == mine) { livre = c; break; } // mesma definicao ja feita antes
                }
                // All 998 candidates were taken by different definitions; the merge stops with an
                // internal error.
                if (livre == null)
                    throw new FalhaJuncao(CodigoSaida.Interno, "Nao achei nome livre para " + rotulo + " '" + e.Name + "'.");
                rel.Renomeadas.Add(rotulo + ": '" + e.Name + "' -> '" + livre + "'");
                // Renaming in place: entities that refer to this entry carry the new name when
                // they are cloned later.
                e.Name = livre;
            }
        }

        /// <summary>
        /// Must run on the source before its entities are cloned into the destination, so the
        /// clones already point at the renamed table entries.
        /// </summary>
        void ResolverNomes(CadDocument fonte, CadDocument destino, FolhaRelatorio rel)
        {
            ResolverTabela(fonte.LineTypes, destino.LineTypes, delegate (LineType e) { return Assinaturas.TipoLinha(e); },
                "tipo_linha", rel, TiposLinhaIntocaveis);
            ResolverTabela(fonte.TextStyles, destino.TextStyles, delegate (TextStyle e) { return Assinaturas.EstiloTexto(e); },
                "estilo_texto", rel, EstilosIntocaveis);
            ResolverTabela(fonte.Layers, destino.Layers, delegate (Layer e) { return Assinaturas.Camada(e); },
                "camada", rel, CamadasIntocaveis);
            ResolverTabela(fonte.DimensionStyles, destino.DimensionStyles, delegate (DimensionStyle e) { return Assinaturas.EstiloCota(e); },
                "estilo_cota", rel, EstilosIntocaveis);

            // Blocos: nomeado igual a outro ja existente no destino com outra
            // definicao vira nome$n; os anonimos (*U...) ganham nome novo unico
            // em todo o arquivo.
            List<BlockRecord> internosF = fonte.BlockRecords.Where(delegate (BlockRecord b)
            {
                return b.Layout == null && !b.Name.StartsWith("*Model", StringComparison.OrdinalIgnoreCase) && !b.Name.StartsWith("*Paper", StringComparison.OrdinalIgnoreCase);
            }).ToList();
            List<BlockRecord> nomeadosF = internosF.Where(delegate (BlockRecord b) { return !b.Name.StartsWith("*"); }).ToList();
            // On the destination side only named, non-layout blocks take part in the signature
            // comparison.
            List<BlockRecord> nomeadosD = destino.BlockRecords.Where(delegate (BlockRecord b) { return b.Layout == null && !b.Name.StartsWith("*"); }).ToList();
            ResolverTabela(nomeadosF, nomeadosD, delegate (BlockRecord e) { return Assinaturas.Bloco(e); }, "bloco", rel, Nenhum);

            // Starts from every destination block name, so new anonymous names never collide with
            // what is already there.
            HashSet<string> usados = new HashSet<string>(destino.BlockRecords.Select(delegate (BlockRecord b) { return b.Name; }), StringComparer.OrdinalIgnoreCase);
            foreach (BlockRecord b in internosF.Where(delegate (BlockRecord x) { return x.Name.StartsWith("*"); }))
            {
                // Keeps the two-character prefix: "*U12" stays a "*U" name and "*D3" a "*D" name.
                // A name that is just "*" falls back to "*U".
                string pref = b.Name.Length > 1 ? b.Name.Substring(0, 2) : "*U";
                string livre;
                // _anon is an instance counter that keeps growing across sheets. With _anon at 0
                // the first anonymous block becomes "*U90001", then "*U90002", and so on.
                do { livre = pref + (++_anon + 90000).ToString(CI); }
                while (usados.Contains(livre));
                // Recorded at once, so later blocks in this loop skip the name too.
                usados.Add(livre);
                b.Name = livre;
            }
        }

        // ==================================================================
        // DWG To PDF com midia propria da prancha
        // ==================================================================

        /// <summary>Nome da impressora PDF 64-bit DESTE computador.</summary>
        internal const string PlotterPdf = "DWG To PDF.pc3";

        /// <summary>
        /// Midia ISO full bleed (A0 a A4) do 'DWG To PDF.pc3' para o tamanho em
        /// milimetros, na orientacao dada (tolerancia de 0.5 mm); null se nenhuma
        /// servir, e entao wIso/hIso repetem o tamanho pedido.
        /// </summary>
        internal static string MidiaPdf(double wMm, double hMm, out double wIso, out double hIso)
        {
            // Rows are width, height and A number in mm, matched in the given orientation. A1 to
            // A4 appear in both orientations; A0 only as 841 x 1189.
            double[][] ISO = new double[][]
            {
                new double[] { 841, 1189, 0 }, new double[] { 841, 594, 1 }, new double[] { 594, 841, 1 },
                new double[] { 594, 420, 2 }, new double[] { 420, 594, 2 }, new double[] { 420, 297, 3 }, new double[] { 297, 420, 3 },
                new double[] { 297, 210, 4 }, new double[] { 210, 297, 4 }
            };
            foreach (double[] iso in ISO)
            {
                // Both sides must be within 0.5 mm. For example 420.3 x 297 matches A3 and returns
                // "ISO_full_bleed_A3_(420.00_x_297.00_MM)" with wIso 420, hIso 297.
                if (Math.Abs(wMm - iso[0]) <= 0.5 && Math.Abs(hMm - iso[1]) <= 0.5)
                {
                    wIso = iso[0]; hIso = iso[1];
                    return "ISO_full_bleed_A" + (int)iso[2] + "_(" + iso[0].ToString("0.00", CI) + "_x_" + iso[1].ToString("0.00", CI) + "_MM)";
                }
            }
            // No match: the out values echo the request and the caller falls back to a custom
            // paper.
            wIso = wMm; hIso = hMm;
            return null;
        }

        /// <summary>
        /// Name for a custom paper. Unlike MidiaPdf it accepts both orientations for A0 to A4, and
        /// names the sizes in the requested orientation.
        /// </summary>
        static string NomePapel(double wMm, double hMm)
        {
            double[][] iso = new double[][] { new double[] { 1189, 841, 0 }, new double[] { 841, 594, 1 }, new double[] { 594, 420, 2 },
                new double[] { 420, 297, 3 }, new double[] { 297, 210, 4 } };
            foreach (double[] t in iso)
            {
                // Either orientation matches. For 297 x 420 the row {420, 297} matches the second
                // test, so a = 297, b = 420 and the name reads "…A3_(297.00_x_420.00_MM)".
                if (Math.Abs(wMm - t[0]) <= 0.5 && Math.Abs(hMm - t[1]) <= 0.5 ||
                    Math.Abs(wMm - t[1]) <= 0.5 && Math.Abs(hMm - t[0]) <= 0.5)
                {
                    double a = Math.Abs(wMm - t[0]) <= 0.5 ? t[0] : t[1], b = a == t[0] ? t[1] : t[0];
                    return "ISO_full_bleed_A" + (int)t[2] + "_(" + a.ToString("0.00", CI) + "_x_" + b.ToString("0.00", CI) + "_MM)";
                }
            }
            // Non-ISO size, with at most two decimals: 500 x 300.5 gives "Artemis_500_x_300.5_MM".
            return "Artemis_" + wMm.ToString("0.##", CI) + "_x_" + hMm.ToString("0.##", CI) + "_MM";
        }

        /// <summary>
        /// Millimetres per drawing unit from INSUNITS. Any unit not listed, including millimetres
        /// and unitless, counts as 1.
        /// </summary>
        static double MmPorUnidade(CadDocument doc)
        {
            switch (doc.Header.InsUnits)
            {
                case UnitsType.Centimeters: return 10;
                case UnitsType.Decimeters: return 100;
                case UnitsType.Meters: return 1000;
                case UnitsType.Inches: return 25.4;
                case UnitsType.Feet: return 304.8;
                default: return 1;
            }
        }

        /// <summary>Extensao do papel: a do cabecalho (papel corrente) ou a do
        /// layout, se valida; senao, caixa das entidades do layout (viewports
        /// fora da conta); null se nao houver nenhuma.</summary>
        static BoundingBox? ExtensaoPapel(CadDocument src, Layout l)
        {
            // The layout bound to "*Paper_Space" is the current paper space, whose extents are
            // kept in the header; other layouts keep them on the layout itself.
            bool paper = l.AssociatedBlock != null && string.Equals(l.AssociatedBlock.Name, "*Paper_Space", StringComparison.OrdinalIgnoreCase);
            XYZ mn = paper ? src.Header.PaperSpaceExtMin : l.MinExtents;
            XYZ mx = paper ? src.Header.PaperSpaceExtMax : l.MaxExtents;
            // Stored extents are used when valid; otherwise the box is rebuilt from the layout's
            // entities.
            if (ExtensaoValida(mn, mx)) return new BoundingBox(mn, mx);
            BoundingBox? alma = null;
            if (l.AssociatedBlock != null)
                foreach (Entity e in l.AssociatedBlock.Entities)
                {
                    // Viewports are left out, so the extent covers only what is drawn on the
                    // sheet.
                    if (e is Viewport) continue;
                    // An entity whose box cannot be computed is skipped, not fatal.
                    try
                    {
                        BoundingBox b = e.GetBoundingBox();
                        if (Finita(b) && ExtensaoValida(b.Min, b.Max)) alma = alma.HasValue ? alma.Value.Merge(b) : b;
                    }
                    catch { }
                }
            if (alma.HasValue && ExtensaoValida(alma.Value.Min, alma.Value.Max)) return alma;
            return null;
        }

        /// <summary>
        /// Only X and Y are checked. NaN, infinity or magnitudes above 1e15 fail, as does min
        /// greater than max; a zero-size box passes.
        /// </summary>
        static bool ExtensaoValida(XYZ mn, XYZ mx)
        {
            foreach (double v in new double[] { mn.X, mn.Y, mx.X, mx.Y })
                if (double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) > 1e15) return false;
            return mx.X >= mn.X && mx.Y >= mn.Y;
        }
    }
}
