using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Artemis.Shared;

namespace CriarVistas
{
    /// <summary>
    /// Motor do Criar Vistas: cria no documento as plantas, dependentes, cortes e vistas 3D de
    /// cada área, aplica faixa de vista e sub-disciplina, e mede a caixa pedida na tela.
    /// Chamado dentro da transação de quem chama; uma falha vai para <c>erros</c> quando há lista.
    /// </summary>
    public static class ViewCreator
    {
        // Parâmetro de vista que agrupa o navegador por sub-disciplina.
        public const string PARAM_SUBDISCIPLINA = "Subdisciplina";

        public static double M2Ft(double m) => m / 0.3048;

        /// <summary>Modelo de vista pelo nome (sem caixa); InvalidElementId quando não há.</summary>
        public static ElementId BuscarTemplate(Document doc, string nome)
        {
            if (doc == null || string.IsNullOrWhiteSpace(nome)) return ElementId.InvalidElementId;
            View t = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => v.IsTemplate && string.Equals(v.Name, nome.Trim(), StringComparison.OrdinalIgnoreCase));
            return t != null ? t.Id : ElementId.InvalidElementId;
        }

        /// <summary>Vista (não modelo) com o nome exato; null quando não há.</summary>
        public static View VistaComNome(Document doc, string nome)
        {
            if (doc == null || nome == null) return null;
            return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == nome);
        }

        /// <summary>
        /// Planta baixa recortada na caixa da área. Nasce como cópia da matriz do pavimento quando
        /// há <paramref name="copia"/>; senão por ViewPlan.Create, e a primeira vira a matriz.
        /// Com <paramref name="caixaSub"/> girada, o recorte segue o ângulo dela.
        /// </summary>
        public static ViewPlan CriarPlanta(Document doc, string nome, BoundingBoxXYZ bb, int escala, ElementId templateId,
            ElementId nivelId, List<string> erros, View viewAtiva, string sigla, BoundingBoxXYZ caixaSub,
            CopiaPlantasCV copia, bool regen, string papel)
        {
            long t0 = EtapaCV.Agora();
            ViewPlan v = copia != null ? copia.Copiar(doc, nivelId, nome, erros) : null;
            bool copiada = v != null;
            if (v == null)
            {
                ViewFamilyType tipo = _TipoDe(doc, ViewFamily.FloorPlan);
                if (tipo == null) throw new InvalidOperationException("o projeto nao tem tipo de vista de planta baixa");
                v = ViewPlan.Create(doc, tipo.Id, nivelId);
            }
            v.Name = nome;
            double ang = caixaSub != null ? RotacaoVista.AnguloDaCaixa(caixaSub) : 0.0;
            v.CropBox = Math.Abs(ang) > 1e-9 ? RotacaoVista.Reorientar(bb, ang) : bb;
            v.CropBoxActive = true;
            // A matriz é a planta só recortada: escala e modelo vêm depois.
            if (!copiada && copia != null) copia.CapturarMatriz(doc, v, nivelId, erros);
            v.Scale = escala;
            _AplicarModelo(v, templateId, viewAtiva, erros, sigla);
            if (regen) doc.Regenerate();
            EtapaCV.Linha("criar." + (papel ?? "planta"), EtapaCV.Ms(t0), 1, v, copiada ? "copia da matriz" : "ViewPlan.Create");
            return v;
        }

        /// <summary>Dependente da planta-mãe, recortada na caixa da sub-área.</summary>
        public static ViewPlan CriarDependente(Document doc, ViewPlan mae, string nome, BoundingBoxXYZ bb, int escala,
            List<string> erros, View viewAtiva, string sigla, BoundingBoxXYZ caixaMae)
        {
            if (mae == null) throw new ArgumentNullException(nameof(mae));
            ViewPlan dep = doc.GetElement(mae.Duplicate(ViewDuplicateOption.AsDependent)) as ViewPlan;
            if (dep == null) throw new InvalidOperationException("Duplicate nao devolveu a dependente de \"" + mae.Name + "\"");
            dep.Name = nome;
            dep.CropBoxActive = true;
            dep.CropBox = caixaMae != null ? RotacaoVista.ParaVista(mae, bb) : bb;
            // A dependente herda a escala da mãe.
            if (escala > 0 && escala != mae.Scale && erros != null)
                erros.Add("Dependente \"" + nome + "\": escala 1:" + escala + " pedida, fica 1:" + mae.Scale + " da mae \"" + mae.Name + "\".");
            return dep;
        }

        /// <summary>
        /// Corte olhando para <paramref name="direcao"/> ("N", "S", "L", "O"): o plano de corte fica
        /// no lado oposto da caixa e a profundidade a atravessa.
        /// </summary>
        public static ViewSection CriarCorte(Document doc, string nome, BoundingBoxXYZ bb, int escala, ElementId templateId,
            string direcao, List<string> erros, string sigla)
        {
            ViewFamilyType tipo = _TipoDe(doc, ViewFamily.Section);
            if (tipo == null) throw new InvalidOperationException("o projeto nao tem tipo de vista de corte");
            BoundingBoxXYZ m = RotacaoVista.ParaMundo(bb);
            XYZ olhar = _Olhar(direcao);
            XYZ direita = XYZ.BasisZ.CrossProduct(-olhar);
            XYZ centro = (m.Min + m.Max) / 2.0;
            XYZ d = m.Max - m.Min;
            double largura = Math.Abs(d.DotProduct(direita)), profundidade = Math.Abs(d.DotProduct(olhar));
            XYZ origem = new XYZ(centro.X, centro.Y, 0) - olhar * (profundidade / 2.0);
            var caixa = new BoundingBoxXYZ
            {
                Transform = new Transform(Transform.Identity) { Origin = origem, BasisX = direita, BasisY = XYZ.BasisZ, BasisZ = -olhar },
                Min = new XYZ(-largura / 2.0, m.Min.Z, -profundidade),
                Max = new XYZ(largura / 2.0, m.Max.Z, 0)
            };
            ViewSection v = ViewSection.CreateSection(doc, tipo.Id, caixa);
            v.Name = nome;
            v.Scale = escala;
            _AplicarModelo(v, templateId, null, erros, sigla);
            return v;
        }

        /// <summary>
        /// Vista 3D isométrica com caixa de corte, olhando para a direção dada (ou, sem ela, para o
        /// lado com mais elementos em <paramref name="cont"/>). Devolve também os ids a ocultar na
        /// vista depois (a própria caixa de corte).
        /// </summary>
        public static (View3D Vista, List<ElementId> Ids) Criar3D(Document doc, string nome, BoundingBoxXYZ bb3, int escala,
            ElementId templateId, Dictionary<string, int> cont, List<string> erros, string direcao, string sigla,
            Copia3DCV copia, bool caixaAntes)
        {
            string fonte;
            View3D v = copia != null ? copia.Copiar(doc, sigla, templateId, nome, out fonte, erros) : null;
            bool copiada = v != null;
            if (v == null)
            {
                ViewFamilyType tipo = _TipoDe(doc, ViewFamily.ThreeDimensional);
                if (tipo == null) throw new InvalidOperationException("o projeto nao tem tipo de vista 3D");
                v = View3D.CreateIsometric(doc, tipo.Id);
            }
            v.Name = nome;
            if (caixaAntes) v.SetSectionBox(bb3);
            v.Scale = escala;
            if (!copiada) _AplicarModelo(v, templateId, null, erros, sigla);
            if (!caixaAntes) v.SetSectionBox(bb3);
            if (string.IsNullOrEmpty(direcao) && cont != null && cont.Count > 0)
                direcao = cont.OrderByDescending(kv => kv.Value).First().Key;
            // O olho fica atrás e acima do lado oposto, olhando para a direção, a 30° de cima.
            XYZ olhar = _Olhar(direcao);
            XYZ frente = (olhar - XYZ.BasisZ * Math.Tan(Math.PI / 6)).Normalize();
            XYZ centro = (bb3.Min + bb3.Max) / 2.0;
            XYZ cima = frente.CrossProduct(XYZ.BasisZ).CrossProduct(frente).Normalize();
            v.SetOrientation(new ViewOrientation3D(centro - frente * (bb3.Max - bb3.Min).GetLength(), cima, frente));
            if (!copiada && copia != null) copia.Registrar(sigla, templateId, v);
            var ocultar = new FilteredElementCollector(doc, v.Id).OfCategory(BuiltInCategory.OST_SectionBox).ToElementIds().ToList();
            return (v, ocultar);
        }

        /// <summary>
        /// Faixa de vista da planta em metros. Topo: "vista" mede do piso, senão do nível de topo
        /// (ou do nível acima); base: "abaixo" mede do nível abaixo, senão do piso. A profundidade
        /// acompanha a base. Uma recusa vai para <paramref name="erros"/> com "nao consegui aplicar".
        /// </summary>
        public static void AplicarFaixaVista(ViewPlan v, double topo, double baseM, double corte, List<string> erros,
            ElementId nivelTopoId, string refTopo, string refBase)
        {
            if (v == null) return;
            try
            {
                PlanViewRange r = v.GetViewRange();
                bool topoNoNivel = refTopo != "vista";
                ElementId nTopo = !topoNoNivel ? PlanViewRange.Current
                    : (nivelTopoId != null && nivelTopoId != ElementId.InvalidElementId ? nivelTopoId : PlanViewRange.LevelAbove);
                r.SetLevelId(PlanViewPlane.TopClipPlane, nTopo);
                r.SetOffset(PlanViewPlane.TopClipPlane, M2Ft(topo));
                r.SetLevelId(PlanViewPlane.CutPlane, PlanViewRange.Current);
                r.SetOffset(PlanViewPlane.CutPlane, M2Ft(corte));
                ElementId nBase = refBase == "abaixo" ? PlanViewRange.LevelBelow : PlanViewRange.Current;
                foreach (PlanViewPlane p in new[] { PlanViewPlane.BottomClipPlane, PlanViewPlane.ViewDepthPlane })
                {
                    r.SetLevelId(p, nBase);
                    r.SetOffset(p, M2Ft(baseM));
                }
                v.SetViewRange(r);
            }
            catch (Exception ex)
            {
                erros?.Add("Faixa de \"" + v.Name + "\": nao consegui aplicar (" + ex.Message + ")");
            }
        }

        /// <summary>"" quando as vistas já têm o parâmetro de sub-disciplina; "erro: ..." quando não.</summary>
        public static string GarantirSubDisciplina(Document doc, List<string> erros)
        {
            bool tem = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Any(v => v.LookupParameter(PARAM_SUBDISCIPLINA) != null);
            if (tem) return "";
            string msg = "erro: o projeto nao tem o parametro de vista \"" + PARAM_SUBDISCIPLINA + "\"";
            erros?.Add(msg);
            return msg;
        }

        /// <summary>Grava o grupo na sub-disciplina da vista; devolve o nome do parâmetro, ou null sem ele.</summary>
        public static string AplicarSubDisciplina(View v, string grupo, List<string> erros)
        {
            Parameter p = v?.LookupParameter(PARAM_SUBDISCIPLINA);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String || string.IsNullOrEmpty(grupo)) return null;
            if (!p.Set(grupo)) { erros?.Add("Sub-disciplina de \"" + v.Name + "\" nao gravada."); return null; }
            return p.Definition.Name;
        }

        /// <summary>
        /// Elementos de modelo dentro da caixa (em planta), contados pelo lado mais próximo:
        /// "N", "S", "L", "O". O lado com mais é para onde o corte deve olhar.
        /// </summary>
        public static Dictionary<string, int> ContarPorLado(Document doc, View view, BoundingBoxXYZ bb)
        {
            var cont = new Dictionary<string, int> { ["N"] = 0, ["S"] = 0, ["L"] = 0, ["O"] = 0 };
            if (doc == null || bb == null) return cont;
            BoundingBoxXYZ m = RotacaoVista.ParaMundo(bb);
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                if (e is View || e is Level || e.ViewSpecific || e.Category == null) continue;
                BoundingBoxXYZ c = e.get_BoundingBox(view);
                if (c == null) continue;
                XYZ p = (c.Min + c.Max) / 2.0;
                if (p.X < m.Min.X || p.X > m.Max.X || p.Y < m.Min.Y || p.Y > m.Max.Y) continue;
                var dist = new Dictionary<string, double>
                { ["N"] = m.Max.Y - p.Y, ["S"] = p.Y - m.Min.Y, ["L"] = m.Max.X - p.X, ["O"] = p.X - m.Min.X };
                cont[dist.OrderBy(kv => kv.Value).First().Key]++;
            }
            return cont;
        }

        /// <summary>Caixa do PickBox no referencial da vista, com folga em planta e altura em metros.</summary>
        public static BoundingBoxXYZ BboxDePickBox(PickedBox pb, double elev, double expand, double vTop, View view)
        {
            BoundingBoxXYZ bb = RotacaoVista.Converter(view, pb.Min, pb.Max, elev - M2Ft(expand), elev + M2Ft(vTop));
            XYZ folga = new XYZ(M2Ft(expand), M2Ft(expand), 0);
            bb.Min = bb.Min - folga;
            bb.Max = bb.Max + folga;
            return bb;
        }

        /// <summary>Gira o recorte da vista de <paramref name="delta"/> rad em torno do centro dado.</summary>
        public static void GirarRecorte(Document doc, View view, double delta, XYZ centro, View mae)
        {
            BoundingBoxXYZ cb = view.CropBox;
            Transform giro = Transform.CreateRotationAtPoint(XYZ.BasisZ, delta, centro);
            view.CropBox = new BoundingBoxXYZ { Min = cb.Min, Max = cb.Max, Transform = giro * (cb.Transform ?? Transform.Identity) };
            doc.Regenerate();
        }

        /// <summary>Texto do nível de topo para o diagnóstico.</summary>
        public static string DescreverTopo(Document doc, ElementId nivelId, ElementId topoId)
        {
            string Nome(ElementId id) => (doc?.GetElement(id) as Level)?.Name;
            if (topoId == null || topoId == ElementId.InvalidElementId) return "topo: sem nivel de topo (nivel acima)";
            if (topoId == PlanViewRange.Current) return "topo: no proprio nivel " + (Nome(nivelId) ?? "?");
            if (topoId == PlanViewRange.LevelAbove) return "topo: nivel acima de " + (Nome(nivelId) ?? "?");
            return "topo: nivel \"" + (Nome(topoId) ?? "id " + topoId.ValorId()) + "\"";
        }

        private static ViewFamilyType _TipoDe(Document doc, ViewFamily familia) =>
            new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == familia);

        private static XYZ _Olhar(string direcao)
        {
            switch (direcao)
            {
                case "S": return -XYZ.BasisY;
                case "L": return XYZ.BasisX;
                case "O": return -XYZ.BasisX;
                // Canto (da janela de cantos): o olho fica no canto e olha para o oposto.
                case "SW": return new XYZ(1, 1, 0).Normalize();
                case "SE": return new XYZ(-1, 1, 0).Normalize();
                case "NW": return new XYZ(1, -1, 0).Normalize();
                case "NE": return new XYZ(-1, -1, 0).Normalize();
                default: return XYZ.BasisY;
            }
        }

        private static void _AplicarModelo(View v, ElementId templateId, View viewAtiva, List<string> erros, string sigla)
        {
            if (templateId != null && templateId != ElementId.InvalidElementId)
            {
                if (v.Document.GetElement(templateId) is View t && t.IsTemplate) { v.ViewTemplateId = templateId; return; }
                erros?.Add("Modelo de vista " + (sigla ?? "") + " (id " + templateId.ValorId() + ") nao existe: \"" + v.Name + "\" ficou sem modelo.");
            }
            // Sem modelo, a vista herda o nível de detalhe da vista ativa.
            if (viewAtiva != null) v.DetailLevel = viewAtiva.DetailLevel;
        }
    }
}
