using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using System.IO;

namespace DetalharEqMec
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class Detalhamento : IExternalCommand
    {
        // Estado da execução
        private Document _doc;
        private UIDocument _uidoc;
        private string _cfgFamiliaPeca;
        private string _tipoTagDefault;
        private string[] _skipKeywords;
        private List<Element> _elegiveisVista;
        private HashSet<long> _idsJaTagueadosVista;
        private int _densidadePoluicao = 50;

        // Critérios judiciosos: tag por condição configurada.
        private List<Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca> _condicoes;
        private Dictionary<string, FamilySymbol> _symPorCondicao;

        // ── Configurações ──
        static readonly string[] SKIP_KEYWORDS_DEFAULT = {
            "símbolo", "simbolo", "legenda", "tabela", "annot", "anot",
            "grua", "schedule",
        };

        // ── Estado da execução ──
        private View _view;
        private int _escala;
        private XYZ _right, _up;
        private System.Nullable<(double uMin, double vMin, double uMax, double vMax)> _viewUv;
        private System.Nullable<(double uMin, double vMin, double uMax, double vMax)> _viewUvModelo;

        // ── Configurações ──
        static readonly string[] FAMILIAS_TAG_FALLBACK = {
            "CJM_Equipamentos mecanicos_Etiqueta", "CJM_Equipamentos mecânicos_Etiqueta",
            "Tag_equipamentos mecanicos_ArtemisBIM - TDA_Bolinhas",
        };
        const string TIPO_TAG_PREFERIDO = "BeltanoBIM_Descrição";
        FamilySymbol _symTagAcc;

        // ── Parâmetros do projeto ──
        const string PARAM_ARTEMIS_1 = "Descricao 1 - Artemis";
        const string PARAM_ARTEMIS_2 = "Descricao 2 - Artemis";
        const string PARAM_ARTEMIS_3 = "Descricao 3 - Artemis";
        const string GUID_ARTEMIS_1 = "a1b2c3d4-e5f6-7890-abcd-ef1234567801";
        const string GUID_ARTEMIS_2 = "a1b2c3d4-e5f6-7890-abcd-ef1234567802";
        const string GUID_ARTEMIS_3 = "a1b2c3d4-e5f6-7890-abcd-ef1234567803";

        // ── Skip keywords prioritárias ──
        static readonly string[] PRIORITY_SKIP_KEYWORDS = {
            "descarga", "drenagem de pe", "de drenagem", "dále", "dagua", "dmax",
            "hidrômetro", "hidrometro", "agua fria", "água fria",
        };
        static readonly string[] PRIORITY_INCLUDE_KEYWORDS = {
            "forma r", "forma l", "sistema passivo", "calha",
            "grelha autoportante", "adaptador", "caixa de inspe",
            "caixa de gordura", "caixa de passagem", "caixa de infiltra",
            "fossa", "sumidouro", "sted", "bacia", "canaleta",
        };

        // ── Lista de densidade (cache para CentrosDensidade) ──
        List<Element> _listaDens;
        List<(long Id, double U, double V)> _centrosDens;
        readonly Dictionary<long, (bool ok, double u, double v)> _centroDeDens =
            new Dictionary<long, (bool, double, double)>();

        // ── Dimensões de tags ──
        readonly Dictionary<long, (double w, double h)> _tagSizes =
            new Dictionary<long, (double, double)>();
        // C.1: telemetria da medição do tamanho real da tag (diagnóstico, sem mudança de comportamento)
        readonly Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.TelemetriaMedicao _telMedirC1 =
            new Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.TelemetriaMedicao();
        const double TAG_LARGURA_MM_FALLBACK = 40.0;
        const double TAG_ALTURA_MM_FALLBACK = 18.0;
        double _fbW, _fbH, _maxW, _maxH, _tagLargG, _tagAlturaG;
        double _meiaUG, _meiaVG, _vStepG, _espacoG;

        const bool DEBUG_OBSTACULOS = false;

        // ── Obstáculos ──
        static readonly BuiltInCategory[] CATS_FISICO = {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows, BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_FabricationDuctwork,
        };
        static readonly BuiltInCategory[] CATS_ANOTACAO = {
            BuiltInCategory.OST_TextNotes,
            // PERMANENTE (D.B.4): cotas E tags são obstáculos de primeira classe.
            BuiltInCategory.OST_Dimensions, BuiltInCategory.OST_IOSDetailGroups,
            BuiltInCategory.OST_SpotElevations, BuiltInCategory.OST_SpotElevSymbol,
            BuiltInCategory.OST_SpotSlopes, BuiltInCategory.OST_SpotSlopeSymbol,
            BuiltInCategory.OST_TitleBlocks,
        };
        const double OFFSET_LATERAL_MM = 6.0;       // distância tag-elemento na vista (mm)
        const double MARGEM_CONFLITO_MM = 1.5;       // margem de colisão (mm)
        const int PENALIDADE_ANNOT = 10000;
        const int PESO_FORA_VISTA = 50000;
        const int MAX_ANEIS_RADIAL = 6;              // ★ RESPEITAR
        const double PASSO_ANEL_MM = 15.0;           // ★ RESPEITAR

        // ── Offsets calculados ──
        double _offset, _margem;

        // ── Constantes de posicionamento ──
        const int PESO_CONFLITO_ANOTACAO = 5000;
        const int PESO_CONFLITO_GRUPO = 3000;
        const int PESO_CONFLITO_TAG = 1000;
        const int PESO_PROXIMIDADE_TAG = 50;
        const int PESO_CONFLITO_FISICO = 10;
        static readonly (double mm, int peso)[] TABELA_DISTANCIA = {
            (20, 0), (30, 5), (40, 15), (50, 35), (100, 75), (500, 150),
        };
        const double TOL_GRUPO_MM_FOLHA = 120.0;     // ★ RESPEITAR
        const double V_STEP_GAP_MM = 2.0;
        const double FOLGA_CASCATA_MM = 0.5;
        const double FOLGA_ESCALONADO_MM = 0.5;
        const int MAX_PUSH_ITER = 200;
        const double MIN_ELBOW_MM = 0.01;            // mm — elbow mínimo (corrigido v13.9)
        const double DIST_RUIM_MM = 50.0;             // distância "ruim" para âncora
        const int FATOR_MAX_ITERACOES = 2;

        // ── DEBUG ──
        const bool MOSTRAR_RELATORIO_BUMP = false;
        const bool MOSTRAR_RELATORIO_LAYOUTS = true;
        const bool LAY_COLUNA = true, LAY_LINHA = true, LAY_SPLIT = true;
        const bool LAY_CASCATA = true, LAY_ESCALONADO = true;

        static void LogarSaidaSilenciosa(string motivo)
        {
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [05.7] " + motivo); }
            catch { }
        }

        // ══════════════════════════════════════════════════════════
        //  EXECUTE
        // ══════════════════════════════════════════════════════════
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            _uidoc = commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;

            // Lê preferências DO DISCO (não do cache da sessão)
            try { Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar(); } catch { }

            CarregarPreferencias();
            CriarParametrosArtemis();
            if (!CarregarFamiliasTag()) return Result.Cancelled;
            if (!VerificarVista()) return Result.Cancelled;

            // 1. Coletar alvos... por vista quando o lote manda (PRESET-FAM-003).
            var alvosVista = ColetarAlvos();

            if (alvosVista.Count == 0)
            {
                LogarSaidaSilenciosa("Nenhum eq. mecanico na vista.");
                return Result.Succeeded;
            }

            // 2.1 - Medir tamanho REAL de cada tipo de tag ANTES de posicionar
            CarregarDimensoesTags(alvosVista);

            // 3. Filtrar já tagueados
            var (paraTagear, tagsExistentes) = FiltrarJaTagueados(alvosVista);
            if (paraTagear.Count == 0) { LogarSaidaSilenciosa("Todos os eq. mecanico ja possuem tag."); return Result.Succeeded; }

            // 3.1. Filtro de densidade (Poluição): mantém só o necessário para atingir o nível de tags escolhido.
            paraTagear = FiltrarPorDensidade(paraTagear);
            if (paraTagear.Count == 0) { LogarSaidaSilenciosa("Nenhum eq. mecanico apos filtro de poluicao."); return Result.Succeeded; }

            // 4. Mapear obstáculos (cota D.B.4: inclui tags existentes como barreiras)
            MapearObstaculos(tagsExistentes);
            DesenharDebugObstaculos();

            // 4.1 - Construir cache de conectores para posição dinâmica
            ConstruirCacheConectores();

            // 5. Configurar offsets
            PrepararConfigsPosicionamento();

            // 5.1-6. Preparar entries (medição, conector ponderado, ordenação descendente)
            var entries = PrepararEntries(paraTagear);
            if (entries.Count == 0) return Result.Succeeded;
            entries.Sort((a, b) => b.vEl.CompareTo(a.vEl));

            // 7. Posicionamento
            var tagsPos = new List<(double u, double v, AlvoEntry e)>();
            PosicionarIndividual(entries, tagsPos);
            EmpilharConflitos(entries, tagsPos);

            // 8. Cascata
            DeslocamentoCascata(entries, tagsPos);

            // 8b - Última tentativa: empurrar tags ainda em sobreposição pra slot
            // fora dos elementos ao redor (truque visual — ignora distância da bolinha)
            ResolverSobreposicaoFinal(entries, tagsPos);

            // 9. Debug de tags posicionadas (cyan) — DEBUG: nunca religado
            DesenharDebugTagsPosicionadas(entries);

            // 10. Inserir tags
            InserirTags(entries);

            // 11. CAMADA 2 (ET.ELBOW-PONTA-SEM-BOLINHA, PROMPT-100): estica as pontas acima do
            // h_e do que ficaram sem bolinha no minuto acc. Não-fatal.
            try
            {
                ProlongarPontasSemBolinhaEquip();
            }
            catch (Exception d216Ex)
            {
                _d216Tel.AnotarErro(d216Ex);
            }

            try
            {
                Artemis.BackEnd.Detalhamento.BatchLog.Log(_d216Tel.Resumo("EQMEC", _d216Cache));
            }
            catch { }

            return Result.Succeeded;
        }

        // ══════════════════════════════════════════════════════════
        //  PREFERÊNCIAS
        // ══════════════════════════════════════════════════════════
        void CarregarPreferencias()
        {
            _cfgFamiliaPeca = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("selfam_equip_mec", "");
            if (string.IsNullOrWhiteSpace(_cfgFamiliaPeca)) _cfgFamiliaPeca = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("selfam_equipmec", "");
            _tipoTagDefault = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("seltipo_equip_mec", "");
            if (string.IsNullOrEmpty(_tipoTagDefault)) _tipoTagDefault = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("seltipo_equipmec", "");

            string skipCfg = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("equipmec_skip_keywords", "");
            if (!string.IsNullOrEmpty(skipCfg))
                _skipKeywords = skipCfg.Split(',').Select(k => k.Trim().ToLower()).Where(k => k.Length > 0).ToArray();
            else
                _skipKeywords = SKIP_KEYWORDS_DEFAULT;

            if (!int.TryParse(Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("poluicao_equipmec", "50"), out _densidadePoluicao)) _densidadePoluicao = 50;
            if (_densidadePoluicao < 0) _densidadePoluicao = 0;
            if (_densidadePoluicao > 100) _densidadePoluicao = 100;

            _condicoes = new List<Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca>();
            try
            {
                string pref = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");
                if (File.Exists(pref))
                {
                    foreach (string l in Artemis.FrontEnd.Shared.CfgTexto.LerLinhas(pref))
                    {
                        if (l.StartsWith("equipmec_condicao="))
                        {
                            var c = Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca.Desserializar(l.Substring("equipmec_condicao=".Length));
                            if (c != null && c.Regras.Count > 0 && !string.IsNullOrWhiteSpace(c.TagFamiliaNome)) _condicoes.Add(c);
                        }
                    }
                }
            }
            catch { _condicoes = new List<Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca>(); }
        }

        // ══════════════════════════════════════════════════════════
        //  VERIFICAÇÃO DE VISTA
        // ══════════════════════════════════════════════════════════
        bool VerificarVista()
        {
            View v = Artemis.BackEnd.Detalhamento.VistaDoLote.Resolver(_uidoc);
            if (v == null || v.IsTemplate)
            {
                Artemis.FrontEnd.Shared.DialogoAviso.Alerta(null, "Abra uma planta, corte, elevação ou vista 3D do projeto e tente de novo.", "Esta vista não pode ser detalhada");
                return false;
            }
            if (v is View3D v3d && !v3d.IsLocked)
            {
                Artemis.FrontEnd.Shared.DialogoAviso.Alerta(null, "Tags só podem ser colocadas em vista 3D com a orientação bloqueada. Bloqueie a vista e tente de novo.", "A vista 3D não está bloqueada");
                return false;
            }
            _view = v;
            _escala = v.Scale;
            _right = v.RightDirection;
            _up = v.UpDirection;
            CalcViewUv();
            return true;
        }

        void CalcViewUv()
        {
            (double uMin, double vMin, double uMax, double vMax)? plantUv = null, cropUv = null, modelUv = null;

            if (_view.CropBoxActive)
            {
                try
                {
                    var bb = _view.CropBox;
                    var crop = UvBoundsOfBb(bb, bb.Transform);
                    cropUv = crop;
                    // PROMPT-S014 C.2.2: bound visível = física + anotações de crop (proxy
                    // do BubbleEnd). Empilhamento oficial S015 #1, evento 1.
                    try
                    {
                        var csm = _view.GetCropRegionShapeManager();
                        if (csm != null)
                        {
                            double scl = _view.Scale > 0 ? _view.Scale : 1.0;
                            double top = csm.TopAnnotationCropOffset * scl;
                            double bot = csm.BottomAnnotationCropOffset * scl;
                            double lef = csm.LeftAnnotationCropOffset * scl;
                            double rig = csm.RightAnnotationCropOffset * scl;
                            crop = (crop.uMin - lef, crop.vMin - bot, crop.uMax + rig, crop.vMax + top);
                        }
                    }
                    catch { }
                    plantUv = crop;
                }
                catch { }
            }

            if (_view is View3D v3d && v3d.IsSectionBoxActive)
            {
                try
                {
                    var sb = v3d.GetSectionBox();
                    modelUv = UvBoundsOfBb(sb, sb.Transform);
                }
                catch { }
            }

            if (plantUv.HasValue && modelUv.HasValue)
            {
                // Interseção dos dois planos da vista (PROMPT-MULTIVISTA-001).
                var p = plantUv.Value;
                var m = modelUv.Value;
                double interMinU = Math.Max(p.uMin, m.uMin);
                double interMinV = Math.Max(p.vMin, m.vMin);
                double interMaxU = Math.Min(p.uMax, m.uMax);
                double interMaxV = Math.Min(p.vMax, m.vMax);
                if (interMinU < interMaxU && interMinV < interMaxV)
                    _viewUv = (interMinU, interMinV, interMaxU, interMaxV);
                else
                    _viewUv = modelUv;
            }
            else
            {
                _viewUv = plantUv ?? modelUv;
            }

            if (cropUv.HasValue && modelUv.HasValue)
            {
                var p = cropUv.Value;
                var m = modelUv.Value;
                double interMinU = Math.Max(p.uMin, m.uMin);
                double interMinV = Math.Max(p.vMin, m.vMin);
                double interMaxU = Math.Min(p.uMax, m.uMax);
                double interMaxV = Math.Min(p.vMax, m.vMax);
                if (interMinU < interMaxU && interMinV < interMaxV)
                    _viewUvModelo = (interMinU, interMinV, interMaxU, interMaxV);
                else
                    _viewUvModelo = modelUv;
            }
            else
            {
                _viewUvModelo = cropUv ?? modelUv;
            }
        }

        /// <summary>Retorna true se o ponto está FORA da área da vista (P3-03).</summary>
        bool ForaDaVista(double uC, double vC, double mu, double mv)
        {
            if (!_viewUv.HasValue) return false;
            var vu = _viewUv.Value;
            return uC - mu < vu.uMin || uC + mu > vu.uMax
                || vC - mv < vu.vMin || vC + mv > vu.vMax;
        }

        /// <summary>Projeta apenas U e V ignorando Z (tag é 2D por design).</summary>
        (double U, double V) UvDePt(XYZ pt)
        {
            double dR = pt.X * _right.X + pt.Y * _right.Y + pt.Z * _right.Z;
            double dU = pt.X * _up.X + pt.Y * _up.Y + pt.Z * _up.Z;
            return (dR, dU);
        }

        // ★ P3-01 CORRIGIDO (v13.8): descarta Z, projeta U e V apenas
        /// <summary>
        /// Converte (U,V) da vista em XYZ 3D.
        /// O eixo NORMAL (depth) é preservado do ponto de referência —
        /// tags ficam no plano exato do elemento ancorado.
        /// </summary>
        XYZ PtDeUv(double uAlvo, double vAlvo, XYZ refPt)
        {
            var (dR, dU) = UvDePt(refPt);
            double deltaU = uAlvo - dR;
            double deltaV = vAlvo - dU;
            return new XYZ(
                refPt.X + _right.X * deltaU + _up.X * deltaV,
                refPt.Y + _right.Y * deltaU + _up.Y * deltaV,
                refPt.Z + _right.Z * deltaU + _up.Z * deltaV
            );
        }


        // ★ P2-01 v13.9.4: converte BB 3D → (uMin,vMin,uMax,vMax) ignorando Z
        //   AABB simples calculado direto dos 8 cantos transformados
        /// <summary>Converte BB 3D em bounds projetados na vista (U,V), ignorando eixo normal.
        /// Usado para medir dimensões reais da tag renderizada.</summary>
        (double uMin, double vMin, double uMax, double vMax)? BbParaUv(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            var corners = new[]
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z),
            };
            double mnU = double.MaxValue, mnV = double.MaxValue;
            double mxU = double.MinValue, mxV = double.MinValue;
            foreach (var p in corners)
            {
                var (u, v) = UvDePt(p);
                if (u < mnU) mnU = u;
                if (u > mxU) mxU = u;
                if (v < mnV) mnV = v;
                if (v > mxV) mxV = v;
            }
            return (mnU, mnV, mxU, mxV);
        }


        /// <summary>Retorna bounds (uMin,vMin,uMax,vMax) transformando o bbox dado
        /// pelo transform fornecido. Usado pra CropBox e SectionBox (que estão em
        /// coordenadas de modelo e precisam ser transformados pra UV da vista).</summary>
        (double uMin, double vMin, double uMax, double vMax) UvBoundsOfBb(
            BoundingBoxXYZ bbx, Transform xform)
        {
            double mnU = double.MaxValue, mnV = double.MaxValue;
            double mxU = double.MinValue, mxV = double.MinValue;
            var corners = new[]
            {
                new XYZ(bbx.Min.X, bbx.Min.Y, bbx.Min.Z),
                new XYZ(bbx.Max.X, bbx.Min.Y, bbx.Min.Z),
                new XYZ(bbx.Min.X, bbx.Max.Y, bbx.Min.Z),
                new XYZ(bbx.Max.X, bbx.Max.Y, bbx.Min.Z),
                new XYZ(bbx.Min.X, bbx.Min.Y, bbx.Max.Z),
                new XYZ(bbx.Max.X, bbx.Min.Y, bbx.Max.Z),
                new XYZ(bbx.Min.X, bbx.Max.Y, bbx.Max.Z),
                new XYZ(bbx.Max.X, bbx.Max.Y, bbx.Max.Z),
            };
            foreach (var c in corners)
            {
                var pw = xform != null ? xform.OfPoint(c) : c;
                var (uC, vC) = UvDePt(pw);
                if (uC < mnU) mnU = uC;
                if (uC > mxU) mxU = uC;
                if (vC < mnV) mnV = vC;
                if (vC > mxV) mxV = vC;
            }
            return (mnU, mnV, mxU, mxV);
        }

        /// <summary>Mantém (u,v) como recebido — a correção anti-vazamento está desligada.</summary>
        (double u, double v) ClampUv(double u, double v, double mu, double mv)
        {
            // PERMANENTE (D.B.1 — invasividade máxima): ZERAR a correção anti-vazamento.
            // Motivo: empurrar a tag para dentro da área visível quebra a regra aprovada
            // "tag sempre para fora da bubble" (testes de 20/07/2026: tags colavam na
            // bolinha, vazando por cima da anotação de referência). Fora da bubble +
            // fora dos obstáculos + pior caso = elemento inteiro excedendo a CropBox
            // (bounds calculados com elemento INTEIRO). Ficha G.B.2 da Etapa Detalhar.
            return (u, v);
        }

        // ══════════════════════════════════════════════════════════
        //  UTILITÁRIOS DE CONVERSÃO
        // ══════════════════════════════════════════════════════════
        static double M2Ft(double mm) { return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters); }
        static double Ft2Mm(double ft) { return UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters); }
        double MmP(double mmFolha) { return M2Ft(mmFolha * _escala); }

        // ══════════════════════════════════════════════════════════
        //  CARREGAR TAGs
        // ══════════════════════════════════════════════════════════
        bool CarregarFamiliasTag()
        {
            var allFamilies = new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>().ToList();
            // Ids das categorias de tag aceitas
            var genTagCatIds = new HashSet<long> { -2005009L, -2005022L };
            var familyTagsByName = new Dictionary<string, Family>(StringComparer.OrdinalIgnoreCase);
            foreach (Family fam in allFamilies)
            {
                try
                {
                    if (genTagCatIds.Contains(ElementIdCompat.ValorId(fam.FamilyCategoryId))) familyTagsByName[fam.Name] = fam;
                }
                catch { }
            }
            if (familyTagsByName.Count == 0) { Artemis.FrontEnd.Shared.DialogoAviso.Alerta(null, "Carregue no projeto uma família de tag de equipamento mecânico e tente de novo.", "Nenhuma família de tag de equipamento mecânico"); return false; }

            // D.E.8: ausência do escolhido é reportada, nunca substituída em silêncio.
            if (!Artemis.BackEnd.Detalhamento.EscolhaConfigurada.SubstituicaoEhLegitima(_cfgFamiliaPeca) &&
                !familyTagsByName.ContainsKey(_cfgFamiliaPeca))
            {
                Artemis.BackEnd.Detalhamento.EscolhaConfigurada.LogarAusencia(
                    _cfgFamiliaPeca, "família de tag de equipamento mecânico", "neste projeto");
                Artemis.FrontEnd.Shared.DialogoAviso.Alerta(null,
                    Artemis.BackEnd.Detalhamento.EscolhaConfigurada.MensagemAusente(
                        _cfgFamiliaPeca, "família de tag de equipamento mecânico", "neste projeto"),
                    "Família de tag de equipamento mecânico não encontrada");
                return false;
            }
            var nomesFamilias = new List<string>();
            if (!string.IsNullOrEmpty(_cfgFamiliaPeca)) nomesFamilias.Add(_cfgFamiliaPeca);
            nomesFamilias.AddRange(FAMILIAS_TAG_FALLBACK);

            Family familyAcc = null;
            var typesPreferidos = new List<string>();
            if (!string.IsNullOrEmpty(_tipoTagDefault)) typesPreferidos.Add(_tipoTagDefault);
            typesPreferidos.Add(TIPO_TAG_PREFERIDO);

            foreach (string fnm in nomesFamilias)
            {
                if (familyTagsByName.TryGetValue(fnm, out Family fam))
                {
                    if (familyAcc == null) familyAcc = fam;
                    foreach (string tipo in typesPreferidos)
                    {
                        foreach (ElementId sid in fam.GetFamilySymbolIds())
                        {
                            var sym = _doc.GetElement(sid) as FamilySymbol;
                            string symName = sym?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "";
                            if (symName == tipo) { _symTagAcc = sym; break; }
                        }
                        if (_symTagAcc != null) break;
                    }
                    if (_symTagAcc != null) break;
                }
            }

            if (_symTagAcc == null && (string.IsNullOrEmpty(_cfgFamiliaPeca) || !familyTagsByName.ContainsKey(_cfgFamiliaPeca)))
            {
                foreach (Family fam in familyTagsByName.Values)
                {
                    foreach (string tipo in typesPreferidos)
                    {
                        foreach (ElementId sid in fam.GetFamilySymbolIds())
                        {
                            var sym = _doc.GetElement(sid) as FamilySymbol;
                            string symName = sym?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "";
                            if (symName == tipo)
                            {
                                _symTagAcc = sym;
                                if (familyAcc == null) familyAcc = fam;
                                break;
                            }
                        }
                        if (_symTagAcc != null) break;
                    }
                    if (_symTagAcc != null) break;
                }
            }

            if (_symTagAcc == null && familyAcc == null) familyAcc = familyTagsByName.Values.First();
            if (_symTagAcc == null && familyAcc != null)
                _symTagAcc = _doc.GetElement(familyAcc.GetFamilySymbolIds().First()) as FamilySymbol;

            // Sem escolha configurada: registra a família adotada (ord. 14.07.2026 h).
            if (Artemis.BackEnd.Detalhamento.EscolhaConfigurada.SubstituicaoEhLegitima(_cfgFamiliaPeca))
            {
                string nomeAdotado = null;
                try
                {
                    nomeAdotado = _symTagAcc != null
                        ? _symTagAcc.Family.Name
                        : familyAcc != null ? familyAcc.Name : null;
                }
                catch { }
                Artemis.BackEnd.Detalhamento.EscolhaConfigurada.LogarAdocaoSemConfiguracao(
                    "família de tag de equipamento mecânico", nomeAdotado);
            }

            if (_symTagAcc == null) { Artemis.FrontEnd.Shared.DialogoAviso.Alerta(null, "A família de tag de equipamento mecânico não tem um tipo que possa ser usado. Confira a família em Preferências e tente de novo.", "Nenhum tipo de tag disponível"); return false; }

            using (Transaction tAct = new Transaction(_doc, "Ativar tag acc"))
            {
                tAct.Start();
                if (!_symTagAcc.IsActive) _symTagAcc.Activate();
                tAct.Commit();
            }

            // Critérios judiciosos: resolve o FamilySymbol de tag de cada condição (cache).
            _symPorCondicao = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
            if (_condicoes != null && _condicoes.Count > 0)
            {
                var paraAtivar = new List<FamilySymbol>();
                foreach (var cnd in _condicoes)
                {
                    if (string.IsNullOrWhiteSpace(cnd.TagFamiliaNome)) continue;
                    string ck = cnd.TagFamiliaNome + "|" + cnd.TagTipoNome;
                    if (_symPorCondicao.ContainsKey(ck)) continue;
                    if (!familyTagsByName.TryGetValue(cnd.TagFamiliaNome, out Family cfam)) continue;
                    FamilySymbol csym = null;
                    if (!string.IsNullOrWhiteSpace(cnd.TagTipoNome))
                        foreach (ElementId sid in cfam.GetFamilySymbolIds())
                        {
                            var sym = _doc.GetElement(sid) as FamilySymbol;
                            if (sym != null && sym.Name == cnd.TagTipoNome) { csym = sym; break; }
                        }
                    if (csym == null)
                        foreach (ElementId sid in cfam.GetFamilySymbolIds())
                        {
                            var sym = _doc.GetElement(sid) as FamilySymbol;
                            if (sym == null) continue;
                            string nome = sym.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "";
                            if (nome == TIPO_TAG_PREFERIDO) { csym = sym; break; }
                            if (csym == null) csym = sym;
                        }
                    if (csym != null)
                    {
                        _symPorCondicao[ck] = csym;
                        if (!csym.IsActive) paraAtivar.Add(csym);
                    }
                }
                if (paraAtivar.Count > 0)
                    using (var tCnd = new Transaction(_doc, "Ativar tags de criterios"))
                    {
                        tCnd.Start();
                        foreach (var sym in paraAtivar) { try { if (!sym.IsActive) sym.Activate(); } catch { } }
                        tCnd.Commit();
                    }
            }
            return true;
        }

        FamilySymbol GetSymForEl(Element el)
        {
            try
            {
                if (_condicoes != null && _condicoes.Count > 0 && el != null && el.Category != null
                    && ElementIdCompat.ValorId(el.Category.Id) == (long)BuiltInCategory.OST_MechanicalEquipment)
                {
                    var c = DetalharPecasHidrossanitarias.AvaliadorCondicoesPeca.PrimeiraQueCasa(el, _condicoes);
                    if (c != null && _symPorCondicao != null
                        && _symPorCondicao.TryGetValue(c.TagFamiliaNome + "|" + c.TagTipoNome, out FamilySymbol s)
                        && s != null) return s;
                }
            }
            catch { }
            return _symTagAcc;
        }



        // ══════════════════════════════════════════════════════════
        //  PARÂMETROS ARTEMIS
        // ══════════════════════════════════════════════════════════
        void CriarParametrosArtemis()
        {
            var all = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                .WhereElementIsNotElementType()
                .Cast<Element>().ToList();

            var elements = all;
            if (elements.Count == 0) return;

            var first = elements[0];
            var param1exists = first.LookupParameter(PARAM_ARTEMIS_1) != null;

            if (!param1exists) CriarSharedParams(all);

            using (Transaction tPop = new Transaction(_doc, "RaltaTix - Popular Params"))
            {
                tPop.Start();
                foreach (Element fInst in elements)
                {
                    try
                    {
                        ElementType ftype = _doc.GetElement(fInst.GetTypeId()) as ElementType;
                        if (ftype == null) continue;
                        string fname = GetFamilyName(fInst).ToLower();
                        if (DeveSkipFname(fname)) continue;

                        var (d1, d2, d3) = ExtrairDescricoes(fInst, ftype);
                        // 3.0 — captura o valor anterior de D2 ANTES de sobrescrever; serve para
                        // reconhecer, nos Comentários, a chave que este algoritmo gravou antes.
                        string d2Anterior = null;
                        try
                        {
                            var d2Live = fInst.LookupParameter(PARAM_ARTEMIS_2);
                            if (d2Live != null && d2Live.StorageType == StorageType.String) d2Anterior = d2Live.AsString();
                        }
                        catch { }
                        foreach (var (pn, pv) in new[] { (PARAM_ARTEMIS_1, d1), (PARAM_ARTEMIS_2, d2), (PARAM_ARTEMIS_3, d3) })
                        {
                            var p = fInst.LookupParameter(pn);
                            if (p != null && !p.IsReadOnly && Artemis.Shared.GrupoDoRevit.PodeGravar(p)) p.Set(pv);
                        }
                        // 5.1 (D.B.3): preenche Comentários (BuiltIn ALL_MODEL_INSTANCE_COMMENTS)
                        // com a chave de referência = D2 — fecha o elo que faltava para o
                        // algoritmo de Linhas achar a chave (era linha 5.pendente do A.12).
                        // 3.0: sobrescrita evidente confirmada 16/07 — o valor
                        // anterior segue no log (Política de escrita).
                        try { Artemis.Shared.PoliticaEscrita.Aplicar(fInst.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS), d2, (string s) => !string.IsNullOrWhiteSpace(d2Anterior) && string.Equals(s, d2Anterior.Trim(), StringComparison.Ordinal), "Detalhar Eq. Mecânico"); } catch { }
                    }
                    catch { }
                }
                tPop.Commit();
            }
        }


        void CriarSharedParams(IEnumerable<Element> elements)
        {
            var app = _doc.Application;
            string tmpPath = Path.Combine(Path.GetTempPath(), "Artemis_SharedParams.txt");
            var lines = new List<string>
            {
                "# This is a Revit shared parameter file.", "# Do not edit manually.",
                "*META\tVERSION\tMINVERSION", "META\t2\t1", "*GROUP\tID\tNAME", "GROUP\t1\tArtemis",
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE",
                $"PARAM\t{GUID_ARTEMIS_1}\t{PARAM_ARTEMIS_1}\tTEXT\t\t1\t1\t{PARAM_ARTEMIS_1}\t1",
                $"PARAM\t{GUID_ARTEMIS_2}\t{PARAM_ARTEMIS_2}\tTEXT\t\t1\t1\t{PARAM_ARTEMIS_2}\t1",
                $"PARAM\t{GUID_ARTEMIS_3}\t{PARAM_ARTEMIS_3}\tTEXT\t\t1\t1\t{PARAM_ARTEMIS_3}\t1",
            };
            File.WriteAllText(tmpPath, string.Join("\n", lines));
            string prev = app.SharedParametersFilename;
            app.SharedParametersFilename = tmpPath;
            try
            {
                DefinitionFile defFile = app.OpenSharedParameterFile();
                if (defFile == null) return;
                DefinitionGroup group = null;
                foreach (DefinitionGroup g in defFile.Groups)
                    if (g.Name == "Artemis") { group = g; break; }
                if (group == null) return;

                CategorySet cats = new CategorySet();
                cats.Insert(_doc.Settings.Categories.get_Item(BuiltInCategory.OST_MechanicalEquipment));
                InstanceBinding binding = _doc.Application.Create.NewInstanceBinding(cats);
                BindingMap bMap = _doc.ParameterBindings;

                using (Transaction tBind = new Transaction(_doc, "RaltaTix - Criar Params"))
                {
                    tBind.Start();
                    foreach (Definition def in group.Definitions)
                    {
                        if (bMap.get_Item(def) != null) bMap.ReInsert(def, binding, GroupTypeId.Data);
                        else bMap.Insert(def, binding, GroupTypeId.Data);
                    }
                    tBind.Commit();
                }
            }
            finally
            {
                try { app.SharedParametersFilename = prev ?? ""; } catch { }
                try { File.Delete(tmpPath); } catch { }
            }
        }

        (string d1, string d2, string d3) ExtrairDescricoes(Element fInst, ElementType ftype)
        {
            string famName = "";
            try { famName = (ftype as FamilySymbol)?.FamilyName ?? ""; } catch { }
            string typeName = "";
            try { typeName = ftype.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? ""; } catch { }

            string fam = famName.ToLower();
            string tp = typeName.ToLower();
            string d1 = "", d2 = "", d3 = "";

            bool isIsCaixa = fam.Contains("gordura");
            bool isIsInspecao = fam.Contains("inspe") && !isIsCaixa;
            bool isIsPassagem = fam.Contains("passagem") && !isIsCaixa;
            bool isIsInfiltracao = fam.Contains("infiltr") && !isIsCaixa;

            if (isIsCaixa || isIsInspecao || isIsPassagem || isIsInfiltracao)
            {
                if (isIsCaixa) d1 = "Caixa de Gordura (CGE)";
                else if (isIsInspecao) d1 = "Caixa de Inspeção";
                else if (isIsPassagem) d1 = "Cx. Passagem Pluvial";
                else d1 = "Caixa de Infiltração";

                double? largM = PDouble(fInst, "BeltanoBIM: Largura");
                double? compM = PDouble(fInst, "BeltanoBIM: Comprimento");
                if (largM.HasValue && compM.HasValue)
                    d2 = $"{(int)Math.Round(largM.Value * 30.48)} x {(int)Math.Round(compM.Value * 30.48)} (cm)";
                else
                {
                    var nums = ParseNumsMarca(PStr(fInst, "Marca"));
                    if (nums.Count >= 2) d2 = $"{nums[0]} x {nums[1]} (cm)";
                }

                double? profM = PDouble(fInst, "BeltanoBIM: Profundidade");
                double profMm = profM.HasValue ? profM.Value * 304.8 : 0;
                if (profMm == 0)
                {
                    var nums = ParseNumsMarca(PStr(fInst, "Marca"));
                    if (nums.Count >= 3) profMm = nums[2] * 10;
                }
                if (profMm > 0)
                {
                    d3 = FmtProf(profMm);
                    if (isIsCaixa)
                    {
                        double? vu = PDouble(fInst, "BeltanoBIM: Volume útil");
                        if (vu.HasValue) d3 += " | " + FmtVolUtil(vu.Value);
                    }
                }
                return (d1, d2, d3);
            }

            if (fam.Contains("canaleta"))
            {
                d1 = "Canaleta";
                if (tp.Contains("cascalho") || tp.Contains("pedra")) d2 = "Preenchida c/ Cascalho";
                else if (tp.Contains("grelha") || tp.Contains("linear")) d2 = "c/ Ralo Linear";
                else d2 = typeName.Length > 25 ? typeName.Substring(0, 25) : typeName;
                return (d1, d2, d3);
            }

            if (fam.Contains("calha"))
            {
                d1 = "Calha Ret. Aço Galvanizado";
                return (d1, d2, d3);
            }

            string usiglas = PStr(ftype, "UnMEP: Siglas");
            if (!string.IsNullOrEmpty(usiglas) || fam.Contains("unmep"))
            {
                d1 = PStr(ftype, "UnMEP: Descrição do Material");
                if (string.IsNullOrEmpty(d1)) d1 = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(d1)) d1 = famName;
                string diam = PStr(ftype, "UnMEP: Diâmetro em Polegadas da Família");
                if (!string.IsNullOrEmpty(usiglas) && !string.IsNullOrEmpty(diam)) d2 = usiglas + " - " + diam;
                else d2 = !string.IsNullOrEmpty(usiglas) ? usiglas : diam;
                return (d1, d2, d3);
            }

            if (fam.Contains("sifonada"))
            {
                string sFull = PStr(ftype, "Tigre: Descrição");
                if (string.IsNullOrEmpty(sFull)) sFull = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(sFull)) sFull = famName;
                sFull = sFull.Replace("Corpo ", "").Trim();
                d1 = sFull.Length <= 30 ? sFull : "Caixa Sifonada Girafácil";
                d2 = typeName.Replace("Corpo - ", "").Trim();
                return (d1, d2, d3);
            }

            if (fam.Contains("bacia"))
            {
                d1 = "Bacia Sanitária";
                d2 = PStr(fInst, "Marca");
                if (string.IsNullOrEmpty(d2)) d2 = PStr(ftype, "Descrição");
                return (d1, d2, d3);
            }

            if (fam.Contains("sted") || (fam.Contains("tanque") && fam.Contains("éptico")))
            {
                if (fam.Contains("sumidouro"))
                {
                    d1 = "Sumidouro";
                    d2 = PStr(ftype, "Descrição").ToLower().Contains("prism") ? "Prismático Quadrado" : typeName;
                }
                else
                {
                    d1 = "Tanque Séptico + Filtro";
                    d2 = "Anaeróbio Prismático";
                }
                return (d1, d2, d3);
            }

            if (fam.Contains("tanque") || fam.Contains("cisterna"))
            {
                string tdesc = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(tdesc)) tdesc = famName;
                int ci = tdesc.IndexOf(',');
                d1 = ci > 0 ? tdesc.Substring(0, ci).Trim() : tdesc;
                if (d1.Length > 28) d1 = d1.ToLower().Contains("cisterna") ? "Cisterna Fortlev" : "Tanque Fortplus";
                d2 = PStr(fInst, "Marca");
                if (string.IsNullOrEmpty(d2)) d2 = typeName;
                return (d1, d2, d3);
            }

            string desc = PStr(ftype, "Descrição");
            if (string.IsNullOrEmpty(desc)) desc = PStr(ftype, "UnMEP: Descrição do Material");
            if (string.IsNullOrEmpty(desc)) desc = famName;
            foreach (string sep in new[] { ", Esgoto - TIGRE", " - TIGRE", ", Esgoto" })
            {
                int i = desc.IndexOf(sep, StringComparison.OrdinalIgnoreCase);
                if (i >= 0) { desc = desc.Substring(0, i).Trim(); break; }
            }
            d1 = desc.Length > 30 ? desc.Substring(0, 30) : desc;
            d2 = !string.IsNullOrEmpty(typeName) && typeName != d1 ? (typeName.Length > 25 ? typeName.Substring(0, 25) : typeName) : "";
            return (d1, d2, d3);
        }

        string PStr(Element el, string pname)
        {
            try
            {
                var p = el.LookupParameter(pname);
                if (p != null && p.StorageType == StorageType.String) return p.AsString()?.Trim() ?? "";
            }
            catch { }
            return "";
        }
        double? PDouble(Element el, string pname)
        {
            try
            {
                var p = el.LookupParameter(pname);
                if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            }
            catch { }
            return null;
        }
        static string FmtProf(double mmVal) { return "Prof.: " + (mmVal / 1000.0).ToString("F2").Replace('.', ',') + "m"; }
        static string FmtVolUtil(double ft3Val) { return $"Vol. útil: {(int)Math.Round(ft3Val * 28.3168)}" + "L"; }
        static List<int> ParseNumsMarca(string marca)
        {
            return System.Text.RegularExpressions.Regex.Matches(marca ?? "", @"\d+")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => int.Parse(m.Value)).ToList();
        }
        string GetFamilyName(Element el)
        {
            try { return (_doc.GetElement(el.GetTypeId()) as ElementType)?.FamilyName ?? ""; }
            catch { return ""; }
        }

        bool DeveSkipFname(string fnameLower)
        {
            if (PRIORITY_SKIP_KEYWORDS.Any(kw => fnameLower.Contains(kw))) return true;
            if (PRIORITY_INCLUDE_KEYWORDS.Any(kw => fnameLower.Contains(kw))) return false;
            return _skipKeywords.Any(kw => fnameLower.Contains(kw));
        }

        bool AlvoDeveSkip(Element el)
        {
            try
            {
                string fname = GetFamilyName(el).ToLower();
                return DeveSkipFname(fname);
            }
            catch { return false; }
        }

        // CatId do elemento (compatível entre versões do Revit)
        int CatIdEl(Element el)
        {
            try { return (int)ElementIdCompat.ValorId(el.Category.Id); }
            catch { return -1; }
        }

        // ══════════════════════════════════════════════════════════
        //  COLETAR ALVOS
        // ══════════════════════════════════════════════════════════
        List<Element> ColetarAlvos()
        {
            // OfCategory ignora parâmetros de instância — coleciona TODOS os equipamentos mecânicos da vista.
            return new FilteredElementCollector(_doc, _view.Id)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                .WhereElementIsNotElementType()
                .Cast<Element>()
                .ToList();
        }

        // ══════════════════════════════════════════════════════════
        //  FILTRAR JÁ TAGUEADOS
        // ══════════════════════════════════════════════════════════
        (List<Element> paraTagear, List<IndependentTag> tagsExistentes) FiltrarJaTagueados(List<Element> alvosVista)
        {
            var todasTags = Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view).ToList(); // D.B.4 (P1 ressalva): inclui ocultos do minuto anterior
            var catIdsP1 = new HashSet<long> { (long)BuiltInCategory.OST_MechanicalEquipment };
            var idsPorTag = new List<List<long>>(todasTags.Count);
            int pecaTags = 0;
            foreach (var t in todasTags)
            {
                try
                {
                    var ids = new List<long>();
                    bool temPeca = false;
                    foreach (var taggedId in t.GetTaggedLocalElementIds())
                    {
                        ids.Add(ElementIdCompat.ValorId(taggedId));
                        if (!temPeca)
                        {
                            var taggedEl = _doc.GetElement(taggedId);
                            if (taggedEl?.Category != null && catIdsP1.Contains(ElementIdCompat.ValorId(taggedEl.Category.Id))) temPeca = true;
                        }
                    }
                    idsPorTag.Add(ids);
                    if (temPeca) pecaTags++;
                }
                catch { }
            }
            var idsJaTagueados = Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.IdsJaTagueados(idsPorTag); // D.E.4: CONJUNTO, nunca substituição (ordem 14.07.2026 u)
            try
            {
                int pulados = Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.ContarPulados(alvosVista.Select(a => ElementIdCompat.ValorId(a.Id)), idsJaTagueados); // D.E.5 (ord. 14.07.2026 v)
                Artemis.BackEnd.Detalhamento.BatchLog.Log(Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.LinhaD008("05.7 eq. mecanico", todasTags.Count, pecaTags, alvosVista.Count, pulados));
            }
            catch { }
            _idsJaTagueadosVista = idsJaTagueados;
            _elegiveisVista = alvosVista.Where(f => !AlvoDeveSkip(f) && GetSymForEl(f) != null).ToList();
            var paraTagear = _elegiveisVista.Where(f => !idsJaTagueados.Contains(ElementIdCompat.ValorId(f.Id))).ToList();

            return (paraTagear, todasTags);
        }

        List<Element> FiltrarPorDensidade(List<Element> paraTagear)
        {
            var baseLista = _elegiveisVista ?? paraTagear;

            var jaTagueados = _idsJaTagueadosVista ?? new HashSet<long>();
            var semTag = new HashSet<long>(paraTagear.Select(el => ElementIdCompat.ValorId(el.Id)));

            var tiposNaVista = new List<IGrouping<string, Element>>();
            foreach (var group in baseLista.GroupBy(el =>
            {
                var t = _doc.GetElement(el.GetTypeId());
                return t != null ? t.Name : "?";
            }))
                tiposNaVista.Add(group);

            var resultado = new List<Element>();
            int somaTodos = 0, somaJa = 0, cotaTotal = 0, totalParaTagear = 0;

            foreach (var grupoTipo in tiposNaVista)
            {
                var grupoTodos = grupoTipo.ToList();
                int contaTodos = grupoTodos.Count;
                int contaJa = grupoTodos.Count(el => jaTagueados.Contains(ElementIdCompat.ValorId(el.Id)));
                var grupoParaTagear = grupoTodos.Where(el => semTag.Contains(ElementIdCompat.ValorId(el.Id))).ToList();

                int cota = Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.FaltamPorDensidade(contaTodos, contaJa, _densidadePoluicao);
                somaTodos += contaTodos;
                somaJa += contaJa;
                cotaTotal += Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.CotaPorDensidade(contaTodos, _densidadePoluicao);
                totalParaTagear += grupoParaTagear.Count;

                if (cota <= 0) continue;
                if (grupoParaTagear.Count == 0) continue;

                if (cota >= grupoParaTagear.Count)
                {
                    resultado.AddRange(grupoParaTagear);
                }
                else
                {
                    var sorted = grupoParaTagear
                        .Select(el => new { El = el, Score = CalcularCriticidadeRapida(el, CentrosDensidade(paraTagear)) })
                        .OrderBy(x => x.Score)
                        .ToList();
                    resultado.AddRange(sorted.Take(cota).Select(x => x.El));
                }
            }

            if (_densidadePoluicao >= 100)
                resultado = paraTagear;

            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.LinhaDensidade("05.7 eq. mecanico", _densidadePoluicao, tiposNaVista.Count, somaTodos, somaJa, cotaTotal, totalParaTagear, resultado.Count)); } catch { }
            return resultado;
        }

        List<(long Id, double U, double V)> CentrosDensidade(List<Element> lista)
        {
            if (!ReferenceEquals(_listaDens, lista) || _centrosDens == null)
            {
                _listaDens = lista;
                _centroDeDens.Clear();
                var centros = new List<(long Id, double U, double V)>(lista?.Count ?? 0);
                if (lista != null)
                {
                    foreach (var e in lista)
                    {
                        if (e == null) continue;
                        XYZ center = null;
                        try { center = ObterCentro(e); } catch { center = null; }
                        if (center == null) continue;
                        var (uA, vA) = UvDePt(center);
                        long idVal = 0;
                        try { idVal = ElementIdCompat.ValorId(e.Id); } catch { }
                        centros.Add((idVal, uA, vA));
                    }
                }
                _centrosDens = centros;
            }
            return _centrosDens;
        }

        double CalcularCriticidadeRapida(Element el, List<(long Id, double U, double V)> outros)
        {
            long elId = 0;
            try { elId = ElementIdCompat.ValorId(el.Id); } catch { }
            if (!_centroDeDens.TryGetValue(elId, out var cached))
            {
                XYZ centroEl = null;
                try { centroEl = ObterCentro(el); } catch { centroEl = null; }
                cached = centroEl == null ? (false, 0.0, 0.0) : (true, UvDePt(centroEl).U, UvDePt(centroEl).V);
                _centroDeDens[elId] = cached;
            }
            if (!cached.ok) return 0;
            var (miU, miV) = (cached.u, cached.v);
            double score = 0;
            double distThreshold = MmP(30.0);

            foreach (var (idOut, uOut, vOut) in outros)
            {
                if (idOut == elId) continue;
                double d = Math.Sqrt(Math.Pow(miU - uOut, 2) + Math.Pow(miV - vOut, 2));
                if (d < distThreshold)
                    score += (distThreshold - d) / distThreshold * 10;
            }

            double distRuim = MmP(DIST_RUIM_MM);
            int prox = 0;
            foreach (var (idOut, uOut, vOut) in outros)
            {
                if (idOut == elId) continue;
                double d = Math.Sqrt(Math.Pow(miU - uOut, 2) + Math.Pow(miV - vOut, 2));
                if (d < distRuim) prox++;
            }
            score += prox * 3;
            score += ContarConflitos(miU, miV, _maxW * 0.5, _maxH * 0.5) * 5;

            return score;
        }

        /// <summary>Calcula criticidade O(n) por elemento na vista atual — recebe
        /// lista expandida pra candidatos a tag.</summary>
        double CalcularCriticidade(Element el, List<Element> todosNaVista)
        {
            var miCenter = ObterCentro(el);
            if (miCenter == null) return 0;
            double score = 0;
            var (miU, miV) = UvDePt(miCenter);
            double distSobreposicao = MmP(30.0);

            // Proximidade de outros elementos (O(n) — obrigatório percorrer todos)
            foreach (var outro in todosNaVista)
            {
                if (outro.Id == el.Id) continue;
                var outroCenter = ObterCentro(outro);
                if (outroCenter == null) continue;
                var (outroU, outroV) = UvDePt(outroCenter);
                double d = Math.Sqrt(Math.Pow(miU - outroU, 2) + Math.Pow(miV - outroV, 2));
                if (d < distSobreposicao)
                    score += (distSobreposicao - d) / distSobreposicao * 10;
            }

            // Contar colisões reais (raio de busca menor = mais eficiente)
            double distRuim = MmP(DIST_RUIM_MM);
            int aglomeracao = 0;
            foreach (var outro in todosNaVista)
            {
                if (outro.Id == el.Id) continue;
                var outroCenter = ObterCentro(outro);
                if (outroCenter == null) continue;
                var (outroU, outroV) = UvDePt(outroCenter);
                double d = Math.Sqrt(Math.Pow(miU - outroU, 2) + Math.Pow(miV - outroV, 2));
                if (d < distRuim) aglomeracao++;
            }
            score += aglomeracao * 3;
            score += ContarConflitos(miU, miV, _maxW * 0.5, _maxH * 0.5) * 5;

            return score;
        }

        XYZ ObterCentro(Element el)
        {
            if (el is FamilyInstance fi)
            {
                try { return fi.GetTotalTransform().Origin; }
                catch { }
            }
            var bb = el.get_BoundingBox(_view);
            if (bb != null) return (bb.Min + bb.Max) / 2;
            return null;
        }

        // ══════════════════════════════════════════════════════════
        //  CARREGAR DIMENSÕES TAG
        // ══════════════════════════════════════════════════════════
        void CarregarDimensoesTags(List<Element> alvos)
        {
            _tagSizes.Clear();
            MedirTagSizes(alvos);
            _fbW = MmP(TAG_LARGURA_MM_FALLBACK);
            _fbH = MmP(TAG_ALTURA_MM_FALLBACK);
            _maxW = _tagSizes.Count > 0 ? _tagSizes.Values.Max(x => x.w) : _fbW;
            _maxH = _tagSizes.Count > 0 ? _tagSizes.Values.Max(x => x.h) : _fbH;
            _tagLargG = _maxW;
            _tagAlturaG = _maxH;
            _meiaUG = _tagLargG / 2;
            _meiaVG = _tagAlturaG / 2;
            _espacoG = MmP(V_STEP_GAP_MM);
            _vStepG = _tagAlturaG + _espacoG;
        }

        void MedirTagSizes(List<Element> alvos)
        {
            var tiposDistintos = new HashSet<long>();
            // B.7: transação AMBIENTE — a tag de medição nasce no novo_elemento (Transacao.BB.cs)
            // e o método corrente já está protegido pelo RollBack (grava Detalhamento.BB.14.av + reg).
            _telMedirC1.Zerar();
            using (Transaction tM = new Transaction(_doc, "RaltaTix - Medir tags"))
            {
                tM.Start();
                foreach (var el in alvos)
                {
                    long tipoId = ElementIdCompat.ValorId(el.GetTypeId());
                    if (tiposDistintos.Contains(tipoId)) continue;
                    tiposDistintos.Add(tipoId);
                    try
                    {
                        // D.E.4 a): medir com o MESMO símbolo que inserirá a tag
                        var symM = GetSymForEl(el);
                        if (symM == null) continue;
                        var bb = el.get_BoundingBox(_view);
                        if (bb == null) continue;
                        double uC = (bb.Min.X + bb.Max.X) / 2.0;
                        double vC = (bb.Min.Y + bb.Max.Y) / 2.0;
                        double nC = (bb.Min.Z + bb.Max.Z) / 2.0;
                        var centroEl = new XYZ(uC, vC, nC);

                        var cand = new List<XYZ> { centroEl };

                        // Regime de B.5/B.7: o ponto INVÁLIDO do minuto acc é só diagnóstico (já
                        // registrado em B.5) — NÃO dispara novo_elemento (rajada observada em teste).
                        // Candidatos dentro da vista modelo
                        if (_viewUvModelo.HasValue)
                        {
                            var UV = UvDePt(centroEl);
                            double du = UV.U, dv = UV.V;
                            var vuM = _viewUvModelo.Value;
                            // Meia-largura/altura padrão da tag (em unidades do modelo) — só pra clamp 2D antes de medir
                            double halfUMm = MmP(TAG_LARGURA_MM_FALLBACK) / 2.0;
                            double halfVMm = MmP(TAG_ALTURA_MM_FALLBACK) / 2.0;
                            if (Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.PontoPuxadoParaDentro(du, dv, halfUMm, halfVMm, vuM.uMin, vuM.vMin, vuM.uMax, vuM.vMax, out double cu, out double cv))
                                cand.Add(PtDeUv(cu, cv, centroEl));
                        }

                        // Fallback criado nesta vista, nunca no layout Revit/DWG.
                        cand.Add(new XYZ(uC + 30.0, vC + 30.0, nC));

                        bool ok = Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.Medir(
                            _doc, _view, symM.Id, el, cand, BbParaUv,
                            out double uir, out double vir, out int idx2, out int hits2);
                        _telMedirC1.Registrar(ok, Artemis.BackEnd.Detalhamento.MedicaoTagNaVista.OrigemDoIndice(idx2, cand.Count), hits2);
                        if (!ok)
                        {
                            continue;
                        }
                        _tagSizes[tipoId] = (uir, vir);
                    }
                    catch { }
                }
                tM.RollBack();
            }
            // Conta misses (quantos alvos ficaram sem tipo medido)
            int missesM = 0;
            foreach (var el in alvos)
            {
                long tipoId;
                try { tipoId = ElementIdCompat.ValorId(el.GetTypeId()); }
                catch { continue; }
                if (!_tagSizes.ContainsKey(tipoId)) missesM++;
            }
            LogarSaidaSilenciosa("[MEDIR] ET.05.1: " + _telMedirC1.Medidos + " de " + _telMedirC1.Tentados + " tipo(s) medido(s); "
                + alvos.Count + " alvo(s)" + _telMedirC1.Complemento(missesM, TAG_LARGURA_MM_FALLBACK, TAG_ALTURA_MM_FALLBACK));
        }

        // Mede envelope 2D PROJETADO do elemento na PLANTA (UV da vista) usando
        // Solid + Mesh. Substitui Revit BB que pega BB 3D inteiro (incluindo Z).
        (double uMin, double vMin, double uMax, double vMax)? BbVisualParaUv(Element el)
        {
            try
            {
                var opts = new Options { View = _view };
                var geom = el.get_Geometry(opts);
                if (geom == null) return BbParaUv(el.get_BoundingBox(_view));

                double uMin = double.MaxValue, vMin = double.MaxValue;
                double uMax = double.MinValue, vMax = double.MinValue;
                bool found = false;

                foreach (var obj in geom)
                {
                    if (obj is Solid s && s.Volume > 0)
                    {
                        ProjetarSolidUv(s, ref uMin, ref vMin, ref uMax, ref vMax, ref found);
                    }
                    else if (obj is GeometryInstance gi)
                    {
                        var instGeom = gi.GetInstanceGeometry();
                        if (instGeom == null) continue;
                        foreach (var io in instGeom)
                        {
                            if (io is Solid s2 && s2.Volume > 0)
                                ProjetarSolidUv(s2, ref uMin, ref vMin, ref uMax, ref vMax, ref found);
                        }
                    }
                }

                if (found) return (uMin, vMin, uMax, vMax);
            }
            catch { }

            return BbParaUv(el.get_BoundingBox(_view));
        }

        void ProjetarSolidUv(Solid solid, ref double uMin, ref double vMin,
                             ref double uMax, ref double vMax, ref bool found)
        {
            foreach (Face face in solid.Faces)
            {
                try
                {
                    var mesh = face.Triangulate();
                    if (mesh == null) continue;
                    for (int t = 0; t < mesh.NumTriangles; t++)
                    {
                        var tri = mesh.get_Triangle(t);
                        for (int v = 0; v < 3; v++)
                        {
                            var pt = tri.get_Vertex(v);
                            var (u, v2) = UvDePt(pt);
                            if (u < uMin) uMin = u;
                            if (u > uMax) uMax = u;
                            if (v2 < vMin) vMin = v2;
                            if (v2 > vMax) vMax = v2;
                            found = true;
                        }
                    }
                }
                catch { }
            }
        }

        // ══════════════════════════════════════════════════════════
        //  CACHE DE CONECTORES (ponto de conector dinâmico)
        // ══════════════════════════════════════════════════════════
        List<(XYZ Origin, long ElId)> _connCache = new List<(XYZ, long)>();          // todos conectores da vista (sem move)
        private readonly List<(IndependentTag Tag, Reference Ref, Element Alvo, Artemis.BackEnd.Detalhamento.CaixaTextoTag Cx)> _d216Ins =
            new List<(IndependentTag, Reference, Element, Artemis.BackEnd.Detalhamento.CaixaTextoTag)>();           // C.3: tags gravadas, para a marcação e o inventário da Etapa 3

        private readonly Artemis.BackEnd.Detalhamento.CachePontaPorTipo _d216Cache = new Artemis.BackEnd.Detalhamento.CachePontaPorTipo();     // NERVO-284/285/286: cache por TIPO (rodada isolada dos demais segmentos)
        private readonly Artemis.BackEnd.Detalhamento.TelemetriaPontaD210 _d216Tel = new Artemis.BackEnd.Detalhamento.TelemetriaPontaD210();   // NERVO-283/284/290: soluções + contador + envoltória composta (precede chamada)
        private int _d216Gravadas = -1;
        private string _d216Commit = "InserirTags nao rodou";

        private void ConstruirCacheConectores()
        {
            _connCache.Clear();

            foreach (var cat in CATS_FISICO)
            {
                foreach (Element el in new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory(cat).WhereElementIsNotElementType().ToElements())
                {
                    try
                    {
                        if (el.get_BoundingBox(_view) == null) continue;

                        ConnectorManager cm = null;
                        if (el is MEPCurve mep2) cm = mep2.ConnectorManager;
                        else if (el is FamilyInstance fi2)
                            cm = fi2.MEPModel?.ConnectorManager;
                        if (cm == null) continue;

                        foreach (Connector c in cm.Connectors)
                        {
                            try { _connCache.Add((c.Origin, ElementIdCompat.ValorId(el.Id))); }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
        }

        // ══════════════════════════════════════════════════════════
        //  MAPEAR OBSTÁCULOS (A.13 Sub 6)
        // ══════════════════════════════════════════════════════════

        // Caixa orientada do tubo na vista (ObbDeTubo), como obstaculo fisico.
        private ObstaculoRect? ExtrairObbTubo(Element el)
        {
            var obb = Artemis.BackEnd.Detalhamento.ObbDeTubo.Extrair(el, _view);
            if (obb == null) return null;
            var (cU, cV, hLen, hWid, ang) = obb.Value;
            return ObstaculoRect.FromOBB(cU, cV, hLen, hWid, ang, ElementIdCompat.ValorId(el.Id));
        }

        struct ObstaculoRect
        {
            public double cU, cV, hU, hV;   // center + half-extents
            public double cosA, sinA;         // OBB orientation (1,0 = axis-aligned)
            public long id;

            public static ObstaculoRect FromAABB(double uMin, double vMin, double uMax, double vMax, long id)
            {
                return new ObstaculoRect
                {
                    cU = (uMin + uMax) * 0.5, cV = (vMin + vMax) * 0.5,
                    hU = (uMax - uMin) * 0.5, hV = (vMax - vMin) * 0.5,
                    cosA = 1, sinA = 0, id = id
                };
            }

            public static ObstaculoRect FromOBB(double cU, double cV, double hLen, double hWid, double angRad, long id)
            {
                return new ObstaculoRect
                {
                    cU = cU, cV = cV, hU = hLen, hV = hWid,
                    cosA = Math.Cos(angRad), sinA = Math.Sin(angRad), id = id
                };
            }
        }

        List<ObstaculoRect> _obstPhys = new List<ObstaculoRect>();
        List<ObstaculoRect> _obstAnnot = new List<ObstaculoRect>();

        void MapearObstaculos(List<IndependentTag> tagsExistentes)
        {
            _obstPhys.Clear();
            _obstAnnot.Clear();

            // Físicos: tubos e dutos como OBB; aparelhos sanitários pelo envelope visual
            foreach (var cat in CATS_FISICO)
            {
                try
                {
                    bool isTuboOuDuto = cat == BuiltInCategory.OST_PipeCurves
                        || cat == BuiltInCategory.OST_DuctCurves;
                    bool isVisual = cat == BuiltInCategory.OST_PlumbingFixtures;

                    foreach (Element el in new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType().ToElements())
                    {
                        try
                        {
                            if (isTuboOuDuto)
                            {
                                var obb = ExtrairObbTubo(el);
                                if (obb.HasValue) { _obstPhys.Add(obb.Value); continue; }
                            }

                            if (isVisual)
                            {
                                var bbUv = BbVisualParaUv(el);
                                if (bbUv.HasValue) _obstPhys.Add(ObstaculoRect.FromAABB(bbUv.Value.uMin, bbUv.Value.vMin, bbUv.Value.uMax, bbUv.Value.vMax, ElementIdCompat.ValorId(el.Id)));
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

            // Anotações
            foreach (var cat in CATS_ANOTACAO)
            {
                try
                {
                    foreach (Element el in new FilteredElementCollector(_doc, _view.Id)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType().ToElements())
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

            // Bolinhas de referência (níveis) — só o lado com bolinha visível
            try
            {
                foreach (Element el in new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory(BuiltInCategory.OST_Levels)
                    .WhereElementIsNotElementType().ToElements())
                {
                    try
                    {
                        if (!(el is Level level)) continue;
                        var bb = el.get_BoundingBox(_view);
                        if (bb == null) continue;

                        var curves = level.GetCurvesInView(DatumExtentType.ViewSpecific, _view);
                        if (curves.Count == 0) curves = level.GetCurvesInView(DatumExtentType.Model, _view);
                        if (curves.Count == 0) continue;

                        var lineCurve = curves[0];
                        var p0 = lineCurve.GetEndPoint(0);
                        var p1 = lineCurve.GetEndPoint(1);

                        bool showStart = level.IsBubbleVisibleInView(DatumEnds.End0, _view);
                        bool showEnd = level.IsBubbleVisibleInView(DatumEnds.End1, _view);

                        var bbUv = BbParaUv(bb);
                        if (!bbUv.HasValue) continue;

                        double uMin, uMax;
                        double u0 = UvDePt(p0).U, u1 = UvDePt(p1).U;
                        if (showEnd)
                        {
                            uMin = u1 >= u0 ? u1 : bbUv.Value.uMin;       // SINGLE-BUBBLE: só o END-bubble visível (padrão A.13 Linhas)
                            uMax = u1 >= u0 ? bbUv.Value.uMax : u1;
                        }
                        else if (showStart)
                        {
                            uMin = u0 <= u1 ? bbUv.Value.uMin : u0;
                            uMax = u0 <= u1 ? u0 : bbUv.Value.uMax;
                        }
                        else continue;

                        _obstAnnot.Add(ObstaculoRect.FromAABB(uMin, bbUv.Value.vMin, uMax, bbUv.Value.vMax, ElementIdCompat.ValorId(el.Id)));
                    }
                    catch { }
                }
            }
            catch { }

            // Tags existentes na vista (cota D.B.4) — considera Leader (head + foot)
            foreach (var behindTag in tagsExistentes)
            {
                try
                {
                    // D.B.8: cópia deslocada da tag (oculta até o fim do equipamento mecânico) nunca vira obstáculo.
                    var tagBb = Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.CaixaNaVista(behindTag, _view);  // D.B.4 ext (ord. 14.07.2026 gg): caixa na POSIÇÃO ATUALIZADA
                    if (tagBb == null) continue;
                    var bbUv = BbParaUv(tagBb);
                    if (!bbUv.HasValue) continue;

                    double uMin = bbUv.Value.uMin, vMin = bbUv.Value.vMin;
                    double uMax = bbUv.Value.uMax, vMax = bbUv.Value.vMax;

                    if (behindTag.HasLeader)
                    {
                        var head = behindTag.TagHeadPosition;
                        if (head != null)
                        {
                            var headUv = UvDePt(head);
                            double hU = headUv.U, hV = headUv.V;
                            XYZ foot = null;
                            foreach (var fid in behindTag.GetTaggedLocalElementIds())
                            {
                                var fel = _doc.GetElement(fid);
                                var fbb = fel?.get_BoundingBox(_view);
                                if (fbb != null)
                                {
                                    foot = (fbb.Min + fbb.Max) * 0.5;
                                    break;
                                }
                            }
                            if (foot != null)
                            {
                                var footUv = UvDePt(foot);
                                double fU = footUv.U, fV = footUv.V;

                                // Restringe a caixa ao lado do head oposto ao foot,
                                // espelhando a extensão do head.
                                if (Math.Abs(fU - hU) > 0.001)  // só se há offset horizontal
                                {
                                    if (fU < hU)
                                    {
                                        double propagado = hU - (uMax - hU);
                                        uMin = Math.Max(uMin, propagado);
                                    }
                                    else
                                    {
                                        double propagado = hU + (hU - uMin);
                                        uMax = Math.Min(uMax, propagado);
                                    }
                                }
                                if (Math.Abs(fV - hV) > 0.001)  // só se há offset vertical
                                {
                                    if (fV < hV)
                                    {
                                        double propagado = hV - (vMax - hV);
                                        vMin = Math.Max(vMin, propagado);
                                    }
                                    else
                                    {
                                        double propagado = hV + (hV - vMin);
                                        vMax = Math.Min(vMax, propagado);
                                    }
                                }

                                // Safety: se BB ficou degenerado (largura/altura ≈ 0), reverter
                                if (uMax - uMin < 0.001 || vMax - vMin < 0.001)
                                {
                                    uMin = bbUv.Value.uMin; vMin = bbUv.Value.vMin;
                                    uMax = bbUv.Value.uMax; vMax = bbUv.Value.vMax;
                                }
                            }
                        }
                    }

                    _obstAnnot.Add(ObstaculoRect.FromAABB(uMin, vMin, uMax, vMax, ElementIdCompat.ValorId(behindTag.Id)));
                }
                catch { }
            }

            // TextNotes
            foreach (TextNote tn in new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(TextNote)).Cast<TextNote>())
            {
                try
                {
                    var bb = BbParaUv(tn.get_BoundingBox(_view));
                    if (bb.HasValue) _obstAnnot.Add(ObstaculoRect.FromAABB(bb.Value.uMin, bb.Value.vMin, bb.Value.uMax, bb.Value.vMax, ElementIdCompat.ValorId(tn.Id)));
                }
                catch { }
            }
        }

        void DesenharDebugObstaculos()
        {
            // desativado — linhas ciano de diagnóstico (BB original)
        }

        (Color cor, int peso) CorDebugPorCategoria(long id)
        {
            try
            {
                var el = _doc.GetElement(ElementIdCompat.DeId(id));
                if (el?.Category != null)
                {
                    long catId = ElementIdCompat.ValorId(el.Category.Id);
                    var bic = (BuiltInCategory)catId;
                    switch (bic)
                    {
                        case BuiltInCategory.OST_PipeCurves:
                            return (new Color(111, 168, 220), 1); // Azul claro
                        case BuiltInCategory.OST_PipeFitting:
                            return (new Color(147, 196, 125), 1); // Verde claro
                        case BuiltInCategory.OST_MechanicalEquipment:
                            return (new Color(246, 178, 107), 2); // Laranja
                        case BuiltInCategory.OST_PlumbingFixtures:
                            return (new Color(255, 50, 50), 5); // Vermelho
                        case BuiltInCategory.OST_DuctCurves:
                        case BuiltInCategory.OST_DuctFitting:
                            return (new Color(255, 215, 0), 1); // Amarelo
                    }
                }
            }
            catch { }
            return (new Color(200, 200, 200), 1); // Cinza padrão
        }

        /// <summary>Desenha retângulo AABB na vista via 4 linhas 3D em plano do ref.
        /// Retorna false se a criação falhar.</summary>
        bool DesenharRetanguloUv(double uMin, double vMin, double uMax, double vMax,
            XYZ refPt, Color cor, int peso)
        {
            try
            {
                var p00 = PtDeUv(uMin, vMin, refPt);
                var p10 = PtDeUv(uMax, vMin, refPt);
                var p11 = PtDeUv(uMax, vMax, refPt);
                var p01 = PtDeUv(uMin, vMax, refPt);

                var lines = new[] {
                    Line.CreateBound(p00, p10), Line.CreateBound(p10, p11),
                    Line.CreateBound(p11, p01), Line.CreateBound(p01, p00)
                };

                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(cor);
                ogs.SetProjectionLineWeight(peso);
                foreach (var ln in lines)
                {
                    if (ln.Length < 1e-6) continue;
                    var dc = _doc.Create.NewDetailCurve(_view, ln);
                    _view.SetElementOverrides(dc.Id, ogs);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Desenha rectângulo OBB na vista via 4 linhas 3D em plano do ref.</summary>
        bool DesenharRetanguloObbUv(ObstaculoRect ob, XYZ refPt, Color cor, int peso)
        {
            try
            {
                double ax = ob.hU * ob.cosA, ay = ob.hU * ob.sinA;
                double bx = -ob.hV * ob.sinA, by = ob.hV * ob.cosA;

                var p00 = PtDeUv(ob.cU - ax - bx, ob.cV - ay - by, refPt);
                var p10 = PtDeUv(ob.cU + ax - bx, ob.cV + ay - by, refPt);
                var p11 = PtDeUv(ob.cU + ax + bx, ob.cV + ay + by, refPt);
                var p01 = PtDeUv(ob.cU - ax + bx, ob.cV - ay + by, refPt);

                var lines = new[] {
                    Line.CreateBound(p00, p10), Line.CreateBound(p10, p11),
                    Line.CreateBound(p11, p01), Line.CreateBound(p01, p00)
                };

                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(cor);
                ogs.SetProjectionLineWeight(peso);
                foreach (var ln in lines)
                {
                    if (ln.Length < 1e-6) continue;
                    var dc = _doc.Create.NewDetailCurve(_view, ln);
                    _view.SetElementOverrides(dc.Id, ogs);
                }
                return true;
            }
            catch { return false; }
        }


        // ══════════════════════════════════════════════════════════

        void DesenharDebugTagsPosicionadas(List<AlvoEntry> entries)
        {
            // desativado — linhas roxas de diagnóstico (BB original horizontal)
        }

        // ══════════════════════════════════════════════════════════
        //  POSICIONAMENTO
        // ══════════════════════════════════════════════════════════
        void PrepararConfigsPosicionamento()
        {
            _offset = MmP(OFFSET_LATERAL_MM);
            _margem = MmP(MARGEM_CONFLITO_MM);
        }

        List<AlvoEntry> PrepararEntries(List<Element> alvos)
        {
            var entries = new List<AlvoEntry>();
            foreach (var el in alvos)
            {
                try
                {
                    var bb = el.get_BoundingBox(_view);
                    if (bb == null) continue;
                    // Centro do bbox em tudo (usado pra conector fallback)
                    var center = new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, (bb.Min.Z + bb.Max.Z) / 2);
                    var (uEl, vEl) = UvDePt(center);

                    // Raio dinâmico: metade do BB 2D na vista
                    double raioU = 0, raioV = 0;
                    var bbUv = BbParaUv(bb);
                    if (bbUv.HasValue)
                    {
                        raioU = (bbUv.Value.uMax - bbUv.Value.uMin) / 2;
                        raioV = (bbUv.Value.vMax - bbUv.Value.vMin) / 2;
                    }
                    else
                    {
                        raioU = raioV = M2Ft(100);
                    }

                    // ★ A.13 Sub 10: meia da tag real é medida pela família da tag.
                    // Lookup por TypeId evita que todas as entries usem o
                    // último tipo medido.
                    long elTip = ElementIdCompat.ValorId(el.GetTypeId());
                    double tagLargM = _fbW, tagAlturaM = _fbH;
                    if (_tagSizes.TryGetValue(elTip, out var sz))
                    {
                        tagLargM = sz.w;
                        tagAlturaM = sz.h;
                    }

                    // ★ ANALYZE-04 fix: conector ponderado pelos conectores com vizinho próximo.
                    // Resolve caso T-junction (1 extremidade conectada + 1 livre),
                    // onde média igual levava a ponto perdido no espaço vazio do BB.
                    double uConn = uEl, vConn = vEl;
                    XYZ connPtTmp = center;   // TAG Sub 3: rastreia XYZ exato do conector
                    try
                    {
                        var mepEl = el is FamilyInstance fi0 ? fi0.MEPModel : null;
                        if (mepEl?.ConnectorManager != null)
                        {
                            double raioProx = M2Ft(DIST_RUIM_MM) * M2Ft(DIST_RUIM_MM);  // 50 mm de modelo, ao quadrado (ft² internal)
                            long elId = ElementIdCompat.ValorId(el.Id);
                            var ativos = new List<(XYZ conn, double u, double v)>();
                            foreach (Connector c in mepEl.ConnectorManager.Connectors)
                            {
                                try
                                {
                                    var cp = c.Origin;
                                    bool temPróx = false;
                                    foreach (var cache in _connCache)
                                    {
                                        var ca = cache.Origin;
                                        if (cache.ElId == elId) continue;  // não conta próprio conector
                                        double dx = cp.X - ca.X, dy = cp.Y - ca.Y, dz = cp.Z - ca.Z;
                                        if (dx * dx + dy * dy + dz * dz <= raioProx) { temPróx = true; break; }
                                    }
                                    if (temPróx)
                                    {
                                        var (cu, cv) = UvDePt(cp);
                                        ativos.Add((cp, cu, cv));
                                    }
                                }
                                catch { }
                            }

                            if (ativos.Count == 1) { uConn = ativos[0].u; vConn = ativos[0].v; connPtTmp = ativos[0].conn; }
                            else if (ativos.Count >= 2)
                            {
                                uConn = ativos.Average(c => c.u);
                                vConn = ativos.Average(c => c.v);
                                connPtTmp = PtDeUv(uConn, vConn, center);
                            }
                        }
                    }
                    catch { }

                    entries.Add(new AlvoEntry
                    {
                        el = el, centro = center, uEl = uEl, vEl = vEl,
                        uConn = uConn, vConn = vConn, connPt = connPtTmp,
                        raioU = raioU, raioV = raioV,
                        cx = center.X, cy = center.Y,
                        meiaU = tagLargM / 2,
                        meiaV = tagAlturaM / 2,
                    });
                }
                catch { }
            }
            return entries;
        }

        void PosicionarIndividual(List<AlvoEntry> entries, List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            // ★ entries chega JÁ ordenada por vEl DESCENDENTE
            // (ordenação feita em Execute). NÃO reordenar aqui!

            foreach (var entry in entries)
            {
                // ★ TAG Sub 4: tags orientados sempre horizontal — bbox wH=meia da tag (sem swap)
                double wH = entry.meiaU;
                double hH = entry.meiaV;

                var idsElem = new HashSet<long> { ElementIdCompat.ValorId(entry.el.Id) };

                // Direção única: cascata a partir do conector (Tipo A validado 2026-05-18)
                var (uBest, vBest, conflitos) = BuscarMelhorDirecao(entry, wH, hH, tagsPos, idsElem);
                entry.uTag = uBest; entry.vTag = vBest; entry.conflitos = conflitos;
                tagsPos.Add((uBest, vBest, entry));
            }
        }

        (double u, double v, int score) BuscarMelhorDirecao(
            AlvoEntry entry, double mu, double mv,
            List<(double u, double v, AlvoEntry e)> tagsSess, HashSet<long> ignorarIds)
        {
            // 4 âncoras em cruz ao redor do conector (originais do A.13.24.96)
            double melhorU = 0, melhorV = 0;
            int melhorScore = int.MaxValue;

            var anchors = new[]
            {
                (entry.uEl + entry.raioU + _offset + mu, entry.vConn),  // Direita
                (entry.uConn, entry.vEl + entry.raioV + _offset + mv),  // Topo
                (entry.uEl - entry.raioU - _offset - mu, entry.vConn),  // Esquerda
                (entry.uConn, entry.vEl - entry.raioV - _offset - mv),  // Base
            };

            foreach (var (u0, v0) in anchors)
            {
                var (u, v) = ClampUv(u0, v0, mu, mv);
                int s = ScorePos(u, v, mu, mv, tagsSess, ignorarIds);
                if (s < melhorScore) { melhorScore = s; melhorU = u; melhorV = v; }
                if (s == 0) return (melhorU, melhorV, 0);
            }

            // ★ RAIO RADIAL fallback — anéis ao redor do conector
            double raioBase = Math.Max(entry.raioU + _offset + mu, entry.raioV + _offset + mv);
            double passoRaio = MmP(PASSO_ANEL_MM);
            for (int iRaio = 1; iRaio <= MAX_ANEIS_RADIAL; iRaio++)
            {
                double raio = raioBase + iRaio * passoRaio;
                for (int iAngulo = 0; iAngulo < 8; iAngulo++)
                {
                    double ang = iAngulo * Math.PI / 4;
                    double u0 = entry.uConn + raio * Math.Cos(ang);
                    double v0 = entry.vConn + raio * Math.Sin(ang);
                    var (u, v) = ClampUv(u0, v0, mu, mv);
                    int s = ScorePos(u, v, mu, mv, tagsSess, ignorarIds);
                    if (s < melhorScore) { melhorScore = s; melhorU = u; melhorV = v; }
                    if (s == 0) return (melhorU, melhorV, 0);
                }
            }

            return (melhorU, melhorV, melhorScore);
        }

        // ════════════════════════════════════════════════════════
        //  COLISÃO OBB — Separating Axis Theorem (A.13 layout)
        // ════════════════════════════════════════════════════════
        static bool TestaColisao(double tCU, double tCV, double tHU, double tHV, ObstaculoRect ob)
        {
            // Fast path: elementos axis-aligned (OBB angle = 0)
            if (ob.sinA == 0)
            {
                return (tCU - tHU) < (ob.cU + ob.hU) && (tCU + tHU) > (ob.cU - ob.hU)
                    && (tCV - tHV) < (ob.cV + ob.hV) && (tCV + tHV) > (ob.cV - ob.hV);
            }

            // ★ SAT (2D Separating Axis Theorem) para OBB arbitrário
            //   4 eixos candidatos: U, V da tag + U', V' do obstáculo
            double dX = tCU - ob.cU, dY = tCV - ob.cV;

            // Eixo U da tag: projeção do obstáculo
            double projOb_U = ob.hU * Math.Abs(ob.cosA) + ob.hV * Math.Abs(ob.sinA);
            if (Math.Abs(dX) > tHU + projOb_U) return false;

            // Eixo V da tag
            double projOb_V = ob.hU * Math.Abs(ob.sinA) + ob.hV * Math.Abs(ob.cosA);
            if (Math.Abs(dY) > tHV + projOb_V) return false;

            // Eixo U' do obstáculo: projeção da tag
            double projTag_U = dX * ob.cosA + dY * ob.sinA;
            double projTagR_U = tHU * Math.Abs(ob.cosA) + tHV * Math.Abs(ob.sinA);
            if (Math.Abs(projTag_U) > projTagR_U + ob.hU) return false;

            // Eixo V' do obstáculo
            double projTag_V = -dX * ob.sinA + dY * ob.cosA;
            double projTagR_V = tHU * Math.Abs(ob.sinA) + tHV * Math.Abs(ob.cosA);
            if (Math.Abs(projTag_V) > projTagR_V + ob.hV) return false;

            return true;
        }

        // ★ v13.9.3: checa contra física e anotação SEPARADAS (Layout 3.0). U/V já vêm em intervalos planos do elemento de referência; Z não participa.
        int CheckLista(double uC, double vC, double mu, double mv, List<ObstaculoRect> lista, HashSet<long> ids)
        {
            double uTestMu = mu + _margem;
            double vTestMv = mv + _margem;
            int conflitos = 0;
            foreach (var ob in lista)
            {
                if (ids != null && ids.Contains(ob.id)) continue;
                if (!TestaColisao(uC, vC, uTestMu, vTestMv, ob)) continue;
                conflitos++;
            }
            return conflitos;
        }

        // ★ Layout 3.0: anotações e tags da sessão pesam PENALIDADE_ANNOT; físicos pesam 1.
        int ScorePos(double uC, double vC, double mu, double mv,
            List<(double u, double v, AlvoEntry e)> tagsSess, HashSet<long> ignorarIds)
        {
            int annotConf = CheckLista(uC, vC, mu, mv, _obstAnnot, ignorarIds);
            double uA = uC - mu - _margem, uBm = uC + mu + _margem;
            double vA = vC - mv - _margem, vBm = vC + mv + _margem;
            foreach (var (tu, tv, te) in tagsSess)
            {
                if (uA < tu + te.meiaU && uBm > tu - te.meiaU &&
                    vA < tv + te.meiaV && vBm > tv - te.meiaV)
                {
                    annotConf++;
                }
            }

            int physConf = CheckLista(uC, vC, mu, mv, _obstPhys, ignorarIds);
            int score = annotConf * PENALIDADE_ANNOT + physConf;
            if (ForaDaVista(uC, vC, mu, mv)) score += PESO_FORA_VISTA;
            return score;
        }

        int ContarConflitos(double uC, double vC, double mu, double mv, HashSet<long> ignorarIds = null)
        {
            var lista = new List<ObstaculoRect>(_obstPhys.Count + _obstAnnot.Count);
            lista.AddRange(_obstPhys);
            lista.AddRange(_obstAnnot);
            return CheckLista(uC, vC, mu, mv, lista, ignorarIds ?? new HashSet<long>());
        }

        // ══════════════════════════════════════════════════════════
        //  EMPILHAR CONFLITOS
        // ══════════════════════════════════════════════════════════
        // A.13 — Layout Inteligente (substitui RORO Agrupado v13.7)
        // ══════════════════════════════════════════════════════════

        void EmpilharConflitos(List<AlvoEntry> entries, List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            var pendentes = entries.Where(e => e.conflitos > 0).ToList();
            if (pendentes.Count == 0) return;

            var grupos = OrganizarGrupos(pendentes, tagsPos);
            SelecionarLayout(grupos, tagsPos);

            MostrarRelatorioLayouts(grupos);
        }

        // ── Organizar grupos ──────────────────────────────────────

        List<GrupoLayout> OrganizarGrupos(List<AlvoEntry> pendentes,
            List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            var resultado = new List<GrupoLayout>();
            double tol = MmP(TOL_GRUPO_MM_FOLHA);

            var grupos = new List<List<AlvoEntry>>();
            foreach (var e in pendentes)
            {
                bool encaixado = false;
                foreach (var g in grupos)
                {
                    foreach (var r in g)
                    {
                        if (Math.Abs(e.uEl - r.uEl) < tol && Math.Abs(e.vEl - r.vEl) < tol)
                        {
                            g.Add(e); encaixado = true; break;
                        }
                    }
                    if (encaixado) break;
                }
                if (!encaixado) grupos.Add(new List<AlvoEntry> { e });
            }

            foreach (var grupo in grupos)
            {
                grupo.Sort((a, b) => b.vEl.CompareTo(a.vEl));

                var idsGrupo = new HashSet<long>(grupo.Select(e => ElementIdCompat.ValorId(e.el.Id)));

                double vTopo = grupo.Max(e => e.vEl + e.raioV) + _offset + _meiaVG;
                double uEsq = grupo.Min(e => e.uEl - e.raioU) - _offset - _meiaUG;
                double uDir = grupo.Max(e => e.uEl + e.raioU) + _offset + _meiaUG;

                var opcoes = new List<OpcaoLayout>();

                // Layouts verticais (>=2 items)
                if (grupo.Count >= 2)
                {
                    // Ordem de iteração anti-viés (PROMPT v13.19 — FASE B)
                    // SPLIT primeiro evita viés esquerda (130 Split vs 53-64 ESQ/DIR)

                    opcoes.Add(new OpcaoLayout { nome = "Split Posicional", prioridade = 0,
                        posicoes = TentarSplitPosicional(grupo, uEsq, uDir, vTopo) });

                    // CASCATA respeita vertical — segunda mais segura
                    opcoes.Add(new OpcaoLayout { nome = "Cascata ESQ", prioridade = 1,
                        posicoes = TentarCascata(grupo, "esq", uEsq, uDir, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Cascata DIR", prioridade = 1,
                        posicoes = TentarCascata(grupo, "dir", uEsq, uDir, vTopo) });

                    // COLUNA — única que garante score=0 em vistas com 1 coluna
                    opcoes.Add(new OpcaoLayout { nome = "Coluna ESQ", prioridade = 2,
                        posicoes = TentarColuna(grupo, "esq", uEsq, uDir, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Coluna DIR", prioridade = 2,
                        posicoes = TentarColuna(grupo, "dir", uEsq, uDir, vTopo) });

                    // LINHA — movida antes de ESCALONADO (mais alto na hierarquia doc)
                    opcoes.Add(new OpcaoLayout { nome = "Linha", prioridade = 3,
                        posicoes = TentarLinha(grupo, vTopo) });

                    // ESCALONADO — FALLBACK EXTREMO, último recurso
                    opcoes.Add(new OpcaoLayout { nome = "Escalonado ESQ", prioridade = 4,
                        posicoes = TentarEscalonado(grupo, "esq", uEsq, uDir, vTopo) });
                    opcoes.Add(new OpcaoLayout { nome = "Escalonado DIR", prioridade = 4,
                        posicoes = TentarEscalonado(grupo, "dir", uEsq, uDir, vTopo) });
                }

                // PUSH (sempre disponível — desempate)
                opcoes.Add(new OpcaoLayout { nome = "Push DIR", prioridade = 5,
                    posicoes = TentarPush(grupo, "dir", tagsPos, idsGrupo) });
                opcoes.Add(new OpcaoLayout { nome = "Push ESQ", prioridade = 5,
                    posicoes = TentarPush(grupo, "esq", tagsPos, idsGrupo) });

                // INDIVIDUAL (fallback — assume que o algoritmo individual já acertou)
                opcoes.Add(new OpcaoLayout { nome = "Individual", prioridade = 99,
                    posicoes = grupo.Select(e => (e.uTag, e.vTag)).ToList() });

                // Calcular scores
                foreach (var op in opcoes)
                {
                    op.score = ScorePosicoes(op.posicoes, grupo, idsGrupo, tagsPos);
                }

                resultado.Add(new GrupoLayout
                {
                    grupo = grupo, opcoes = opcoes, idsGrupo = idsGrupo,
                });
            }

            return resultado;
        }

        // ── TENTATIVAS DE LAYOUT (A.13) ──────────────────────────

        List<(double u, double v)> TentarColuna(List<AlvoEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uAlvo = lado == "esq" ? uEsq : uDir;
            return grupo.Select((e, i) => (uAlvo, vTopo - i * _vStepG)).ToList();
        }

        List<(double u, double v)> TentarLinha(List<AlvoEntry> grupo, double vTopo)
        {
            var ordenados = grupo.OrderBy(e => e.uEl).ToList();
            var posicoes = new List<(double u, double v)>();
            double uAnt = double.MinValue;
            foreach (var e in ordenados)
            {
                double uAlvo = e.uEl;
                // step horizontal mínimo = 2 × meiaU + espaço
                if (uAnt != double.MinValue)
                    uAlvo = Math.Max(uAlvo, uAnt + 2 * _meiaUG + _espacoG);
                uAnt = uAlvo;
                posicoes.Add((uAlvo, vTopo));
            }
            // Restaurar ordem original
            var porId = new Dictionary<long, (double, double)>();
            for (int i = 0; i < ordenados.Count; i++)
                porId[ElementIdCompat.ValorId(ordenados[i].el.Id)] = posicoes[i];
            return grupo.Select(e => porId[ElementIdCompat.ValorId(e.el.Id)]).ToList();
        }

        List<(double u, double v)> TentarSplitPosicional(List<AlvoEntry> grupo,
            double uEsq, double uDir, double vTopo)
        {
            int total = grupo.Count;
            double centroU = grupo.Average(e => e.uEl);
            var esq = new List<int>();
            var dir = new List<int>();
            for (int i = 0; i < total; i++)
            {
                if (grupo[i].uEl < centroU) esq.Add(i);
                else if (grupo[i].uEl > centroU) dir.Add(i);
                else (esq.Count <= dir.Count ? esq : dir).Add(i);
            }
            if (esq.Count == 0 || dir.Count == 0)
            {
                var ids = Enumerable.Range(0, total).OrderBy(i => grupo[i].uEl).ToList();
                int half = (total + 1) / 2;
                esq = ids.Take(half).ToList();
                dir = ids.Skip(half).ToList();
            }
            esq.Sort((a, b) => grupo[b].vEl.CompareTo(grupo[a].vEl));
            dir.Sort((a, b) => grupo[b].vEl.CompareTo(grupo[a].vEl));
            var posicoes = new (double, double)[total];
            for (int i = 0; i < esq.Count; i++) posicoes[esq[i]] = (uEsq, vTopo - i * _vStepG);
            for (int i = 0; i < dir.Count; i++) posicoes[dir[i]] = (uDir, vTopo - i * _vStepG);
            return posicoes.ToList();
        }

        List<(double u, double v)> TentarCascata(List<AlvoEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uBase = lado == "esq" ? uEsq : uDir;
            double folga = MmP(FOLGA_CASCATA_MM);
            double uDesl = lado == "esq"
                ? -(_meiaUG * 2 + folga * 4)
                :  (_meiaUG * 2 + folga * 4);
            return grupo.Select((e, i) =>
            {
                int outer = i / 2;
                bool pair = (i % 2) == 1;
                double u = pair ? uBase + uDesl : uBase;
                double v = vTopo - outer * _vStepG - (pair ? _vStepG / 2 : 0);
                return (u, v);
            }).ToList();
        }

        List<(double u, double v)> TentarEscalonado(List<AlvoEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uBase = lado == "esq" ? uEsq : uDir;
            double folga = MmP(FOLGA_ESCALONADO_MM);
            double uStep = lado == "esq" ? -(_tagLargG + folga) : (_tagLargG + folga);
            double vStep = _meiaVG + folga;
            return grupo.Select((e, i) =>
                (uBase + i * uStep, vTopo - i * vStep)
            ).ToList();
        }

        /// <summary>PUSH DIR/ESQ: empurra CADA tag individualmente para o lado
        /// indicado (não move o grupo todo — preserva arranjo relativo).
        /// Corrigido na v13.18.</summary>
        List<(double u, double v)> TentarPush(List<AlvoEntry> grupo, string lado,
            List<(double u, double v, AlvoEntry e)> tagsPos, HashSet<long> idsGrupo)
        {
            double passoMm = MmP(2.0);
            var posicoes = new List<(double u, double v)>();

            foreach (var e in grupo)
            {
                double wH = e.meiaU;
                double hH = e.meiaV;

                // ★ Preserva idsGrupo original para que o score nesta etapa de PUSH
                //   ignore os elementos do próprio grupo.
                var idsLocal = new HashSet<long>(idsGrupo);

                double u = lado == "dir"
                    ? e.uEl + e.raioU + _offset + wH
                    : e.uEl - e.raioU - _offset - wH;
                double v = e.vConn;
                for (int iter = 0; iter < MAX_PUSH_ITER; iter++)
                {
                    if (ScorePos(u, v, wH, hH, tagsPos, idsLocal) == 0) break;
                    u += (lado == "dir" ? passoMm : -passoMm);
                }
                posicoes.Add((u, v));
            }
            return posicoes;
        }

        // ── Score de uma opção ────────────────────────────────────

        int ScorePosicoes(List<(double u, double v)> posicoes, List<AlvoEntry> grupo,
            HashSet<long> idsGrupo, List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            var tagsExternas = tagsPos.Where(x => !idsGrupo.Contains(ElementIdCompat.ValorId(x.e.el.Id))).ToList();
            int score = 0;

            for (int i = 0; i < posicoes.Count; i++)
            {
                var (u, v) = posicoes[i];
                var entry = grupo[i];
                score += PESO_CONFLITO_FISICO * CheckLista(u, v, entry.meiaU, entry.meiaV, _obstPhys, idsGrupo);
                score += PESO_CONFLITO_ANOTACAO * CheckLista(u, v, entry.meiaU, entry.meiaV, _obstAnnot, idsGrupo);

                foreach (var (tu, tv, te) in tagsExternas)
                {
                    double diffU = Math.Abs(u - tu);
                    double diffV = Math.Abs(v - tv);
                    double minUmeia = entry.meiaU + te.meiaU;
                    double minVmeia = entry.meiaV + te.meiaV;
                    if (diffU < minUmeia && diffV < minVmeia) score += PESO_CONFLITO_TAG;
                    else if (diffU < (minUmeia + _espacoG) && diffV < (minVmeia + _espacoG)) score += PESO_PROXIMIDADE_TAG;
                }

                double diffUC = u - entry.uConn, diffVC = v - entry.vConn;
                double dist = Ft2Mm(Math.Sqrt(diffUC * diffUC + diffVC * diffVC)) / _escala;
                foreach (var (mm, peso) in TABELA_DISTANCIA)
                {
                    if (dist > mm) score += peso;
                }

                if (ForaDaVista(u, v, entry.meiaU, entry.meiaV)) score += PESO_FORA_VISTA;
            }

            for (int i = 0; i < posicoes.Count; i++)
            {
                for (int j = i + 1; j < posicoes.Count; j++)
                {
                    double diffU = Math.Abs(posicoes[i].u - posicoes[j].u);
                    double diffV = Math.Abs(posicoes[i].v - posicoes[j].v);
                    double minU = grupo[i].meiaU + grupo[j].meiaU;
                    double minV = grupo[i].meiaV + grupo[j].meiaV;
                    if (diffU < minU && diffV < minV) score += PESO_CONFLITO_GRUPO;
                }
            }

            return score;
        }

        // ── Selecionar melhor layout ──────────────────────────────

        void SelecionarLayout(List<GrupoLayout> grupos, List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            var tagPosIdx = new Dictionary<long, int>();
            for (int k = 0; k < tagsPos.Count; k++)
                tagPosIdx[ElementIdCompat.ValorId(tagsPos[k].e.el.Id)] = k;

            foreach (var gr in grupos)
            {
                OpcaoLayout best = null;
                foreach (var op in gr.opcoes)
                {
                    if (best == null) { best = op; continue; }
                    if (op.score < best.score) best = op;
                    else if (op.score == best.score && op.prioridade < best.prioridade) best = op;
                }
                gr.melhor = best;

                if (best != null)
                {
                    for (int i = 0; i < gr.grupo.Count; i++)
                    {
                        gr.grupo[i].uTag = best.posicoes[i].u;
                        gr.grupo[i].vTag = best.posicoes[i].v;
                        gr.grupo[i].conflitos = 0;

                        if (tagPosIdx.TryGetValue(ElementIdCompat.ValorId(gr.grupo[i].el.Id), out int k))
                        {
                            tagsPos[k] = (best.posicoes[i].u, best.posicoes[i].v, gr.grupo[i]);
                        }
                    }
                }
            }
        }

        // ── Relatório debug completo ──────────────────────────────

        void MostrarRelatorioLayouts(List<GrupoLayout> grupos)
        {
            var sb = new StringBuilder();
            sb.AppendLine("ET.07 — LAYOUTS ESCOLHIDOS POR GRUPO");
            sb.AppendLine(new string('=', 62));
            sb.AppendLine();

            for (int gi = 0; gi < grupos.Count; gi++)
            {
                var gr = grupos[gi];
                sb.AppendLine($"Grupo {gi + 1} ({gr.grupo.Count} peca{(gr.grupo.Count == 1 ? "" : "s")})");
                sb.AppendLine(new string('-', 62));

                var top = gr.opcoes.OrderBy(o => o.score).Take(4).ToList();
                sb.AppendLine("  Candidatos (top 4):");
                foreach (var op in top)
                {
                    var mark = op == gr.melhor ? "  <-- ESCOLHIDO" : "";
                    sb.AppendLine($"    {op.nome,-20} score={op.score,6}  prio={op.prioridade}{mark}");
                }

                if (gr.melhor != null)
                {
                    sb.AppendLine("  Breakdown por peca (fis/ann + distancia):");
                    for (int i = 0; i < gr.grupo.Count; i++)
                    {
                        AlvoEntry entry = gr.grupo[i];
                        (double u, double v) = gr.melhor.posicoes[i];
                        int fis = PESO_CONFLITO_FISICO * CheckLista(u, v, entry.meiaU, entry.meiaV, _obstPhys, gr.idsGrupo);
                        int ann = PESO_CONFLITO_ANOTACAO * CheckLista(u, v, entry.meiaU, entry.meiaV, _obstAnnot, gr.idsGrupo);
                        double dUc = u - entry.uConn, dVc = v - entry.vConn;
                        double dist = Ft2Mm(Math.Sqrt(dUc * dUc + dVc * dVc)) / _escala;
                        int distPen = 0;
                        foreach (var (mm, peso) in TABELA_DISTANCIA)
                        {
                            if (dist > mm) distPen += peso;
                        }
                        string nm = TruncarTxt(GetFamilyName(entry.el), 26);
                        sb.AppendLine($"    {nm,-26} fis={fis,4} ann={ann,5} dist={dist,5:F1}mm/+{distPen,3}");
                    }
                }
                sb.AppendLine();
            }

            // Layout 3.0: diagnóstico de ARRANJO (tentativas) não é catálogo de pendências — segue em janela informativa fora da Conversa do Artemis.
            Artemis.FrontEnd.Shared.DialogoAviso.Info(null,
                "Resumo técnico dos arranjos testados em cada grupo de tags e do escolhido.",
                "Relatório de arranjo das tags",
                new Artemis.FrontEnd.Shared.OpcoesAviso { Detalhes = sb.ToString(), RotuloDetalhes = "Mostrar relatório" });
        }

        static string TruncarTxt(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > max ? s.Substring(0, max) : s;
        }

        // ══════════════════════════════════════════════════════════
        //  DESLOCAMENTO EM CASCATA (A.13 — substitui Route-Around)
        // ══════════════════════════════════════════════════════════

        void DeslocamentoCascata(List<AlvoEntry> entries, List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            // R-IDENT Sub 1 (validado 18/mai/2026): limite = 2 × ruins (cap quando perdendo)
            // Conformidade Missão Sub 4: macro canônico
            var ruinsInicial = IdentificarRuins(entries);
            if (ruinsInicial.Count == 0) return;  // R-IDENT Sub 2: fast path
            int maxIter = ruinsInicial.Count * FATOR_MAX_ITERACOES;

            int iterGastas = 0, trocasDir = 0, trocasBump = 0;
            var log = new List<string>();

            for (int iter = 0; iter < maxIter; iter++)
            {
                iterGastas = iter + 1;
                var ruins = IdentificarRuins(entries);
                if (ruins.Count == 0) break;

                bool trocou = false;

                foreach (var R in ruins)
                {
                    double distAntes = DistMmFolha(R.uTag, R.vTag, R.uConn, R.vConn);

                    // 1. DIRETO: candidatos ordenados por distância folha ao conector
                    var candidates = GerarCandidatosRadiais(R)
                        .OrderBy(c => DistMmFolha(c.u, c.v, R.uConn, R.vConn))
                        .ToList();

                    foreach (var cand in candidates)
                    {
                        var (bu, bv) = cand;
                        double distDepois = DistMmFolha(bu, bv, R.uConn, R.vConn);
                        if (distDepois >= distAntes - 0.1) continue;  // ★ TOLERÂNCIA FÍSICA

                        var idsLocal = new HashSet<long> { ElementIdCompat.ValorId(R.el.Id) };

                        // Candidato livre nesta posição?
                        if (CheckLista(bu, bv, R.meiaU, R.meiaV, _obstPhys, idsLocal) <= 0 &&
                            CheckLista(bu, bv, R.meiaU, R.meiaV, _obstAnnot, idsLocal) <= 0)
                        {
                            // 2. BLOQUEADOR: se outra tag ocupa candidato, fazer BUMP dele
                            var bloqueador = IdentificarBloqueador(bu, bv, R, tagsPos);

                            if (bloqueador != null)
                            {
                                // BUMP: tentar mover bloqueador pra outro candidato livre
                                var tagsSimBump = tagsPos
                                    .Where(t =>
                                        ElementIdCompat.ValorId(t.e.el.Id) != ElementIdCompat.ValorId(R.el.Id) &&
                                        ElementIdCompat.ValorId(t.e.el.Id) != ElementIdCompat.ValorId(bloqueador.el.Id))
                                    .ToList();
                                tagsSimBump.Add((bu, bv, R));

                                var cands2 = GerarCandidatosRadiais(bloqueador)
                                    .OrderBy(c => DistMmFolha(c.u, c.v, bloqueador.uConn, bloqueador.vConn))
                                    .ToList();

                                bool bumped = false;
                                foreach (var cand2 in cands2)
                                {
                                    var (b2u, b2v) = cand2;
                                    var idsLocal2 = new HashSet<long> {
                                        ElementIdCompat.ValorId(R.el.Id), ElementIdCompat.ValorId(bloqueador.el.Id)
                                    };

                                    if (CheckLista(b2u, b2v, bloqueador.meiaU, bloqueador.meiaV, _obstPhys, idsLocal2) <= 0 &&
                                        CheckLista(b2u, b2v, bloqueador.meiaU, bloqueador.meiaV, _obstAnnot, idsLocal2) <= 0 &&
                                        !ConflitaComAlgumaTag(b2u, b2v, bloqueador.meiaU, bloqueador.meiaV,
                                            tagsSimBump, new HashSet<long> { ElementIdCompat.ValorId(bloqueador.el.Id) }))
                                    {
                                        MoverTag(R, bu, bv, tagsPos);
                                        MoverTag(bloqueador, b2u, b2v, tagsPos);
                                        log.Add($"iter{iter + 1}  BUMP    {NomeCurto(R),-22} " +
                                            $"{distAntes,6:F1}mm -> {distDepois,6:F1}mm  (empurrou {NomeCurto(bloqueador)})");
                                        trocasBump++;
                                        trocou = true;
                                        bumped = true;
                                        break;
                                    }
                                }
                                if (bumped) break;  // volta pro outer foreach
                            }
                            else
                            {
                                // Sem bloqueador, candidato livre, dist melhora → DIRETO
                                MoverTag(R, bu, bv, tagsPos);
                                log.Add($"iter{iter + 1}  DIRETO  {NomeCurto(R),-22} " +
                                    $"{distAntes,6:F1}mm -> {distDepois,6:F1}mm");
                                trocasDir++;
                                trocou = true;
                                break;
                            }
                        }
                    }
                    if (trocou) break;  // ★ volta ao while com conjunto de ruins RECALCULADO
                }

                if (!trocou) break;  // R-IDENT Sub 3: parada cartesiana
            }
        }

        // ── Helpers de deslocamento (A.13) ───────────────────────

        List<AlvoEntry> IdentificarRuins(List<AlvoEntry> entries)
        {
            // R-IDENT Sub 3 + Sub 5: Definição macro canônica do Missão 5.7
            // Tag é "ruim" quando distFolha > 50mm (DIST_RUIM_MM)
            return entries
                .Where(e => DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn) > DIST_RUIM_MM)
                .OrderByDescending(e => DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn))
                .ToList();
        }

        List<(double u, double v)> GerarCandidatosRadiais(AlvoEntry e)
        {
            var lista = new List<(double, double)>();

            // 4 cardeais
            lista.Add((e.uEl + e.raioU + _offset + e.meiaU, e.vConn));  // Direita
            lista.Add((e.uConn, e.vEl + e.raioV + _offset + e.meiaV));  // Topo
            lista.Add((e.uEl - e.raioU - _offset - e.meiaU, e.vConn));  // Esquerda
            lista.Add((e.uConn, e.vEl - e.raioV - _offset - e.meiaV));  // Base

            // Radiais (8 ângulos × 6 anéis), ancorados no conector
            double raioBase = Math.Max(e.raioU + _offset + e.meiaU, e.raioV + _offset + e.meiaV);
            double passoRaio = MmP(PASSO_ANEL_MM);
            for (int iRaio = 1; iRaio <= MAX_ANEIS_RADIAL; iRaio++)
            {
                double raio = raioBase + iRaio * passoRaio;
                for (int iAng = 0; iAng < 8; iAng++)
                {
                    double ang = iAng * Math.PI / 4;
                    double u = e.uConn + raio * Math.Cos(ang);
                    double v = e.vConn + raio * Math.Sin(ang);
                    lista.Add((u, v));
                }
            }

            return lista;
        }

        double DistMmFolha(double u1, double v1, double u2, double v2)
        {
            double du = u1 - u2, dv = v1 - v2;
            // CORRIGIDO 20/03/2026: Ft2Mm(dist) = mm no modelo → / escala = mm na folha
            return Ft2Mm(Math.Sqrt(du * du + dv * dv)) / _escala;
        }

        AlvoEntry IdentificarBloqueador(double u, double v, AlvoEntry R,
            List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            foreach (var (tu, tv, te) in tagsPos)
            {
                if (ElementIdCompat.ValorId(te.el.Id) == ElementIdCompat.ValorId(R.el.Id)) continue;
                double minU = R.meiaU + te.meiaU;
                double minV = R.meiaV + te.meiaV;
                if (Math.Abs(u - tu) < minU && Math.Abs(v - tv) < minV)
                    return te;
            }
            return null;
        }

        bool ConflitaComAlgumaTag(double u, double v, double mu, double mv,
            List<(double u, double v, AlvoEntry e)> tagsSim, HashSet<long> ignorar)
        {
            foreach (var (tu, tv, te) in tagsSim)
            {
                if (ignorar.Contains(ElementIdCompat.ValorId(te.el.Id))) continue;
                double minU = mu + te.meiaU;
                double minV = mv + te.meiaV;
                if (Math.Abs(u - tu) < minU && Math.Abs(v - tv) < minV) return true;
            }
            return false;
        }

        void MoverTag(AlvoEntry e, double u, double v,
            List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            e.uTag = u; e.vTag = v; e.conflitos = 0;
            for (int i = 0; i < tagsPos.Count; i++)
            {
                if (ElementIdCompat.ValorId(tagsPos[i].e.el.Id) == ElementIdCompat.ValorId(e.el.Id))
                {
                    tagsPos[i] = (u, v, e);
                    return;
                }
            }
        }

        // Nome curto pro log de movimentos
        string NomeCurto(AlvoEntry e)
        {
            try { return TruncarTxt(GetFamilyName(e.el), 22); }
            catch { return "?"; }
        }

        void MostrarRelatorioBump(List<AlvoEntry> ruinsInicial, int iterGastas, int maxIter,
            int trocasDir, int trocasBump, List<string> log, List<AlvoEntry> entries)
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

            var ruinsFinais = IdentificarRuins(entries);
            sb.AppendLine($"Ruins restantes   : {ruinsFinais.Count}");
            if (ruinsFinais.Count > 0)
            {
                foreach (var e in ruinsFinais.Take(10))
                {
                    double d = DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn);
                    sb.AppendLine($"    {NomeCurto(e),-22} {d,6:F1}mm");
                }
            }
            sb.AppendLine();
            if (log.Count > 0)
            {
                sb.AppendLine("Log de movimentos:");
                foreach (var l in log) sb.AppendLine($"  {l}");
            }

            // Layout 3.0: nenhuma mensagem de processo entra na Conversa do Artemis.
            Artemis.FrontEnd.Shared.DialogoAviso.Info(null,
                "Resumo técnico do deslocamento em cascata: tags longe do elemento e os movimentos feitos.",
                "Relatório de deslocamento de tags",
                new Artemis.FrontEnd.Shared.OpcoesAviso { Detalhes = sb.ToString(), RotuloDetalhes = "Mostrar relatório" });
        }

        // ══════════════════════════════════════════════════════════
        //  ÚLTIMA TENTATIVA — sobreposição em candidatos radiais
        // ══════════════════════════════════════════════════════════
        /// <summary>
        /// Fase final do posicionamento. Para cada tag que ainda colide com tags
        /// vizinhas, avalia os candidatos radiais (4 cardeais + anéis de 8 ângulos
        /// ao redor do conector) e escolhe o de menor score entre os que não batem
        /// em nenhuma tag e ficam dentro da vista. Se nenhum servir, escolhe o de
        /// menor score entre todos, com batida em tag e saída da vista penalizadas.
        ///
        /// Esta função NÃO compete com DeslocamentoCascata: roda DEPOIS dela,
        /// trata das sobreposições residuais.
        /// </summary>
        void ResolverSobreposicaoFinal(
            List<AlvoEntry> entries,
            List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            // Identificar tags ainda em sobreposição com outra tag (bbox 2D)
            var emSobre = new List<AlvoEntry>();
            foreach (var ae in entries)
            {
                bool temSobre = false;
                foreach (var ao in entries)
                {
                    if (ElementIdCompat.ValorId(ae.el.Id) == ElementIdCompat.ValorId(ao.el.Id)) continue;
                    double minU = ae.meiaU + ao.meiaU;
                    double minV = ae.meiaV + ao.meiaV;
                    if (Math.Abs(ae.uTag - ao.uTag) < minU &&
                        Math.Abs(ae.vTag - ao.vTag) < minV)
                    {
                        temSobre = true;
                        break;
                    }
                }
                if (temSobre) emSobre.Add(ae);
            }

            if (emSobre.Count == 0) return;

            // Processar em ordem desc por distância folha do conector — primeiro as
            // que estão mais longe da bolinha, depois refinando as mais próximas
            emSobre.Sort((x, y) =>
                DistMmFolha(y.uTag, y.vTag, y.uConn, y.vConn).CompareTo(
                DistMmFolha(x.uTag, x.vTag, x.uConn, x.vConn)));

            int movidas = 0;
            var logSobre = new List<string>();

            foreach (var ent in emSobre)
            {
                var cands = GerarCandidatosRadiais(ent);

                double melhorU = ent.uTag, melhorV = ent.vTag;
                bool achou = false;
                int melhorScore = int.MaxValue;

                var idsElem = new HashSet<long> { ElementIdCompat.ValorId(ent.el.Id) };

                // Helper pra avaliar um candidato com cálculo COMPLETO (obstáculos,
                // distância, fora da vista, batida c/ tag) — corrigido
                // v13.13 depois do teste visual mostrar tag invadindo desenho.
                int ScoreCompleto(double u, double v, bool batTag, bool foraVista)
                {
                    int s = 0;
                    s += PESO_CONFLITO_FISICO * CheckLista(u, v, ent.meiaU, ent.meiaV, _obstPhys, idsElem);
                    s += PESO_CONFLITO_ANOTACAO * CheckLista(u, v, ent.meiaU, ent.meiaV, _obstAnnot, idsElem);

                    double dist = DistMmFolha(u, v, ent.uConn, ent.vConn);
                    foreach (var (mm, peso) in TABELA_DISTANCIA)
                    {
                        if (dist > mm) s += peso;
                    }

                    if (batTag) s += 100000;
                    if (foraVista) s += PESO_FORA_VISTA;
                    return s;
                }


                // PASSE 1: candidato SEM batida em nenhuma tag e dentro da vista (preferido)
                foreach (var (cu, cv) in cands)
                {
                    if (ConflitaComAlgumaTag(cu, cv, ent.meiaU, ent.meiaV, tagsPos, idsElem)) continue;
                    if (ForaDaVista(cu, cv, ent.meiaU, ent.meiaV)) continue;
                    int s = ScoreCompleto(cu, cv, false, false);
                    if (s < melhorScore)
                    {
                        melhorScore = s;
                        melhorU = cu; melhorV = cv;
                        achou = true;
                    }
                }

                // PASSE 2: nenhum livre — menor score entre todos, com penalidades
                if (!achou)
                {
                    foreach (var (cu, cv) in cands)
                    {
                        bool batTag = ConflitaComAlgumaTag(cu, cv, ent.meiaU, ent.meiaV, tagsPos, idsElem);
                        bool foraVista = ForaDaVista(cu, cv, ent.meiaU, ent.meiaV);
                        int s = ScoreCompleto(cu, cv, batTag, foraVista);
                        if (s < melhorScore)
                        {
                            melhorScore = s;
                            melhorU = cu; melhorV = cv;
                            achou = true;
                        }
                    }
                }

                if (achou)
                {
                    double distAntes = DistMmFolha(ent.uTag, ent.vTag, ent.uConn, ent.vConn);
                    double distDepois = DistMmFolha(melhorU, melhorV, ent.uConn, ent.vConn);
                    MoverTag(ent, melhorU, melhorV, tagsPos);
                    movidas++;
                    logSobre.Add($"{NomeCurto(ent),-22} {distAntes,6:F1}mm -> {distDepois,6:F1}mm  (score={melhorScore})");
                }
            }
        }

        // ══════════════════════════════════════════════════════════
        //  INSERIR TAGS
        // ══════════════════════════════════════════════════════════
        (int inseridas, int erros) InserirTags(List<AlvoEntry> entries)
        {
            int inseridas = 0, erros = 0;
            double minElbowFt = MmP(MIN_ELBOW_MM);  // mm de folha → unidades do modelo

            _d216Ins.Clear();                                            // C.3: ganchos para a marcação e o inventário da Etapa 3
            _d216Gravadas = -1;
            _d216Commit = "nao chegou ao commit";

            using (Transaction t = new Transaction(_doc, "RaltaTix - Tags Eq. Mecanico"))
            {
                t.Start();
                try
                {
                    var placed = new Dictionary<long, (IndependentTag tag, double dU, double dV)>();
                    var boxByEl = new Dictionary<long, Artemis.BackEnd.Detalhamento.CaixaTextoTag>();  // NERVO-286: caixa do texto no minuto acc, por id do elemento
                    // Passada 1: Create + Regenerate por tag + medição RENDERIZADA
                    foreach (var e in entries)
                    {
                        try
                        {
                            var sym = GetSymForEl(e.el);
                            if (sym == null) { erros++; continue; }

                            var r = new Reference(e.el);
                            // TAG Sub 3: head recebe o ponto EXATO do conector (não o centro do BB)
                            var refPt = e.connPt;
                            var tagPos = PtDeUv(e.uTag, e.vTag, refPt);  // Z de refPt + U/V do tagPos
                            var tag = IndependentTag.Create(_doc,
                                sym.Id, _view.Id, r, false,
                                TagOrientation.Horizontal, tagPos);   // Horizontal: sempre, independente de RO/RV
                            tag.TagHeadPosition = tagPos;

                            _doc.Regenerate();
                            double dU = 0, dV = 0;
                            var tbb = tag.get_BoundingBox(_view);
                            if (tbb != null)
                            {
                                var (tu, tv) = UvDePt(tag.TagHeadPosition);
                                var tbbUv = BbParaUv(tbb);
                                if (tbbUv.HasValue)
                                {
                                    // Desloca do CENTRO da bbox projetada (aprovado 16/06/2026 — menor erro vetorial)
                                    double cu = (tbbUv.Value.uMin + tbbUv.Value.uMax) / 2.0;
                                    double cv = (tbbUv.Value.vMin + tbbUv.Value.vMax) / 2.0;
                                    dU = cu - tu;
                                    dV = cv - tv;
                                }
                            }
                            placed[ElementIdCompat.ValorId(e.el.Id)] = (tag, dU, dV);
                            try   // D.E.1: caixa de texto medida no minuto acc, com o tipo do tag inserido (ord. 14.07.2026 c)
                            {
                                int nL;
                                boxByEl[ElementIdCompat.ValorId(e.el.Id)] = Artemis.BackEnd.Detalhamento.MedidorCaixaTexto.Medir(tag, _view, _right, _up, out nL);
                            }
                            catch { }  // diagnóstico não compromete a inserção
                        }
                        catch { erros++; }
                    }

                    // Passada 2: Leader + cotovelo + posição final para todas
                    foreach (var e in entries)
                    {
                        if (!placed.ContainsKey(ElementIdCompat.ValorId(e.el.Id))) continue;
                        var (tag, dU, dV) = placed[ElementIdCompat.ValorId(e.el.Id)];

                        try
                        {
                            tag.HasLeader = true;
                            tag.LeaderEndCondition = LeaderEndCondition.Free;
                            // TAG Sub 3: ancora no conector EXATO da peça (não no centro do BB)
                            var refPt = e.connPt;
                            var atualizada = PtDeUv(e.uTag, e.vTag, refPt);

                            // Cotovelo ortogonal: centro real do texto (posição + delta medido na
                            // passada 1) alinhado ao conector no eixo dominante; o elbow mínimo
                            // evita trecho degenerado junto ao conector.
                            double pU = e.uTag + dU, pV = e.vTag + dV;
                            double diffU = e.uConn - pU, diffV = e.vConn - pV;
                            double schU, schV;
                            if (Math.Abs(diffU) >= Math.Abs(diffV))
                            {
                                schU = e.uConn; schV = pV;
                                if (Math.Abs(schV - e.vConn) < minElbowFt)
                                    schV = e.vConn + (pV >= e.vConn ? minElbowFt : -minElbowFt);
                            }
                            else
                            {
                                schU = pU; schV = e.vConn;
                                if (Math.Abs(schU - e.uConn) < minElbowFt)
                                    schU = e.uConn + (pU >= e.uConn ? minElbowFt : -minElbowFt);
                            }

                            var refEmbed = new Reference(e.el);
                            var schPt = PtDeUv(schU, schV, refPt);
                            // LeaderEndCondition.Free precisa de POLILINHA de 3 pontos:
                            // head (tag) → elbow (cotovelo) → foot (exato na peça, com embed).
                            // Ordem: SetLeaderEnd → SetLeaderElbow → TagHeadPosition
                            tag.SetLeaderEnd(refEmbed, e.connPt);  // foot no conector EXATO
                            tag.SetLeaderElbow(refEmbed, schPt);
                            tag.TagHeadPosition = atualizada;

                            inseridas++;
                            boxByEl.TryGetValue(ElementIdCompat.ValorId(e.el.Id), out var cx);
                            _d216Ins.Add((tag, refEmbed, e.el, cx));   // C.3: marca vai no commit, não na transação viva
                        }
                        catch { erros++; }
                    }

                    // Commit SEM Regenerate final — anti-loop infinito.
                    var __d216CommitStatus = t.Commit();
                    _d216Commit = __d216CommitStatus.ToString();
                    if (__d216CommitStatus != TransactionStatus.Committed)
                    {
                        _d216Ins.Clear();                                   // C.3: zero invenção — gravada só o que se consolidou
                        _d216Gravadas = 0;
                    }
                    else
                    {
                        _d216Gravadas = inseridas;
                    }
                }
                catch { t.RollBack(); _d216Ins.Clear(); _d216Commit = "excecao (RollBack)"; _d216Gravadas = 0; throw; }
            }

            return (inseridas, erros);
        }

        // ══════════════════════════════════════════════════════════
        //  ET.ELBOW-PONTA-SEM-BOLINHA (CAMADA 2, PROMPT-100) — NERVO-282..289
        // ══════════════════════════════════════════════════════════
        /// <summary>Estica as tags com comprimento não-nulo e sem bolinha (h_e) acc. Não-fatal.</summary>
        private void ProlongarPontasSemBolinhaEquip()
        {
            _d216Tel.Reset();                                                                  // NERVO-287: zera no começo (reexecução não acumula)
            var lista = new List<Artemis.BackEnd.Detalhamento.TagEquipD216>(_d216Ins.Count);   // NERVO-108: tag gravada → projeção local
            foreach (var t in _d216Ins)
                lista.Add(new Artemis.BackEnd.Detalhamento.TagEquipD216 { Tag = t.Tag, Ref = t.Ref, IdAlvo = ElementIdCompat.ValorId(t.Alvo.Id), Cx = t.Cx, Alvo = t.Alvo });
            Artemis.BackEnd.Detalhamento.PontaSemBolinhaEquipD216.Prolongar(_doc, lista, _d216Cache, _right, _up,
                MmP(1.0), _d216Tel, MedirEnvoltoriaD216, _d216Gravadas, _d216Commit);          // NERVO-287: telemetria (warning→folha); NERVO-290 D.15: envoltória + gravadas/commit para diagnóstico
        }
        /// <summary>CAMADA 4 (D.13/D.15): envoltória 2D composta (Fase 2 visual + Fase 1 propertiesBB) do elemento alvo.</summary>
        private void MedirEnvoltoriaD216(Artemis.BackEnd.Detalhamento.TagEquipD216 t)
        {
            if (t == null || t.Alvo == null) return;
            var uv = BbVisualParaUv(t.Alvo);  // TAG-EQMEC-001 Fase 3: UV uniformizado
            if (!uv.HasValue) return;          // sem envoltória → Fase 1 apenas (D.13(e))
            t.TemEnvoltoria = true;
            t.EnvU0 = uv.Value.uMin; t.EnvV0 = uv.Value.vMin; t.EnvU1 = uv.Value.uMax; t.EnvV1 = uv.Value.vMax;
        }

        // ══════════════════════════════════════════════════════════
        //  CLASSES DE DADOS
        // ══════════════════════════════════════════════════════════
        class AlvoEntry
        {
            public Element el;
            public XYZ centro;
            public XYZ connPt;        // TAG Sub 3: ponto EXATO do connector da peça (alvo do embed de leader)
            public double cx, cy;
            public double uEl, vEl;       // posição do elemento na vista (UV centro)
            public double uConn, vConn;   // ponto de conector (UV)
            public double raioU, raioV;   // metade do BB projetado da peça na vista
            public double meiaU, meiaV;   // metade da tag no UV

            public double uTag, vTag;
            public int conflitos;
        }

        // ══════════════════════════════════════════════════════════
        //  A.13 — LAYOUT INTELLIGENT (classes)
        // ══════════════════════════════════════════════════════════
        class OpcaoLayout
        {
            public string nome;
            public int score;
            public int prioridade;   // 0=Split, 1=Cascata, 2=Coluna, 3=Linha, 4=Escalonado, 5=Push, 99=Individual
            public List<(double u, double v)> posicoes;
        }

        class GrupoLayout
        {
            public List<AlvoEntry> grupo;
            public List<OpcaoLayout> opcoes;
            public HashSet<long> idsGrupo;
            public OpcaoLayout melhor;
        }
    }
}
