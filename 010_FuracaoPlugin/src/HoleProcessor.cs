using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using DimensionamentoHidraulico;

namespace FuracaoPlugin
{
    /// <summary>
    /// Lança os furos "Artemis_Furo": um trecho de duto (retangular) ou de tubo (circular) em cada
    /// cruzamento de tubo com viga ou laje, do tamanho do tubo, de face a face da estrutura.
    /// </summary>
    public class HoleProcessor
    {
        private readonly Document _doc;
        private readonly HoleConfiguration _config;
        private readonly Action<string, bool, double> _progresso;
        private readonly ArtemisRequestHandler _handler;
        private readonly ExternalEvent _exEvent;
        private readonly Action _aoConcluir;

        // Cores das disciplinas, como o combo da janela as anuncia.
        private static readonly Dictionary<string, Color> _Cores = new Dictionary<string, Color>
        {
            { "HID", new Color(0, 90, 255) }, { "SAN", new Color(0, 160, 60) }, { "PCI", new Color(220, 0, 0) }
        };

        public HoleProcessor(Document doc, HoleConfiguration config, Action<string, bool, double> progresso, ArtemisRequestHandler handler, ExternalEvent exEvent, Action aoConcluir)
        {
            _doc = doc;
            _config = config;
            _progresso = progresso;
            _handler = handler;
            _exEvent = exEvent;
            _aoConcluir = aoConcluir;
        }

        /// <summary>
        /// Roda no contexto da API (a janela chama de dentro do ExternalEvent), então tudo é feito
        /// aqui numa transação só. Pilares nunca recebem furo. O aviso de fim sai sempre.
        /// </summary>
        public void Process()
        {
            try
            {
                var cruzamentos = new List<(XYZ A, XYZ B, double Largura, double Altura, bool Laje)>();
                int i = 0;
                foreach (var tubo in _config.Pipes)
                {
                    _progresso?.Invoke($"Analisando tubo {++i}/{_config.Pipes.Count}...", false, i * 100.0 / _config.Pipes.Count);
                    var mep = tubo.Element as MEPCurve;
                    var eixo = (tubo.Element.Location as LocationCurve)?.Curve;
                    if (mep == null || eixo == null) continue;
                    XYZ p0 = tubo.Transform.OfPoint(eixo.GetEndPoint(0)), p1 = tubo.Transform.OfPoint(eixo.GetEndPoint(1));
                    // Duto retangular tem largura e altura; tubo e duto redondo, só o diâmetro.
                    var pLargura = mep.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                    double largura = pLargura != null ? pLargura.AsDouble() : mep.Diameter;
                    double altura = pLargura != null ? mep.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).AsDouble() : mep.Diameter;

                    foreach (var est in _config.Structures)
                    {
                        bool laje = est.Category == BuiltInCategory.OST_Floors;
                        if (!laje && est.Category != BuiltInCategory.OST_StructuralFraming) continue;
                        var bb = est.Element.get_BoundingBox(null);
                        if (bb == null) continue;
                        // A caixa da estrutura vai para o modelo pelos oito cantos; o trecho do
                        // eixo dentro dela é o furo.
                        var cantos = (from x in new[] { bb.Min.X, bb.Max.X } from y in new[] { bb.Min.Y, bb.Max.Y } from z in new[] { bb.Min.Z, bb.Max.Z }
                                      select est.Transform.OfPoint(new XYZ(x, y, z))).ToList();
                        XYZ min = new XYZ(cantos.Min(c => c.X), cantos.Min(c => c.Y), cantos.Min(c => c.Z));
                        XYZ max = new XYZ(cantos.Max(c => c.X), cantos.Max(c => c.Y), cantos.Max(c => c.Z));
                        if (_Recortar(p0, p1, min, max, out XYZ a, out XYZ b)) cruzamentos.Add((a, b, largura, altura, laje));
                    }
                }

                if (cruzamentos.Count == 0)
                {
                    TaskDialog.Show("RaltaTix", "Nenhum cruzamento de tubo com a estrutura.");
                    return;
                }

                _progresso?.Invoke("Criando furos...", true, 0);
                var niveis = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(n => n.Elevation).ToList();
                using (Transaction t = new Transaction(_doc, "Artemis - Lançar Furos"))
                {
                    t.Start();
                    var mat = _Material();
                    foreach (var c in cruzamentos)
                    {
                        // O nível do furo é o mais alto cuja faixa (elevação − afastamento inferior)
                        // já alcança o centro do furo; abaixo de todos, o primeiro.
                        double z = (c.A.Z + c.B.Z) / 2.0;
                        var nivel = niveis.LastOrDefault(n => n.Elevation - _config.LevelOffsetDown / 0.3048 <= z) ?? niveis.FirstOrDefault();
                        ElementId nivelId = nivel?.Id ?? ElementId.InvalidElementId;
                        string nome = $"Artemis_Furo {(c.Laje ? "Laje" : "Viga")} {_config.Discipline}";

                        if (_config.Shape == HoleShape.Rectangular)
                        {
                            var sis = _Tipo<MechanicalSystemType>("Artemis_Sys_" + _config.Discipline, x => true, mat);
                            var tipo = _Tipo<DuctType>(nome, x => x.Shape == ConnectorProfileType.Rectangular, null);
                            if (sis == null || tipo == null) { TaskDialog.Show("RaltaTix", "O projeto não tem tipo de duto retangular nem sistema mecânico."); break; }
                            var furo = Duct.Create(_doc, sis.Id, tipo.Id, nivelId, c.A, c.B);
                            furo.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(c.Largura);
                            furo.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(c.Altura);
                        }
                        else
                        {
                            var sis = _Tipo<PipingSystemType>("Artemis_Sys_" + _config.Discipline, x => true, mat);
                            var tipo = _Tipo<PipeType>(nome, x => true, null);
                            if (sis == null || tipo == null) { TaskDialog.Show("RaltaTix", "O projeto não tem tipo de tubo nem sistema de tubulação."); break; }
                            var furo = Pipe.Create(_doc, sis.Id, tipo.Id, nivelId, c.A, c.B);
                            furo.Diameter = Math.Max(c.Largura, c.Altura);
                        }
                    }
                    t.Commit();
                }
                _progresso?.Invoke($"{cruzamentos.Count} furo(s) lançado(s).", false, 100);
            }
            finally
            {
                _aoConcluir?.Invoke();
            }
        }

