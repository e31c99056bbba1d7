/*
 * Holds the tuning switches, weights, lookup tables, caches and locks used by the rest of the
 * partial class, plus a set of geometry helpers. The helpers walk a Revit GeometryElement,
 * recursing into nested GeometryInstance symbol geometry with composed transforms, and either
 * count qualifying solids or widen a caller-owned min/max extent by projecting points through
 * UvDePt. The extent routines only ever move the bounds outward, so the caller's starting values
 * bound the result. DistribuirEmDuasColunas is separate from the geometry code: it turns two
 * sorted index lists into staggered slot coordinates written into a shared output array.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        private List<PlanRegionInfo> _planRegions = new List<PlanRegionInfo>();
        private Dictionary<long, int> _colunasPorOrigem = new Dictionary<long, int>();
        private string _modoOrganizacao = "sistema";
        private Dictionary<string, string> _familiaPorItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _nomenclaturaPorItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Static, so it serializes access across every instance of the class, not just within one
        /// run.
        /// </summary>
        private static readonly object _lkPlanRegion = new object();
        /// <summary>
        /// The constructor copies the entries of TiposModoA, so later changes to this dictionary do
        /// not touch the shared source map.
        /// </summary>
        private static readonly Dictionary<string, string> TIPOS_TAG = new Dictionary<string, string>(Artemis.FrontEnd.Shared.MapeamentoColunaLegado.TiposModoA);
        /// <summary>
        /// Keys use the default case-sensitive comparer, so lookups must match the accented-free
        /// spelling exactly, for example "Agua Fria" and not "agua fria".
        /// </summary>
        private static readonly Dictionary<string, string> PREFIXO_POR_DISCIPLINA = new Dictionary<string, string>
{
{ "Ventilacao", "CV" }, { "Esgoto", "ESG" }, { "Pluvial", "PLU" },
{ "Agua Quente", "AQ" }, { "Agua Fria", "AF" }
};
        /// <summary>
        /// Differs from PREFIXO_POR_DISCIPLINA for two keys ("Esgoto" gives "EG" here but "ESG"
        /// there, "Pluvial" gives "PL" versus "PLU"), so the two maps are not interchangeable.
        /// </summary>
        private static readonly Dictionary<string, string> DISC_SIGLA = new Dictionary<string, string>
{
{ "Agua Quente", "AQ" }, { "Agua Fria", "AF" }, { "Esgoto", "EG" },
{ "Pluvial", "PL" }, { "Ventilacao", "CV" }
};
        private readonly List<(Guid guid, string nome)> _paramsSharedDaTag = new List<(Guid, string)>();
        private readonly Dictionary<string, List<Guid>> _guidsPorFamiliaTag = new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, FamilySymbol> _cacheSyms = new Dictionary<string, FamilySymbol>();
        private static readonly Guid COLUNA_PARAM_GUID = Artemis.Shared.TagParametroRaltaTix.GUID_COLUNA_LEGADA;
        private static readonly Guid GUID_COLUNA_D340 = Artemis.Shared.TagParametroRaltaTix.GUID_COLUNA;

        /// <summary>
        /// Static caches keep their contents for the life of the process, so entries survive across
        /// separate command executions until something clears them.
        /// </summary>
        private static readonly Dictionary<string, LeituraFamiliaTag> _cacheEditFam
            = new Dictionary<string, LeituraFamiliaTag>();
        private static readonly HashSet<string> _famTentadas
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _escolhaJaLogada
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<long, ClsTag> _clsTags = new Dictionary<long, ClsTag>();
        private static readonly Dictionary<string, SondaGuardadaColuna> _sondasDoLoteColuna
            = new Dictionary<string, SondaGuardadaColuna>();
        /// <summary>
        /// Holds lowercase Portuguese and English forms, some with and without accents, so a
        /// case-sensitive comparison against unnormalized text can miss entries.
        /// </summary>
        private static readonly string[] PARAM_NOME_EXCLUIR =
{
"diametro", "diâmetro", "diameter", "diam",
"sistema", "system", "material", "tamanho", "size",
"comprimento", "length", "espessura", "thickness",
"pressao", "pressure", "vazao", "flow", "velocidade",
"velocity", "temperatura", "temperature", "rugosidade",
"roughness", "nivel", "nível", "level", "marca", "mark"
};
        private readonly HashSet<int> _catAcessorio = new HashSet<int> { -2008049, -2008055 };
        /// <summary>
        /// Rows are ordered by ascending first value, and the second value grows with it.
        /// </summary>
        private static readonly (double distanciaMinMm, int cadencia)[] TABELA_DISTANCIA = {
(5,1),(10,2),(15,5),(20,15),(30,60),(50,250),(70,1000),(100,5000),(150,20000)
};
        /// <summary>
        /// The value type is nullable, so a key stored with null is distinct from a missing key and
        /// lets a negative result be cached.
        /// </summary>
        private static readonly Dictionary<string, (double, double, double, double)?> _cacheBbFamiliaColuna
            = new Dictionary<string, (double, double, double, double)?>(StringComparer.Ordinal);
        /// <summary>
        /// These switches and thresholds are ordinary mutable instance fields rather than
        /// constants, so each instance can have them reassigned.
        /// </summary>
        private bool COLETA_POR_RECORTE = true;
        private double CORTE_DIAM_MIN_MM = 50.0;
        private double PLANTA_TOL_CRUZA_MM = 50.0;
        private bool COLUNA_POR_CONTINUACAO = true;
        private double CONTINUACAO_ALCANCE_MM = 20.0;
        private double CONTINUACAO_COMP_MIN_M = 1.5;
        private double TAG_FOLGA_FATOR = 1.5;
        private readonly Dictionary<long, string> _condicionaisD369 = new Dictionary<long, string>();
        private readonly HashSet<long> _sentidoD369PelaTag = new HashSet<long>();
        private readonly HashSet<long> _sentidoD369PeloLimite = new HashSet<long>();
        private bool CONDICIONAL_GEOMETRIA_D477 = true;
        private double D477_EXTENSAO_MIN_M = 1.0;
        private readonly Dictionary<long, string> _reprovadasD477 = new Dictionary<long, string>();
        private Dictionary<long, Tuple<bool?, bool?>> _sondaTolDaVista
            = new Dictionary<long, Tuple<bool?, bool?>>();
        private bool DEDUP_PRUMADA = true;
        private readonly Dictionary<long, long> _membroParaRepr = new Dictionary<long, long>();
        private readonly Dictionary<long, List<TuboEntry>> _membrosPorRepr = new Dictionary<long, List<TuboEntry>>();
        private bool CROP_LIMITA_TOQUE_COLUNA = true;
        private double GAP_PRUMADA_CORTE_MM = 1000000.0;
        private double PILHA_MM_COLUNA = 2.0;
        private static readonly string[] D525_NOMES =
{
"mais de 2 m", "acessorio", "corta nivel", "ponta fora da vista",
"vizinho oculto", "ventilacao", "terminal"
};
        private bool CONDICIONAL_SO_PARAMETRO_COLUNA = true;
        private bool NOME_PRUMADA_INTEIRA_COLUNA = true;
        private double TOQUE_AFAST_RECORTE_MM_COLUNA = 3.0;
        private readonly object _travaCropColuna = new object();
        private bool ZOOM_FIT_COLETA = true;
        private string _faseSufixoExistente = " (E)";
        private string _faseSufixoDemolido = " (DEM)";
        private double _tagLargMm = 8.0;
        private double _tagAlturaMm = 10.5;
        private List<ObstaculoRect> _obstaculos = new List<ObstaculoRect>();
        private Dictionary<long, (double lucro, double altura)> _cacheDimsTagTuboPorSym
            = new Dictionary<long, (double, double)>();
        private Dictionary<(long sym, string txt), (double lucro, double altura)> _cacheDimsTagTuboPorTexto
            = new Dictionary<(long, string), (double, double)>();
        private HashSet<(long sym, string txt)> _cacheDimsTagTuboPorTextoExato
            = new HashSet<(long, string)>();
        private Dictionary<long, double> _cacheTextSizeCotaPorTipo
            = new Dictionary<long, double>();
        private Dictionary<long, List<ObstaculoRect>> _cacheRenderedMarkers
            = new Dictionary<long, List<ObstaculoRect>>();
        private Dictionary<long, bool> _cacheEhCaixaPorSym
            = new Dictionary<long, bool>();
        private Dictionary<long, bool> _cacheTemVisParamPorSym
            = new Dictionary<long, bool>();
        private Dictionary<long, bool> _cacheSubcatHiddenPorCat
            = new Dictionary<long, bool>();
        private static readonly string[] FAMS_TAG_COLUNA =
{
"ID.COLUNA", "Coluna", "Anotacao_Coluna",
"coluna", "col", "Col", "col.", "Col."
};
        private static string _debugLogPath = null;
        private readonly List<ArestaChoque> _arestasChoque = new List<ArestaChoque>();
        private readonly Dictionary<long, (TuboEntry tubo, List<CandidatoIndividual> lista)> _lequeIndividual
            = new Dictionary<long, (TuboEntry, List<CandidatoIndividual>)>();
        private bool LEADER_LIVRE_CORTE3D = true;
        private bool _et06Coluna = true;
        private bool _et06Linha = true;
        private bool _et06Split = true;
        private bool _et06Cascata = true;
        private bool _et06Escalonado = true;
        private bool GRUPO_POR_ANCORA = true;
        private int GRUPO_ANCORA_MAX = 8;
        private int MARGEM_INDIVIDUAL = 2;
        private int TOPK_N = 8;
        private bool ALINHAMENTO_FINAL = true;
        private int PESO_CRUZA_LEADER = 600;
        private int PESO_LEADER_HEAD = 300;
        private int PESO_LEADER_TEXTO = 200;
        private int PESO_OBST_HEADTAG = 12;
        private int PESO_OBST_TEXTO = 10;
        private int PESO_OBST_INDIC = 12;
        private int PESO_OBST_FISICO = 2;
        private int PESO_OBST_FISICO_GRUPO = 2;
        private int PESO_OBST_ACESSORIO = 4;
        private int PESO_OBST_PECA_HIDRO = 8;
        private int PESO_OBST_OUTRO = 6;
        private bool METRICAS_QUALIDADE = true;
        private bool MOTOR_NOVO = true;
        private bool MOTOR_NOVO_INDIVIDUAL = true;
        private int MOTOR_CORTE_PEQUENO = 8;
        private bool VETO_TAG_SOBRE_COLUNA = true;
        private readonly Dictionary<long, List<PossibilidadeTag>> _lequeMotor
            = new Dictionary<long, List<PossibilidadeTag>>();
        private readonly List<ArestaChoqueMotor> _arestasMotor = new List<ArestaChoqueMotor>();

        private bool MEMORIA_ALTERNATIVAS = true;
        private readonly object _lkRectsCol = new object();
        private bool NEGOCIACAO_LEQUE = true;
        private int NEGO_JANELA = 50;
        private bool NEGO_BOTTOMUP = true;
        private int NEGO_CAMADA_INICIAL = 2;
        private int NEGO_CAMADA_PASSO = 10;
        private int NEGO_CAMADA_TRUNC_MAX = 2;
        private int NEGO_PASSO_POS_LIVRE = 150;
        private int NEGO_ORCAMENTO = 20000000;
        private int NEGO_ORC_PARES = 80000000;
        private int NEGO_MS_TETO_ABS = 60000;
        private int NEGO_MS_CLUSTER = 180000;
        private int NEGO_MS_POR_TAG = 30000;
        private bool OBST_GEOM_VISIVEL = true;
        private bool NEGO_INCREMENTAL = true;
        private bool NEGO_HERANCA = true;
        private bool NEGO_SEMENTE_HERDADA = true;
        private int NEGO_EXTENSAO_POS_LIVRE = 100;
        private int NEGO_MEMO_MAX = 8000000;
        private HashSet<TuboEntry> _regraColExcecao = new HashSet<TuboEntry>();
        private HashSet<TuboEntry> _regraColExcPrefixo = new HashSet<TuboEntry>();
        private HashSet<TuboEntry> _regraColExcTag = new HashSet<TuboEntry>();
        private HashSet<TuboEntry> _regraColExcSemSimbolo = new HashSet<TuboEntry>();
        private HashSet<TuboEntry> _regraColExcSiglaItem = new HashSet<TuboEntry>();
        private bool NEGO_PARALELO = true;
        private int NEGO_THREADS = 4;
        private string _parUltimoDescarte = "";
        private bool INDICE_OBST_COLUNA = true;
        private bool PARALELO_COLUNA = true;
        private readonly object _lkIndiceObst = new object();
        private readonly Dictionary<long, List<PossibilidadeTag>> _lequePreCorteD466Coluna
            = new Dictionary<long, List<PossibilidadeTag>>();
        private readonly Dictionary<long, string> _col3De7 = new Dictionary<long, string>();
        /// <summary>
        /// Starting at negative and positive infinity means every value passes a lower and upper
        /// bound check until the range is narrowed.
        /// </summary>
        private double _d525Baixo = double.NegativeInfinity;
        private double _d525Alto = double.PositiveInfinity;
        private readonly HashSet<long> _sentidoD369PelaMemoria = new HashSet<long>();
        private static readonly string[] MARCADORES_CAIXA = { "Caixa" };
        /// <summary>
        /// Each pair of corner indices differs in exactly one bit (0-1 in bit 1, 0-2 in bit 2, 0-4
        /// in bit 4), giving the 12 edges of a box whose 8 corners are numbered by their min/max
        /// choice per axis.
        /// </summary>
        private static readonly int[,] ARESTAS_CUBO =
{
{ 0, 1 }, { 2, 3 }, { 4, 5 }, { 6, 7 },
{ 0, 2 }, { 1, 3 }, { 4, 6 }, { 5, 7 },
{ 0, 4 }, { 1, 5 }, { 2, 6 }, { 3, 7 }
};
        private static readonly string[] _rumo8 = { "D", "SD", "C", "SE", "E", "IE", "B", "ID" };
        private double _colIaLimiar = 0.5;
        private readonly Dictionary<long, Tuple<bool, double>> _colIaComparacao
            = new Dictionary<long, Tuple<bool, double>>();

        /// <summary>
        /// Static and keyed by a document string, so values are shared by all instances;
        /// _colIaTrava is the static lock paired with it.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<long, double>> _colIaChancesPorDoc
            = new Dictionary<string, Dictionary<long, double>>();
        private static readonly object _colIaTrava = new object();

        /// <summary>
        /// Counting needs no transform, so nested instance geometry is walked in its own symbol
        /// coordinates. A solid counts only if it has at least one face and a volume above
        /// LEADER_SEG_MIN_FT.
        /// </summary>
        private static void ContarSolidos(GeometryElement g, ref ContagemSolidos a)
        {
            foreach (GeometryObject go in g)
            {
                // Any exception on one geometry object is swallowed, so a single unreadable object
                // skips only itself and the loop goes on.
                try
                {
                    GeometryInstance gi = go as GeometryInstance;
                    if (gi != null)
                    {
                        GeometryElement sg = gi.GetSymbolGeometry();
                        if (sg != null) ContarSolidos(sg, ref a);
                    }
                    else if (go is Solid s && s.Faces != null && s.Faces.Size > 0 && s.Volume > LEADER_SEG_MIN_FT)
                        a.n++;
                }
                catch { }
            }
        }

        /// <summary>
        /// Every uncertain case counts as visible: a null or invalid style id, a style without a
        /// category, or any exception. Only a category explicitly hidden in _view returns false.
        /// </summary>
        private bool EstiloVisivelNaVista(ElementId styleId)
        {
            #region EstiloVisivelNaVista
            if (styleId == null || styleId == ElementId.InvalidElementId)
                return true;
            try {
                GraphicsStyle gs = _doc.GetElement(styleId) as GraphicsStyle;
                Category c = gs?.GraphicsStyleCategory;
                if (c == null) return true;
                return !_view.GetCategoryHidden(c.Id);
            } catch { return true; }
            #endregion
        }

        /// <summary>
        /// Widens the running extent with all 8 corners of the box. Each corner is mapped first by
        /// the box's own Transform and then by xform, taking it from box-local to the caller's
        /// coordinates; swapping that order would misplace rotated boxes.
        /// </summary>
        private void AcumularCaixaUv(BoundingBoxXYZ bb, Transform xform, ref ExtensaoUv a)
        {
            if (bb == null) return;
            Transform tf = bb.Transform;
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
            foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
            foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
            {
                XYZ p = new XYZ(x, y, z);
                if (tf != null) p = tf.OfPoint(p);
                if (xform != null) p = xform.OfPoint(p);
                var (u, v) = UvDePt(p);
                // Two statements share each line; the max test runs even when the min test fired,
                // so a single point can set both bounds.
                if (u < a.uMin) a.uMin = u; if (u > a.uMax) a.uMax = u;
                if (v < a.vMin) a.vMin = v; if (v > a.vMax) a.vMax = v;
                // achou is set only when a box is present, so it tells the caller whether any
                // corner contributed at all.
                a.achou = true;
            }
        }

        /// <summary>
        /// Skips objects whose graphics style is hidden in the view. Nested instances are handled
        /// by composing the incoming transform with the instance's own, so deeper levels land in
        /// the outermost coordinates. A null xform is treated as identity.
        /// </summary>
        private void AcumularSolidosVisiveisUv(GeometryElement geomEl, Transform xform, ref ExtensaoUv a)
        {
            foreach (GeometryObject go in geomEl)
            {
                try
                {
                    if (!EstiloVisivelNaVista(go.GraphicsStyleId)) continue;
                    if (go is GeometryInstance gi)
                    {
                        GeometryElement inner = gi.GetSymbolGeometry();
                        if (inner == null) continue;
                        Transform tf = (xform ?? Transform.Identity).Multiply(gi.Transform);
                        AcumularSolidosVisiveisUv(inner, tf, ref a);
                    }
                    else if (go is Solid solid && solid.Faces != null && solid.Faces.Size > 0)
                    {
                        // Only the solid's bounding box is used, so the extent can be larger than
                        // the solid itself for rotated or curved shapes. The box's own Transform
                        // is applied inside AcumularCaixaUv.
                        AcumularCaixaUv(solid.GetBoundingBox(), xform, ref a);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Like AcumularCaixaUv, but only corners that PontosVisiveisDaCaixa keeps contribute. This lets the
        /// extent reflect the visible part of the box rather than its full size.
        /// </summary>
        private void AcumularCaixaVisivelUv(BoundingBoxXYZ bb, Transform xform, ref ExtensaoUvVisivel a)
        {
            if (bb == null) return;
            // Corners are produced already transformed by CantosDeBb and then filtered, so a box
            // whose corners are all dropped leaves the extent unchanged.
            foreach (XYZ p in PontosVisiveisDaCaixa(CantosDeBb(bb, xform)))
            {
                var (u, v) = UvDePt(p);
                if (u < a.uMin) a.uMin = u; if (u > a.uMax) a.uMax = u;
                if (v < a.vMin) a.vMin = v; if (v > a.vMax) a.vMax = v;
            }
        }

        /// <summary>
        /// Computes the visible in-plane extent of solids, curves and meshes. Unlike AcumularSolidosVisiveisUv, it
        /// applies no graphics-style visibility filter.
        /// </summary>
        private void AcumularGeometriaVisivelUv(GeometryElement geomEl, Transform xform, ref ExtensaoUvVisivel a)
        {
            foreach (GeometryObject go in geomEl)
            {
                try
                {
                    // Instance recursion matches AcumularSolidosVisiveisUv: the composed transform
                    // carries nested geometry into the outer coordinates.
                    if (go is GeometryInstance gi)
                    {
                        GeometryElement inner = gi.GetSymbolGeometry();
                        if (inner == null) continue;
                        Transform tf = (xform ?? Transform.Identity).Multiply(gi.Transform);
                        AcumularGeometriaVisivelUv(inner, tf, ref a);
                    }
                    else if (go is Solid solid && solid.Faces != null && solid.Faces.Size > 0)
                    {
                        AcumularCaixaVisivelUv(solid.GetBoundingBox(), xform, ref a);
                    }
                    else if (go is Curve cv)
                    {
                        XYZ ca = cv.GetEndPoint(0);
                        XYZ cb = cv.GetEndPoint(1);
                        if (xform != null) { ca = xform.OfPoint(ca); cb = xform.OfPoint(cb); }
                        // When the segment lies wholly outside the visible region,
                        // ClipSegmentoVisivel returns false and the curve adds nothing.
                        if (ClipSegmentoVisivel(ca, cb, out var s0, out var s1))
                        {
                            foreach (XYZ p in new[] { s0, s1 })
                            {
                                var (u, v) = UvDePt(p);
                                if (u < a.uMin) a.uMin = u; if (u > a.uMax) a.uMax = u;
                                if (v < a.vMin) a.vMin = v; if (v > a.vMax) a.vMax = v;
                            }
                        }
                    }
                    else if (go is Mesh me)
                    {
                        // Each triangle is reduced to its three edges, and each edge is clipped
                        // separately, so a triangle only partly in view still adds its visible
                        // portion. Edges shared by neighbouring triangles are processed twice,
                        // which is harmless for min/max.
                        int nt = me.NumTriangles;
                        for (int ti = 0; ti < nt; ti++)
                        {
                            MeshTriangle tr;
                            // A triangle that cannot be read is skipped without stopping the mesh
                            // loop.
                            try { tr = me.get_Triangle(ti); } catch { continue; }
                            XYZ a0 = tr.get_Vertex(0), a1 = tr.get_Vertex(1), a2 = tr.get_Vertex(2);
                            if (xform != null) { a0 = xform.OfPoint(a0); a1 = xform.OfPoint(a1); a2 = xform.OfPoint(a2); }
                            foreach (var seg in new[] { (a0, a1), (a1, a2), (a2, a0) })
                            {
                                if (ClipSegmentoVisivel(seg.Item1, seg.Item2, out var c0, out var c1))
                                {
                                    foreach (XYZ p in new[] { c0, c1 })
                                    {
                                        var (u, v) = UvDePt(p);
                                        if (u < a.uMin) a.uMin = u; if (u > a.uMax) a.uMax = u;
                                        if (v < a.vMin) a.vMin = v; if (v > a.vMax) a.vMax = v;
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Assigns an (x, y) slot in outPos to every index in the two lists; indices in neither
        /// list keep their previous entry, and outPos must be long enough for the largest index.
        /// Upper items stack upward from a.yBaseSup and lower items stack downward from a.yBaseInf,
        /// each split into a left and a right side.
        /// </summary>
        private static void DistribuirEmDuasColunas(List<int> supSorted, List<int> infSorted, int nSupEsq, int nInfEsq, (double x, double y)[] outPos, ref ParametrosColunas a)
        {
            // The first nSupEsq sorted items go left, and the rest go right in reverse order, so
            // the last sorted item gets the right side's first slot. Take and Skip tolerate counts
            // past the end, so an oversized nSupEsq puts everything on the left.
            var supEsq = supSorted.Take(nSupEsq).ToList();
            var supDir = supSorted.Skip(nSupEsq).Reverse().ToList();
            var infEsq = infSorted.Take(nInfEsq).ToList();
            var infDir = infSorted.Skip(nInfEsq).Reverse().ToList();
            var supE1 = new List<int>(); var supE2 = new List<int>();
            // Alternating by position splits each side between two x positions. Even positions go
            // to column 1 and odd positions to column 2.
            for (int k = 0; k < supEsq.Count; k++) (k % 2 == 0 ? supE1 : supE2).Add(supEsq[k]);
            var supD1 = new List<int>(); var supD2 = new List<int>();
            for (int k = 0; k < supDir.Count; k++) (k % 2 == 0 ? supD1 : supD2).Add(supDir[k]);
            var infE1 = new List<int>(); var infE2 = new List<int>();
            for (int k = 0; k < infEsq.Count; k++) (k % 2 == 0 ? infE1 : infE2).Add(infEsq[k]);
            var infD1 = new List<int>(); var infD2 = new List<int>();
            for (int k = 0; k < infDir.Count; k++) (k % 2 == 0 ? infD1 : infD2).Add(infDir[k]);
            // Column 1 uses odd multiples of passoY and column 2 uses even multiples, so the two
            // columns interleave vertically. Example: supSorted [7,3,9,4] with nSupEsq 2 gives
            // left [7,3] and right [4,9]. Item 7 goes to (xCol1Esq, yBaseSup+passoY), item 3 to
            // (xCol2Esq, yBaseSup+2·passoY), item 4 to (xCol1Dir, yBaseSup+passoY) and item 9 to
            // (xCol2Dir, yBaseSup+2·passoY).
            for (int k = 0; k < supE1.Count; k++) outPos[supE1[k]] = (a.xCol1Esq, a.yBaseSup + (2 * k + 1) * a.passoY);
            for (int k = 0; k < supE2.Count; k++) outPos[supE2[k]] = (a.xCol2Esq, a.yBaseSup + (2 * k + 2) * a.passoY);
            for (int k = 0; k < supD1.Count; k++) outPos[supD1[k]] = (a.xCol1Dir, a.yBaseSup + (2 * k + 1) * a.passoY);
            for (int k = 0; k < supD2.Count; k++) outPos[supD2[k]] = (a.xCol2Dir, a.yBaseSup + (2 * k + 2) * a.passoY);
            // Mirror of the upper placement, with offsets subtracted from yBaseInf so lower items
            // grow downward using the same odd/even staggering.
            for (int k = 0; k < infE1.Count; k++) outPos[infE1[k]] = (a.xCol1Esq, a.yBaseInf - (2 * k + 1) * a.passoY);
            for (int k = 0; k < infE2.Count; k++) outPos[infE2[k]] = (a.xCol2Esq, a.yBaseInf - (2 * k + 2) * a.passoY);
            for (int k = 0; k < infD1.Count; k++) outPos[infD1[k]] = (a.xCol1Dir, a.yBaseInf - (2 * k + 1) * a.passoY);
            for (int k = 0; k < infD2.Count; k++) outPos[infD2[k]] = (a.xCol2Dir, a.yBaseInf - (2 * k + 2) * a.passoY);
        }
    }
}
