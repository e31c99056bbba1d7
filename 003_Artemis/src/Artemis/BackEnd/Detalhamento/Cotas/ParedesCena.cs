/*
 * Turns wall data from three sources into a common list of faces, then into axis-aligned
 * references and thin-wall boxes. Revit and IFC walls go through FacesRevit; DWG lines go through
 * FacesDwg, which first crops them with Recorta and maps the detector's line numbers back; a v21b
 * result goes through FacesDeV21b. Every face is a dictionary with "seg", "origem", "id" and
 * "par", plus optional "lado" and "linhas". ReferenciasECaixas reads these keys, and faces sharing
 * a "par" value are treated as the two sides of one wall.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    // faces de parede da cena: do Revit (eixo + espessura), do IFC e, pelo
    // detector externo, das linhas de DWG recortadas pela janela.
    public static class ParedesCena
    {
        /// <summary>
        /// These are the v21b "tipo" values accepted as walls; a record with no tipo defaults to
        /// "parede" and is kept.
        /// </summary>
        public static readonly string[] TIPOS_V21B_PAREDE = { "parede", "anexo_sem_porta", "solto" };

        /// <summary>
        /// Recorta adds this margin on every side of the window, so lines just outside the visible
        /// area still count.
        /// </summary>
        public const double MARGEM_RECORTE_CM = 1000.0;

        // acima disso compensa testar a caixa com a janela antes de bater contra as
        // paredes; abaixo, o custo de recortar fica maior do que a vantagem
        public const int RECORTA_ACIMA_DE = 20000;

        /// <summary>
        /// Shifts segment a-b sideways by d along (-dy, dx)/L, so +d and -d give the two opposite
        /// sides; a zero L is replaced by 1e-9 to avoid dividing by zero, and then dx and dy are 0,
        /// so the segment does not move.
        /// </summary>
        static List<object> Offset(double[] a, double[] b, double d)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1];
            double L = Py.Hypot(dx, dy);
            if (L == 0) L = 1e-9;
            double nx = -dy / L * d, ny = dx / L * d;
            return new List<object> { J.Par(a[0] + nx, a[1] + ny),
                                      J.Par(b[0] + nx, b[1] + ny) };
        }

        // paredes vindas do Revit (linha de eixo + espessura) e do IFC
        public static List<Dictionary<string, object>> FacesRevit(List<object> paredes)
        {
            var saida = new List<Dictionary<string, object>>();
            foreach (var parede in paredes ?? new List<object>())
            {
                var d = J.Obj(parede);
                var origem = J.Get(d, "origem", null) as string;
                var pid = Py.Str(J.Get(d, "id", null));
                // A local or vinculo wall with an axis gives two faces, both with id and par set
                // to the wall id; one without an axis falls through to the ifc test and produces
                // nothing.
                if (origem == "local" || origem == "vinculo")
                {
                    if (J.Verdade(J.Get(d, "eixo", null)))
                    {
                        var eixo = J.Lista(d["eixo"]);
                        var a = J.Vet(eixo[0]); var b = J.Vet(eixo[1]);
                        var larg = J.Get(d, "largura_cm", null);
                        // A missing or false width makes h 0, so both faces lie on the axis; a
                        // largura_cm of 20 gives h 10, one face each side.
                        double h = (J.Verdade(larg) ? J.Num(larg) : 0.0) / 2.0;
                        int lado = 0;
                        foreach (var seg in new[] { Offset(a, b, h), Offset(a, b, -h) })
                        {
                            saida.Add(new Dictionary<string, object> {
                                { "seg", seg }, { "origem", origem },
                                { "id", pid }, { "par", pid },
                                { "lado", lado == 0 ? "+" : "-" } });
                            lado++;
                        }
                        continue;
                    }
                }
                // IFC faces are taken as given, with ids pid.0, pid.1 and so on, and a shared par
                // so a two-face wall can form a box.
                if (origem == "ifc")
                {
                    int k = 0;
                    foreach (var seg in J.Lista(d, "faces"))
                    {
                        saida.Add(new Dictionary<string, object> {
                            { "seg", seg }, { "origem", "ifc" },
                            { "id", pid + "." + k },
                            { "par", pid } });
                        k++;
                    }
                }
            }
            return saida;
        }

        public static (List<object> linhas, List<int> idx) Recorta(
            List<object> linhas, double[] janela)
        {
            // Without a crop, the identity index list is returned so FacesDwg handles both paths
            // the same way.
            var idx = Enumerable.Range(0, linhas.Count).ToList();
            // Cropping happens only with a window and more than RECORTA_ACIMA_DE lines; the window
            // is read as minimum x, minimum y, maximum x, maximum y.
            if (janela == null || linhas.Count <= RECORTA_ACIMA_DE)
                return (linhas, idx);
            double ax = janela[0] - MARGEM_RECORTE_CM, ay = janela[1] - MARGEM_RECORTE_CM;
            double bx = janela[2] + MARGEM_RECORTE_CM, by = janela[3] + MARGEM_RECORTE_CM;
            var saida = new List<object>();
            var volta = new List<int>();
            for (int i = 0; i < linhas.Count; i++)
            {
                var l = J.Obj(linhas[i]);
                // Points come from "p", or from "arco" when "p" is absent; lines with neither are
                // dropped from the crop.
                var pts = J.Lista(J.Get(l, "p", null) ?? J.Get(l, "arco", null));
                if (pts == null || pts.Count == 0) continue;
                var v = pts.Select((Func<object, double[]>)J.Vet).ToList();
                // A line is dropped only when its point bounding box lies entirely on one side of
                // the enlarged window; with a window from x 0 to 100 the limits are -1000 and
                // 1100, so a line spanning x 1200 to 1300 is dropped.
                if (v.Max(q => q[0]) < ax || v.Min(q => q[0]) > bx) continue;
                if (v.Max(q => q[1]) < ay || v.Min(q => q[1]) > by) continue;
                saida.Add(linhas[i]);
                // volta[j] holds the original index of the j-th kept line.
                volta.Add(i);
            }
            return (saida, volta);
        }

        // chama o detector de DWG externo sobre as linhas do recorte. sem detector
        // as linhas de DWG caem aqui, contadas, e so ficam as paredes RVT/IFC.
        // se houve recorte, casa a numeracao das linhas de volta na lista inteira
        // antes de sair
        public static List<Dictionary<string, object>> FacesDwg(List<object> linhas,
            Func<IList<object>, IList<Dictionary<string, object>>> detector,
            double[] janela, List<string> log)
        {
            var (escolhidas, idx) = Recorta(linhas, janela);
            // An empty crop returns no faces without calling the detector or logging.
            if (escolhidas.Count == 0) return new List<Dictionary<string, object>>();
            if (detector == null)
            {
                log?.Add("[PAREDES] sem detector de DWG (v21b e outra frente): "
                    + escolhidas.Count
                    + " linhas de DWG ignoradas, so paredes RVT/IFC");
                return new List<Dictionary<string, object>>();
            }
            var res = detector(escolhidas) ?? new List<Dictionary<string, object>>();
            var saida = new List<Dictionary<string, object>>();
            foreach (var raw in res)
            {
                var f = J.Copia(raw);
                // Faces the detector returns without an origin are marked as dwg.
                if (!f.ContainsKey("origem")) f["origem"] = "dwg";
                // Remapping runs only when the crop shrank the list; with idx [4, 9], a detector
                // index of 1 becomes 9, and an index out of range is kept unchanged. Each result
                // is stored as a double.
                if (f.TryGetValue("linhas", out var ln) && ln != null
                    && escolhidas.Count != linhas.Count)
                    f["linhas"] = J.Lista(ln).Select(x =>
                    {
                        int k = (int)J.Num(x);
                        return (object)(double)(k >= 0 && k < idx.Count ? idx[k] : k);
                    }).ToList();
                saida.Add(f);
            }
            log?.Add("[PAREDES] detector externo: " + saida.Count + " faces de "
                + escolhidas.Count + " linhas de DWG do recorte");
            return saida;
        }

        public static List<Dictionary<string, object>> FacesDeV21b(object resV21b)
        {
            var r = J.Obj(resV21b);
            var saida = new List<Dictionary<string, object>>();
            foreach (var p in J.Lista(r, "paredes"))
            {
                var pd = J.Obj(p);
                var tipo = J.Str(pd, "tipo", "parede");
                if (Array.IndexOf(TIPOS_V21B_PAREDE, tipo) < 0) continue;
                foreach (var lado in new[] { "a", "b" })
                {
                    // For each side, face_externa_ is preferred and face_ is the fallback; a side
                    // with neither is skipped.
                    object face = J.Get(pd, "face_externa_" + lado, null);
                    if (!J.Verdade(face)) face = J.Get(pd, "face_" + lado, null);
                    if (!J.Verdade(face)) continue;
                    var fl = J.Lista(face);
                    var p0 = J.Vet(fl[0]); var p1 = J.Vet(fl[1]);
                    var pid = Py.Str(J.Get(pd, "id", null));
                    // Coordinates are multiplied by 100, so 1.5 becomes 150; both sides share par
                    // "dwg"+pid.
                    saida.Add(new Dictionary<string, object> {
                        { "seg", new List<object> { J.Par(p0[0] * 100.0, p0[1] * 100.0),
                                                    J.Par(p1[0] * 100.0, p1[1] * 100.0) } },
                        { "origem", "dwg" },
                        { "id", "dwg" + pid + lado },
                        { "par", "dwg" + pid } });
                }
            }
            return saida;
        }

        public static (List<object> paredes, List<object> caixas) ReferenciasECaixas(
            List<Dictionary<string, object>> faces, double tolGraus = 2.0)
        {
            var paredes = new List<object>();
            var caixas = new List<object>();
            var porPar = new OrdDict<string, List<double[]>>(StringComparer.Ordinal);
            foreach (var f in faces)
            {
                double[] s = J.Seg(f["seg"]);
                double x1 = s[0], y1 = s[1], x2 = s[2], y2 = s[3];
                // The angle is folded into 0 to 90 degrees. A segment from (0,0) to (10,-10) gives
                // atan2 of -45, which becomes 45. One at 178 degrees becomes min(178, 2) = 2, so
                // it counts as horizontal.
                double ang = Py.Mod(Math.Abs(Math.Atan2(y2 - y1, x2 - x1) * 180.0 / Math.PI), 180.0);
                ang = Math.Min(ang, 180.0 - ang);
                var origem = Py.Str(f["origem"]);
                var nome = "parede " + origem + " " + Py.Str(J.Get(f, "id", null));
                Dictionary<string, object> referencia = null;
                // Faces within tolGraus of horizontal become a "y" reference at the mean y,
                // spanning their x range, and near-vertical faces become an "x" reference; oblique
                // faces get no reference but are still grouped by par.
                if (ang <= tolGraus)
                    referencia = new Dictionary<string, object> {
                        { "eixo", "y" }, { "a_cm", (y1 + y2) / 2.0 },
                        { "p_cm", J.Par(Math.Min(x1, x2), Math.Max(x1, x2)) },
                        { "nome", nome }, { "origem", origem } };
                else if (ang >= 90.0 - tolGraus)
                    referencia = new Dictionary<string, object> {
                        { "eixo", "x" }, { "a_cm", (x1 + x2) / 2.0 },
                        { "p_cm", J.Par(Math.Min(y1, y2), Math.Max(y1, y2)) },
                        { "nome", nome }, { "origem", origem } };
                if (referencia != null)
                {
                    referencia["face_id"] = J.Get(f, "id", null);
                    referencia["par"] = J.Get(f, "par", null);
                    if (f.ContainsKey("lado")) referencia["lado"] = f["lado"];
                    if (f.ContainsKey("linhas")) referencia["linhas"] = f["linhas"];
                    paredes.Add(referencia);
                }
                // par de faces opostas
                string chave = Py.Str(J.Get(f, "par", null));
                if (!porPar.TryGetValue(chave, out var grupo))
                { grupo = new List<double[]>(); porPar[chave] = grupo; }
                grupo.Add(s);
            }
            foreach (var kv in porPar)
            {
                var grupo = kv.Value;
                // Only groups of exactly two faces can make a box, and only when they span less
                // than 80 on x or y. Faces at y 0 and y 15 running from x 0 to 500 give ys span
                // 15, so the box is [0, 0, 500, 15].
                if (grupo.Count != 2) continue;
                var xs = grupo.SelectMany(s => new[] { s[0], s[2] }).ToList();
                var ys = grupo.SelectMany(s => new[] { s[1], s[3] }).ToList();
                if (xs.Max() - xs.Min() < 80.0 || ys.Max() - ys.Min() < 80.0)
                    caixas.Add(new List<object> { xs.Min(), ys.Min(), xs.Max(), ys.Max() });
            }
            return (paredes, caixas);
        }
    }
}
