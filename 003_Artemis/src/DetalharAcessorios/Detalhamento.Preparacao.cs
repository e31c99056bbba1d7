using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
namespace DetalharAcessorios
{
    public partial class Detalhamento : IExternalCommand
    {
        // ════════════════════════════════════════════════════════════════
        // CARREGAR PREFERÊNCIAS INTERNAS
        // ════════════════════════════════════════════════════════════════
        void CarregarPreferencias()
        {
            _cfgFamiliaAcc = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("selfam_acessorio", "");
            if (string.IsNullOrWhiteSpace(_cfgFamiliaAcc))
            {
                _cfgFamiliaAcc = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("selfam_acc", "");
            }
            _cfgTipoTagAcc = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("seltipo_acessorio", "");

            _excecoes = Artemis.BackEnd.Detalhamento.ExcecoesDoMotor.Carregar(
                new Artemis.BackEnd.Detalhamento.ExcecoesDoMotor.Cfg
                {
                    Prefixo = "filtro_ignorar_acessorio_",
                    ChaveLegado = "acc_skip_keywords" /*legado*/,
                    PalavrasFabrica = "" /*sem exclusões de fábrica*/,
                    LegadoSoFamilia = true,
                    Rotulo = "acessorio",
                });

            int poluicaoBase = Artemis.FrontEnd.Shared.PadraoFabrica.ValorInt("poluicao_acessorio", 50);
            if (!int.TryParse(Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("poluicao_acessorio", poluicaoBase.ToString()), out _densidadePoluicao))
                _densidadePoluicao = poluicaoBase;
            if (_densidadePoluicao < 0)
                _densidadePoluicao = 0;
            if (_densidadePoluicao > 100)
                _densidadePoluicao = 100;

            _condicoes = new List<Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca>();
            try
            {
                string prefPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "preferencias.cfg");
                if (File.Exists(prefPath))
                {
                    foreach (string ln in Artemis.FrontEnd.Shared.CfgTexto.LerLinhas(prefPath))
                    {
                        if (ln.StartsWith("acessorio_condicao="))
                        {
                            var c = Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca.Desserializar(ln.Substring("acessorio_condicao=".Length));
                            if (c != null && c.Regras.Count > 0 && !string.IsNullOrWhiteSpace(c.TagFamiliaNome))
                                _condicoes.Add(c);
                        }
                    }
                }
            }
            catch { _condicoes = new List<Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca>(); }

            CarregarPesosObstaculoAcessorio();
            CarregarFlagsDoCustoLeaderAcessorio();
            CarregarFlagsDoMotorAcessorio();
            CarregarFlagsDoMotorVarreduraAcessorio();
            CarregarFlagsDaSilhuetaAcessorio();
            CarregarFlagsDoLequeAcessorio();
            CarregarFlagsDaNegociacaoAcessorio();
        }

        // ════════════════════════════════════════════════════════════════
        // VERIFICAÇÕES
        // ════════════════════════════════════════════════════════════════
        bool VerificarVista()
        {
            // Vista-alvo do lote.
            var vl = Artemis.BackEnd.Detalhamento.VistaDoLote.Resolver(_uidoc);
            if (vl == null || vl.IsTemplate)
            {
                LogarSaidaSilenciosa("ERRO: abra uma vista valida (Planta, Corte, Elevacao, 3D, etc.).");
                return false;
            }
            if (vl is View3D && !((View3D)vl).IsLocked)
            {
                LogarSaidaSilenciosa("ERRO: a vista 3D precisa estar com orientacao bloqueada.");
                return false;
            }

            _view    = vl;
            _escala  = vl.Scale;
            IAPosIniciarVistaAcessorio();
            _right   = vl.RightDirection;
            _up      = vl.UpDirection;
            CalcViewUv();
            return true;
        }

