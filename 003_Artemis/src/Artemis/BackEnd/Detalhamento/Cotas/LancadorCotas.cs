/*
 * Turns dimension targets, each a list of points on one view axis, into Revit linear dimensions in
 * a view. For every point, Resolver gathers candidate references from the element behind it: pipe
 * axis lines, family connectors, center planes and inner faces or lines, wall faces, DWG lines, or
 * a level or the DWG lines and floor tops at its height. It keeps the candidates within TOL_CM of
 * the requested coordinate and ranks them. Lancar resolves all points first, then LancamentoEmLote
 * calls CriarLote or CriarUmAUm, which build each dimension with NovaCota, regenerate, check the
 * measured spans against the expected ones and move the text. The static caches are shared by
 * every call and Lancar clears them on entry; SemDialogo logs transaction failures and resolves
 * them without user interaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Artemis.BackEnd.Detalhamento.Cotas.Paredes;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>
    /// Every member is static, so the caches below persist between calls until ZerarCacheDaVista
    /// clears them.
    /// </summary>
    public static class LancadorCotas
    {
        // Cache do que NAO muda enquanto o mesmo lote roda (niveis visiveis na vista,
        // referencias perpendiculares, base do nivel). Sem isto, um desenho com 130 cotas
        // varria a vista toda 130 vezes.
        private static readonly Dictionary<long, HashSet<long>> _niveisVisiveis = new();
        /// <summary>
        /// Keyed by a kind letter plus axis plus element id or DWG indices, such as "tx123" for
        /// pipe 123 on the x axis; a hit returns the same list object that was stored.
        /// </summary>
        private static readonly Dictionary<string, List<Cand>> _cands = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed only by the axis character, so within one run every level substitute on that axis
        /// comes from the first view that filled it.
        /// </summary>
        private static readonly Dictionary<char, List<BaseNivel>> _baseNivel = new();
        /// <summary>
        /// Counts cache hits in Cands; Lancar copies it into the result as
        /// CandidatosReaproveitados.
        /// </summary>
        private static int _candsReaproveitados;
        /// <summary>Mensagens sobre o posicionamento do texto das cotas.</summary>
        public static readonly List<string> DiagTexto = new();

        /// <summary>
        /// One dimension to create: the target plus one ranked candidate list per point that
        /// resolved; unresolved points are dropped, so Listas can be shorter than C.Pontos.
        /// </summary>
        private sealed class Plano
        {
            /// <summary>
            /// Filled by Lancar right after construction; null! only silences the nullable warning.
            /// </summary>
            public CotaAlvo C = null!;
            public List<List<Cand>> Listas = null!;
        }
        /// <summary>
        /// Feet to centimeters (1 ft = 30.48 cm); every internal Revit length is multiplied by this
        /// to get cm and divided by it to go back.
        /// </summary>
        private const double CM = 30.48;
        /// <summary>
        /// A candidate qualifies when its coordinate is within 2 cm of the requested point; level
        /// substitutes use the same window.
        /// </summary>
        public const double TOL_CM = 2d;

        /// <summary>
        /// Converts an ElementId to long through ReaplicacaoRevit, so ids can serve as dictionary
        /// and set keys.
        /// </summary>
        private static long Id(ElementId id) => ReaplicacaoRevit.Id(id);
        private static ElementId EId(long n) => new(n);

        /// <summary>
        /// Being a struct, a default Cand has Ref null and Prioridade 0, which CriarUmAUm relies on
        /// when FirstOrDefault finds nothing.
        /// </summary>
        private struct Cand
        {
            public Reference Ref;        // normalizada para a vista (linha, face... o que couber)
            public double A;             // cm, medida no eixo da cota
            public string Como;
            public int Prioridade;        // 1 = conector (boca) da peca
            public double Longe;          // cm, quanto o eixo da peca passa longe da linha da cota
            public int IndConector;       // -1 se nao e conector (indice para o filtro por posicao)
        }

        /// <summary>
        /// Signed distance from the view origin along RightDirection (x) or UpDirection (y), in cm;
        /// a point 1 ft to the right of the origin gives 30.48 on x.
        /// </summary>
        private static double Eixo(View v, XYZ p, char eixo)
        {
            XYZ d = p - v.Origin;
            return (eixo == 'x' ? d.DotProduct(v.RightDirection) : d.DotProduct(v.UpDirection)) * CM;
        }
        /// <summary>
        /// Any character other than 'x' selects the up direction.
        /// </summary>
        private static XYZ DirEixo(View v, char eixo) => eixo == 'x' ? v.RightDirection : v.UpDirection;
        /// <summary>
        /// True when the vector is parallel or antiparallel to dir: |dot| must be within 1e-3 of 1,
        /// so a dot of -1 passes too.
        /// </summary>
        private static bool Alinhada(XYZ n, XYZ dir) => Math.Abs(Math.Abs(n.Normalize().DotProduct(dir)) - 1) < 1e-3;

        /// <summary>Refs das linhas da geometria do tubo: o eixo dele.</summary>
        private static IEnumerable<Cand> CandTubo(Document doc, View v, Pipe p, char eixo)
        {
            // View = v gives the geometry as drawn in this view, and IncludeNonVisibleObjects lets
            // lines that are not drawn visibly (such as the axis line) come through with
            // references.
            Options opt = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true, View = v };
            XYZ dir = DirEixo(v, eixo);
            foreach (GeometryObject go in p.get_Geometry(opt))
            {
                // Keeps only lines that cross the dimension direction (|dot| at most 0.02); a line
                // along the axis has no single position to measure to.
                if (!(go is Line ln) || ln.Reference == null
                    || Math.Abs((ln.GetEndPoint(1) - ln.GetEndPoint(0)).Normalize().DotProduct(dir)) > 0.02)
                    continue;
                // The position of the line is its midpoint projected on the axis, which is the
                // same anywhere along a line that is perpendicular to it.
                yield return new Cand
                {
                    Ref = ln.Reference,
                    A = Eixo(v, ln.Evaluate(0.5, true), eixo),
                    Como = "eixo do tubo",
                };
            }
        }

        /// <summary>Refs de uma familia (pecas MEP, janelas, portas): conectores (bocas) e geometria interna.</summary>
        private static IEnumerable<Cand> CandPeca(Document doc, View v, FamilyInstance fi, char eixo)
        {
            // Candidates come out in three groups, in order: connectors, center planes, then inner
            // geometry.
            XYZ dir = DirEixo(v, eixo);

            // 1) BOCAS. So nas pecas que tem ConnectorManager.
            // As bocas sao a resposta direta do Revit para alvo em conector.
            ConnectorManager? cm = null;
            // Any exception from reading MEPModel leaves cm null, so the family yields no
            // connector candidates.
            try { cm = fi.MEPModel?.ConnectorManager; } catch { }
            if (cm != null)
            {
                List<Cand> bocas = new();
                int k = 0;
                // k advances for every connector, even one whose reference fails to parse, so
                // IndConector stays the position in the ordered list that p.Conectores is matched
                // against.
                foreach (Connector con in CenaDaVista.ConectoresOrdenados(cm))
                {
                    Reference? cr = null;
                    try
                    {
                        // The connector reference is rebuilt from the instance UniqueId and a
                        // suffix computed from the connector Id; a parse failure only skips that
                        // connector.
                        cr = Reference.ParseFromStableRepresentation(doc,
                            fi.UniqueId + ":" + (3000 + con.Id).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                    catch { }
                    if (cr != null)
                        bocas.Add(new Cand
                        {
                            Ref = cr,
                            A = Eixo(v, con.Origin, eixo),
                            Como = "conector " + con.Id,
                            Prioridade = 1,
                            IndConector = k,
                        });
                    k++;
                }
                foreach (Cand c in bocas)
                    yield return c;
            }

            // 2) Planos centrais da familia (esquerda/direita, frente/tras, elevacao).
            Transform t0 = fi.GetTransform();
            // Each center plane is tried only when the matching instance basis vector lies along
            // the dimension axis; its coordinate is taken from the instance origin.
            foreach (var (rt, basis) in new[] { (FamilyInstanceReferenceType.CenterLeftRight, t0.BasisX),
                                  (FamilyInstanceReferenceType.CenterFrontBack, t0.BasisY),
                                  (FamilyInstanceReferenceType.CenterElevation, t0.BasisZ) })
            {
                if (!Alinhada(basis, dir)) continue;
                IList<Reference> refs;
                // A failed GetReferences skips that plane; when several references come back, only
                // the first is used.
                try { refs = fi.GetReferences(rt); } catch { continue; }
                if (refs.Count == 0) continue;
                yield return new Cand { Ref = refs[0], A = Eixo(v, t0.Origin, eixo), Como = rt.ToString(), IndConector = -1 };
            }

            // 3) Geometria interna com referencia natural (faces planas e linhas da familia).
            Options gopt = new Options { ComputeReferences = true, View = v };
            // Collected into a list first because C# does not allow yield return inside a try
            // block that has a catch; an exception partway through drops everything gathered for
            // this group.
            List<Cand> geo = new();
            try
            {
                // Only GeometryInstance content is read; symbol geometry is in family coordinates,
                // so normals and points go through gi.Transform before being compared or
                // projected.
                foreach (GeometryObject go in fi.get_Geometry(gopt))
                {
                    if (!(go is GeometryInstance gi)) continue;
                    Transform tf = gi.Transform;
                    foreach (GeometryObject so in gi.GetSymbolGeometry())
                    {
                        if (so is Autodesk.Revit.DB.Solid sol)
                        {
                            foreach (Face f in sol.Faces)
                            {
                                if (!(f is PlanarFace pf) || f.Reference == null) continue;
                                if (!Alinhada(tf.OfVector(pf.FaceNormal), dir)) continue;
                                // Symbol faces have symbol references; InstanciaDe rewrites them
                                // for the instance, and faces it cannot convert are skipped.
                                Reference? r = InstanciaDe(doc, fi, f.Reference);
                                if (r == null) continue;
                                geo.Add(new Cand { Ref = r, A = Eixo(v, tf.OfPoint(pf.Origin), eixo), Como = "face da familia" });
                            }
                        }
                        else if (so is Line ln && ln.Reference != null
                                 && Math.Abs(tf.OfVector(ln.Direction).Normalize().DotProduct(dir)) <= 0.02)
                        {
                            Reference? r = InstanciaDe(doc, fi, ln.Reference);
                            if (r != null)
                                geo.Add(new Cand { Ref = r, A = Eixo(v, tf.OfPoint(ln.GetEndPoint(0)), eixo), Como = "linha da familia" });
                        }
                    }
                }
            }
            catch { }
            foreach (Cand c in geo)
                yield return c;
        }

        /// <summary>
        /// Returns the reference unchanged when its stable form already names an instance;
        /// otherwise prefixes the instance UniqueId and ":0:INSTANCE:" and parses again, returning
        /// null on any failure.
        /// </summary>
        private static Reference? InstanciaDe(Document doc, Element inst, Reference simb)
        {
            try
            {
                string s = simb.ConvertToStableRepresentation(doc);
                if (s.Contains(":INSTANCE:")) return simb;
                return Reference.ParseFromStableRepresentation(doc, inst.UniqueId + ":0:INSTANCE:" + s);
            }
            catch { return null; }
        }

        /// <summary>Refs das faces planas da parede voltadas para o eixo (Revit nativa ou IFC, tambem em vinculo).</summary>
        private static IEnumerable<Cand> CandParede(Document doc, View v, ParedeRevit pr, char eixo)
        {
            // Faces qualify when their normal points along the dimension axis, that is, the face
            // lies across the dimension.
            XYZ dir = DirEixo(v, eixo);
            // For a wall in a link, geometry is in link coordinates, so normals and origins are
            // mapped through the link total transform; host walls use identity.
            Transform tf = pr.Link == null ? Transform.Identity : pr.Link.GetTotalTransform();

            // Paredes Revit nativas: acha as faces laterais direto.
            List<Reference> sides = new();
            Element pel = pr.Parede;
            // Native walls take the side faces of both the exterior and interior shells; either
            // call may fail on its own without losing the other.
            if (pel is Wall wNat)
            {
                try { sides.AddRange(HostObjectUtils.GetSideFaces(wNat, ShellLayerType.Exterior)); } catch { }
                try { sides.AddRange(HostObjectUtils.GetSideFaces(wNat, ShellLayerType.Interior)); } catch { }
                foreach (Reference rtop in sides)
                {
                    PlanarFace? pfn = wNat.GetGeometryObjectFromReference(rtop) as PlanarFace;
                    if (pfn == null || !Alinhada(tf.OfVector(pfn.FaceNormal), dir)) continue;
                    Reference rn = rtop;
                    if (pr.Link != null)
                    {
                        // Linked faces need a link reference to be dimensioned from the host view;
                        // a face whose conversion fails is skipped.
                        try { rn = rtop.CreateLinkReference(pr.Link); }
                        catch { continue; }
                    }
                    yield return new Cand
                    {
                        Ref = rn,
                        A = Eixo(v, tf.OfPoint(pfn.Origin), eixo),
                        Como = "face da parede (" + pr.Origem + ")"
                    };
                }
                // Native walls end here even when no side face was aligned, so they never fall
                // into the solid-scan path below.
                yield break;
            }

            // Other walls are scanned as solids from the default geometry with no view set; only
            // top-level Solid objects are read, so solids nested in GeometryInstance are not
            // visited.
            Options opt = new Options { ComputeReferences = true };
            List<Cand> lista = new();
            try
            {
                foreach (GeometryObject go in pr.Parede.get_Geometry(opt))
                {
                    // Wraps a single Solid as a one-item sequence and anything else as empty, so
                    // the loop body only sees solids.
                    foreach (Solid sol in (IEnumerable<Solid>)(go is Solid s ? [s] : Enumerable.Empty<Solid>()))
                        foreach (Face f in sol.Faces)
                        {
                            if (!(f is PlanarFace pf) || f.Reference == null) continue;
                            if (!Alinhada(tf.OfVector(pf.FaceNormal), dir)) continue;
                            Reference r = f.Reference;
                            if (pr.Link != null)
                            {
                                try { r = r.CreateLinkReference(pr.Link); }
                                catch { continue; }
                            }
                            lista.Add(new Cand { Ref = r, A = Eixo(v, tf.OfPoint(pf.Origin), eixo), Como = "face IFC" });
                        }
                }
            }
            catch { }
            // Yielded after the try/catch for the same yield restriction as in CandPeca.
            foreach (Cand c in lista) yield return c;
        }

        /// <summary>
        /// Caches, per view id, the set of level ids the view collector returns; a collector
        /// failure caches an empty set, so every level counts as outside that view for the rest of
        /// the run.
        /// </summary>
        private static bool NivelVisivel(Document doc, View v, Level lv)
        {
            long vid = Id(v.Id);
            if (!_niveisVisiveis.TryGetValue(vid, out HashSet<long>? s))
            {
                s = new HashSet<long>();
                try
                {
                    foreach (Element e in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Level)))
                        s.Add(Id(e.Id));
                }
                catch { }
                _niveisVisiveis[vid] = s;
            }
            return s.Contains(Id(lv.Id));
        }

        /// <summary>
        /// Runs f only on a cache miss; the stored list is shared by later hits, and Resolver
        /// copies it with ToList before filtering.
        /// </summary>
        private static List<Cand> Cands(string k, Func<IEnumerable<Cand>> f)
        {
            if (_cands.TryGetValue(k, out List<Cand>? l)) { _candsReaproveitados++; return l; }
            l = f().ToList();
            _cands[k] = l;
            return l;
        }

        /// <summary>Nivel fora da vista: substitutos pela ALTURA dele.</summary>
        private sealed class BaseNivel
        {
            public Reference Ref = null!;
            public XYZ A = null!, B = null!;       // pontos do DWG (transformados). Null no piso Revit.
            public double Av;
            public string Como = "";
            /// <summary>
            /// True for DWG lines and polylines, whose endpoints let Longe measure how far they sit
            /// from the dimension line; floor tops stay false and rank as distance 0.
            /// </summary>
            public bool TemLonge;
        }

        /// <summary>Substitutos do nivel na altura do ponto. Cota de nivel fora da vista tem que continuar cota.</summary>
        private static List<Cand> SubstitutoDoNivel(Document doc, View v, double aCm, char eixo, double pCm)
        {
            List<Cand> r = new List<Cand>();
            double tol = LancadorCotas.TOL_CM;
            foreach (BaseNivel b in BaseDoNivel(doc, v, eixo))
            {
                if (Math.Abs(b.Av - aCm) > tol) continue;
                r.Add(new Cand { Ref = b.Ref, A = b.Av, Como = b.Como, Longe = b.TemLonge ? Longe(v, b.A, b.B, eixo, pCm) : 0.0 });
            }
            return r.OrderBy(c => c.Longe).ThenBy(c => Math.Abs(c.A - aCm)).ToList();
        }
        private static List<BaseNivel> BaseDoNivel(Document doc, View v, char eixo)
        {
            // Built once per axis and then reused for the run.
            if (_baseNivel.TryGetValue(eixo, out List<BaseNivel>? cache)) return cache;
            List<BaseNivel> lst = new List<BaseNivel>();
            // The list is cached before it is filled, so a failure partway still leaves whatever
            // was gathered up to then in the cache.
            _baseNivel[eixo] = lst;
            XYZ dir = DirEixo(v, eixo);

            // Linhas e polilinhas do DWG na vista.
            foreach (Element el in new FilteredElementCollector(doc, v.Id).OfClass(typeof(ImportInstance)))
            {
                try
                {
                    // A polilinha nao tem referencia propria: a chave estavel vem de uma linha do mesmo
                    // estilo grafico, e cada segmento vira LINEAR/(2i+1).
                    Dictionary<long, string> estaveis = new Dictionary<long, string>();
                    List<(PolyLine pl, Transform tf, long gsid)> polis = new();
                    ImportInstance imp = (ImportInstance)el;
                    foreach (GeometryObject go in imp.get_Geometry(new Options { View = v, ComputeReferences = true }))
                    {
                        if (!(go is GeometryInstance gi)) continue;
                        Transform tfb = gi.Transform;
                        foreach (GeometryObject so in gi.GetSymbolGeometry())
                        {
                            if (so is Line li && li.Reference != null)
                            {
                                try
                                {
                                    string? ss = li.Reference.ConvertToStableRepresentation(doc);
                                    string[] pt = ss.Split(':');
                                    // The last line seen with a given style wins, and its prefix
                                    // is shared by every polyline of that style.
                                    if (pt.Length >= 7) estaveis[Id(li.GraphicsStyleId)] = string.Join(":", pt, 0, 5);
                                }
                                catch { }
                                // Endpoints are moved out of symbol coordinates by the import
                                // instance transform before projection.
                                XYZ a = tfb.OfPoint(li.GetEndPoint(0)), b = tfb.OfPoint(li.GetEndPoint(1));
                                // Keeps only DWG lines across the dimension axis, with the usual
                                // 0.02 limit on |dot|.
                                if (Math.Abs((b - a).Normalize().DotProduct(dir)) > 0.02) continue;
                                double cab = Eixo(v, a, eixo);
                                lst.Add(new BaseNivel { Ref = li.Reference, Av = cab, Como = "linha do DWG no nivel", A = a, B = b, TemLonge = true });
                            }
                            else if (so is PolyLine pln)
                                polis.Add((pln, tfb, Id(so.GraphicsStyleId)));
                        }
                    }
                    foreach (var po in polis)
                    {
                        // A polyline whose style has no line with a usable key is skipped, since
                        // its segments cannot get a reference.
                        if (!estaveis.TryGetValue(po.gsid, out string? chave)) continue;
                        List<XYZ> pts = po.pl.GetCoordinates().Select(q => po.tf.OfPoint(q)).ToList();
                        // Segment i gets the reference suffix LINEAR/(2i+1), so the third segment
                        // (i = 2) becomes LINEAR/5; both endpoints are kept for Longe.
                        for (int i = 0; i + 1 < pts.Count; i++)
                        {
                            XYZ d = pts[i + 1] - pts[i];
                            // Degenerate segments are skipped before Normalize, and segments along
                            // the axis are skipped like single lines.
                            if (d.GetLength() < 1e-6 || Math.Abs(d.Normalize().DotProduct(dir)) > 0.02) continue;
                            double av = Eixo(v, pts[i], eixo);
                            Reference? rb = null;
                            try { rb = Reference.ParseFromStableRepresentation(doc, chave + ":" + po.pl.Id + ":LINEAR/" + (2 * i + 1)); }
                            catch { }
                            if (rb != null) lst.Add(new BaseNivel { Ref = rb, Av = av, Como = "polilinha do DWG no nivel", A = pts[i], B = pts[i + 1], TemLonge = true });
                        }
                    }
                }
                catch { } // DWG sem referencia estavel, sem vista: nao e delimitador confiavel
            }

            // Face de cima do piso Revit (HostObjectUtils.GetTopFaces).
            foreach (Element fe in new FilteredElementCollector(doc, v.Id).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType())
            {
                if (fe is not HostObject pso) continue;
                try
                {
                    foreach (Reference rt in HostObjectUtils.GetTopFaces(pso))
                    {
                        if (!(pso.GetGeometryObjectFromReference(rt) is PlanarFace pf) || !Alinhada(pf.FaceNormal, dir)) continue;
                        double ab = Eixo(v, pf.Origin, eixo);
                        lst.Add(new BaseNivel { Ref = rt, Av = ab, Como = "face de cima do piso" });
                    }
                }
                catch { }
            }
            return lst;
        }

        /// <summary>Distancia (cm), no outro eixo, do ponto ate o trecho a-b; zero se o ponto cai dentro dele.</summary>
        private static double Longe(View v, XYZ a, XYZ b, char eixo, double pCm)
        {
            // Works on the other axis. Example: a segment spanning 100 to 200 cm there and a point
            // at 250 gives 50; a point at 150 gives 0.
            char oe = eixo == 'x' ? 'y' : 'x';
            double ca = Eixo(v, a, oe), cb = Eixo(v, b, oe);
            double dmin = Math.Min(ca, cb), dmax = Math.Max(ca, cb);
            if (pCm < dmin) return dmin - pCm;
            if (pCm > dmax) return pCm - dmax;
            return 0;
        }

        /// <summary>Refs das linhas do DWG. Arcos e linhas sem referencia estavel ficam de fora.</summary>
        private static IEnumerable<Cand> CandDwg(Document doc, View v, CenaDaVistaRevit cena,
            List<int> idx, char eixo)
        {
            // Indices out of range, arcs, lines without a symbol key, zero-length lines and lines
            // not across the axis are all skipped.
            XYZ dir = DirEixo(v, eixo);
            List<Cand> lst = new();
            foreach (int i in idx)
            {
                if (i < 0 || i >= cena.LinhasDwg.Count) continue;
                LinhaDwgRevit li = cena.LinhasDwg[i];
                if (li.EstavelSimbolo == null || li.EhArco) continue;
                XYZ d = li.B - li.A;
                if (d.GetLength() < 1e-9 || Math.Abs(d.Normalize().DotProduct(dir)) > 0.02) continue;
                Reference? r = null;
                string tmp = li.EstavelSimbolo.Contains(":INSTANCE:") ? li.EstavelSimbolo
                           : li.Import.UniqueId + ":0:INSTANCE:" + li.EstavelSimbolo;
                try { r = Reference.ParseFromStableRepresentation(doc, tmp); }
                catch { }
                if (r != null)
                    lst.Add(new Cand { Ref = r, A = Eixo(v, li.A, eixo), Como = "linha do DWG" });
            }
            // Returns a filled list, not a lazy sequence, so the Cands cache stores finished
            // results.
            return lst;
        }

        /// <summary>
        /// Returns the ranked candidates for one point, or null with motivo saying why; pCm is the
        /// dimension line position on the other axis, used only for level substitutes.
        /// </summary>
        private static List<Cand>? Resolver(Document doc, View v, CenaDaVistaRevit cena,
            PontoAlvo p, char eixo, double pCm, out string motivo)
        {
            motivo = null!;

            IEnumerable<Cand> fonte;
            switch (p.Tipo)
            {
                case TipoPontoAlvo.Nivel:
                    Level? lv = doc.GetElement(EId(p.ElemId)) as Level;
                    if (lv == null) { motivo = "nivel nao achado"; return null; }
                    if (NivelVisivel(doc, v, lv))
                        return new List<Cand> { new Cand { Ref = lv.GetPlaneReference(), A = p.ACm, Como = "nivel" } };
                    // Nivel FORA da vista. A cota tem que continuar cota: em vez do nivel, usa as linhas e
                    // polilinhas do DWG e a face de cima dos pisos na altura dele; a mais perto do ponto vence.
                    List<Cand> subst = SubstitutoDoNivel(doc, v, p.ACm, eixo, pCm);
                    if (subst.Count == 0)
                    {
                        motivo = "nivel '" + lv.Name + "' nao aparece na vista e nao ha linha do DWG nem piso na altura dele (a cota ficaria oculta)";
                        return null;
                    }
                    // Substitutes are already filtered by TOL_CM and ordered by SubstitutoDoNivel,
                    // so they also bypass the ranking below.
                    return subst;
                case TipoPontoAlvo.LinhaDwg: {
                    // A single IndiceDwg is used when no index list is given; the cache key joins
                    // the indices, such as "dx3,7".
                    List<int> idxs = p.IndicesDwg ?? new List<int> { p.IndiceDwg };
                    fonte = Cands("d" + eixo + string.Join(",", idxs), () => CandDwg(doc, v, cena, idxs, eixo)); break;
                }
                case TipoPontoAlvo.ParedeFace:
                    // Only walls collected in the scene can be dimensioned; the cache key uses
                    // prefix "w".
                    if (!cena.Paredes.TryGetValue(p.ElemId, out ParedeRevit? pr))
                    { motivo = "parede nao achada"; return null; }
                    fonte = Cands("w" + eixo + p.ElemId, () => CandParede(doc, v, pr, eixo)); break;
                // Tubo: o eixo da geometria dele. Conexao de tubo (FamilyInstance) vai pelas refs da peca.
                case TipoPontoAlvo.Tubo:
                {
                    // A pipe uses its axis line; a fitting, which is a FamilyInstance, uses the
                    // family candidates, sharing cache keys with the default branch.
                    Element? el = doc.GetElement(EId(p.ElemId));
                    if (el is Pipe tp)
                        fonte = Cands("t" + eixo.ToString() + p.ElemId, () => CandTubo(doc, v, tp, eixo));
                    else if (el is FamilyInstance fic)
                        fonte = Cands("f" + eixo.ToString() + p.ElemId, () => CandPeca(doc, v, fic, eixo));
                    else { motivo = "tubo nao achado"; return null; }
                    break;
                }
                default:
                {
                    // Same choice as the pipe case, with a different message when the element is
                    // neither a pipe nor a family instance.
                    Element? el = doc.GetElement(EId(p.ElemId));
                    if (el is Pipe tp)
                        fonte = Cands("t" + eixo.ToString() + p.ElemId, () => CandTubo(doc, v, tp, eixo));
                    else
                    {
                        if (el is not FamilyInstance fi) { motivo = "peca nao achada"; return null; }
                        fonte = Cands("f" + eixo.ToString() + p.ElemId, () => CandPeca(doc, v, fi, eixo));
                    }
                    break;
                }
            }

            // A copy, so filtering and sorting never touch the cached list.
            List<Cand> todas = fonte.ToList();
            if (todas.Count == 0) { motivo = "sem referencia perpendicular ao eixo"; return null; }

            // Keeps candidates within TOL_CM and sorts them: first a requested connector (or, with
            // PreferirCentro, a left/right or front/back center plane), then Prioridade, then
            // closeness. Example: with connector 1 requested, that connector 2 cm off beats a
            // center plane that matches exactly.
            List<Cand> validas = todas
                .Where(c => Math.Abs(c.A - p.ACm) <= TOL_CM)
                // Com conectores pedidos, vence a boca pedida; com PreferirCentro, o plano central
                // da peca (CenterLeftRight/CenterFrontBack).
                .OrderByDescending(c => p.Conectores != null && p.Conectores.Count > 0
                                        ? (c.IndConector >= 0 && c.Ref != null && p.Conectores.Contains(c.IndConector) ? 1 : 0)
                                        : (p.PreferirCentro && (c.Como == "CenterLeftRight" || c.Como == "CenterFrontBack") ? 1 : 0))
                .ThenByDescending(c => c.Prioridade)
                .ThenBy(c => Math.Abs(c.A - p.ACm))
                .ToList();
            // Nothing is within tolerance: the message reports the nearest candidate and its
            // distance; todas is known to be non-empty here.
            if (validas.Count == 0)
            {
                Cand mais = todas.OrderBy(c => Math.Abs(c.A - p.ACm)).First();
                motivo = string.Format("referencia mais perto a {0:0.0} cm do ponto ({1})",
                    Math.Abs(mais.A - p.ACm), mais.Como);
                return null;
            }
            return validas;
        }

        /// <summary>
        /// Inverse of Eixo: u cm along the right direction and w cm along the up direction from the
        /// view origin, so Eixo(v, PontoNaVista(v, u, w), 'x') gives u back.
        /// </summary>
        private static XYZ PontoNaVista(View v, double u, double w) =>
            v.Origin + v.RightDirection * (u / CM) + v.UpDirection * (w / CM);

        /// <summary>
        /// Defaults to batch mode.
        /// </summary>
        public static ResultadoLancamento Lancar(Document doc, View v, CenaDaVistaRevit cena,
            IList<CotaAlvo> cotas, DimensionType? tipo)
            => Lancar(doc, v, cena, cotas, tipo, true);

        /// <summary>emLote=false cria uma cota por vez, cada uma com o seu proprio Regenerate.</summary>
        public static ResultadoLancamento Lancar(Document doc, View v, CenaDaVistaRevit cena,
            IList<CotaAlvo> cotas, DimensionType? tipo, bool emLote)
        {
            ResultadoLancamento res = new ResultadoLancamento();
            // The caches are cleared at the start of every run, so nothing cached for another view
            // or document is reused.
            ZerarCacheDaVista();
            DiagTexto.Clear();
            var ct = System.Diagnostics.Stopwatch.StartNew();

            List<Plano> planos = new();
            foreach (CotaAlvo c in cotas)
            {
                List<List<Cand>> listas = new();
                foreach (PontoAlvo p in c.Pontos)
                {
                    // c.LinhaCm is the dimension line position on the other axis; it only affects
                    // the ranking of level substitutes.
                    List<Cand>? refs = Resolver(doc, v, cena, p, c.Eixo, c.LinhaCm, out string motivo);
                    if (refs == null)
                    {
                        res.PontosSemReferencia++;
                        res.Log.Add("[COTA] ponto sem referencia: " + p.Rotulo + " - " + motivo);
                        // A point without a reference is dropped and the dimension is still
                        // attempted with the remaining points.
                        continue;
                    }
                    listas.Add(refs);
                }
                planos.Add(new Plano { C = c, Listas = listas });
            }
            // Time spent resolving references only, before any dimension is created.
            res.ReferenciasS = ct.Elapsed.TotalSeconds;
            res.CandidatosReaproveitados = _candsReaproveitados;

            // LancamentoEmLote decides between batch and one-by-one creation and calls back into
            // CriarLote or CriarUmAUm; its timings and counts are copied into the result.
            LancamentoEmLote.Resultado r = LancamentoEmLote.Executar(planos, emLote,
                lote => CriarLote(doc, v, lote, tipo, res),
                pl => CriarUmAUm(doc, v, pl, tipo, res));

            res.Modo = r.Modo; res.LoteS = r.LoteS; res.UmAUmS = r.UmAUmS;
            res.NoLote = r.NoLote; res.UmAUm = r.UmAUm;
            res.LoteDesfeito = r.LoteDesfeito; res.MotivoLoteDesfeito = r.Motivo;
            return res;
        }
        /// <summary>
        /// Public so callers can also clear the caches between runs outside Lancar.
        /// </summary>
        public static void ZerarCacheDaVista()
        {
            _niveisVisiveis.Clear();
            _cands.Clear();
            _baseNivel.Clear();
            _candsReaproveitados = 0;
        }

        /// <summary>
        /// Up to two tries. The first uses the top candidate of every point. A second runs only
        /// when some top candidate is a connector, replacing each connector with the first
        /// non-connector candidate of the same point and dropping the point when none exists.
        /// </summary>
        private static void CriarUmAUm(Document doc, View v, Plano pl, DimensionType? tipo, ResultadoLancamento res)
        {
            CotaAlvo c = pl.C; List<List<Cand>> listas = pl.Listas;
            bool ok = false;
            string? erro = null;
            for (int pasta = 0; pasta < 2 && !ok; pasta++)
            {
                if (pasta == 1 && !listas.Any(l => l[0].Prioridade > 0)) break;
                List<Cand> escolhidas = new();
                foreach (List<Cand> l in listas)
                {
                    Cand a = l[0];
                    if (pasta == 1 && a.Prioridade > 0)
                    {
                        // FirstOrDefault on the struct gives a default Cand with Ref null when
                        // nothing matches, which is the not-found test on the next line.
                        Cand par = l.FirstOrDefault(x => x.Prioridade == 0);
                        if (par.Ref == null) continue;
                        a = par;
                    }
                    escolhidas.Add(a);
                }
                Dimension? d = Criar(doc, v, c, escolhidas, tipo, out erro);
                if (d != null)
                {
                    ok = true;
                    res.Criadas++; res.Ids.Add(d.Id);
                }
            }
            // Logs every point with its coordinate and the last error, so the message comes from
            // the final try.
            if (!ok)
            {
                res.Falhas++;
                string linhas = string.Join(" + ", c.Pontos.Select(p => p.Rotulo + " a " + p.ACm.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " cm"));
                res.Log.Add("[COTA] FALHOU no Revit: " + c.Origem + " eixo " + c.Eixo + " | pontos " + linhas + " | motivo: " + (erro ?? "nao criada"));
            }
        }

        /// <summary>Cria o lote inteiro dentro de uma SubTransaction, com um unico Regenerate. Depois confere
        /// os valores, apaga as cotas que nao medem o esperado e ajusta o texto das que ficaram.
        /// Devolve quais cotas do lote passaram.</summary>
        private static bool[] CriarLote(Document doc, View v, IList<Plano> lote, DimensionType? tipo, ResultadoLancamento res)
        {
            // The arrays run parallel to lote: the dimension created, the references used and
            // whether it passed.
            int n = lote.Count;
            bool[] ok = new bool[n];
            var cotaSub = new Dimension[n];
            var usadas = new List<Cand>[n];

            using (SubTransaction sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    for (int i = 0; i < n; i++)
                    {
                        // Uses the top candidate of each point only; with fewer than two distinct
                        // positions the slot stays null and that dimension fails.
                        List<Cand>? uniq = Unicas(lote[i].Listas.Select(l => l[0]).ToList());
                        if (uniq == null) continue;
                        try
                        {
                            cotaSub[i] = NovaCota(doc, v, lote[i].C, uniq, tipo);
                            usadas[i] = uniq;
                        }
                        catch { cotaSub[i] = null!; }
                    }
                    // A single Regenerate for the whole batch; values are read only after it.
                    doc.Regenerate();
                    // Mantem so as cotas que sobreviveram ao Regenerate e medem o esperado; o resto e apagado.
                    List<ElementId> mortas = new();
                    for (int i = 0; i < n; i++)
                    {
                        Dimension d = cotaSub[i];
                        if (d == null) continue;
                        bool viva = false;
                        // Regenerate can invalidate a dimension; one that is no longer valid is
                        // dropped without trying to delete it.
                        try { viva = ((Element)d).IsValidObject; }
                        catch { }
                        if (!viva) { cotaSub[i] = null!; continue; }
                        bool bate = false;
                        // A value that throws counts as wrong and the dimension is deleted.
                        try { bate = ValorValido(d, Esperados(usadas[i])); }
                        catch { }   // medida nao e legivel: valor invalido, cai no ramo de apagar
                        if (bate) { ok[i] = true; continue; }
                        mortas.Add(((Element)d).Id);
                        cotaSub[i] = null!;
                    }
                    // Wrong dimensions are deleted together in one call.
                    if (mortas.Count > 0) doc.Delete((ICollection<ElementId>)mortas);
                    for (int i = 0; i < n; i++)
                        if (ok[i]) AjustarTexto(v, cotaSub[i], lote[i].C);
                    // Text is moved only on kept dimensions, before the commit.
                    sub.Commit();
                }
                catch
                {
                    // On any exception the subtransaction is rolled back and the exception
                    // rethrown to the caller, before any count is added to res.
                    if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    throw;
                }
            }

            // Counts are recorded only after a successful commit.
            for (int i = 0; i < n; i++)
                if (ok[i])
                {
                    res.Criadas++;
                    res.Ids.Add(cotaSub[i].Id);
                }
            return ok;
        }

        /// <summary>
        /// Sorts by coordinate and drops any candidate within 0.05 cm of the last one kept.
        /// Example: 10, 10.03 and 50 give 10 and 50; fewer than two left returns null.
        /// </summary>
        private static List<Cand>? Unicas(List<Cand> refs)
        {
            refs = refs.OrderBy(x => x.A).ToList();
            List<Cand> uniq = new();
            foreach (Cand r in refs)
                if (uniq.Count == 0 || Math.Abs(r.A - uniq[uniq.Count - 1].A) > 0.05) uniq.Add(r);
            return uniq.Count < 2 ? null : uniq;
        }
        /// <summary>
        /// Gaps between consecutive coordinates: 10, 50 and 80 give 40 and 30.
        /// </summary>
        private static List<double> Esperados(List<Cand> uniq)
        {
            var esp = new List<double>();
            for (int i = 1; i < uniq.Count; i++) esp.Add(uniq[i].A - uniq[i - 1].A);
            return esp;
        }

        /// <summary>
        /// The dimension line runs from the first to the last reference coordinate, placed at
        /// LinhaCm on the other axis; for 'y' the two arguments swap places.
        /// </summary>
        private static Dimension NovaCota(Document doc, View v, CotaAlvo c, List<Cand> uniq, DimensionType? tipo)
        {
            double ref1 = uniq[0].A, ref2 = uniq[uniq.Count - 1].A;
            XYZ p1 = c.Eixo == 'x' ? PontoNaVista(v, ref1, c.LinhaCm) : PontoNaVista(v, c.LinhaCm, ref1);
            XYZ p2 = c.Eixo == 'x' ? PontoNaVista(v, ref2, c.LinhaCm) : PontoNaVista(v, c.LinhaCm, ref2);
            ReferenceArray arr = new ReferenceArray();
            foreach (Cand r in uniq) arr.Append(r.Ref);
            // Without a type the overload without DimensionType is called, so Revit uses its
            // default.
            return tipo == null ? doc.Create.NewDimension(v, Line.CreateBound(p1, p2), arr)
                : doc.Create.NewDimension(v, Line.CreateBound(p1, p2), arr, tipo);
        }

        /// <summary>Cria uma cota exigindo que ela mostre o que as referencias dizem. O Revit pode aceitar
        /// a cota e nao medir o segmento (Value volta null); a SubTransaction desfaz a dimensao ruim. Devolve null se nao der.</summary>
        private static Dimension? Criar(Document doc, View v, CotaAlvo c, List<Cand> refs, DimensionType? tipo,
            out string erro)
        {
            erro = null!;
            // Fewer than two distinct positions are reported with every candidate and its
            // coordinate.
            List<Cand>? uniq = Unicas(refs);
            if (uniq == null)
            {
                erro = "descartada (menos de 2 referencias distintas: " + string.Join(", ", refs.Select(x => x.Como + " a " + x.A.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " cm")) + ")";
                return null;
            }
            using (SubTransaction st = new SubTransaction(doc))
            {
                st.Start();
                try
                {
                    Dimension d = NovaCota(doc, v, c, uniq, tipo);
                    if (d == null) { st.RollBack(); erro = "NewDimension devolveu nada"; return null; }
                    // Regenerate is needed before the dimension values can be read.
                    doc.Regenerate();
                    // A wrong value rolls back only this subtransaction, leaving the dimensions
                    // created earlier in place.
                    if (!ValorValido(d, Esperados(uniq)))
                    {
                        st.RollBack();
                        erro = "desfeita (o Revit nao mede o que as referencias dizem: " + string.Join("/", uniq.Select(u => u.Como)) + ")";
                        return null;
                    }
                    AjustarTexto(v, d, c);
                    st.Commit();
                    return d;
                }
                catch (Exception ex)
                {
                    // Any exception rolls back if still open and becomes the error text instead of
                    // propagating.
                    if (st.HasStarted() && !st.HasEnded()) st.RollBack();
                    erro = "erro ao criar (" + ex.Message + ")";
                    return null;
                }
            }
        }

        /// <summary>
        /// True when every measured span matches an expected span within 1 cm; any exception counts
        /// as false.
        /// </summary>
        private static bool ValorValido(Dimension d, List<double> esperadosCm)
        {
            try
            {
                // No segments means a single-span dimension, valid only with exactly one expected
                // span and a positive value within 1 cm.
                if (d.NumberOfSegments == 0)
                    return esperadosCm.Count == 1 && d.Value != null && d.Value.Value > 0.0001
                        && Math.Abs(d.Value.Value * CM - esperadosCm[0]) <= 1.0;
                // A different segment count than expected gaps fails at once.
                if (d.NumberOfSegments != esperadosCm.Count) return false;

                // O Revit aceita uma cota encadeada e pode deixar um segmento sem medida (Value null).
                // Por isso cada segmento e conferido contra o esperado, em ordem de tamanho.
                double[] med = d.Segments.Cast<DimensionSegment>()
                    .Select(s => s.Value.HasValue ? s.Value.Value * CM : -1).OrderBy(x => x).ToArray();
                double[] esp = esperadosCm.OrderBy(x => x).ToArray();
                for (int i = 0; i < med.Length; i++)
                    if (med[i] <= 0.001 || Math.Abs(med[i] - esp[i]) > 1.0) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Leva o texto de cada trecho da cota para a posicao livre (TextoCm) mais perto do meio dele,
        /// e registra em DiagTexto o antes e o depois.</summary>
        private static void AjustarTexto(View v, Dimension d, CotaAlvo c)
        {
            // No free positions given: the text stays where Revit put it.
            if (c.TextoCm == null) return;
            try
            {
                // Null entries are ignored; each free position is removed once used, so two
                // segments never get the same one.
                List<double> livres = c.TextoCm.Where(x => x.HasValue).Select(x => x.Value).ToList();
                XYZ dir = DirEixo(v, c.Eixo);

                void Mover(Func<XYZ> origem, Func<XYZ> getTp, Action<XYZ> setTp)
                {
                    if (livres.Count == 0) return;
                    // Picks the free position closest to the segment origin. Example: free 20 and
                    // 60 with a segment at 55 picks 60, and the next segment gets 20.
                    double meio = Eixo(v, origem(), c.Eixo);
                    int melhor = 0;
                    for (int k = 1; k < livres.Count; k++)
                        if (Math.Abs(livres[k] - meio) < Math.Abs(livres[melhor] - meio)) melhor = k;
                    double alvo = livres[melhor];
                    livres.RemoveAt(melhor);
                    XYZ tp = getTp();
                    double antes = Eixo(v, tp, c.Eixo);
                    // Moves the text only along the dimension axis by the gap, keeping its offset
                    // on the other axis.
                    setTp(tp + dir * ((alvo - antes) / CM));
                    double depois = double.NaN;
                    // Reads the position back to log where Revit actually left the text; NaN if
                    // that read fails.
                    try { depois = Eixo(v, getTp(), c.Eixo); } catch { }
                    DiagTexto.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[COTA-TEXTO] {0}: trecho meio {1:0.0} | motor {2:0.0} | antes {3:0.0} | depois {4:0.0} cm",
                        c.Origem, meio, alvo, antes, depois));
                }

                if (d.NumberOfSegments == 0)
                {
                    if (d.IsTextPositionAdjustable())
                        Mover(() => d.Origin, () => d.TextPosition, x => d.TextPosition = x);
                    else
                        DiagTexto.Add("[COTA-TEXTO] " + c.Origem + ": texto NAO ajustavel (Revit)");
                }
                else
                {
                    foreach (DimensionSegment sg in d.Segments)
                    {
                        if (sg.IsTextPositionAdjustable())
                            Mover(() => sg.Origin, () => sg.TextPosition, x => sg.TextPosition = x);
                        else
                            DiagTexto.Add("[COTA-TEXTO] " + c.Origem + ": segmento com texto NAO ajustavel (Revit)");
                    }
                }
            }
            catch { }
        }

        /// <summary>Tipo de cota linear do padrao do escritorio, se existir no documento.</summary>
        public static DimensionType? TipoPadrao(Document doc)
        {
            // Only linear types are searched; the first whose name contains the given text,
            // ignoring case, is returned, and null (a type without a name counts as empty) makes
            // NewDimension use the default.
            return new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .Where(t => t.StyleType == DimensionStyleType.Linear)
                .ToList()
                .FirstOrDefault(t => (t.Name ?? "").IndexOf("Norvovio", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Registra as falhas da transacao, apaga os avisos e resolve os erros que aceitam apagar elementos.</summary>
        public sealed class SemDialogo : IFailuresPreprocessor
        {
            /// <summary>
            /// One "severity: description" line for every failure seen, including warnings that are
            /// then deleted.
            /// </summary>
            public List<string> Mensagens = new();

            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                bool resolveu = false;
                foreach (FailureMessageAccessor f in fa.GetFailureMessages())
                {
                    try
                    {
                        Mensagens.Add(f.GetSeverity().ToString() + ": " + f.GetDescriptionText());
                        // Warnings are deleted so no dialog appears for them.
                        if (f.GetSeverity() == FailureSeverity.Warning)
                        {
                            fa.DeleteWarning(f);
                            continue;
                        }
                        // Errors are resolved only when Revit offers deleting the elements
                        // involved; other errors are left as they are.
                        if (f.HasResolutionOfType(FailureResolutionType.DeleteElements))
                        {
                            f.SetCurrentResolutionType(FailureResolutionType.DeleteElements);
                            fa.ResolveFailure(f);
                            resolveu = true;
                        }
                    }
                    catch { }
                }
                // ProceedWithCommit when at least one error was resolved, otherwise Continue.
                return resolveu ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
            }
        }
    }
}