        /// <summary>Trecho do segmento p0–p1 dentro da caixa (recorte pelas três faixas); falso se não passa por ela.</summary>
        private static bool _Recortar(XYZ p0, XYZ p1, XYZ min, XYZ max, out XYZ a, out XYZ b)
        {
            XYZ d = p1 - p0;
            double t0 = 0, t1 = 1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12) { if (p0[i] < min[i] || p0[i] > max[i]) t1 = -1; continue; }
                double u = (min[i] - p0[i]) / d[i], v = (max[i] - p0[i]) / d[i];
                t0 = Math.Max(t0, Math.Min(u, v));
                t1 = Math.Min(t1, Math.Max(u, v));
            }
            a = p0 + d * t0;
            b = p0 + d * t1;
            return (t1 - t0) * d.GetLength() > 1e-6;
        }

        /// <summary>Material da disciplina, procurado pelo nome e criado uma vez com a sua cor.</summary>
        private Material _Material()
        {
            string nome = "Artemis_Mat_" + _config.Discipline;
            var mat = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == nome);
            if (mat != null) return mat;
            mat = (Material)_doc.GetElement(Material.Create(_doc, nome));
            mat.Color = _Cores.TryGetValue(_config.Discipline ?? "", out var cor) ? cor : _Cores["HID"];
            return mat;
        }

        /// <summary>
        /// Tipo pelo nome, ou duplicado do primeiro tipo aceito; o material, quando dado, vai no
        /// parâmetro de material do tipo (sistemas).
        /// </summary>
        private T _Tipo<T>(string nome, Func<T, bool> baseOk, Material mat) where T : ElementType
        {
            var tipos = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>().ToList();
            var tipo = tipos.FirstOrDefault(x => x.Name == nome && baseOk(x));
            if (tipo != null) return tipo;
            var modelo = tipos.FirstOrDefault(baseOk);
            if (modelo == null) return null;
            tipo = (T)modelo.Duplicate(nome);
            var p = mat == null ? null : tipo.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_MATERIAL_PARAM) ?? tipo.LookupParameter("Material");
            if (p != null && !p.IsReadOnly) p.Set(mat.Id);
            return tipo;
        }
    }
}