        void CalcViewUv()
        {
            // Crop view: only elements IN the crop can appear on the sheet.
            (double uMin, double vMin, double uMax, double vMax)? _cropUv = null;
            // Geometric-only crop (CropBox without annotation offsets).
            (double uMin, double vMin, double uMax, double vMax)? _cropGeoUv = null;
            // 3D section box also limits what's visible.
            (double uMin, double vMin, double uMax, double vMax)? _sbUv = null;

            // --- Crop Region ---
            // CropBox gives the geometric-only extent (without annotation offsets).
            // GetCropRegionShapeManager gives offsets: Top/Bottom/Left/Right AnnotationCropOffset.
            // Clipped view = CropBox expanded by offsets (each side independently).
            if (_view.CropBoxActive)
            {
                try
                {
                    // Geometric crop region only (CropBox)
                    var cbox     = _view.CropBox;
                    var cbCorners = UvBoundsOfBb(cbox, cbox.Transform);

                    // Pure geometric boundary
                    _cropGeoUv = cbCorners;

                    // Expande o recorte com os offsets de anotacao (escalados para o modelo).
                    try
                    {
                        var cropMgr = _view.GetCropRegionShapeManager();
                        if (cropMgr != null)
                        {
                            double sc    = _view.Scale > 0 ? _view.Scale : 1.0;
                            double topOff    = cropMgr.TopAnnotationCropOffset    * sc;
                            double bottomOff = cropMgr.BottomAnnotationCropOffset * sc;
                            double leftOff   = cropMgr.LeftAnnotationCropOffset   * sc;
                            double rightOff  = cropMgr.RightAnnotationCropOffset  * sc;
                            cbCorners = (cbCorners.uMin - leftOff, cbCorners.vMin - bottomOff,
                                         cbCorners.uMax + rightOff, cbCorners.vMax + topOff);
                        }
                    }
                    catch { }

                    _cropUv = cbCorners;
                }
                catch { }
            }

            // --- Section Box (3D only) ---
            if (_view is View3D vista3D && vista3D.IsSectionBoxActive)
            {
                try
                {
                    var sb = vista3D.GetSectionBox();
                    _sbUv = UvBoundsOfBb(sb, sb.Transform);
                }
                catch { }
            }

            // --- Intersection: crop ∩ section box ---
            if (_cropUv != null && _sbUv != null)
            {
                var (c_uMin, c_vMin, c_uMax, c_vMax) = _cropUv.Value;
                var (s_uMin, s_vMin, s_uMax, s_vMax) = _sbUv.Value;
                double u1 = Math.Max(c_uMin, s_uMin);
                double v1 = Math.Max(c_vMin, s_vMin);
                double u2 = Math.Min(c_uMax, s_uMax);
                double v2 = Math.Min(c_vMax, s_vMax);
                _viewUv = (u1 < u2 && v1 < v2) ? (u1, v1, u2, v2) : _sbUv;
            }
            else _viewUv = _cropUv ?? _sbUv;

            // _viewUvModelo: recorte geometrico (sem offsets de anotacao) ∩ section box.
            if (_cropGeoUv != null && _sbUv != null)
            {
                var (c_uMin, c_vMin, c_uMax, c_vMax) = _cropGeoUv.Value;
                var (s_uMin, s_vMin, s_uMax, s_vMax) = _sbUv.Value;
                double u1 = Math.Max(c_uMin, s_uMin);
                double v1 = Math.Max(c_vMin, s_vMin);
                double u2 = Math.Min(c_uMax, s_uMax);
                double v2 = Math.Min(c_vMax, s_vMax);
                _viewUvModelo = (u1 < u2 && v1 < v2) ? (u1, v1, u2, v2) : _sbUv;
            }
            else _viewUvModelo = _cropGeoUv ?? _sbUv;
        }

        /// <summary>Retorna true se a caixa centrada em (uC, vC) com meias-medidas mu/mv vaza a viewport em qualquer lado.</summary>
        bool ForaDaVista(double uC, double vC, double mu, double mv)
        {
            if (_viewUv == null) return false;
            var vist = _viewUv.Value;
            return uC - mu < vist.uMin || uC + mu > vist.uMax ||
                   vC - mv < vist.vMin || vC + mv > vist.vMax;
        }

        (double u, double v) UvDePt(XYZ pt)
        { double u = pt.X*_right.X + pt.Y*_right.Y + pt.Z*_right.Z; double v = pt.X*_up.X + pt.Y*_up.Y + pt.Z*_up.Z; return (u, v); }

        XYZ PtDeUv(double uAlvo, double vAlvo, XYZ refPt)
        { var (uR, vR) = UvDePt(refPt); double du = uAlvo - uR, dv = vAlvo - vR;
          return new XYZ(refPt.X + _right.X*du + _up.X*dv, refPt.Y + _right.Y*du + _up.Y*dv, refPt.Z + _right.Z*du + _up.Z*dv); }

