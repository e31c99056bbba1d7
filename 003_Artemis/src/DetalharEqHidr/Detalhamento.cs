#region Namespaces
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
#endregion

namespace DetalharEqHidr
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class Detalhamento : IExternalCommand
    {
        private Document _doc;
        private UIDocument _uidoc;

        private string _cfgFamiliaPeca;
        private string _tipoTagDefault;
        private Artemis.BackEnd.Detalhamento.ExcecoesDoMotor _excecoes;
        private List<Element> _elegiveisVista;
        private HashSet<long> _idsJaTagueadosVista;
        private int _densidadePoluicao = 50;

        // === Decisao 32 — tag por condicao de propriedades ===
        private List<Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca> _condicoes;
        private Dictionary<string, FamilySymbol> _symPorCondicao;

        // Escala da vista
        private View _view;
        private int _escala;
        private XYZ _right;
        private XYZ _up;
        private (double uMin, double vMin, double uMax, double vMax)? _viewUv;
        private (double uMin, double vMin, double uMax, double vMax)? _viewUvModelo;

        // Famílias de tag tentadas depois da configurada
        private static readonly string[] FAMILIAS_TAG_FALLBACK =
        {
            "ElleTor - Tags - Equipamentos Hidro-Sanitários Tipo 2",
            "ElleTor - Tags - Equipamentos Hidro-Sanitários Tipo 3"
        };

        // --- TIPO DE TAG — config preferencias > hardcoded > primeiro ---
        private const string TIPO_TAG_PREFERIDO = "ElleTor_Descrição";
        private FamilySymbol _symTagAcc;

        // --- PARAMETROS ARTEMIS ---
        private const string PARAM_ARTEMIS_1 = "Descricao 1 - Artemis";
        private const string PARAM_ARTEMIS_2 = "Descricao 2 - Artemis";
        private const string PARAM_ARTEMIS_3 = "Descricao 3 - Artemis";
        private const string GUID_ARTEMIS_1 = "a1b2c3d4-e5f6-7890-abcd-ef1234567801";
        private const string GUID_ARTEMIS_2 = "a1b2c3d4-e5f6-7890-abcd-ef1234567802";
        private const string GUID_ARTEMIS_3 = "a1b2c3d4-e5f6-7890-abcd-ef1234567803";

        private List<Element> _listaDens;
        private List<(long id, double u, double v)> _centrosDens;

        // Dimensões fallback em mm (usadas quando tipo não medido)
        private const double TAG_LARGURA_MM_FALLBACK = 40.0;
        private const double TAG_ALTURA_MM_FALLBACK = 18.0;
        private double _fbW, _fbH;
        private double _maxW, _maxH;
        private double _tagLargG, _tagAlturaG, _meiaUG, _meiaVG;
        private double _vStepG, _espacoG;

        private const bool DEBUG_OBSTACULOS = false;

        // Obstaculos
        private static readonly BuiltInCategory[] CATS_FISICO = {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_PlumbingFixtures,
        };
        private static readonly BuiltInCategory[] CATS_ANOTACAO = {
            BuiltInCategory.OST_Levels,
            BuiltInCategory.OST_GenericAnnotation,
        };

        // Parametros de posicionamento
        private const double OFFSET_LATERAL_MM = 6.0;
        private const double MARGEM_CONFLITO_MM = 1.5;
        private const int PENALIDADE_ANNOT = 10000;
        private const int PESO_FORA_VISTA = 50000;
        private const int MAX_ANEIS_RADIAL = 6;
        private const double PASSO_ANEL_MM = 15.0;

        // Distancias em mm de papel * _escala = mm modelo
        // _offset e _margem calculados dentro do command via MmP()
        private double _offset;
        private double _margem;

        private const int PESO_CONFLITO_ANOTACAO = 5000;
        private const int PESO_CONFLITO_GRUPO = 3000;
        private const int PESO_CONFLITO_TAG = 1000;
        private const int PESO_PROXIMIDADE_TAG = 50;
        private const int PESO_CONFLITO_FISICO = 10;

        // Pesos por distancia em mm de folha.
        // Formato: (minMm, peso) — aplica o peso se dist > minMm
        private static readonly (double minMm, int peso)[] TABELA_DISTANCIA = {
            (30, 26), (50, 75), (80, 300), (100, 1000),
            (150, 10000), (200, 100000), (300, 10000000),
        };

        // Grouping
        private const double TOL_GRUPO_MM_FOLHA = 120.0;
        private const double V_STEP_GAP_MM = 2.0;
        private const double FOLGA_CASCATA_MM = 0.5;
        private const double FOLGA_ESCALONADO_MM = 0.5;
        private const int MAX_PUSH_ITER = 200;
        private const double MIN_ELBOW_MM = 0.01;

        // === Decisao 31 — relatorios de depuracao em lote ===
        // "Relatorio de arranjo das tags" — true = dialogo de layouts depois da escolha.
        private const bool MOSTRAR_RELATORIO_LAYOUTS = true;
        // Layouts aceitas
        private const bool LAY_COLUNA = true;
        private const bool LAY_LINHA = true;
        private const bool LAY_SPLIT = true;
        private const bool LAY_CASCATA = true;
        private const bool LAY_ESCALONADO = true;

        // Ruim = dist(tag,conn) > 50mm de folha.
        private const double DIST_RUIM_MM = 50.0;
        // Maximo de iteracoes do deslocamento em cascata.
        private const int FATOR_MAX_ITERACOES = 2;
        // "Relatorio de deslocamento de tags" ET.08 — true = dialogo detalhado por tag deslocada.
        private const bool MOSTRAR_RELATORIO_BUMP = false;

        #region Metodos

        // Saidas sem nada a fazer so vao para o BatchLog, sem abrir janela.
        private static void LogarSaidaSilenciosa(string motivo)
        {
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [05.8] " + motivo); } catch { }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            _uidoc = commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;

            // Recarrega o ArtemisConfig antes de qualquer preferencia ser lida.
            try { Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar(); } catch { }

            CarregarPreferencias();
            CriarParametrosArtemis();

            if (!CarregarFamiliasTag())
                return Result.Cancelled;
            if (!VerificarVista())
                return Result.Cancelled;

            var alvos = ColetarAlvos();
            if (alvos.Count == 0)
            {
                LogarSaidaSilenciosa("Nenhum eq. hidraulico na vista."); return Result.Succeeded;
            }

            CarregarDimensoesTags(alvos);

            var (paraTagear, tagExist) = FiltrarJaTagueados(alvos);
            if (paraTagear.Count == 0)
            {
                LogarSaidaSilenciosa("Todos os eq. hidraulico ja possuem tag."); return Result.Succeeded;
            }

            paraTagear = FiltrarPorDensidade(paraTagear);
            if (paraTagear.Count == 0)
            {
                LogarSaidaSilenciosa("Nenhum eq. hidraulico apos filtro de poluicao."); return Result.Succeeded;
            }

            MapearObstaculos(tagExist);
            DesenharDebugObstaculos();
            ConstruirCacheConectores();

            PrepararConfigsPosicionamento();
            var entries = PrepararEntries(paraTagear);
            if (entries.Count == 0) return Result.Succeeded;

            entries.Sort((a, b) => b.vEl.CompareTo(a.vEl));

            var tagsPos = new List<(double u, double v, AlvoEntry entry)>();

            PosicionarIndividual(entries, tagsPos);
            EmpilharConflitos(entries, tagsPos);
            DeslocamentoCascata(entries, tagsPos);
            ResolverSobreposicaoFinal(entries, tagsPos);
            DesenharDebugTagsPosicionadas(entries);

            InserirTags(entries);

            // D2.16: pontas sem a bolinha nos tags de EQUIPAMENTO HIDRAULICO.
            try { ProlongarPontasSemBolinhaEquip(); }
            catch (Exception _ex216) { _d216Tel.AnotarErro(_ex216); }
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(_d216Tel.Resumo("EQHID", _d216Cache)); } catch { }
            return Result.Succeeded;
        }

        /// <summary>
        /// Carrega preferências salvas pelo usuário: família de tag e filtros de exclusão.
        /// </summary>
        private void CarregarPreferencias()
        {
            _cfgFamiliaPeca = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("selfam_equip_hidr", "");
            if (string.IsNullOrWhiteSpace(_cfgFamiliaPeca))
                _cfgFamiliaPeca = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("selfam_equiphidr", "");

            _tipoTagDefault = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("seltipo_equip_hidr", "");
            if (string.IsNullOrEmpty(_tipoTagDefault))
                _tipoTagDefault = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("seltipo_equiphidr", "");

            // Motor de Exclusao (familias + nomes parciais).
            _excecoes = Artemis.BackEnd.Detalhamento.ExcecoesDoMotor.Carregar(
                new Artemis.BackEnd.Detalhamento.ExcecoesDoMotor.Cfg
                {
                    Prefixo = "filtro_ignorar_equiphidr_",
                    ChaveLegado = "filtros_equiphidr",
                    PalavrasFabrica = "",
                    LegadoSoFamilia = true,
                    Rotulo = "eq. hidraulico"
                });

            int d;
            if (!int.TryParse(Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("poluicao_equiphidr", "50"), out d)) d = 50;
            if (d < 0) d = 0; if (d > 100) d = 100;
            _densidadePoluicao = d;

            // === Decisao 32 — tag por condicao de propriedades ===
            _condicoes = new List<Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca>();
            try
            {
                string cfgPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "preferencias.cfg");
                if (File.Exists(cfgPath))
                {
                    foreach (string linha in Artemis.FrontEnd.Shared.CfgTexto.LerLinhas(cfgPath))
                    {
                        if (!linha.StartsWith("equiphidr_condicao=")) continue;
                        var c = Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca
                            .Desserializar(linha.Substring("equiphidr_condicao=".Length));
                        if (c != null && c.Regras.Count > 0 && !string.IsNullOrWhiteSpace(c.TagFamiliaNome))
                            _condicoes.Add(c);
                    }
                }
            }
            catch { _condicoes = new List<Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca>(); }
        }

        private bool VerificarVista()
        {
            View res = Artemis.BackEnd.Detalhamento.VistaDoLote.Resolver(_uidoc);
            if (res == null || res.IsTemplate)
            {
                _Alerta(
                    "Abra uma planta, corte, elevação ou vista 3D do projeto e tente de novo.",
                    "Esta vista não pode ser detalhada");
                return false;
            }

            // Tag em vista 3D so com a orientacao bloqueada.
            View3D _v3d216 = res as View3D;
            if (_v3d216 != null && !_v3d216.IsLocked)
            {
                _Alerta(
                    "Tags só podem ser colocadas em vista 3D com a orientação bloqueada. Bloqueie a vista e tente de novo.",
                    "A vista 3D não está bloqueada");
                return false;
            }

            _view = res;
            _escala = res.Scale;
            _right = res.RightDirection;
            _up = res.UpDirection;
            CalcViewUv();
            return true;
        }

        private void CalcViewUv()
        {
            (double uMin, double vMin, double uMax, double vMax)? raw = null;
            (double uMin, double vMin, double uMax, double vMax)? rawSemAnot = null;
            (double uMin, double vMin, double uMax, double vMax)? sectionBox = null;

            if (_view.CropBoxActive)
            {
                try
                {
                    var bb = _view.CropBox;
                    var bbUv = UvBoundsOfBb(bb, bb.Transform);
                    rawSemAnot = bbUv;
                    try
                    {
                        var csm = _view.GetCropRegionShapeManager();
                        if (csm != null)
                        {
                            double scale = _view.Scale > 0 ? _view.Scale : 1.0;
                            double top = csm.TopAnnotationCropOffset * scale;
                            double bottom = csm.BottomAnnotationCropOffset * scale;
                            double left = csm.LeftAnnotationCropOffset * scale;
                            double right = csm.RightAnnotationCropOffset * scale;
                            bbUv = (bbUv.uMin - left, bbUv.vMin - bottom, bbUv.uMax + right, bbUv.vMax + top);
                        }
                    }
                    catch { }
                    raw = bbUv;
                }
                catch { }
            }

            View3D v3d = _view as View3D;
            if (v3d != null && v3d.IsSectionBoxActive)
            {
                try
                {
                    var sbx = v3d.GetSectionBox();
                    sectionBox = UvBoundsOfBb(sbx, sbx.Transform);
                }
                catch { }
            }

            if (raw.HasValue && sectionBox.HasValue)
            {
                var r = raw.Value;
                var sb = sectionBox.Value;
                double u0 = Math.Max(r.uMin, sb.uMin), v0 = Math.Max(r.vMin, sb.vMin);
                double u1 = Math.Min(r.uMax, sb.uMax), v1 = Math.Min(r.vMax, sb.vMax);
                _viewUv = (u1 > u0 && v1 > v0) ? ((u0, v0, u1, v1)) : sectionBox;
            }
            else _viewUv = raw.HasValue ? raw : sectionBox;

            // raw = com o recorte de anotação (validação de tag)
            // rawSemAnot = só o recorte do modelo (medição)
            if (rawSemAnot.HasValue && sectionBox.HasValue)
            {
                var r = rawSemAnot.Value;
                var sb = sectionBox.Value;
                double u0 = Math.Max(r.uMin, sb.uMin), v0 = Math.Max(r.vMin, sb.vMin);
                double u1 = Math.Min(r.uMax, sb.uMax), v1 = Math.Min(r.vMax, sb.vMax);
                _viewUvModelo = (u1 > u0 && v1 > v0) ? ((u0, v0, u1, v1)) : sectionBox;
            }
            else _viewUvModelo = rawSemAnot.HasValue ? rawSemAnot : sectionBox;
        }

        private bool ForaDaVista(double uC, double vC, double mu, double mv)
        {
            if (!_viewUv.HasValue) return false;
            var b = _viewUv.Value;
            return uC - mu < b.uMin || uC + mu > b.uMax ||
                   vC - mv < b.vMin || vC + mv > b.vMax;
        }

        private (double u, double v) UvDePt(XYZ pt)
        {
            double u = pt.X * _right.X + pt.Y * _right.Y + pt.Z * _right.Z;
            double v = pt.X * _up.X + pt.Y * _up.Y + pt.Z * _up.Z;
            return (u, v);
        }

        private XYZ PtDeUv(double uAlvo, double vAlvo, XYZ refPt)
        {
            var (uRef, vRef) = UvDePt(refPt);
            double du = uAlvo - uRef;
            double dv = vAlvo - vRef;
            return new XYZ(
                refPt.X + _right.X * du + _up.X * dv,
                refPt.Y + _right.Y * du + _up.Y * dv,
                refPt.Z + _right.Z * du + _up.Z * dv);
        }

        private (double uMin, double vMin, double uMax, double vMax)? BbParaUv(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            XYZ mn = bb.Min, mx = bb.Max;
            var pts = new[]
            {
                new XYZ(mn.X, mn.Y, mn.Z), new XYZ(mx.X, mn.Y, mn.Z),
                new XYZ(mn.X, mx.Y, mn.Z), new XYZ(mx.X, mx.Y, mn.Z),
                new XYZ(mn.X, mn.Y, mx.Z), new XYZ(mx.X, mn.Y, mx.Z),
                new XYZ(mn.X, mx.Y, mx.Z), new XYZ(mx.X, mx.Y, mx.Z),
            };
            double uMin = double.MaxValue, vMin = double.MaxValue;
            double uMax = double.MinValue, vMax = double.MinValue;
            foreach (var p in pts)
            {
                var (u, v) = UvDePt(p);
                if (u < uMin) uMin = u; if (u > uMax) uMax = u;
                if (v < vMin) vMin = v; if (v > vMax) vMax = v;
            }
            return (uMin, vMin, uMax, vMax);
        }

        private (double uMin, double vMin, double uMax, double vMax) UvBoundsOfBb(BoundingBoxXYZ bbx, Transform xform)
        {
            double uMin = double.MaxValue, vMin = double.MaxValue;
            double uMax = double.MinValue, vMax = double.MinValue;
            foreach (double x in new[] { bbx.Min.X, bbx.Max.X })
            foreach (double y in new[] { bbx.Min.Y, bbx.Max.Y })
            foreach (double z in new[] { bbx.Min.Z, bbx.Max.Z })
            {
                XYZ pt = xform != null ? xform.OfPoint(new XYZ(x, y, z)) : new XYZ(x, y, z);
                var (u, v) = UvDePt(pt);
                if (u < uMin) uMin = u; if (u > uMax) uMax = u;
                if (v < vMin) vMin = v; if (v > vMax) vMax = v;
            }
            return (uMin, vMin, uMax, vMax);
        }

        private (double u, double v) ClampUv(double u, double v, double mu, double mv)
        {
            return (u, v);
        }

        private static double M2Ft(double mm)
        {
            return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
        }

        private static double Ft2Mm(double ft)
        {
            return UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Converte mm de folha para unidades internas do Revit em modelo (papel × escala).
        /// </summary>
        private double MmP(double mmFolha)
        {
            return M2Ft(mmFolha * _escala);
        }

        private bool CarregarFamiliasTag()
        {
            var todasFamilias = new FilteredElementCollector(_doc)
                .OfClass(typeof(Family)).Cast<Family>().ToList();

            // Só famílias de Tag de EQUIPAMENTO HIDRAULICO.
            var famIds = new HashSet<long> { -2008235L, -2005022L };
            var familiasTag = new Dictionary<string, Family>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in todasFamilias)
            { 
                try { if (famIds.Contains(ElementIdCompat.ValorId(f.FamilyCategoryId))) familiasTag[f.Name] = f; }
                catch { } 
            }

            if (familiasTag.Count == 0)
            {
                _Alerta(
                    "Carregue no projeto uma família de tag de equipamento hidráulico e tente de novo.",
                    "Nenhuma família de tag de equipamento hidráulico");
                return false;
            }

            // Família configurada ausente no projeto = aviso e sai
            if (!Artemis.BackEnd.Detalhamento.EscolhaConfigurada.SubstituicaoEhLegitima(_cfgFamiliaPeca) && !familiasTag.ContainsKey(_cfgFamiliaPeca))
            {
                Artemis.BackEnd.Detalhamento.EscolhaConfigurada.LogarAusencia(_cfgFamiliaPeca, "família de tag de equipamento hidráulico", "neste projeto");
                _Alerta(
                    Artemis.BackEnd.Detalhamento.EscolhaConfigurada.MensagemAusente(_cfgFamiliaPeca, "família de tag de equipamento hidráulico", "neste projeto"),
                    "Família de tag de equipamento hidráulico não encontrada");
                return false;
            }

            var ordemFamilias = new List<string>();
            if (!string.IsNullOrEmpty(_cfgFamiliaPeca))
                ordemFamilias.Add(_cfgFamiliaPeca);
            ordemFamilias.AddRange(FAMILIAS_TAG_FALLBACK);

            Family escolhida = null;
            // Preferencia configurada > tipo preferido > primeiro tipo da familia
            var ordemTipos = new List<string>();
            if (!string.IsNullOrEmpty(_tipoTagDefault))
                ordemTipos.Add(_tipoTagDefault);
            ordemTipos.Add(TIPO_TAG_PREFERIDO);

            foreach (string nomeFam in ordemFamilias)
            {
                Family f;
                if (!familiasTag.TryGetValue(nomeFam, out f)) continue;
                if (escolhida == null) escolhida = f;
                foreach (string nome in ordemTipos)
                {
                    foreach (ElementId symId in f.GetFamilySymbolIds())
                    {
                        var s = _doc.GetElement(symId) as FamilySymbol;
                        if ((s?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "") == nome)
                        { _symTagAcc = s; break; }
                    }
                    if (_symTagAcc != null) break;
                }
                if (_symTagAcc != null) break;
            }

            if (_symTagAcc == null && (string.IsNullOrEmpty(_cfgFamiliaPeca) || !familiasTag.ContainsKey(_cfgFamiliaPeca)))
                foreach (Family f in familiasTag.Values)
                {
                    foreach (string nome in ordemTipos)
                    {
                        foreach (ElementId symId in f.GetFamilySymbolIds())
                        {
                            var s = _doc.GetElement(symId) as FamilySymbol;
                            if ((s?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "") == nome)
                            {
                                _symTagAcc = s;
                                if (escolhida == null) escolhida = f;
                                break;
                            }
                        }
                        if (_symTagAcc != null) break;
                    }
                    if (_symTagAcc != null) break;
                }

            if (_symTagAcc == null)
            {
                if (escolhida == null) escolhida = familiasTag.Values.First();
                _symTagAcc = _doc.GetElement(escolhida.GetFamilySymbolIds().First()) as FamilySymbol;
            }

            if (_symTagAcc == null)
            {
                _Alerta(
                    "A família de tag de equipamento hidráulico não tem um tipo que possa ser usado. Confira a família em Preferências e tente de novo.",
                    "Nenhum tipo de tag disponível");
                return false;
            }

            if (Artemis.BackEnd.Detalhamento.EscolhaConfigurada.SubstituicaoEhLegitima(_cfgFamiliaPeca))
                Artemis.BackEnd.Detalhamento.EscolhaConfigurada.LogarAdocaoSemConfiguracao("família de tag de equipamento hidráulico", _symTagAcc.Family?.Name);

            // Ativar só símbolo de tag.
            using (Transaction tx = new Transaction(_doc, "Ativar tag acc"))
            {
                tx.Start();
                if (!_symTagAcc.IsActive) _symTagAcc.Activate();
                tx.Commit();
            }

            // === Decisao 32 — pré-resolve símbolo de tag por cada condição ===
            // _symPorCondicao[famNome|tipNome] = FamilySymbol ativo
            _symPorCondicao = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
            if (_condicoes != null && _condicoes.Count > 0)
            {
                var simbolosAtivar = new List<FamilySymbol>();
                foreach (var cond in _condicoes)
                {
                    string chave = cond.TagFamiliaNome + "|" + cond.TagTipoNome;
                    if (_symPorCondicao.ContainsKey(chave)) continue;
                    Family fCond;
                    if (!familiasTag.TryGetValue(cond.TagFamiliaNome, out fCond)) continue;
                    FamilySymbol symCond = null;
                    if (!string.IsNullOrWhiteSpace(cond.TagTipoNome))
                    {
                        foreach (ElementId symId in fCond.GetFamilySymbolIds())
                        {
                            var s = _doc.GetElement(symId) as FamilySymbol;
                            if (s != null && s.Name == cond.TagTipoNome) { symCond = s; break; }
                        }
                    }
                    if (symCond == null)
                    {
                        foreach (ElementId symId in fCond.GetFamilySymbolIds())
                        {
                            var s = _doc.GetElement(symId) as FamilySymbol;
                            if (s == null) continue;
                            string nm = s.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "";
                            if (nm == TIPO_TAG_PREFERIDO) { symCond = s; break; }
                            if (symCond == null) symCond = s;
                        }
                    }
                    if (symCond != null)
                    {
                        _symPorCondicao[chave] = symCond;
                        if (!symCond.IsActive) simbolosAtivar.Add(symCond);
                    }
                }
                // Ativar todos os símbolos de tag das condições em uma transação isolada
                if (simbolosAtivar.Count > 0)
                {
                    using (Transaction tx = new Transaction(_doc, "Ativar tags de condicoes"))
                    {
                        tx.Start();
                        foreach (FamilySymbol sym in simbolosAtivar) { try { if (!sym.IsActive) sym.Activate(); } catch { } }
                        tx.Commit();
                    }
                }
            }

            return true;
        }

        private FamilySymbol GetSymForEl(Element el)
        {
            try
            {
                if (_condicoes != null && _condicoes.Count > 0 && el != null)
                {
                    Category cat = el.Category;
                    long catId = (cat == null) ? 0L : ElementIdCompat.ValorId(cat.Id);
                    if (catId == (long)BuiltInCategory.OST_PlumbingEquipment)
                    {
                        var cond = DetalharPecasHidrossanitarias.AvaliadorCondicoesPeca
                            .PrimeiraQueCasa(el, _condicoes);
                        FamilySymbol sym;
                        if (cond != null && _symPorCondicao != null
                            && _symPorCondicao.TryGetValue(cond.TagFamiliaNome + "|" + cond.TagTipoNome, out sym)
                            && sym != null)
                            return sym;
                    }
                }
            }
            catch { }
            return _symTagAcc;
        }

        private void CriarParametrosArtemis()
        {
            var elements = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_PlumbingEquipment)
                .WhereElementIsNotElementType().Cast<Element>().ToList();

            if (elements.Count == 0) return;

            var sample = elements[0];
            if (sample.LookupParameter(PARAM_ARTEMIS_1) == null)
                CriarSharedParams(elements);

            var toProcess = elements;

            using (Transaction t = new Transaction(_doc, "RaltaTix - Popular Params"))
            {
                t.Start();
                foreach (var el in toProcess)
                {
                    try
                    {
                        var ftype = _doc.GetElement(el.GetTypeId()) as ElementType;
                        if (ftype == null) continue;

                        if (AlvoDeveSkip(el)) continue;

                        var (desc1, desc2, desc3) = ExtrairDescricoes(el, ftype);

                        // D2: captura anterior antes de sobrescrever PARAM_ARTEMIS_2.
                        // Usada pela politica de escrita pra preservar valores populados
                        // manualmente pelo usuario.
                        string _d2Anterior = null;
                        try
                        {
                            var paramD2 = el.LookupParameter(PARAM_ARTEMIS_2);
                            if (paramD2 != null && paramD2.StorageType == StorageType.String)
                                _d2Anterior = paramD2.AsString();
                        }
                        catch { }

                        var sets = new[] {
                            (PARAM_ARTEMIS_1, desc1),
                            (PARAM_ARTEMIS_2, desc2),
                            (PARAM_ARTEMIS_3, desc3),
                        };
                        foreach (var (pName, pVal) in sets)
                        {
                            var p = el.LookupParameter(pName);
                            if (p != null && !p.IsReadOnly && Artemis.Shared.GrupoDoRevit.PodeGravar(p)) p.Set(pVal);
                        }

                        // D2 tambem vai para o parametro nativo de comentarios.
                        try
                        {
                            string _d2Pop = desc2;
                            Artemis.Shared.PoliticaEscrita.Aplicar(
                                el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS),
                                _d2Pop,
                                s => !string.IsNullOrWhiteSpace(_d2Anterior)
                                     && string.Equals(s, _d2Anterior.Trim(), StringComparison.Ordinal),
                                "Detalhar Eq. Hidráulico");
                        }
                        catch { }
                    }
                    catch { }
                }
                t.Commit();
            }
        }

        private void CriarSharedParams(IEnumerable<Element> elements)
        {
            var app = _doc.Application;
            var paramFile = Path.Combine(Path.GetTempPath(), "Artemis_SharedParams.txt");

            var lines = new List<string>
            {
                "# This is a Revit shared parameter file.",
                "# Do not edit manually.",
                "*META\tVERSION\tMINVERSION",
                "META\t2\t1",
                "*GROUP\tID\tNAME",
                "GROUP\t1\tArtemis",
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE",
                $"PARAM\t{GUID_ARTEMIS_1}\t{PARAM_ARTEMIS_1}\tTEXT\t\t1\t1\t{PARAM_ARTEMIS_1}\t1",
                $"PARAM\t{GUID_ARTEMIS_2}\t{PARAM_ARTEMIS_2}\tTEXT\t\t1\t1\t{PARAM_ARTEMIS_2}\t1",
                $"PARAM\t{GUID_ARTEMIS_3}\t{PARAM_ARTEMIS_3}\tTEXT\t\t1\t1\t{PARAM_ARTEMIS_3}\t1",
            };
            File.WriteAllText(paramFile, string.Join("\n", lines));

            var originalFile = app.SharedParametersFilename;
            app.SharedParametersFilename = paramFile;

            try
            {
                var defFile = app.OpenSharedParameterFile();
                if (defFile == null) return;

                DefinitionGroup group = null;
                foreach (DefinitionGroup dg in defFile.Groups)
                    if (dg.Name == "Artemis") { group = dg; break; }
                if (group == null) return;

                var catSet = new CategorySet();
                catSet.Insert(_doc.Settings.Categories.get_Item(BuiltInCategory.OST_PlumbingEquipment));
                var binding = _doc.Application.Create.NewInstanceBinding(catSet);
                BindingMap bm = _doc.ParameterBindings;

                using (Transaction tb = new Transaction(_doc, "RaltaTix - Criar Params"))
                {
                    tb.Start();
                    foreach (Definition def in group.Definitions)
                    {
                        if (bm.get_Item(def) != null)
                            bm.ReInsert(def, binding, GroupTypeId.Data);
                        else
                            bm.Insert(def, binding, GroupTypeId.Data);
                    }
                    tb.Commit();
                }
            }
            finally
            {
                try { app.SharedParametersFilename = originalFile ?? ""; } catch { }
                try { File.Delete(paramFile); } catch { }
            }
        }

        /// <summary>
        /// Extrai descrições do equipamento hidráulico.
        /// </summary>
        private (string desc1, string desc2, string desc3) ExtrairDescricoes(Element fInst, ElementType ftype)
        {
            string tName = "";
            string tBuiltIn = "";
            try { tName = (ftype as FamilySymbol)?.FamilyName ?? ""; } catch { }
            try { tBuiltIn = ftype.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? ""; } catch { }

            string famLow = tName.ToLower();
            string tLow = tBuiltIn.ToLower();

            string desc1 = "", desc2 = "", desc3 = "";

            bool isGordura = famLow.Contains("gordura");
            bool isInspe = famLow.Contains("inspe") && !isGordura;
            bool isPass = famLow.Contains("passagem") && !isGordura;
            bool isInfil = famLow.Contains("infiltr") && !isGordura;

            if (isGordura || isInspe || isPass || isInfil)
            {
                if (isGordura) desc1 = "Caixa de Gordura (CGE)";
                else if (isInspe) desc1 = "Caixa de Inspeção";
                else if (isPass) desc1 = "Cx. Passagem Pluvial";
                else desc1 = "Caixa de Infiltração";

                double? wNative = PDouble(fInst, "ElleTor: Largura");
                double? lNative = PDouble(fInst, "ElleTor: Comprimento");
                if (wNative.HasValue && lNative.HasValue)
                    desc2 = $"{(int)Math.Round(wNative.Value * 30.48)} x {(int)Math.Round(lNative.Value * 30.48)} (cm)";
                else
                {
                    string marcaM = PStr(fInst, "Marca");
                    var dimsM = ParseNumsMarca(marcaM);
                    if (dimsM.Count >= 2)
                        desc2 = $"{dimsM[0]} x {dimsM[1]} (cm)";
                }

                double? profNative = PDouble(fInst, "ElleTor: Profundidade");
                double profMm = profNative.HasValue ? profNative.Value * 304.8 : 0;
                if (profMm == 0)
                {
                    var dims = ParseNumsMarca(PStr(fInst, "Marca"));
                    if (dims.Count >= 3) profMm = dims[2] * 10.0;
                }
                if (profMm > 0)
                {
                    desc3 = FmtProf(profMm);
                    if (isGordura)
                    {
                        double? volUtilNative = PDouble(fInst, "ElleTor: Volume útil");
                        if (volUtilNative.HasValue) desc3 += " | " + FmtVolUtil(volUtilNative.Value);
                    }
                }
                return (desc1, desc2, desc3);
            }

            if (famLow.Contains("canaleta"))
            {
                desc1 = "Canaleta";
                if (tLow.Contains("cascalho") || tLow.Contains("pedra")) desc2 = "Preenchida c/ Cascalho";
                else if (tLow.Contains("grelha") || tLow.Contains("linear")) desc2 = "c/ Ralo Linear";
                else desc2 = tBuiltIn.Length > 25 ? tBuiltIn.Substring(0, 25) : tBuiltIn;
                return (desc1, desc2, desc3);
            }

            if (famLow.Contains("calha"))
            {
                desc1 = "Calha Ret. Aço Galvanizado";
                return (desc1, desc2, desc3);
            }

            string siglaUnmep = PStr(ftype, "UnMEP: Siglas");
            if (!string.IsNullOrEmpty(siglaUnmep) || famLow.Contains("unmep"))
            {
                desc1 = PStr(ftype, "UnMEP: Descrição do Material");
                if (string.IsNullOrEmpty(desc1)) desc1 = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(desc1)) desc1 = tName;
                string diam = PStr(ftype, "UnMEP: Diâmetro em Polegadas da Família");
                if (!string.IsNullOrEmpty(siglaUnmep) && !string.IsNullOrEmpty(diam))
                    desc2 = siglaUnmep + " - " + diam;
                else desc2 = !string.IsNullOrEmpty(siglaUnmep) ? siglaUnmep : diam;
                return (desc1, desc2, desc3);
            }

            if (famLow.Contains("sifonada"))
            {
                string raw = PStr(ftype, "Tigre: Descrição");
                if (string.IsNullOrEmpty(raw)) raw = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(raw)) raw = tName;
                raw = raw.Replace("Corpo ", "").Trim();
                desc1 = raw.Length <= 30 ? raw : "Caixa Sifonada Girafácil";
                desc2 = tBuiltIn.Replace("Corpo - ", "").Trim();
                return (desc1, desc2, desc3);
            }

            if (famLow.Contains("bacia"))
            {
                desc1 = "Bacia Sanitária";
                desc2 = PStr(fInst, "Marca");
                if (string.IsNullOrEmpty(desc2)) desc2 = PStr(ftype, "Descrição");
                return (desc1, desc2, desc3);
            }

            if (famLow.Contains("sted") || (famLow.Contains("tanque") && famLow.Contains("éptico")))
            {
                if (famLow.Contains("sumidouro"))
                {
                    desc1 = "Sumidouro";
                    desc2 = PStr(ftype, "Descrição").ToLower().Contains("prism") ? "Prismático Quadrado" : tBuiltIn;
                }
                else { desc1 = "Tanque Séptico + Filtro"; desc2 = "Anaeróbio Prismático"; }
                return (desc1, desc2, desc3);
            }

            if (famLow.Contains("tanque") || famLow.Contains("cisterna"))
            {
                string rawT = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(rawT)) rawT = tName;
                int commaT = rawT.IndexOf(',');
                desc1 = commaT > 0 ? rawT.Substring(0, commaT).Trim() : rawT;
                if (desc1.Length > 28)
                    desc1 = desc1.ToLower().Contains("cisterna") ? "Cisterna Fortlev" : "Tanque Fortplus";
                desc2 = PStr(fInst, "Marca");
                if (string.IsNullOrEmpty(desc2)) desc2 = tBuiltIn;
                return (desc1, desc2, desc3);
            }

            string nmD = PStr(ftype, "Descrição");
            if (string.IsNullOrEmpty(nmD)) nmD = PStr(ftype, "UnMEP: Descrição do Material");
            if (string.IsNullOrEmpty(nmD)) nmD = tName;
            foreach (var sfx in new[] { ", Esgoto - TIGRE", " - TIGRE", ", Esgoto" })
            {
                int idx = nmD.IndexOf(sfx, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0) { nmD = nmD.Substring(0, idx).Trim(); break; }
            }
            desc1 = nmD.Length > 30 ? nmD.Substring(0, 30) : nmD;
            desc2 = !string.IsNullOrEmpty(tBuiltIn) && tBuiltIn != desc1
                ? (tBuiltIn.Length > 25 ? tBuiltIn.Substring(0, 25) : tBuiltIn) : "";
            return (desc1, desc2, desc3);
        }

        private string PStr(Element el, string pname)
        {
            try
            {
                var p = el.LookupParameter(pname);
                if (p != null && p.StorageType == StorageType.String)
                    return p.AsString()?.Trim() ?? "";
            }
            catch { }
            return "";
        }

        private double? PDouble(Element el, string pname)
        {
            try
            {
                var p = el.LookupParameter(pname);
                if (p != null && p.StorageType == StorageType.Double)
                    return p.AsDouble();
            }
            catch { }
            return null;
        }

        /// <summary>Formata profundidade: "Prof.: 0,96m"</summary>
        private static string FmtProf(double mmVal)
        {
            return "Prof.: " + (mmVal / 1000.0).ToString("F2").Replace('.', ',') + "m";
        }

        /// <summary>Formata volume útil: "Vol. útil: 170L" (entrada em ft³)</summary>
        private static string FmtVolUtil(double ft3Val)
        {
            int litros = (int)Math.Round(ft3Val * 28.3168);
            return "Vol. útil: " + litros.ToString() + "L";
        }

        private static List<int> ParseNumsMarca(string marca)
        {
            return System.Text.RegularExpressions.Regex.Matches(marca ?? "", @"\d+")
                .Cast<System.Text.RegularExpressions.Match>()
                .Select(m => int.Parse(m.Value)).ToList();
        }

        private string GetFamilyName(Element el)
        {
            try { return (_doc.GetElement(el.GetTypeId()) as ElementType)?.FamilyName ?? ""; }
            catch { return ""; }
        }

        private bool AlvoDeveSkip(Element el)
        {
            return _excecoes != null && _excecoes.Qual(_doc, el) != null;
        }

        private int CatIdEl(Element el)
        {
            try { return (int)ElementIdCompat.ValorId(el.Category.Id); } 
            catch { return -1; }
        }

        private List<Element> ColetarAlvos()
        {
            return new FilteredElementCollector(_doc, _view.Id)
                .OfCategory(BuiltInCategory.OST_PlumbingEquipment)
                .WhereElementIsNotElementType().Cast<Element>().ToList();
        }

        private (List<Element> paraTagear, List<IndependentTag> tagExist) FiltrarJaTagueados(
            List<Element> alvosVista)
        {
            var tagExist = Artemis.BackEnd.Detalhamento.OcultacaoAteOFim
                .TagsDaVistaComEscondidas(_doc, _view).ToList();
            var catsEqHidr = new HashSet<long> { (long)BuiltInCategory.OST_PlumbingEquipment };

            // Contagem diagnostica (D-008): tags que cobrem ao menos um alvo desta
            // categoria.
            var _idsAlvosPorTag = new List<List<long>>(tagExist.Count);
            int _alvosEmTagPreExistente = 0;
            foreach (var tag in tagExist)
            {
                try
                {
                    var _ids = new List<long>();
                    bool _temAlvoDestaCategoria = false;
                    foreach (ElementId _tei in tag.GetTaggedLocalElementIds())
                    {
                        _ids.Add(ElementIdCompat.ValorId(_tei));
                        if (!_temAlvoDestaCategoria)
                        {
                            var _te = _doc.GetElement(_tei);
                            if (_te?.Category != null &&
                                catsEqHidr.Contains(ElementIdCompat.ValorId(_te.Category.Id)))
                                _temAlvoDestaCategoria = true;
                        }
                    }
                    _idsAlvosPorTag.Add(_ids);
                    if (_temAlvoDestaCategoria) _alvosEmTagPreExistente++;
                }
                catch { }
            }

            var idsJaTagueados =
                Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.IdsJaTagueados(_idsAlvosPorTag);

            try
            {
                int _pulados = Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.ContarPulados(
                    alvosVista.Select(a => ElementIdCompat.ValorId(a.Id)), idsJaTagueados);
                Artemis.BackEnd.Detalhamento.BatchLog.Log(
                    Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.LinhaD008(
                        "05.8 eq. hidraulico", tagExist.Count,
                        _alvosEmTagPreExistente, alvosVista.Count, _pulados));
            }
            catch { }

            _idsJaTagueadosVista = idsJaTagueados;

            if (_excecoes != null) _excecoes.ZerarCache(); // resolve do zero nesta vista
            _elegiveisVista = alvosVista.Where(f => !AlvoDeveSkip(f) && GetSymForEl(f) != null).ToList();
            var paraTagear = _elegiveisVista.Where(f => !idsJaTagueados.Contains(ElementIdCompat.ValorId(f.Id))).ToList();
            if (_excecoes != null) _excecoes.LogarVista(_doc, alvosVista);
            return (paraTagear, tagExist);
        }

        /// <summary>
        /// Filtra por densidade de vista (poluição), agrupando os elegíveis por tipo
        /// e mantendo, entre os sem tag, os menos críticos (menos vizinhos próximos).
        /// </summary>
        private List<Element> FiltrarPorDensidade(List<Element> paraTagear)
        {
            var _todosAlvosVistaLocal = _elegiveisVista ?? paraTagear;
            var jaTagueados = _idsJaTagueadosVista ?? new HashSet<long>();
            var semTagNomeArqLocal = new HashSet<long>(paraTagear.Select(el => ElementIdCompat.ValorId(el.Id)));
            var grupos = _todosAlvosVistaLocal.GroupBy(el => {
                var et = _doc.GetElement(el.GetTypeId());
                return et == null ? "?" : et.Name;
            }).ToList();
            var selecionados = new List<Element>();
            int totalLu = 0, totalJa = 0, totalCota = 0, qtSelGer = 0;
            foreach (var grp in grupos)
            {
                var lstGrupM = grp.ToList();
                int tLu = lstGrupM.Count;
                int tjJa = lstGrupM.Count(el => jaTagueados.Contains(ElementIdCompat.ValorId(el.Id)));
                var qtSemTag = lstGrupM.Where(el => semTagNomeArqLocal.Contains(ElementIdCompat.ValorId(el.Id))).ToList();

                int falta = Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.FaltamPorDensidade(
                    tLu, tjJa, _densidadePoluicao);
                totalLu += tLu;
                totalJa += tjJa;
                totalCota += Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.CotaPorDensidade(tLu, _densidadePoluicao);
                qtSelGer += qtSemTag.Count;

                if (falta <= 0 || qtSemTag.Count == 0) continue;

                if (falta >= qtSemTag.Count)
                    selecionados.AddRange(qtSemTag);
                else
                {
                    var ranked = qtSemTag.Select(el => new {
                        El = el,
                        Score = CalcularCriticidadeRapida(el, CentrosDensidade(paraTagear))
                    }).OrderBy(x => x.Score).ToList();
                    selecionados.AddRange(ranked.Take(falta).Select(x => x.El));
                }
            }
            // Densidade "todos" (100) = passa o lote INTEIRO, sem filtro.
            if (_densidadePoluicao >= 100) selecionados = paraTagear;
            try
            {
                Artemis.BackEnd.Detalhamento.BatchLog.Log(
                    Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.LinhaDensidade(
                        "05.8 eq. hidraulico", _densidadePoluicao, grupos.Count,
                        totalLu, totalJa, totalCota, qtSelGer, selecionados.Count));
            }
            catch { }
            return selecionados;
        }

        /// <summary>
        /// Centros (U,V na vista) dos alvos da lista, cacheados pela referência da lista
        /// para evitar recalcular ObterCentro a cada par em CalcularCriticidadeRapida.
        /// </summary>
        private List<(long id, double u, double v)> CentrosDensidade(List<Element> lista)
        {
            if (!ReferenceEquals(_listaDens, lista) || _centrosDens == null)
            {
                _listaDens = lista;
                _centroDeDens.Clear();
                var r = new List<(long id, double u, double v)>((lista != null) ? lista.Count : 0);
                if (lista != null)
                {
                    foreach (var el in lista)
                    {
                        if (el == null) continue;
                        XYZ pt = null;
                        try { pt = ObterCentro(el); } catch { pt = null; }
                        if (pt != null)
                        {
                            var t = UvDePt(pt);
                            long id = 0L;
                            try { id = ElementIdCompat.ValorId(el.Id); } catch { }
                            r.Add((id, t.u, t.v));
                        }
                    }
                }
                _centrosDens = r;
            }
            return _centrosDens;
        }

        private double CalcularCriticidadeRapida(Element el, List<(long id, double u, double v)> outros)
        {
            long elId = 0L;
            try { elId = ElementIdCompat.ValorId(el.Id); } catch { }

            // Cache por element id.
            (bool ok, double u, double v) cached;
            if (!_centroDeDens.TryGetValue(elId, out cached))
            {
                XYZ c = null;
                try { c = ObterCentro(el); } catch { c = null; }
                if (c == null)
                {
                    cached = (false, 0.0, 0.0);
                }
                else
                {
                    var t = UvDePt(c);
                    cached = (true, t.u, t.v);
                }
                _centroDeDens[elId] = cached;
            }
            if (!cached.ok) return 0;
            double cu = cached.u;
            double cv = cached.v;

            double critica = 0;
            double d30 = MmP(30.0); // distancia threshold em unidades internas
            foreach (var t in outros)
            {
                if (t.id == elId) continue;
                double du = cu - t.u;
                double dv = cv - t.v;
                double d = Math.Sqrt(du * du + dv * dv);
                if (d < d30) critica += ((d30 - d) / d30) * 10.0;
            }

            // Vizinhanca em unidades internas.
            double dsq = MmP(DIST_RUIM_MM);
            int viz = 0;
            foreach (var t in outros)
            {
                if (t.id == elId) continue;
                double du = cu - t.u;
                double dv = cv - t.v;
                double d = Math.Sqrt(du * du + dv * dv);
                if (d < dsq) viz++;
            }
            critica += viz * 3.0;

            critica += ContarConflitos(cu, cv, _maxW * 0.5, _maxH * 0.5) * 5.0;
            return critica;
        }

        private double CalcularCriticidade(Element el, List<Element> todosNaVista)
        {
            XYZ c = ObterCentro(el);
            if (c == null) return 0;

            double crt = 0;
            var (u, v) = UvDePt(c);
            // Distancia threshold em mm*escala convertidos pra unidades internas.
            double d30 = MmP(30.0);
            foreach (var outro in todosNaVista)
            {
                if (outro.Id == el.Id) continue;
                var oc = ObterCentro(outro);
                if (oc == null) continue;
                var (u2, v2) = UvDePt(oc);
                double d = Math.Sqrt((u - u2) * (u - u2) + (v - v2) * (v - v2));
                if (d < d30) crt += ((d30 - d) / d30) * 10.0;
            }

            double dsq = MmP(DIST_RUIM_MM);
            int viz = 0;
            foreach (var outro in todosNaVista)
            {
                if (outro.Id == el.Id) continue;
                var oc = ObterCentro(outro);
                if (oc == null) continue;
                var (u2, v2) = UvDePt(oc);
                double d = Math.Sqrt((u - u2) * (u - u2) + (v - v2) * (v - v2));
                if (d < dsq) viz++;
            }
            crt += viz * 3.0;
            crt += ContarConflitos(u, v, _maxW * 0.5, _maxH * 0.5) * 5.0;
            return crt;
        }

        private XYZ ObterCentro(Element el)
        {
            if (el is FamilyInstance fi)
            {
                try { return fi.GetTotalTransform().Origin; }
                catch { }
            }
            var bb = el.get_BoundingBox(_view);
            if (bb != null) return (bb.Min + bb.Max) / 2.0;
            return null;
        }

        /// <summary>
        /// Mede a bbox UV de cada tipo de tag nos alvos e cacheia em _tagSizes;
        /// tipos não medidos usam as dimensões fallback.
        /// </summary>
        private void CarregarDimensoesTags(List<Element> alvos)
        {
            _tagSizes.Clear();
            MedirTagSizes(alvos);
            _fbW = MmP(TAG_LARGURA_MM_FALLBACK);
            _fbH = MmP(TAG_ALTURA_MM_FALLBACK);
            _maxW = _tagSizes.Count > 0 ? _tagSizes.Values.Max(x => x.Item1) : _fbW;
            _maxH = _tagSizes.Count > 0 ? _tagSizes.Values.Max(x => x.Item2) : _fbH;
            _tagLargG = _maxW; _tagAlturaG = _maxH;
            _meiaUG = _tagLargG / 2.0;
            _meiaVG = _tagAlturaG / 2.0;
            _espacoG = MmP(V_STEP_GAP_MM);
            _vStepG = _tagAlturaG + _espacoG;
        }

        private void MedirTagSizes(List<Element> alvos)
        {
            var tipos = new HashSet<long>();
            _telMedirC1.Zerar();
            using (Transaction tx = new Transaction(_doc, "RaltaTix - Medir tags"))
            {
                tx.Start();
                foreach (var el in alvos)
                {
                    long tId = ElementIdCompat.ValorId(el.GetTypeId());
                    if (tipos.Contains(tId)) continue;
                    tipos.Add(tId);
                    try
                    {
                        var symbol = GetSymForEl(el);
                        if (symbol == null) continue;
                        var bb = el.get_BoundingBox(_view);
                        if (bb == null) continue;

                        double cx = (bb.Min.X + bb.Max.X) / 2.0;
                        double cy = (bb.Min.Y + bb.Max.Y) / 2.0;
                        double cz = (bb.Min.Z + bb.Max.Z) / 2.0;
                        var centro = new XYZ(cx, cy, cz);

                        var conf = new List<XYZ>() { centro };
                        // Sonda extra: o centro puxado para dentro do recorte do modelo.
                        if (_viewUvModelo.HasValue)
                        {
                            var (cu, cv) = UvDePt(centro);
                            var vr = _viewUvModelo.Value;
                            if (Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.PontoPuxadoParaDentro(
                                    cu, cv, MmP(TAG_LARGURA_MM_FALLBACK) / 2.0, MmP(TAG_ALTURA_MM_FALLBACK) / 2.0,
                                    vr.uMin, vr.vMin, vr.uMax, vr.vMax, out double cpU, out double cpV))
                                conf.Add(PtDeUv(cpU, cpV, centro));
                        }
                        conf.Add(new XYZ(cx + 30.0, cy + 30.0, cz));
                        bool _mOk1 = Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.Medir(
                            _doc, _view, symbol.Id, el, conf, BbParaUv,
                            out double _mU1, out double _mV1, out int _idx1, out int _sonda1);
                        _telMedirC1.Registrar(_mOk1,
                            Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.OrigemDoIndice(_idx1, conf.Count), _sonda1);
                        if (_mOk1) _tagSizes[tId] = (_mU1, _mV1);
                    }
                    catch { }
                }
                tx.RollBack();
            }
            int caiu = 0;
            foreach (var el in alvos)
            {
                long tId; try { tId = ElementIdCompat.ValorId(el.GetTypeId()); } catch { continue; }
                if (!_tagSizes.ContainsKey(tId)) caiu++;
            }
            LogarSaidaSilenciosa("[MEDIR] ET.05.1: " + _telMedirC1.Medidos + " de " + _telMedirC1.Tentados + " tipo(s) medido(s); " + alvos.Count + " alvo(s)" + _telMedirC1.Complemento(caiu, TAG_LARGURA_MM_FALLBACK, TAG_ALTURA_MM_FALLBACK));
        }

        private (double uMin, double vMin, double uMax, double vMax)? BbVisualParaUv(Element el)
        {
            try
            {
                var opts = new Options() { View = _view };
                var geom = el.get_Geometry(opts);
                if (geom == null) return BbParaUv(el.get_BoundingBox(_view));

                double uMin = double.MaxValue, vMin = double.MaxValue;
                double uMax = double.MinValue, vMax = double.MinValue;
                bool found = false;

                foreach (GeometryObject go in geom)
                {
                    if (go is Solid s && s.Volume > 0)
                        ProjetarSolidUv(s, ref uMin, ref vMin, ref uMax, ref vMax, ref found);
                    else if (go is GeometryInstance gi)
                    {
                        var igeom = gi.GetInstanceGeometry();
                        if (igeom == null) continue;
                        foreach (GeometryObject go2 in igeom)
                            if (go2 is Solid s2 && s2.Volume > 0)
                                ProjetarSolidUv(s2, ref uMin, ref vMin, ref uMax, ref vMax, ref found);
                    }
                }
                if (found) return (uMin, vMin, uMax, vMax);
            }
            catch { }
            return BbParaUv(el.get_BoundingBox(_view));
        }

        private void ProjetarSolidUv(Solid solid,
            ref double uMin, ref double vMin, ref double uMax, ref double vMax, ref bool found)
        {
            foreach (Face face in solid.Faces)
            {
                try
                {
                    var mesh = face.Triangulate();
                    if (mesh == null) continue;
                    for (int i = 0; i < mesh.NumTriangles; i++)
                    {
                        var tri = mesh.get_Triangle(i);
                        for (int v = 0; v < 3; v++)
                        {
                            var pt = tri.get_Vertex(v);
                            var (u, vv) = UvDePt(pt);
                            if (u < uMin) uMin = u;
                            if (u > uMax) uMax = u;
                            if (vv < vMin) vMin = vv;
                            if (vv > vMax) vMax = vv;
                            found = true;
                        }
                    }
                }
                catch { }
            }
        }

        private void ConstruirCacheConectores()
        {
            _connCache.Clear();
            foreach (var cat in CATS_FISICO)
            {
                var col = new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory(cat).WhereElementIsNotElementType().ToElements();
                foreach (var el in col)
                {
                    try
                    {
                        if (el.get_BoundingBox(_view) == null) continue;
                        ConnectorManager cm = null;
                        if (el is MEPCurve mc) cm = mc.ConnectorManager;
                        else if (el is FamilyInstance fi) cm = fi.MEPModel?.ConnectorManager;
                        if (cm == null) continue;
                        foreach (Connector conn in cm.Connectors)
                        {
                            try { _connCache.Add((conn.Origin, ElementIdCompat.ValorId(el.Id))); }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
        }

        private void MapearObstaculos(List<IndependentTag> tagsExistentes)
        {
            _obstPhys.Clear();
            _obstAnnot.Clear();

            foreach (var cat in CATS_FISICO)
            {
                try
                {
                    bool isTubo = (long)cat == -2008044L || (long)cat == -2008000L;
                    bool usarGeom = (long)cat == -2001160L;
                    var col = new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(cat).WhereElementIsNotElementType().ToElements();
                    foreach (var el in col)
                    {
                        try
                        {
                            if (isTubo)
                            {
                                var obb = ExtrairObbTubo(el);
                                if (obb.HasValue) { _obstPhys.Add(obb.Value); continue; }
                            }
                            if (usarGeom)
                            {
                                var uv = BbVisualParaUv(el);
                                if (uv.HasValue) _obstPhys.Add(ObstaculoRect.FromAABB(uv.Value.uMin, uv.Value.vMin, uv.Value.uMax, uv.Value.vMax, ElementIdCompat.ValorId(el.Id)));
                                continue;
                            }
                            var bb = BbParaUv(el.get_BoundingBox(_view));
                            if (bb.HasValue) _obstPhys.Add(ObstaculoRect.FromAABB(bb.Value.uMin, bb.Value.vMin, bb.Value.uMax, bb.Value.vMax, ElementIdCompat.ValorId(el.Id)));
                        }
                        catch { }
                    }
                }
                catch { }
            }

            foreach (var cat in CATS_ANOTACAO)
            {
                try
                {
                    var col = new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(cat).WhereElementIsNotElementType().ToElements();
                    foreach (var el in col)
                    {
                        try
                        {
                            var bb = BbParaUv(el.get_BoundingBox(_view));
                            if (bb.HasValue) _obstAnnot.Add(ObstaculoRect.FromAABB(bb.Value.uMin, bb.Value.vMin, bb.Value.uMax, bb.Value.vMax, ElementIdCompat.ValorId(el.Id)));
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // --- BOLHAS de Level (extremidade com a bolha visível) ---
            try
            {
                var levels = new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory(BuiltInCategory.OST_Levels)
                    .WhereElementIsNotElementType().ToElements();
                foreach (var el in levels)
                {
                    try
                    {
                        if (el is not Level level) continue;
                        var bb = el.get_BoundingBox(_view);
                        if (bb == null) continue;
                        var curves = level.GetCurvesInView(DatumExtentType.ViewSpecific, _view);
                        if (curves.Count == 0) curves = level.GetCurvesInView(DatumExtentType.Model, _view);
                        if (curves.Count == 0) continue;
                        var c = curves[0];
                        XYZ ep0 = c.GetEndPoint(0), ep1 = c.GetEndPoint(1);
                        bool v0 = level.IsBubbleVisibleInView(DatumEnds.End0, _view);
                        bool v1 = level.IsBubbleVisibleInView(DatumEnds.End1, _view);
                        var bbU = BbParaUv(bb);
                        if (!bbU.HasValue) continue;
                        double uMin, uMax;
                        double u0 = UvDePt(ep0).u, u1 = UvDePt(ep1).u;
                        if (v1) { uMin = u1 >= u0 ? u1 : bbU.Value.uMin; uMax = u1 >= u0 ? bbU.Value.uMax : u1; }
                        else if (v0) { uMin = u0 <= u1 ? bbU.Value.uMin : u0; uMax = u0 <= u1 ? u0 : bbU.Value.uMax; }
                        else continue;
                        _obstAnnot.Add(ObstaculoRect.FromAABB(uMin, bbU.Value.vMin, uMax, bbU.Value.vMax, ElementIdCompat.ValorId(el.Id)));
                    }
                    catch { }
                }
            }
            catch { }

            foreach (var tag in tagsExistentes)
            {
                try
                {
                    var bb = Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.CaixaNaVista(tag, _view);
                    if (bb == null) continue;
                    var bbU = BbParaUv(bb);
                    if (!bbU.HasValue) continue;
                    double uMin = bbU.Value.uMin, vMin = bbU.Value.vMin, uMax = bbU.Value.uMax, vMax = bbU.Value.vMax;

                    if (tag.HasLeader)
                    {
                        XYZ headPos = tag.TagHeadPosition;
                        if (headPos != null)
                        {
                            var (uh, vh) = UvDePt(headPos);
                            XYZ taggedCenter = null;
                            var taggedIds = tag.GetTaggedLocalElementIds();
                            foreach (var tid in taggedIds)
                            {
                                var taggedEl = _doc.GetElement(tid);
                                var ebb = taggedEl?.get_BoundingBox(_view);
                                if (ebb != null) { taggedCenter = (ebb.Min + ebb.Max) * 0.5; break; }
                            }
                            if (taggedCenter != null)
                            {
                                var (uTc, vTc) = UvDePt(taggedCenter);
                                if (Math.Abs(uTc - uh) > 0.001)
                                {
                                    if (uTc < uh) uMin = Math.Max(uMin, uh - (uMax - uh));
                                    else uMax = Math.Min(uMax, uh + (uh - uMin));
                                }
                                if (Math.Abs(vTc - vh) > 0.001)
                                {
                                    if (vTc < vh) vMin = Math.Max(vMin, vh - (vMax - vh));
                                    else vMax = Math.Min(vMax, vh + (vh - vMin));
                                }
                            }
                            if (uMax - uMin < 0.001 || vMax - vMin < 0.001)
                            {
                                (uMin, uMax, vMin, vMax) = (bbU.Value.uMin, bbU.Value.uMax, bbU.Value.vMin, bbU.Value.vMax);
                            }
                        }
                    }

                    _obstAnnot.Add(ObstaculoRect.FromAABB(uMin, vMin, uMax, vMax, ElementIdCompat.ValorId(tag.Id)));
                }
                catch { }
            }

            var textNotes = new FilteredElementCollector(_doc, _view.Id)
                .OfClass(typeof(TextNote)).Cast<TextNote>().ToList();
            foreach (var tn in textNotes)
            {
                try
                {
                    var bb = BbParaUv(tn.get_BoundingBox(_view));
                    if (bb.HasValue) _obstAnnot.Add(ObstaculoRect.FromAABB(bb.Value.uMin, bb.Value.vMin, bb.Value.uMax, bb.Value.vMax, ElementIdCompat.ValorId(tn.Id)));
                }
                catch { }
            }

        }

        private void DesenharDebugObstaculos() { }

        private (Color cor, int peso) CorDebugPorCategoria(long id)
        {
            try
            {
                var el = _doc.GetElement(ElementIdCompat.DeId(id));
                if (el?.Category != null)
                {
                    var bic = (BuiltInCategory)ElementIdCompat.ValorId(el.Category.Id);
                    switch (bic)
                    {
                        case BuiltInCategory.OST_PipeCurves:
                            return (new Color(111, 168, 220), 1);
                        case BuiltInCategory.OST_PipeFitting:
                            return (new Color(147, 196, 125), 1);
                        case BuiltInCategory.OST_PlumbingEquipment:
                            return (new Color(246, 178, 107), 2);
                        case BuiltInCategory.OST_PlumbingFixtures:
                            return (new Color(255, 50, 50), 5);
                        case BuiltInCategory.OST_MechanicalEquipment:
                            return (new Color(180, 130, 255), 2);
                        case BuiltInCategory.OST_DuctFitting:
                        case BuiltInCategory.OST_DuctCurves:
                            return (new Color(255, 215, 0), 1);
                    }
                }
            }
            catch { }
            return (new Color(200, 200, 200), 1);
        }

        /// <summary>Desenha retângulo AABB com cor explícita e weight de projeção (debug visual).</summary>
        private bool DesenharRetanguloUv(double uMin, double vMin, double uMax, double vMax, XYZ refPt, Color cor, int peso)
        {
            try
            {
                var p1 = PtDeUv(uMin, vMin, refPt);
                var p2 = PtDeUv(uMax, vMin, refPt);
                var p3 = PtDeUv(uMax, vMax, refPt);
                var p4 = PtDeUv(uMin, vMax, refPt);
                var linhas = new Line[] { Line.CreateBound(p1,p2), Line.CreateBound(p2,p3), Line.CreateBound(p3,p4), Line.CreateBound(p4,p1) };
                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(cor);
                ogs.SetProjectionLineWeight(peso);
                foreach (var ln in linhas)
                {
                    if (ln.Length < 1e-6) continue;
                    var dc = _doc.Create.NewDetailCurve(_view, ln);
                    _view.SetElementOverrides(dc.Id, ogs);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Desenha retângulo OBB com cor explícita e weight de projeção (debug visual).</summary>
        private bool DesenharRetanguloObbUv(ObstaculoRect ob, XYZ refPt, Color cor, int peso)
        {
            try
            {
                double ex = ob.hU * ob.cosA, ey = ob.hU * ob.sinA;
                double wx = -ob.hV * ob.sinA, wy = ob.hV * ob.cosA;
                var p1 = PtDeUv(ob.cU - ex - wx, ob.cV - ey - wy, refPt);
                var p2 = PtDeUv(ob.cU + ex - wx, ob.cV + ey - wy, refPt);
                var p3 = PtDeUv(ob.cU + ex + wx, ob.cV + ey + wy, refPt);
                var p4 = PtDeUv(ob.cU - ex + wx, ob.cV - ey + wy, refPt);
                var linhas = new Line[] { Line.CreateBound(p1,p2), Line.CreateBound(p2,p3), Line.CreateBound(p3,p4), Line.CreateBound(p4,p1) };
                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(cor);
                ogs.SetProjectionLineWeight(peso);
                foreach (var ln in linhas)
                {
                    if (ln.Length < 1e-6) continue;
                    var dc = _doc.Create.NewDetailCurve(_view, ln);
                    _view.SetElementOverrides(dc.Id, ogs);
                }
                return true;
            }
            catch { return false; }
        }

        private void DesenharDebugTagsPosicionadas(List<AlvoEntry> entries) { }

        private void PrepararConfigsPosicionamento()
        {
            _offset = MmP(OFFSET_LATERAL_MM);
            _margem = MmP(MARGEM_CONFLITO_MM);
        }

        private List<AlvoEntry> PrepararEntries(List<Element> alvos)
        {
            var entries = new List<AlvoEntry>();
            foreach (var el in alvos)
            {
                try
                {
                    var bb = el.get_BoundingBox(_view);
                    if (bb == null) continue;

                    double cx = (bb.Min.X + bb.Max.X) / 2.0;
                    double cy = (bb.Min.Y + bb.Max.Y) / 2.0;
                    double cz = (bb.Min.Z + bb.Max.Z) / 2.0;
                    var centro = new XYZ(cx, cy, cz);
                    var (uEl, vEl) = UvDePt(centro);

                    double raioU = 0, raioV = 0;
                    var bbUv = BbParaUv(bb);
                    if (bbUv.HasValue)
                    {
                        raioU = (bbUv.Value.uMax - bbUv.Value.uMin) / 2.0;
                        raioV = (bbUv.Value.vMax - bbUv.Value.vMin) / 2.0;
                    }
                    else { raioU = raioV = M2Ft(100.0); }

                    long typeId = ElementIdCompat.ValorId(el.GetTypeId());
                    double fU = _fbW, fV = _fbH;
                    if (_tagSizes.TryGetValue(typeId, out var sz)) { fU = sz.u; fV = sz.v; }

                    // Se o equipamento tiver conector com elemento vizinho a ≤ 50mm → bolinha vai pro conector.
                    // Senao → bolinha vai pro centro do BB (u_conn=uEl).
                    double uConn = uEl, vConn = vEl;
                    XYZ connPt = centro;
                    try
                    {
                        var mepModel = (el as FamilyInstance)?.MEPModel;
                        if (mepModel?.ConnectorManager != null)
                        {
                            double thr = M2Ft(DIST_RUIM_MM);
                            double thr2 = thr * thr;
                            long elId = ElementIdCompat.ValorId(el.Id);
                            var validos = new List<(XYZ c, double u, double v)>();
                            foreach (Connector conn in mepModel.ConnectorManager.Connectors)
                            {
                                try
                                {
                                    var cComp = conn.Origin;
                                    bool temVizinho = false;
                                    foreach (var cache in _connCache)
                                    {
                                        var vp = cache.pos;
                                        if (cache.owner == elId) continue;
                                        double ddx = cComp.X - vp.X, ddy = cComp.Y - vp.Y, ddz = cComp.Z - vp.Z;
                                        if (ddx * ddx + ddy * ddy + ddz * ddz <= thr2) { temVizinho = true; break; }
                                    }
                                    if (!temVizinho) continue;
                                    var (cu, cv) = UvDePt(cComp);
                                    validos.Add((cComp, cu, cv));
                                }
                                catch { }
                            }
                            if (validos.Count == 1)
                            {
                                uConn = validos[0].u;
                                vConn = validos[0].v;
                                connPt = validos[0].c;
                            }
                            else if (validos.Count >= 2)
                            {
                                uConn = validos.Average(q => q.u);
                                vConn = validos.Average(q => q.v);
                                connPt = PtDeUv(uConn, vConn, centro);
                            }
                        }
                    }
                    catch { }

                    entries.Add(new AlvoEntry
                    {
                        el = el, centro = centro, uEl = uEl, vEl = vEl,
                        uConn = uConn, vConn = vConn, connPt = connPt,
                        raioU = raioU, raioV = raioV,
                        cx = cx, cy = cy,
                        meiaU = fU / 2.0, meiaV = fV / 2.0,
                    });
                }
                catch { }
            }
            return entries;
        }

        private void PosicionarIndividual(List<AlvoEntry> entries, List<(double u, double v, AlvoEntry entry)> tagsPos)
        {
            foreach (var entry in entries)
            {
                double mu = entry.meiaU, mv = entry.meiaV;
                var ignorarIds = new HashSet<long> { ElementIdCompat.ValorId(entry.el.Id) };
                var (ut, vt, cf) = BuscarMelhorDirecao(entry, mu, mv, tagsPos, ignorarIds);
                entry.uTag = ut; entry.vTag = vt; entry.conflitos = cf;
                tagsPos.Add((ut, vt, entry));
            }
        }

        private (double u, double v, int score) BuscarMelhorDirecao(
            AlvoEntry entry, double mu, double mv,
            List<(double u, double v, AlvoEntry entry)> tagsSess,
            HashSet<long> ignorarIds)
        {
            double melhorU = 0, melhorV = 0;
            int melhorScore = int.MaxValue;

            var cands = new (double cu, double cv)[]
            {
                (entry.uEl + entry.raioU + _offset + mu, entry.vConn),
                (entry.uConn, entry.vEl + entry.raioV + _offset + mv),
                (entry.uEl - entry.raioU - _offset - mu, entry.vConn),
                (entry.uConn, entry.vEl - entry.raioV - _offset - mv),
            };
            foreach (var (cu, cv) in cands)
            {
                var (au, av) = ClampUv(cu, cv, mu, mv);
                int s = ScorePos(au, av, mu, mv, tagsSess, ignorarIds);
                if (s < melhorScore) { melhorScore = s; melhorU = au; melhorV = av; }
                if (melhorScore == 0) return (melhorU, melhorV, 0);
            }

            double caixaR = Math.Max(entry.raioU + _offset + mu, entry.raioV + _offset + mv);
            // Passo dos aneis em mm de folha.
            double passoAnel = MmP(PASSO_ANEL_MM);
            for (int r = 1; r <= MAX_ANEIS_RADIAL; r++)
            {
                double dist = caixaR + r * passoAnel;
                for (int k = 0; k < 8; k++)
                {
                    double angK = k * Math.PI / 4.0;
                    double cu = entry.uConn + dist * Math.Cos(angK);
                    double cv = entry.vConn + dist * Math.Sin(angK);
                    var (au, av) = ClampUv(cu, cv, mu, mv);
                    int s = ScorePos(au, av, mu, mv, tagsSess, ignorarIds);
                    if (s < melhorScore) { melhorScore = s; melhorU = au; melhorV = av; }
                    if (melhorScore == 0) return (melhorU, melhorV, 0);
                }
            }

            return (melhorU, melhorV, melhorScore);
        }

        private static bool TestaColisao(double tCU, double tCV, double tHU, double tHV, ObstaculoRect ob)
        {
            if (ob.sinA == 0)
                return tCU - tHU < ob.cU + ob.hU && tCU + tHU > ob.cU - ob.hU
                    && tCV - tHV < ob.cV + ob.hV && tCV + tHV > ob.cV - ob.hV;
            double dU = tCU - ob.cU, dV = tCV - ob.cV;
            double oExtU = ob.hU * System.Math.Abs(ob.cosA) + ob.hV * System.Math.Abs(ob.sinA);
            if (System.Math.Abs(dU) > tHU + oExtU) return false;
            double oExtV = ob.hU * System.Math.Abs(ob.sinA) + ob.hV * System.Math.Abs(ob.cosA);
            if (System.Math.Abs(dV) > tHV + oExtV) return false;
            double dOblU = dU * ob.cosA + dV * ob.sinA;
            double tExtOblU = tHU * System.Math.Abs(ob.cosA) + tHV * System.Math.Abs(ob.sinA);
            if (System.Math.Abs(dOblU) > tExtOblU + ob.hU) return false;
            double dOblV = -dU * ob.sinA + dV * ob.cosA;
            double tExtOblV = tHU * System.Math.Abs(ob.sinA) + tHV * System.Math.Abs(ob.cosA);
            if (System.Math.Abs(dOblV) > tExtOblV + ob.hV) return false;
            return true;
        }

        private int CheckLista(double uC, double vC, double mu, double mv, List<ObstaculoRect> lista, HashSet<long> ids)
        {
            double tmu = mu + _margem, tmv = mv + _margem;
            int n = 0;
            foreach (var o in lista)
            {
                if (ids != null && ids.Contains(o.id)) continue;
                if (TestaColisao(uC, vC, tmu, tmv, o)) n++;
            }
            return n;
        }

        private int ScorePos(double uC, double vC, double mu, double mv,
            List<(double u, double v, AlvoEntry entry)> tagsSess, HashSet<long> ignorarIds)
        {
            int anotCount = CheckLista(uC, vC, mu, mv, _obstAnnot, ignorarIds);

            double aU0 = uC - mu - _margem, aU1 = uC + mu + _margem;
            double aV0 = vC - mv - _margem, aV1 = vC + mv + _margem;
            foreach (var (u, v, entry) in tagsSess)
            {
                double emu = entry.meiaU, emv = entry.meiaV;
                if (aU0 < u + emu && aU1 > u - emu && aV0 < v + emv && aV1 > v - emv)
                    anotCount++;
            }

            int phys = CheckLista(uC, vC, mu, mv, _obstPhys, ignorarIds);
            int score = anotCount * PENALIDADE_ANNOT + phys;

            if (ForaDaVista(uC, vC, mu, mv)) score += PESO_FORA_VISTA;

            return score;
        }

        private int ContarConflitos(double uC, double vC, double mu, double mv,
            HashSet<long> ignorarIds = null)
        {
            var outros = new List<ObstaculoRect>(_obstPhys.Count + _obstAnnot.Count);
            outros.AddRange(_obstPhys);
            outros.AddRange(_obstAnnot);
            return CheckLista(uC, vC, mu, mv, outros, ignorarIds ?? new HashSet<long>());
        }

        private void EmpilharConflitos(List<AlvoEntry> entries, List<(double u, double v, AlvoEntry entry)> tagsPos)
        {
            var pendentes = entries.Where(e => e.conflitos > 0).ToList();
            if (pendentes.Count == 0) return;

            var grupos = OrganizarGrupos(pendentes, tagsPos);
            SelecionarLayout(grupos, tagsPos);
            if (MOSTRAR_RELATORIO_LAYOUTS) MostrarRelatorioLayouts(grupos);
        }

        private class OpcaoLayout
        {
            public string nome;
            public int score;
            public int prioridade;
            public List<(double u, double v)> posicoes;
        }

        private class GrupoLayout
        {
            public List<AlvoEntry> grupo;
            public List<OpcaoLayout> opcoes;
            public HashSet<long> idsGrupo;
            public OpcaoLayout melhor;
        }

        private List<GrupoLayout> OrganizarGrupos(
            List<AlvoEntry> pendentes,
            List<(double u, double v, AlvoEntry entry)> tagsPos)
        {
            var resultado = new List<GrupoLayout>();
            double tol = MmP(TOL_GRUPO_MM_FOLHA);

            var grupos = new List<List<AlvoEntry>>();
            foreach (var entry in pendentes)
            {
                bool achou = false;
                foreach (var grupo in grupos)
                {
                    foreach (var outroEntry in grupo)
                    {
                        if (Math.Abs(entry.uEl - outroEntry.uEl) < tol &&
                            Math.Abs(entry.vEl - outroEntry.vEl) < tol)
                        {
                            grupo.Add(entry); achou = true; break;
                        }
                    }
                    if (achou) break;
                }
                if (!achou) grupos.Add(new List<AlvoEntry> { entry });
            }

            foreach (var grupo in grupos)
            {
                grupo.Sort((a, b) => b.vEl.CompareTo(a.vEl));
                var idsGrupo = new HashSet<long>(grupo.Select(e => ElementIdCompat.ValorId(e.el.Id)));

                double vTopoConn = grupo.Max(e => e.vEl + e.raioV) + _offset + _meiaVG;
                double uMinFisico = grupo.Min(e => e.uEl - e.raioU) - _offset - _meiaUG;
                double uMaxFisico = grupo.Max(e => e.uEl + e.raioU) + _offset + _meiaUG;

                var opcoes = new List<OpcaoLayout>();

                if (grupo.Count >= 2)
                {
                    opcoes.Add(new OpcaoLayout { nome = "Split Posicional", prioridade = 0,
                        posicoes = TentarSplitPosicional(grupo, uMinFisico, uMaxFisico, vTopoConn) });
                    opcoes.Add(new OpcaoLayout { nome = "Cascata ESQ", prioridade = 1,
                        posicoes = TentarCascata(grupo, "esq", uMinFisico, uMaxFisico, vTopoConn) });
                    opcoes.Add(new OpcaoLayout { nome = "Cascata DIR", prioridade = 1,
                        posicoes = TentarCascata(grupo, "dir", uMinFisico, uMaxFisico, vTopoConn) });
                    opcoes.Add(new OpcaoLayout { nome = "Coluna ESQ", prioridade = 2,
                        posicoes = TentarColuna(grupo, "esq", uMinFisico, uMaxFisico, vTopoConn) });
                    opcoes.Add(new OpcaoLayout { nome = "Coluna DIR", prioridade = 2,
                        posicoes = TentarColuna(grupo, "dir", uMinFisico, uMaxFisico, vTopoConn) });
                    opcoes.Add(new OpcaoLayout { nome = "Linha", prioridade = 3,
                        posicoes = TentarLinha(grupo, vTopoConn) });
                    opcoes.Add(new OpcaoLayout { nome = "Escalonado ESQ", prioridade = 4,
                        posicoes = TentarEscalonado(grupo, "esq", uMinFisico, uMaxFisico, vTopoConn) });
                    opcoes.Add(new OpcaoLayout { nome = "Escalonado DIR", prioridade = 4,
                        posicoes = TentarEscalonado(grupo, "dir", uMinFisico, uMaxFisico, vTopoConn) });
                }

                opcoes.Add(new OpcaoLayout { nome = "Push DIR", prioridade = 5,
                    posicoes = TentarPush(grupo, "dir", tagsPos, idsGrupo) });
                opcoes.Add(new OpcaoLayout { nome = "Push ESQ", prioridade = 5,
                    posicoes = TentarPush(grupo, "esq", tagsPos, idsGrupo) });
                opcoes.Add(new OpcaoLayout { nome = "Individual", prioridade = 99,
                    posicoes = grupo.Select(e => (e.uTag, e.vTag)).ToList() });

                foreach (var op in opcoes)
                    op.score = ScorePosicoes(op.posicoes, grupo, idsGrupo, tagsPos);

                resultado.Add(new GrupoLayout { grupo = grupo, opcoes = opcoes, idsGrupo = idsGrupo });
            }

            return resultado;
        }

        private List<(double u, double v)> TentarColuna(List<AlvoEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uAlvo = lado == "esq" ? uEsq : uDir;
            return grupo.Select((e, i) => (uAlvo, vTopo - i * _vStepG)).ToList();
        }


        private List<(double u, double v)> TentarLinha(List<AlvoEntry> grupo, double vTopo)
        {
            var ordenado = grupo.OrderBy(e => e.uEl).ToList();
            var resultado = new List<(double u, double v)>();
            double uCursor = double.MinValue;
            foreach (var entry in ordenado)
            {
                double uAlvo = entry.uEl;
                if (uCursor != double.MinValue)
                    uAlvo = Math.Max(uAlvo, uCursor + 2 * _meiaUG + _espacoG);
                uCursor = uAlvo;
                resultado.Add((uAlvo, vTopo));
            }
            var porId = new Dictionary<long, (double u, double v)>();
            for (int i = 0; i < ordenado.Count; i++)
                porId[ElementIdCompat.ValorId(ordenado[i].el.Id)] = resultado[i];
            return grupo.Select(e => porId[ElementIdCompat.ValorId(e.el.Id)]).ToList();
        }

        private List<(double u, double v)> TentarSplitPosicional(List<AlvoEntry> grupo,
            double uEsq, double uDir, double vTopo)
        {
            int n = grupo.Count;
            double uMedio = grupo.Average(e => e.uEl);

            var esq = new List<int>();
            var dir = new List<int>();
            for (int i = 0; i < n; i++)
            {
                if (grupo[i].uEl < uMedio) esq.Add(i);
                else if (grupo[i].uEl > uMedio) dir.Add(i);
                else (esq.Count <= dir.Count ? esq : dir).Add(i);
            }

            if (esq.Count == 0 || dir.Count == 0)
            {
                var orig = Enumerable.Range(0, n).OrderBy(i => grupo[i].uEl).ToList();
                int meio = (n + 1) / 2;
                esq = orig.Take(meio).ToList();
                dir = orig.Skip(meio).ToList();
            }

            esq.Sort((a, b) => grupo[b].vEl.CompareTo(grupo[a].vEl));
            dir.Sort((a, b) => grupo[b].vEl.CompareTo(grupo[a].vEl));

            var r = new (double, double)[n];
            for (int k = 0; k < esq.Count; k++) r[esq[k]] = (uEsq, vTopo - k * _vStepG);
            for (int k = 0; k < dir.Count; k++) r[dir[k]] = (uDir, vTopo - k * _vStepG);

            return r.ToList();
        }

        private List<(double u, double v)> TentarCascata(List<AlvoEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uBase = (lado == "esq") ? uEsq : uDir;
            double folgaU = MmP(FOLGA_CASCATA_MM);
            double uDesl = (lado == "esq")
                ? -(_meiaUG * 2 + folgaU * 4)
                : (_meiaUG * 2 + folgaU * 4);

            return grupo.Select((e, i) =>
            {
                int linhaIdx = i / 2;
                bool altLinha = (i % 2) == 1;
                double uAlvo = altLinha ? uBase + uDesl : uBase;
                double vAlvo = vTopo - linhaIdx * _vStepG - (altLinha ? _vStepG / 2.0 : 0);
                return (uAlvo, vAlvo);
            }).ToList();
        }

        private List<(double u, double v)> TentarEscalonado(List<AlvoEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uBase = (lado == "esq") ? uEsq : uDir;
            double folgaU = MmP(FOLGA_ESCALONADO_MM);
            double uStep = (lado == "esq")
                ? -(_tagLargG + folgaU)
                : (_tagLargG + folgaU);
            double vStep = _meiaVG + folgaU;

            return grupo.Select((e, i) => (uBase + i * uStep, vTopo - i * vStep)).ToList();
        }

        private List<(double u, double v)> TentarPush(List<AlvoEntry> grupo, string lado,
            List<(double u, double v, AlvoEntry entry)> tagsPos,
            HashSet<long> idsGrupo)
        {
            double passo = MmP(2.0);
            var resultado = new List<(double u, double v)>();
            foreach (var entry in grupo)
            {
                double mu = entry.meiaU, mv = entry.meiaV;
                var ignorarIds = new HashSet<long>(idsGrupo);
                double uAlvo = lado == "dir"
                    ? entry.uEl + entry.raioU + _offset + mu
                    : entry.uEl - entry.raioU - _offset - mu;
                double vAlvo = entry.vConn;

                for (int iter = 0; iter < MAX_PUSH_ITER; iter++)
                {
                    if (ScorePos(uAlvo, vAlvo, mu, mv, tagsPos, ignorarIds) == 0) break;
                    uAlvo += lado == "dir" ? passo : -passo;
                }
                resultado.Add((uAlvo, vAlvo));
            }
            return resultado;
        }

        private int ScorePosicoes(
            List<(double u, double v)> posicoes, List<AlvoEntry> grupo,
            HashSet<long> idsGrupo, List<(double u, double v, AlvoEntry entry)> tagsPos)
        {
            var tagsSimuladas = tagsPos
                .Where(x => !idsGrupo.Contains(ElementIdCompat.ValorId(x.entry.el.Id)))
                .ToList();

            int score = 0;

            for (int i = 0; i < posicoes.Count; i++)
            {
                var (uP, vP) = posicoes[i];
                var entry = grupo[i];
                score += PESO_CONFLITO_FISICO * CheckLista(uP, vP, entry.meiaU, entry.meiaV, _obstPhys, idsGrupo);
                score += PESO_CONFLITO_ANOTACAO * CheckLista(uP, vP, entry.meiaU, entry.meiaV, _obstAnnot, idsGrupo);

                foreach (var (uT, vT, eT) in tagsSimuladas)
                {
                    double diffU = Math.Abs(uP - uT), diffV = Math.Abs(vP - vT);
                    double somaU = entry.meiaU + eT.meiaU, somaV = entry.meiaV + eT.meiaV;
                    if (diffU < somaU && diffV < somaV) score += PESO_CONFLITO_TAG;
                    else if (diffU < somaU + _espacoG && diffV < somaV + _espacoG)
                        score += PESO_PROXIMIDADE_TAG;
                }

                double du = uP - entry.uConn, dv = vP - entry.vConn;
                double distMm = Ft2Mm(Math.Sqrt(du * du + dv * dv)) / _escala;
                foreach (var (minMm, pesoBanda) in TABELA_DISTANCIA)
                    if (distMm > minMm) score += pesoBanda;

                if (ForaDaVista(uP, vP, entry.meiaU, entry.meiaV)) score += PESO_FORA_VISTA;
            }

            // Penaliza overlap entre as posições do próprio grupo
            for (int i = 0; i < posicoes.Count; i++)
            {
                for (int j = i + 1; j < posicoes.Count; j++)
                {
                    double diffU = Math.Abs(posicoes[i].u - posicoes[j].u);
                    double diffV = Math.Abs(posicoes[i].v - posicoes[j].v);
                    double somaU = grupo[i].meiaU + grupo[j].meiaU;
                    double somaV = grupo[i].meiaV + grupo[j].meiaV;
                    if (diffU < somaU && diffV < somaV) score += PESO_CONFLITO_GRUPO;
                }
            }

            return score;
        }

        private void SelecionarLayout(List<GrupoLayout> grupos,
            List<(double u, double v, AlvoEntry entry)> tagsPos)
        {
            var idToIdx = new Dictionary<long, int>();
            for (int i = 0; i < tagsPos.Count; i++)
                idToIdx[ElementIdCompat.ValorId(tagsPos[i].entry.el.Id)] = i;

            foreach (var gl in grupos)
            {
                OpcaoLayout melhor = null;
                foreach (var op in gl.opcoes)
                {
                    if (melhor == null || op.score < melhor.score ||
                        (op.score == melhor.score && op.prioridade < melhor.prioridade))
                        melhor = op;
                }
                gl.melhor = melhor;
                if (melhor == null) continue;

                for (int i = 0; i < gl.grupo.Count; i++)
                {
                    gl.grupo[i].uTag = melhor.posicoes[i].u;
                    gl.grupo[i].vTag = melhor.posicoes[i].v;
                    gl.grupo[i].conflitos = 0;
                    if (idToIdx.TryGetValue(ElementIdCompat.ValorId(gl.grupo[i].el.Id), out int ti))
                        tagsPos[ti] = (melhor.posicoes[i].u, melhor.posicoes[i].v, gl.grupo[i]);
                }
            }
        }

        private void MostrarRelatorioLayouts(List<GrupoLayout> grupos)
        {
            var sb = new StringBuilder();
            sb.AppendLine("ET.07 — LAYOUTS ESCOLHIDOS POR GRUPO");
            sb.AppendLine(new string('=', 62));
            sb.AppendLine();

            for (int gi = 0; gi < grupos.Count; gi++)
            {
                var gl = grupos[gi];
                sb.AppendLine($"Grupo {gi + 1} ({gl.grupo.Count} peca{(gl.grupo.Count == 1 ? "" : "s")})");
                sb.AppendLine(new string('-', 62));

                var top4 = gl.opcoes.OrderBy(o => o.score).Take(4).ToList();
                sb.AppendLine("  Candidatos (top 4):");
                foreach (var op in top4)
                {
                    string mark = (op == gl.melhor) ? "  <-- ESCOLHIDO" : "";
                    sb.AppendLine($"    {op.nome,-20} score={op.score,6}  prio={op.prioridade}{mark}");
                }

                // Breakdown por peca no layout escolhido:
                if (gl.melhor != null)
                {
                    sb.AppendLine("  Breakdown por peca (fis/ann + distancia):");
                    for (int pi = 0; pi < gl.grupo.Count; pi++)
                    {
                        var entry = gl.grupo[pi];
                        var (uT, vT) = gl.melhor.posicoes[pi];
                        int fisc = PESO_CONFLITO_FISICO * CheckLista(uT, vT, entry.meiaU, entry.meiaV, _obstPhys, gl.idsGrupo);
                        int annot = PESO_CONFLITO_ANOTACAO * CheckLista(uT, vT, entry.meiaU, entry.meiaV, _obstAnnot, gl.idsGrupo);
                        double du = uT - entry.uConn, dv = vT - entry.vConn;
                        double distMm = Ft2Mm(Math.Sqrt(du * du + dv * dv)) / _escala;
                        int distP = 0;
                        foreach (var (minMm, pesoBanda) in TABELA_DISTANCIA)
                            if (distMm > minMm) distP += pesoBanda;
                        string nome = TruncarTxt(GetFamilyName(entry.el), 26);
                        sb.AppendLine($"    {nome,-26} fis={fisc,4} ann={annot,5} dist={distMm,5:F1}mm/+{distP,3}");
                    }
                }
                sb.AppendLine();
            }

            Artemis.FrontEnd.Shared.DialogoAviso.Info(null,
                "Resumo técnico dos arranjos testados em cada grupo de tags e do escolhido.",
                "Relatório de arranjo das tags",
                new Artemis.FrontEnd.Shared.OpcoesAviso
                {
                    Detalhes = sb.ToString(),
                    RotuloDetalhes = "Mostrar relatório",
                });
        }

        private static string TruncarTxt(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private void DeslocamentoCascata(List<AlvoEntry> entries, List<(double u, double v, AlvoEntry entry)> tagsPos)
        {
            var ruinsInicial = IdentificarRuins(entries);
            if (ruinsInicial.Count == 0) return;

            int maxIter = ruinsInicial.Count * FATOR_MAX_ITERACOES;
            int trocasDir = 0, trocasBump = 0, iterGastas = 0;
            var logMovimentos = new List<string>();

            for (int iter = 0; iter < maxIter; iter++)
            {
                iterGastas = iter + 1;
                var ruins = IdentificarRuins(entries);
                if (ruins.Count == 0) break;

                bool movido = false;

                foreach (var R in ruins)
                {
                    double distAntes = DistMmFolha(R.uTag, R.vTag, R.uConn, R.vConn);

                    foreach (var cand in GerarCandidatosRadiais(R).OrderBy(c => DistMmFolha(c.u, c.v, R.uConn, R.vConn)).ToList())
                    {
                        var (uCand, vCand) = cand;
                        double distCand = DistMmFolha(uCand, vCand, R.uConn, R.vConn);

                        if (distCand >= distAntes - 0.1) continue;

                        var idsR = new HashSet<long> { ElementIdCompat.ValorId(R.el.Id) };
                        if (CheckLista(uCand, vCand, R.meiaU, R.meiaV, _obstPhys, idsR) > 0) continue;
                        if (CheckLista(uCand, vCand, R.meiaU, R.meiaV, _obstAnnot, idsR) > 0) continue;

                        var X = IdentificarBloqueador(uCand, vCand, R, tagsPos);

                        if (X == null)
                        {
                            MoverTag(R, uCand, vCand, tagsPos);
                            logMovimentos.Add($"iter{iter + 1}  DIRETO  {NomeCurto(R),-22} {distAntes,6:F1}mm -> {distCand,6:F1}mm");
                            trocasDir++; movido = true; break;
                        }

                        var tagsSimuladas = tagsPos
                            .Where(t => ElementIdCompat.ValorId(t.entry.el.Id) != ElementIdCompat.ValorId(R.el.Id)
                                     && ElementIdCompat.ValorId(t.entry.el.Id) != ElementIdCompat.ValorId(X.el.Id))
                            .ToList();
                        tagsSimuladas.Add((uCand, vCand, R));

                        var bumpCands = GerarCandidatosRadiais(X)
                            .OrderBy(c => DistMmFolha(c.u, c.v, X.uConn, X.vConn)).ToList();
                        bool moveuBump = false;
                        foreach (var (uB, vB) in bumpCands)
                        {
                            var idsRX = new HashSet<long> { ElementIdCompat.ValorId(R.el.Id), ElementIdCompat.ValorId(X.el.Id) };
                            if (CheckLista(uB, vB, X.meiaU, X.meiaV, _obstPhys, idsRX) > 0) continue;
                            if (CheckLista(uB, vB, X.meiaU, X.meiaV, _obstAnnot, idsRX) > 0) continue;
                            if (ConflitaComAlgumaTag(uB, vB, X.meiaU, X.meiaV, tagsSimuladas, new HashSet<long> { ElementIdCompat.ValorId(X.el.Id) })) continue;

                            MoverTag(R, uCand, vCand, tagsPos);
                            MoverTag(X, uB, vB, tagsPos);
                            logMovimentos.Add($"iter{iter + 1}  BUMP    {NomeCurto(R),-22} {distAntes,6:F1}mm -> {distCand,6:F1}mm  (empurrou {NomeCurto(X)})");
                            trocasBump++; movido = true; moveuBump = true; break;
                        }
                        if (moveuBump) break;
                    }
                    if (movido) break;
                }

                if (!movido) break;
            }

            // O relatório ET.08 abre diálogo e bloqueia o lote; só com MOSTRAR_RELATORIO_BUMP.
            if (MOSTRAR_RELATORIO_BUMP)
                MostrarRelatorioBump(ruinsInicial, iterGastas, maxIter, trocasDir, trocasBump, logMovimentos, entries);
        }

        private List<AlvoEntry> IdentificarRuins(List<AlvoEntry> entries)
        {
            return entries
                .Where(e => DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn) > DIST_RUIM_MM)
                .OrderByDescending(e => DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn))
                .ToList();
        }

        private List<(double u, double v)> GerarCandidatosRadiais(AlvoEntry e)
        {
            var cands = new List<(double, double)>();
            cands.Add((e.uEl + e.raioU + _offset + e.meiaU, e.vConn));
            cands.Add((e.uConn, e.vEl + e.raioV + _offset + e.meiaV));
            cands.Add((e.uEl - e.raioU - _offset - e.meiaU, e.vConn));
            cands.Add((e.uConn, e.vEl - e.raioV - _offset - e.meiaV));

            double caixaR = Math.Max(e.raioU + _offset + e.meiaU, e.raioV + _offset + e.meiaV);
            double passoAnel = MmP(PASSO_ANEL_MM);
            for (int r = 1; r <= MAX_ANEIS_RADIAL; r++)
            {
                double dist = caixaR + r * passoAnel;
                for (int k = 0; k < 8; k++)
                {
                    double angK = k * Math.PI / 4.0;
                    cands.Add((e.uConn + dist * Math.Cos(angK),
                               e.vConn + dist * Math.Sin(angK)));
                }
            }
            return cands;
        }

        private double DistMmFolha(double u1, double v1, double u2, double v2)
        {
            double du = u1 - u2, dv = v1 - v2;
            return Ft2Mm(Math.Sqrt(du * du + dv * dv)) / _escala;
        }

        private AlvoEntry IdentificarBloqueador(double u, double v, AlvoEntry R,
            List<(double u, double v, AlvoEntry entry)> tagsPos)
        {
            foreach (var (tu, tv, tent) in tagsPos)
            {
                if (ElementIdCompat.ValorId(tent.el.Id) == ElementIdCompat.ValorId(R.el.Id)) continue;
                double hU = R.meiaU + tent.meiaU, hV = R.meiaV + tent.meiaV;
                if (Math.Abs(u - tu) < hU && Math.Abs(v - tv) < hV)
                    return tent;
            }
            return null;
        }

        private bool ConflitaComAlgumaTag(double u, double v, double mu, double mv,
            List<(double u, double v, AlvoEntry entry)> tagsSim, HashSet<long> ignorar)
        {
            foreach (var (tu, tv, tent) in tagsSim)
            {
                if (ignorar.Contains(ElementIdCompat.ValorId(tent.el.Id))) continue;
                double hU = mu + tent.meiaU, hV = mv + tent.meiaV;
                if (Math.Abs(u - tu) < hU && Math.Abs(v - tv) < hV) return true;
            }
            return false;
        }

        private void MoverTag(AlvoEntry e, double u, double v,
            List<(double u, double v, AlvoEntry entry)> tagsPos)
        {
            e.uTag = u; e.vTag = v; e.conflitos = 0;
            for (int i = 0; i < tagsPos.Count; i++)
            {
                if (ElementIdCompat.ValorId(tagsPos[i].entry.el.Id) == ElementIdCompat.ValorId(e.el.Id))
                {
                    tagsPos[i] = (u, v, e);
                    break;
                }
            }
        }

        private string NomeCurto(AlvoEntry e)
        {
            try { return TruncarTxt(GetFamilyName(e.el), 22); }
            catch { return "?"; }
        }

        private void MostrarRelatorioBump(List<AlvoEntry> ruinsInicial, int iterGastas, int maxIter,
            int trocasDir, int trocasBump, List<string> log,
            List<AlvoEntry> entries)
        {
            var sb = new StringBuilder();
            sb.AppendLine("ET.08 — DESLOCAMENTO EM CASCATA");
            sb.AppendLine(new string('=', 62));
            sb.AppendLine();
            sb.AppendLine($"Ruins iniciais    : {ruinsInicial.Count} (dist > {DIST_RUIM_MM:F0}mm)");
            sb.AppendLine($"Iteracoes gastas  : {iterGastas} / {maxIter} max");
            sb.AppendLine($"Movimentos DIRETO : {trocasDir}");
            sb.AppendLine($"Movimentos BUMP   : {trocasBump}");
            sb.AppendLine();

            var ruinsFinal = IdentificarRuins(entries);
            sb.AppendLine($"Ruins restantes   : {ruinsFinal.Count}");
            if (ruinsFinal.Count > 0)
            {
                foreach (var r in ruinsFinal.Take(10))
                {
                    double d = DistMmFolha(r.uTag, r.vTag, r.uConn, r.vConn);
                    sb.AppendLine($"    {NomeCurto(r),-22} {d,6:F1}mm");
                }
            }
            sb.AppendLine();
            if (log.Count > 0)
            {
                sb.AppendLine("Log de movimentos:");
                foreach (var l in log) sb.AppendLine($"  {l}");
            }

            Artemis.FrontEnd.Shared.DialogoAviso.Info(null,
                "Resumo técnico do deslocamento em cascata: tags longe do elemento e os movimentos feitos.",
                "Relatório de deslocamento de tags",
                new Artemis.FrontEnd.Shared.OpcoesAviso
                {
                    Detalhes = sb.ToString(),
                    RotuloDetalhes = "Mostrar relatório",
                });
        }

        private void ResolverSobreposicaoFinal(List<AlvoEntry> entries, List<(double u, double v, AlvoEntry entry)> tagsPos)
        {
            var sobrepostos = new List<AlvoEntry>();
            foreach (var a in entries)
            {
                foreach (var b in entries)
                {
                    if (ElementIdCompat.ValorId(a.el.Id) == ElementIdCompat.ValorId(b.el.Id)) continue;
                    double hU = a.meiaU + b.meiaU, hV = a.meiaV + b.meiaV;
                    if (Math.Abs(a.uTag - b.uTag) < hU && Math.Abs(a.vTag - b.vTag) < hV)
                    { sobrepostos.Add(a); break; }
                }
            }
            if (sobrepostos.Count == 0) return;

            sobrepostos.Sort((x, y) =>
                DistMmFolha(y.uTag, y.vTag, y.uConn, y.vConn)
                    .CompareTo(DistMmFolha(x.uTag, x.vTag, x.uConn, x.vConn)));

            int resolvidos = 0;
            var log = new List<string>();
            foreach (var entry in sobrepostos)
            {
                // Reusa o gerador de candidatos do deslocamento em cascata.
                var cands = GerarCandidatosRadiais(entry);

                double melhorU = entry.uTag, melhorV = entry.vTag;
                int melhorScore = int.MaxValue;
                bool achou = false;
                var idsSelf = new HashSet<long> { ElementIdCompat.ValorId(entry.el.Id) };

                int ScoreCompleto(double u, double v, bool batTag, bool foraVista)
                {
                    int s = 0;
                    s += PESO_CONFLITO_FISICO * CheckLista(u, v, entry.meiaU, entry.meiaV, _obstPhys, idsSelf);
                    s += PESO_CONFLITO_ANOTACAO * CheckLista(u, v, entry.meiaU, entry.meiaV, _obstAnnot, idsSelf);
                    double dmm = DistMmFolha(u, v, entry.uConn, entry.vConn);
                    foreach (var (minMm, pesoBanda) in TABELA_DISTANCIA)
                        if (dmm > minMm) s += pesoBanda;
                    if (batTag) s += 100000;
                    if (foraVista) s += PESO_FORA_VISTA;
                    return s;
                }

                bool resolvidoEmModo(bool ignoraWR)
                {
                    foreach (var (cu, cv) in cands)
                    {
                        bool ignoradoNoGrupo = ConflitaComAlgumaTag(cu, cv, entry.meiaU, entry.meiaV, tagsPos, idsSelf);
                        bool foraVista = ForaDaVista(cu, cv, entry.meiaU, entry.meiaV);
                        // 1a passagem: so candidatos sem tag sobreposta e dentro da vista.
                        if (!ignoraWR && ignoradoNoGrupo) continue;
                        if (!ignoraWR && foraVista) continue;
                        int s = ScoreCompleto(cu, cv, ignoradoNoGrupo, foraVista);
                        if (s < melhorScore) { melhorScore = s; melhorU = cu; melhorV = cv; achou = true; }
                    }
                    return achou;
                }

                bool ok = resolvidoEmModo(false);
                // 2a passagem: todos os candidatos, com penalidade por tag sobreposta e fora da vista.
                if (!ok) ok = resolvidoEmModo(true);

                if (ok)
                {
                    double distAntes = DistMmFolha(entry.uTag, entry.vTag, entry.uConn, entry.vConn);
                    double distDepois = DistMmFolha(melhorU, melhorV, entry.uConn, entry.vConn);
                    MoverTag(entry, melhorU, melhorV, tagsPos);
                    resolvidos++;
                    log.Add($"{NomeCurto(entry),-22} {distAntes,6:F1}mm -> {distDepois,6:F1}mm  (score={melhorScore})");
                }
            }
        }

        private (int inseridos, int falhas) InserirTags(List<AlvoEntry> entries)
        {
            int inseridos = 0, falhas = 0;
            // Leader minimo = 1/100 de milimetro de folha; evita leader degenerado.
            double MIN_ELBOW_FT = MmP(MIN_ELBOW_MM);

            _d216Ins.Clear();
            _d216Gravadas = -1;
            _d216Commit = "nao chegou ao commit";
            using (Transaction tx = new Transaction(_doc, "RaltaTix - Tags Eq. Hidraulico"))
            {
                tx.Start();
                try
                {
                    var inseridosMap = new Dictionary<long, (IndependentTag tag, double offU, double offV)>();
                    var cxPorId = new Dictionary<long, Artemis.BackEnd.Detalhamento.CaixaTextoTag>();
                    foreach (var entry in entries)
                    {
                        try
                        {
                            var symbol = GetSymForEl(entry.el);
                            if (symbol == null)
                            {
                                falhas++;
                                continue;
                            }

                            var refTag = new Reference(entry.el);
                            var connPt = entry.connPt;
                            var tagHeadPt = PtDeUv(entry.uTag, entry.vTag, connPt);

                            var tag = IndependentTag.Create(
                                _doc, symbol.Id, _view.Id, refTag,
                                false,
                                TagOrientation.Horizontal,
                                tagHeadPt);
                            tag.TagHeadPosition = tagHeadPt;
                            _doc.Regenerate();

                            double offU = 0, offV = 0;
                            var tagBb = tag.get_BoundingBox(_view);
                            if (tagBb != null)
                            {
                                var (tagU, tagV) = UvDePt(tag.TagHeadPosition);
                                var bbUv = BbParaUv(tagBb);
                                if (bbUv.HasValue)
                                {
                                    double tagCu = (bbUv.Value.uMin + bbUv.Value.uMax) / 2.0;
                                    double tagCv = (bbUv.Value.vMin + bbUv.Value.vMax) / 2.0;
                                    offU = tagCu - tagU;
                                    offV = tagCv - tagV;
                                }
                            }
                            inseridosMap[ElementIdCompat.ValorId(entry.el.Id)] = (tag, offU, offV);

                            // Caixa exata do texto do tag, medida logo após a inserção.
                            try
                            {
                                int _mIdx;
                                cxPorId[ElementIdCompat.ValorId(entry.el.Id)] =
                                    Artemis.BackEnd.Detalhamento.MedidorCaixaTexto.Medir(
                                        tag, _view, _right, _up, out _mIdx);
                            }
                            catch { }
                        }
                        catch
                        {
                            falhas++;
                        }
                    }

                    foreach (var entry in entries)
                    {
                        if (!inseridosMap.ContainsKey(ElementIdCompat.ValorId(entry.el.Id))) continue;
                        var (tag, offU, offV) = inseridosMap[ElementIdCompat.ValorId(entry.el.Id)];

                        try
                        {
                            tag.HasLeader = true;
                            tag.LeaderEndCondition = LeaderEndCondition.Free;

                            XYZ connPt = entry.connPt;
                            XYZ headPt = PtDeUv(entry.uTag, entry.vTag, connPt);

                            double candU = entry.uTag + offU;
                            double candV = entry.vTag + offV;
                            double dU = entry.uConn - candU;
                            double dV = entry.vConn - candV;

                            double elbowU, elbowV;
                            // Leader Free [connPt → elbow → tag], com o cotovelo ortogonal
                            // na direcao dominante.
                            if (Math.Abs(dU) >= Math.Abs(dV))
                            {
                                elbowU = entry.uConn;
                                elbowV = candV;
                                if (Math.Abs(elbowV - entry.vConn) < MIN_ELBOW_FT)
                                    elbowV = entry.vConn + (candV >= entry.vConn ? MIN_ELBOW_FT : -MIN_ELBOW_FT);
                            }
                            else
                            {
                                elbowU = candU;
                                elbowV = entry.vConn;
                                if (Math.Abs(elbowU - entry.uConn) < MIN_ELBOW_FT)
                                    elbowU = entry.uConn + (candU >= entry.uConn ? MIN_ELBOW_FT : -MIN_ELBOW_FT);
                            }
                            var refEl = new Reference(entry.el);
                            XYZ elbowPt = PtDeUv(elbowU, elbowV, connPt);
                            XYZ leaderPt = entry.connPt;
                            tag.SetLeaderEnd(refEl, leaderPt);
                            tag.SetLeaderElbow(refEl, elbowPt);
                            tag.TagHeadPosition = headPt;
                            inseridos++;
                            // D2.16: guarda o tag, a referencia e o alvo para a etapa das pontas.
                            Artemis.BackEnd.Detalhamento.CaixaTextoTag _cx;
                            cxPorId.TryGetValue(ElementIdCompat.ValorId(entry.el.Id), out _cx);
                            _d216Ins.Add((tag, refEl, entry.el, _cx));
                        }
                        catch
                        {
                            falhas++;
                        }
                    }
                    var status = tx.Commit();
                    _d216Commit = status.ToString();
                    if (status != TransactionStatus.Committed)
                    {
                        _d216Ins.Clear();
                        _d216Gravadas = 0;
                    }
                    else
                    {
                        _d216Gravadas = inseridos;
                    }
                }
                catch
                {
                    tx.RollBack();
                    _d216Ins.Clear();
                    _d216Commit = "excecao (RollBack)";
                    _d216Gravadas = 0;
                    throw;
                }
            }

            return (inseridos, falhas);
        }

        // ===================== D2.16 — PONTAS SEM A BOLINHA, EQUIPAMENTO =====================

        private void ProlongarPontasSemBolinhaEquip()
        {
            _d216Tel.Reset();
            var _cand = new List<Artemis.BackEnd.Detalhamento.TagEquipD216>(_d216Ins.Count);
            foreach (var _ci in _d216Ins)
            {
                _cand.Add(new Artemis.BackEnd.Detalhamento.TagEquipD216
                {
                    Tag = _ci.tag, Ref = _ci.refal, IdAlvo = ElementIdCompat.ValorId(_ci.alvo.Id), Cx = _ci.cx,
                    // Elemento que o tag de fato cobre.
                    Alvo = _ci.alvo,
                });
            }
            Artemis.BackEnd.Detalhamento.PontaSemBolinhaEquipD216.Prolongar(_doc, _cand,
                _d216Cache, _right, _up, MmP(1.0), _d216Tel, MedirEnvoltoriaD216, _d216Gravadas, _d216Commit);
        }

        private void MedirEnvoltoriaD216(Artemis.BackEnd.Detalhamento.TagEquipD216 t)
        {
            if (t == null || t.Alvo == null) return;
            var _bb = BbVisualParaUv(t.Alvo);
            if (!_bb.HasValue) return;
            t.TemEnvoltoria = true;
            t.EnvU0 = _bb.Value.uMin; t.EnvV0 = _bb.Value.vMin;
            t.EnvU1 = _bb.Value.uMax; t.EnvV1 = _bb.Value.vMax;
        }

        private readonly Dictionary<long, (bool ok, double u, double v)> _centroDeDens = new Dictionary<long, (bool, double, double)>();
        private readonly Dictionary<long, (double u, double v)> _tagSizes = new Dictionary<long, (double u, double v)>();
        private readonly Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.TelemetriaMedicao _telMedirC1 =
            new Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.TelemetriaMedicao();
        private List<ObstaculoRect> _obstPhys   = new List<ObstaculoRect>();
        private List<ObstaculoRect> _obstAnnot  = new List<ObstaculoRect>();
        private List<(XYZ pos, long owner)> _connCache = new List<(XYZ, long)>();

        // D2.16: tags inseridos, para a etapa das pontas.
        private readonly List<(IndependentTag tag, Reference refal, Element alvo,
            Artemis.BackEnd.Detalhamento.CaixaTextoTag cx)>
            _d216Ins = new List<(IndependentTag, Reference, Element, Artemis.BackEnd.Detalhamento.CaixaTextoTag)>();
        private readonly Artemis.BackEnd.Detalhamento.CachePontaPorTipo _d216Cache =
            new Artemis.BackEnd.Detalhamento.CachePontaPorTipo();
        private readonly Artemis.BackEnd.Detalhamento.TelemetriaPontaD210 _d216Tel =
            new Artemis.BackEnd.Detalhamento.TelemetriaPontaD210();
        private int _d216Gravadas = -1;
        private string _d216Commit = "InserirTags nao rodou";

        // O aviso (WPF) fica num metodo a parte: o motor roda sem carregar a tela quando nao avisa.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void _Alerta(string texto, string titulo)
        {
            Artemis.FrontEnd.Shared.DialogoAviso.Alerta(null, texto, titulo);
        }

        // Caixa orientada do tubo na vista (ObbDeTubo), como obstaculo fisico.
        private ObstaculoRect? ExtrairObbTubo(Element el)
        {
            var obb = Artemis.BackEnd.Detalhamento.ObbDeTubo.Extrair(el, _view);
            if (obb == null) return null;
            var (cU, cV, hLen, hWid, ang) = obb.Value;
            return ObstaculoRect.FromOBB(cU, cV, hLen, hWid, ang, ElementIdCompat.ValorId(el.Id));
        }

        /// <summary>Retângulo (alinhado ou orientado) no plano U/V da vista.</summary>
        private struct ObstaculoRect
        {
            public double cU, cV, hU, hV, cosA, sinA;
            public long id;

            public static ObstaculoRect FromAABB(double uMin, double vMin, double uMax, double vMax, long id) =>
                new ObstaculoRect { cU = (uMin+uMax)*0.5, cV = (vMin+vMax)*0.5,
                                    hU = (uMax-uMin)*0.5, hV = (vMax-vMin)*0.5,
                                    cosA = 1.0, sinA = 0.0, id = id };

            public static ObstaculoRect FromOBB(double cU, double cV, double hLen, double hWid, double angRad, long id) =>
                new ObstaculoRect { cU = cU, cV = cV, hU = hLen, hV = hWid,
                                    cosA = Math.Cos(angRad), sinA = Math.Sin(angRad), id = id };
        }

        private class AlvoEntry
        {
            public Element el;
            public XYZ centro, connPt;
            public double cx, cy;
            public double uEl, vEl, uConn, vConn, raioU, raioV;
            public double meiaU, meiaV;
            public double uTag, vTag;
            public int conflitos;
        }
        #endregion
    }
}
