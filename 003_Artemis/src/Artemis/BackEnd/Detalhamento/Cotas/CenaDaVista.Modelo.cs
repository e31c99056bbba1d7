using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    public static partial class CenaDaVista
    {
        /// <summary>
        /// Le o MODELO da vista (tudo o que nao e anotacao) na arvore da cena, no formato que o
        /// ConversorCenaRevit consome: tubos, pecas, acessorios e conexoes; em planta, paredes e
        /// linhas de DWG; nas demais vistas, os niveis. As listas de anotacoes ficam vazias para o
        /// LerAnotacoes. Vista que nao e planta, corte nem elevacao volta sem TipoVista.
        /// </summary>
        public static CenaDaVistaRevit MontarModelo(Document doc, View v)
        {
            var cena = new CenaDaVistaRevit();
            string tipo = v.ViewType == ViewType.FloorPlan ? "planta" : v.ViewType == ViewType.Section ? "corte" : v.ViewType == ViewType.Elevation ? "elevacao" : null;
            if (tipo == null) return cena;
            cena.TipoVista = tipo;
            var k = cena.Arvore;
            k["projeto"] = Asc(doc.Title);
            k["vista"] = Asc(v.Name);
            k["tipo_vista"] = tipo;
            k["escala"] = (double)v.Scale;
            k["tags"] = new List<object>();
            k["cotas_existentes"] = new List<object>();
            k["textos"] = new List<object>();

            // Tubos: o trecho projetado na vista e a altura (cm) de cada ponta.
            var swTub = Stopwatch.StartNew();
            var tubos = new List<object>();
            foreach (Pipe p in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Pipe)))
            {
                try
                {
                    if (!(p.Location is LocationCurve lc)) continue;
                    XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                    tubos.Add(new Dictionary<string, object>
                    {
                        ["id"] = (double)Id(p.Id), ["seg"] = new List<object> { Proj(v, a), Proj(v, b) }, ["sistema"] = Sistema(p),
                        ["diam_mm"] = Math.Round(p.Diameter * 304.8, 1), ["z_cm"] = new List<object> { R1(a.Z * CM), R1(b.Z * CM) }
                    });
                }
                catch { }
            }
            k["tubos"] = tubos;
            cena.Tempos["tubos"] = swTub.Elapsed.TotalSeconds;

            // Pecas, acessorios e conexoes: caixa, ponto de insercao, conectores (com a ponta solta
            // mais proxima) e o desenho da familia, ate o teto de segmentos e de tempo da vista.
            var swEl = Stopwatch.StartNew();
            var elementos = new List<object>();
            var opt = new Options { View = v };
            int segVista = 0, semDesenho = 0;
            foreach (BuiltInCategory bic in new[] { BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeFitting })
            {
                foreach (Element e in new FilteredElementCollector(doc, v.Id).OfCategory(bic).WhereElementIsNotElementType())
                {
                    try
                    {
                        var fi = e as FamilyInstance;
                        var o = new Dictionary<string, object>
                        {
                            ["id"] = (double)Id(e.Id), ["categoria"] = CatDe(e), ["familia"] = Asc(fi?.Symbol?.FamilyName), ["sistema"] = Sistema(e),
                            ["caixa"] = Caixa(v, e.get_BoundingBox(v)), ["conectores"] = Conectores(e, v, true)
                        };
                        if (e.LevelId != null && e.LevelId != ElementId.InvalidElementId) o["nivel_id"] = (double)Id(e.LevelId);
                        if (e.Location is LocationPoint lp) o["local"] = Proj(v, lp.Point);
                        if (fi != null) o["ref_eixo"] = fi.GetReferences(FamilyInstanceReferenceType.CenterLeftRight).Count > 0 || fi.GetReferences(FamilyInstanceReferenceType.CenterFrontBack).Count > 0;
                        if (segVista < DESENHO_MAX_SEG_VISTA && swEl.Elapsed.TotalSeconds < DESENHO_TETO_S) o["desenho_linhas"] = Desenho(e, v, opt, ref segVista);
                        else semDesenho++;
                        elementos.Add(o);
                    }
                    catch { }
                }
            }
            k["elementos"] = elementos;
            k["desenho_info"] = new Dictionary<string, object> { ["segmentos"] = (double)segVista, ["sem_desenho"] = (double)semDesenho, ["tempo_s"] = Math.Round(swEl.Elapsed.TotalSeconds, 2) };
            cena.Tempos["elementos"] = swEl.Elapsed.TotalSeconds;

            if (tipo == "planta")
            {
                k["paredes"] = new List<object>();
                LerParedes(doc, v, cena, k);
            }
            else
            {
                // Os niveis do documento, na altura (cm) em que cortam a vista.
                k["niveis"] = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation)
                    .Select(l => (object)new Dictionary<string, object> { ["id"] = (double)Id(l.Id), ["nome"] = Asc(l.Name), ["v"] = ProjD(v, new XYZ(v.Origin.X, v.Origin.Y, l.Elevation))[1] })
                    .ToList();
            }
            k["limite_vista"] = _Limite(v, elementos, tubos);
            return cena;
        }

        /// <summary>
        /// Recorte da vista em cm no plano dela; sem recorte ativo, a extensao das caixas e dos
        /// tubos lidos.
        /// </summary>
        private static List<object> _Limite(View v, List<object> elementos, List<object> tubos)
        {
            var pts = new List<double[]>();
            BoundingBoxXYZ cb = v.CropBox;
            if (v.CropBoxActive && cb != null)
            {
                foreach (double x in new[] { cb.Min.X, cb.Max.X })
                foreach (double y in new[] { cb.Min.Y, cb.Max.Y })
                    pts.Add(ProjD(v, cb.Transform.OfPoint(new XYZ(x, y, cb.Min.Z))));
            }
            else
            {
                foreach (Dictionary<string, object> e in elementos)
                    if (e["caixa"] is List<object> c) { pts.Add(new[] { (double)c[0], (double)c[1] }); pts.Add(new[] { (double)c[2], (double)c[3] }); }
                foreach (Dictionary<string, object> t in tubos)
                    foreach (List<object> p in (List<object>)t["seg"]) pts.Add(new[] { (double)p[0], (double)p[1] });
            }
            if (pts.Count == 0) return new List<object> { 0.0, 0.0, 0.0, 0.0 };
            return new List<object> { pts.Min(p => p[0]), pts.Min(p => p[1]), pts.Max(p => p[0]), pts.Max(p => p[1]) };
        }
    }
}