        (double uMin, double vMin, double uMax, double vMax)? BbParaUv(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            var cs = new[] {
                new XYZ(bb.Min.X,bb.Min.Y,bb.Min.Z),new XYZ(bb.Max.X,bb.Min.Y,bb.Min.Z),new XYZ(bb.Min.X,bb.Max.Y,bb.Min.Z),new XYZ(bb.Max.X,bb.Max.Y,bb.Min.Z),
                new XYZ(bb.Min.X,bb.Min.Y,bb.Max.Z),new XYZ(bb.Max.X,bb.Min.Y,bb.Max.Z),new XYZ(bb.Min.X,bb.Max.Y,bb.Max.Z),new XYZ(bb.Max.X,bb.Max.Y,bb.Max.Z) };
            double umn=double.MaxValue,vmn=double.MaxValue,umx=double.MinValue,vmx=double.MinValue;
            foreach(XYZ p in cs){var (u,v)=UvDePt(p);if(u<umn)umn=u;if(u>umx)umx=u;if(v<vmn)vmn=v;if(v>vmx)vmx=v;}
            return (umn,vmn,umx,vmx);
        }

        /// <summary>Compute UV bounds of a BoundingBoxXYZ that lives in the view's local coordinate system.
        /// Uses the bbx.Transform to compute proper world corners, then projects to UV space.</summary>
        (double uMin, double vMin, double uMax, double vMax) UvBoundsOfBb(BoundingBoxXYZ bbx, Transform xform)
        {
            // Build the 8 corners of the box in local coords, transform to world, project to UV
            double umn = double.MaxValue, vmn = double.MaxValue, umx = double.MinValue, vmx = double.MinValue;
            double[] xs = { bbx.Min.X, bbx.Max.X };
            double[] ys = { bbx.Min.Y, bbx.Max.Y };
            double[] zs = { bbx.Min.Z, bbx.Max.Z };
            foreach (double x in xs)
                foreach (double y in ys)
                    foreach (double z in zs)
                    {
                        var localPt = new XYZ(x, y, z);
                        var worldPt = xform != null ? xform.OfPoint(localPt) : localPt;
                        var (u, v) = UvDePt(worldPt);
                        if (u < umn) umn = u;
                        if (u > umx) umx = u;
                        if (v < vmn) vmn = v;
                        if (v > vmx) vmx = v;
                    }
            return (umn, vmn, umx, vmx);
        }

        /// <summary>Returns the UV point unchanged (viewport clamp disabled).</summary>
        (double uC, double vC) ClampUv(double u, double v, double mu, double mv)
        {
            return (u, v); // viewport clamp disabled
        }

        static double M2Ft(double mm) => mm / 304.8;
        static double Ft2Mm(double ft) => ft * 304.8;
        double MmP(double mmFolha) => M2Ft(mmFolha * _escala);

        // ════════════════════════════════════════════════════════════════
        // TAGS
        // ════════════════════════════════════════════════════════════════
        bool CarregarFamiliasTag()
        {
            // Coletar familias de tags de pecas
            var allFamilies = new FilteredElementCollector(_doc)
                .OfClass(typeof(Family)).Cast<Family>().ToList();

            var acc = ColetarFamiliasTagAcessorio(allFamilies);
            if (acc.Count == 0) { LogarSaidaSilenciosa("ERRO: nenhuma familia PipeAccessoryTags encontrada."); return false; }

            // Escolha da tag principal de acessório.
            Artemis.Shared.EscolhaFamiliaTagConexao srcAcc;
            _symTagAcc = ResolverTagPrincipalAcessorio(acc, out srcAcc);
            // Família selecionada nas Preferências mas não resolvida neste projeto.
            if (srcAcc == Artemis.Shared.EscolhaFamiliaTagConexao.SelecionadaNaoResolvida)
            {
                Artemis.BackEnd.Detalhamento.EscolhaConfigurada.LogarAusencia(_cfgFamiliaAcc, "família de tag de acessório", "neste projeto");
                LogarSaidaSilenciosa("ERRO: família de tag de acessório \"" + _cfgFamiliaAcc.Trim() + "\" (Preferências) não existe neste projeto.");
                return false;
            }
            if (_symTagAcc == null) { LogarSaidaSilenciosa("ERRO: tipo de tag nao encontrado."); return false; }
            LogarSaidaSilenciosa(Artemis.BackEnd.Detalhamento.FamiliaTagPecaAcessorio.LinhaEscolha(Artemis.Shared.CategoriaTagRaltaTix.Acessorio, srcAcc, _symTagAcc, "selfam_acessorio", _cfgFamiliaAcc));
            // Registra quando a família foi adotada sem configuração.
            try { if (Artemis.BackEnd.Detalhamento.EscolhaConfigurada.SubstituicaoEhLegitima(_cfgFamiliaAcc)) Artemis.BackEnd.Detalhamento.EscolhaConfigurada.LogarAdocaoSemConfiguracao("família de tag de acessório", _symTagAcc.FamilyName); } catch { }

            using (var t = new Transaction(_doc, "Ativar tag acc"))
            {
                t.Start();
                if (!_symTagAcc.IsActive) _symTagAcc.Activate();
                t.Commit();
            }

            // Resolve tag por (familia, tipo) das Condicoes de Acessorio
            _symPorCondicao = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
            if (_condicoes != null && _condicoes.Count > 0)
            {
                var paraAtivarC = new List<FamilySymbol>();
                foreach (var cd in _condicoes)
                {
                    string k = cd.TagFamiliaNome + "|" + cd.TagTipoNome;
                    if (_symPorCondicao.ContainsKey(k)) continue;
                    if (!acc.TryGetValue(cd.TagFamiliaNome, out Family fam)) {
                        LogarSaidaSilenciosa("[condicao] familia de tag '" + cd.TagFamiliaNome +
                            "' (acessorio_condicao) nao esta neste projeto: os elementos dela recebem a tag principal");
                        continue; }
                    FamilySymbol sym = null;
                    if (!string.IsNullOrWhiteSpace(cd.TagTipoNome))
                    {
                        foreach (ElementId sid in fam.GetFamilySymbolIds())
                        {
                            var s = _doc.GetElement(sid) as FamilySymbol;
                            if (s == null) continue;
                            if (s.Name == cd.TagTipoNome) { sym = s; break; }
                        }
                    }
                    if (sym == null)
                    {
                        // Fallback: TIPO_TAG_PREFERIDO ou primeiro
                        foreach (ElementId sid in fam.GetFamilySymbolIds())
                        {
                            var s = _doc.GetElement(sid) as FamilySymbol;
                            if (s == null) continue;
                            string src = s.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "";
                            if (src == TIPO_TAG_PREFERIDO) { sym = s; break; }
                            if (sym == null) sym = s;
                        }
                    }
                    if (sym != null)
                    {
                        _symPorCondicao[k] = sym;
                        if (!sym.IsActive) paraAtivarC.Add(sym);
                    }
                }
                if (paraAtivarC.Count > 0)
                {
                    using (var t = new Transaction(_doc, "Ativar tags de condicoes"))
                    {
                        t.Start();
                        foreach (var s in paraAtivarC)
                            try { if (!s.IsActive) s.Activate(); } catch { }
                        t.Commit();
                    }
                }
            }

            // Pré-resolve as tags da Tabela de Regras de acessório.
            if (!ResolverTagsPorRegraAcessorio(acc)) return false;

            return true;
        }

        // Resolve symbol da tag para um elemento (prioridade: Condição > Regra > Principal).
        FamilySymbol GetSymForEl(Element el)
        {
            try
            {
                // Condicoes por familia+tipo do elemento
                if (_condicoes != null && _condicoes.Count > 0 && el != null)
                {
                    var ec = el.Category;
                    if (ec != null && ec.Id.ValorId() == -2008055L)
                    {
                        var c = DetalharPecasHidrossanitarias.AvaliadorCondicoesPeca.PrimeiraQueCasa(el, _condicoes);
                        if (c != null && _symPorCondicao != null &&
                            _symPorCondicao.TryGetValue(c.TagFamiliaNome + "|" + c.TagTipoNome, out FamilySymbol s) && s != null)
                            return s;
                    }
                }
            }
            catch { }
            // Fim cond — cai em regras/principal.
            try
            {
                if (el != null && el.Category != null && el.Category.Id.ValorId() == -2008055L)
                {
                    var sym = SymPorRegraAcessorio(el);
                    if (sym != null) return sym;
                }
            }
            catch { }
            return _symTagAcc;
        }

        void CriarParametrosArtemis()
        {
            // Em lote, executa uma única vez por documento.
            string fav = null;
            if (Artemis.BackEnd.Detalhamento.MedidasDoLote.Ligado)
            {
                fav = "criar-param|05.5|" + _doc.PathName + "|" + _doc.Title;
                object dummy; if (Artemis.BackEnd.Detalhamento.MedidasDoLote.TentarObj(fav, out dummy)) return;
            }
            CriarParametrosArtemisNucleo();
            if (fav != null) Artemis.BackEnd.Detalhamento.MedidasDoLote.GuardarObj(fav, true);
        }
        void CriarParametrosArtemisNucleo()
        {
            var list = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_PipeAccessory).WhereElementIsNotElementType().ToList();

            var all = list;
            if (all.Count == 0) return;

            // Criar os shared params primeiro
            if (all[0].LookupParameter(PARAM_ARTEMIS_1) == null)
                CriarSharedParams(list);

            try { CarregarFlagsDaFronteiraAcessorio(); } catch { }

            // Popular os 3 parametros
            int deixadosFronteira = 0;
            using (var t = new Transaction(_doc, "RaltaTix - Popular Params"))
            {
                t.Start();
                foreach (var acc in all)
                {
                    try
                    {
                        var accSym = _doc.GetElement(acc.GetTypeId()) as ElementType;
                        if (accSym == null) continue;

                        GetFamilyName(acc).ToLower();

                        // Ignorar acc configurado na aba Excecoes.
                        if (AlvoDeveSkip(acc)) continue;

                        var (d1, d2, d3) = ExtrairDescricoes(acc, accSym);

                        // Capture valor ANTES de sobrescrever
                        string _d2Anterior = null;
                        try
                        {
                            var pAntes = acc.LookupParameter(PARAM_ARTEMIS_2);
                            if (pAntes != null && pAntes.StorageType == StorageType.String)
                                _d2Anterior = pAntes.AsString();
                        }
                        catch { }

                        var _pares = new[] {
                            (PARAM_ARTEMIS_1, d1),
                            (PARAM_ARTEMIS_2, d2),
                            (PARAM_ARTEMIS_3, d3) };
                        foreach (var (pn, pv) in _pares)
                        {
                            // GravarSeDiferente preserva o valor existente quando igual.
                            Artemis.BackEnd.Detalhamento.CabecaDeTagPreservada.GravarSeDiferente(acc.LookupParameter(pn), pv);
                        }

                        // Acessório de transição (domínio da conexão): só recebe os 3 parâmetros acima.
                        if (AcessorioEhDominioDoConexoes(acc)) { deixadosFronteira++; continue; }

                        try {
                            Artemis.Shared.PoliticaEscrita.Aplicar(
                                acc.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS),
                                d2,
                                p => string.IsNullOrWhiteSpace(_d2Anterior) ? false
                                   : string.Equals(p, _d2Anterior.Trim(), StringComparison.Ordinal),
                                "Detalhar Acessórios");
                        } catch { }
                    }
                    catch { }
                }
                t.Commit();
            }
            if (deixadosFronteira > 0)
            {
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(
                        "  [FRONTEIRA] Comentarios: {0} acessorio(s) de transicao deixado(s) ao 05.4 (dominio da conexao; os parametros Artemis 1-3 foram gravados)",
                        deixadosFronteira)); } catch { }
            }
        }

        void CriarSharedParams(IEnumerable<Element> elements)
        {
            var app = _doc.Application;

            // Shared parameter file temporário
            string tmpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Artemis_SharedParams.txt");

            var lines = new List<string>
            {
                "# This is a Revit shared parameter file.",
                "# Do not edit manually.",
                "*META\tVERSION\tMINVERSION",
                "META\t2\t1",
                "*GROUP\tID\tNAME",
                "GROUP\t1\tArtemis",
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE",
                "PARAM\ta1b2c3d4-e5f6-7890-abcd-ef1234567801\tDescricao 1 - Artemis\tTEXT\t\t1\t1\tDescricao 1 - Artemis\t1",
                "PARAM\ta1b2c3d4-e5f6-7890-abcd-ef1234567802\tDescricao 2 - Artemis\tTEXT\t\t1\t1\tDescricao 2 - Artemis\t1",
                "PARAM\ta1b2c3d4-e5f6-7890-abcd-ef1234567803\tDescricao 3 - Artemis\tTEXT\t\t1\t1\tDescricao 3 - Artemis\t1",
            };

            System.IO.File.WriteAllText(tmpPath, string.Join("\n", lines));

            var origPath = app.SharedParametersFilename;
            app.SharedParametersFilename = tmpPath;

            try
            {
                var defFile = app.OpenSharedParameterFile();
                if (defFile != null)
                {
                    DefinitionGroup group = null;
                    foreach (DefinitionGroup g in defFile.Groups)
                        if (g.Name == "Artemis") { group = g; break; }

                    if (group != null)
                    {
                        var catSet = new CategorySet();
                        catSet.Insert(_doc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeAccessory));
                        var binding = _doc.Application.Create.NewInstanceBinding(catSet);

                        var bm = _doc.ParameterBindings;
                        using (var t = new Transaction(_doc, "RaltaTix - Criar Params"))
                        {
                            t.Start();
                            foreach (Definition def in group.Definitions)
                            {
                                if (bm.get_Item(def) != null)
                                    bm.ReInsert(def, binding, GroupTypeId.Data);
                                else
                                    bm.Insert(def, binding, GroupTypeId.Data);
                            }
                            t.Commit();
                        }
                    }
                }
            }
            finally
            {
                try { app.SharedParametersFilename = origPath ?? ""; } catch { }
                try { System.IO.File.Delete(tmpPath); } catch { }
            }
        }
    }
}
