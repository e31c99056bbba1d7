using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using static Artemis.BackEnd.Detalhamento.ProfundidadeDaVista;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        // Parâmetros criados pelo plugin
        private void CriarParametrosArtemis()
        {
            // Popular os 3 parâmetros compartilhados "Descricao N - Artemis" nas peças
            // com descrições extraídas do nome da família.
            string chavePop = null;
            if (Artemis.BackEnd.Detalhamento.MedidasDoLote.Ligado)
            {
                chavePop = "criar-param|05.3|" + _doc.PathName + "|" + _doc.Title;
                if (Artemis.BackEnd.Detalhamento.MedidasDoLote.TentarObj(chavePop, out object _))
                    return;
            }
            CriarParametrosArtemisNucleo();
            if (chavePop != null)
                Artemis.BackEnd.Detalhamento.MedidasDoLote.GuardarObj(chavePop, true);
        }

        private void CriarParametrosArtemisNucleo()
        {

            var pipes = new List<Element>(
                new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                    .WhereElementIsNotElementType()
                    .Cast<Element>());

            var accessories = new List<Element>(
                new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeAccessory)
                    .WhereElementIsNotElementType()
                    .Cast<Element>()
                    .Where(e => ElDeveIncluirAcc(e)));

            var elements = new List<Element>(pipes.Concat(accessories));
            if (elements.Count == 0) return;

            // Garantir que shared params existam no arquivo de projeto
            if (elements[0].LookupParameter(PARAM_ARTEMIS_1) == null)
                CriarSharedParams(pipes.Concat(accessories));

            using (Transaction t = new Transaction(_doc, "RaltaTix - Popular Params"))
            {
                t.Start();
                foreach (Element fInst in elements)
                {
                    try
                    {
                        ElementType ftype = _doc.GetElement(fInst.GetTypeId()) as ElementType;
                        if (ftype == null) continue;
                        if (AlvoDeveSkip(fInst)) continue;

                        var (desc1, desc2, desc3) = ExtrairDescricoes(fInst, ftype);

                        // Capturar D2 ANTERIOR antes de reescrever - usado para detectar revisao manual.
                        string d2Anterior = null;
                        try
                        {
                            var p2 = fInst.LookupParameter(PARAM_ARTEMIS_2);
                            if (p2 != null && p2.StorageType == StorageType.String)
                                d2Anterior = p2.AsString();
                        }
                        catch { }

                        // Escrever Descricao 1/2/3 - Artemis via shared params (por NOME do parametro).
                        // GravarSeDiferente pula parametro ja no valor.
                        foreach (var (nome, valor) in new[] {
                            (PARAM_ARTEMIS_1, desc1),
                            (PARAM_ARTEMIS_2, desc2),
                            (PARAM_ARTEMIS_3, desc3) })
                        {
                            Artemis.BackEnd.Detalhamento.CabecaDeTagPreservada.GravarSeDiferente(fInst.LookupParameter(nome), valor);
                        }

                        // Escrever o comentario da instancia (built-in COMMENTS) com a Descricao 2.
                        try
                        {
                            Artemis.Shared.PoliticaEscrita.Aplicar(
                                fInst.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS),
                                desc2,
                                s => !string.IsNullOrWhiteSpace(d2Anterior)
                                     && string.Equals(s, d2Anterior.Trim(), StringComparison.Ordinal),
                                "Detalhar Peças Hidrossanitárias");
                        }
                        catch { }
                    }
                    catch { }
                }
                t.Commit();
            }
        }

        // Criar shared param file temporario e associar os 3 params ao projeto
        private void CriarSharedParams(System.Collections.Generic.IEnumerable<Element> elements)
        {
            Application app = _doc.Application;

            string tempFile = Path.Combine(Path.GetTempPath(), "Artemis_SharedParams.txt");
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
            File.WriteAllText(tempFile, string.Join("\n", lines));

            string origFile = app.SharedParametersFilename;
            app.SharedParametersFilename = tempFile;
            try
            {
                DefinitionFile defFile = app.OpenSharedParameterFile();
                if (defFile != null)
                {
                    DefinitionGroup group = null;
                    foreach (DefinitionGroup g in defFile.Groups)
                        if (g.Name == "Artemis") { group = g; break; }

                    if (group != null)
                    {
                        CategorySet cats = new CategorySet();
                        cats.Insert(_doc.Settings.Categories[BuiltInCategory.OST_PlumbingFixtures]);
                        try { cats.Insert(_doc.Settings.Categories[BuiltInCategory.OST_PipeAccessory]); } catch { }

                        InstanceBinding binding = _doc.Application.Create.NewInstanceBinding(cats);
                        BindingMap bindings = _doc.ParameterBindings;

                        using (Transaction t = new Transaction(_doc, "RaltaTix - Criar Params"))
                        {
                            t.Start();
                            foreach (Definition def in group.Definitions)
                            {
                                if (bindings[def] != null)
                                    bindings.ReInsert(def, binding, GroupTypeId.Data);
                                else
                                    bindings.Insert(def, binding, GroupTypeId.Data);
                            }
                            t.Commit();
                        }
                    }
                }
            }
            finally
            {
                try { app.SharedParametersFilename = origFile ?? ""; } catch { }
                try { File.Delete(tempFile); } catch { }
            }
        }

        // Extrai Descricao 1, 2 e 3 a partir do nome da familia
        private (string, string, string) ExtrairDescricoes(Element fInst, ElementType ftype)
        {
            string fName = "";
            string tName = "";
            try { fName = (ftype as FamilySymbol)?.FamilyName ?? ""; } catch { }
            try { tName = ftype.Name ?? ""; } catch { }

            string fLow = fName.ToLower();
            string tLow = tName.ToLower();

            string desc1 = "", desc2 = "", desc3 = "";

            //  Caixas (gordura / inspecao / passagem pluvial / infiltracao) 
            bool isGordura = fLow.Contains("gordura");
            bool isInspe = fLow.Contains("inspe") && !isGordura;
            bool isPassagem = fLow.Contains("passagem") && !isGordura;
            bool isInfilt = fLow.Contains("infiltr") && !isGordura;

            if (isGordura || isInspe || isPassagem || isInfilt)
            {
                if (isGordura) desc1 = "Caixa de Gordura (CGE)";
                else if (isInspe) desc1 = "Caixa de Inspeção";
                else if (isPassagem) desc1 = "Cx. Passagem Pluvial";
                else desc1 = "Caixa de Infiltração";

                // Dimensoes: Largura × Comprimento da instancia (feet → cm)
                double? largFt = PDouble(fInst, "DarivaBIM: Largura");
                double? compFt = PDouble(fInst, "DarivaBIM: Comprimento");
                if (largFt.HasValue && compFt.HasValue)
                    desc2 = $"{(int)Math.Round(largFt.Value * 30.48)} x {(int)Math.Round(compFt.Value * 30.48)} (cm)";
                else
                {
                    var nums = ParseNumsMarca(PStr(fInst, "Marca"));
                    if (nums.Count >= 2) desc2 = $"{nums[0]} x {nums[1]} (cm)";
                }

                // Profundidade: instancia → fallback from Marca
                double? profFt = PDouble(fInst, "DarivaBIM: Profundidade");
                double profMm = profFt.HasValue ? profFt.Value * 304.8 : 0;
                if (profMm == 0)
                {
                    var nums = ParseNumsMarca(PStr(fInst, "Marca"));
                    if (nums.Count >= 3) profMm = nums[2] * 10; // cm → mm
                }
                if (profMm > 0)
                {
                    desc3 = FmtProf(profMm);
                    if (isGordura)
                    {
                        double? volUtil = PDouble(fInst, "DarivaBIM: Volume útil");
                        if (volUtil.HasValue)
                            desc3 += " | " + FmtVolUtil(volUtil.Value);
                    }
                }
            }
            //  Canaletas 
            else if (fLow.Contains("canaleta"))
            {
                desc1 = "Canaleta";
                if (tLow.Contains("cascalho") || tLow.Contains("pedra"))
                    desc2 = "Preenchida c/ Cascalho";
                else if (tLow.Contains("grelha") || tLow.Contains("linear"))
                    desc2 = "c/ Ralo Linear";
                else
                    desc2 = tName.Length > 25 ? tName.Substring(0, 25) : tName;
            }
            //  Calhas 
            else if (fLow.Contains("calha"))
            {
                desc1 = "Calha Ret. Aço Galvanizado";
            }
            else
            {
                string unmepSigla = PStr(ftype, "UnMEP: Siglas");
                if (!string.IsNullOrEmpty(unmepSigla) || fLow.Contains("unmep"))
                {
                    // ── UnMEP PipeAccessory (stops de agua: RGA, TAA, TQA, TQQ, RLF, ...)
                    desc1 = PStr(ftype, "UnMEP: Descrição do Material");
                    if (string.IsNullOrEmpty(desc1)) desc1 = PStr(ftype, "Descrição");
                    if (string.IsNullOrEmpty(desc1)) desc1 = fName;
                    string diamPolegada = PStr(ftype, "UnMEP: Diâmetro em Polegadas da Família");
                    if (!string.IsNullOrEmpty(unmepSigla) && !string.IsNullOrEmpty(diamPolegada))
                        desc2 = unmepSigla + " - " + diamPolegada;
                    else
                        desc2 = !string.IsNullOrEmpty(unmepSigla) ? unmepSigla : diamPolegada;
                }
                else if (fLow.Contains("sifonada"))
                {
                    string d1 = PStr(ftype, "Tigre: Descrição");
                    if (string.IsNullOrEmpty(d1)) d1 = PStr(ftype, "Descrição");
                    if (string.IsNullOrEmpty(d1)) d1 = fName;
                    d1 = d1.Replace("Corpo ", "").Trim();
                    desc1 = d1.Length <= 30 ? d1 : "Caixa Sifonada Girafácil";
                    // Tigre descrição no tipo costuma ser genérica "Corpo Caixa Sifonada Girafacil"
                    // (sem medidas); a descrição real vem na instância, como para acessórios (TQA/RGA).
                    desc2 = TDTagFormatter.ResumoCaixaSifonada(
                        PStr(fInst, "Tigre: Descrição"), PStr(ftype, "Tigre: Descrição"), tName);
                }
                else if (fLow.Contains("bacia"))
                {
                    desc1 = "Bacia Sanitária";
                    desc2 = PStr(fInst, "Marca");
                    if (string.IsNullOrEmpty(desc2)) desc2 = PStr(ftype, "Descrição");
                }
                else if (fLow.Contains("sted") || (fLow.Contains("tanque") && fLow.Contains("éptico")))
                {
                    if (fLow.Contains("sumidouro"))
                    {
                        desc1 = "Sumidouro";
                        desc2 = PStr(ftype, "Descrição").ToLower().Contains("prism")
                            ? "Prismático Quadrado" : tName;
                    }
                    else
                    {
                        desc1 = "Tanque Séptico + Filtro";
                        desc2 = "Anaeróbio Prismático";
                    }
                }
                else if (fLow.Contains("tanque") || fLow.Contains("cisterna"))
                {
                    string d = PStr(ftype, "Descrição");
                    if (string.IsNullOrEmpty(d)) d = fName;
                    int v = d.IndexOf(',');
                    desc1 = v > 0 ? d.Substring(0, v).Trim() : d;
                    if (desc1.Length > 28)
                        desc1 = desc1.ToLower().Contains("cisterna") ? "Cisterna Fortlev" : "Tanque Fortplus";
                    desc2 = PStr(fInst, "Marca");
                    if (string.IsNullOrEmpty(desc2)) desc2 = tName;
                }
                else
                {
                    // ── Fallback: peças de tubulação (Tigre, Amanco, etc. + UnMEP)
                    string d = PStr(ftype, "Descrição");
                    if (string.IsNullOrEmpty(d)) d = PStr(ftype, "UnMEP: Descrição do Material");
                    if (string.IsNullOrEmpty(d)) d = fName;
                    // Truncar sufixo de fabricante/tipo: "Junção..., Esgoto - TIGRE"
                    foreach (string suffix in new[] { ", Esgoto - TIGRE", " - TIGRE", ", Esgoto" })
                    {
                        int idx = d.IndexOf(suffix, StringComparison.OrdinalIgnoreCase);
                        if (idx >= 0) { d = d.Substring(0, idx).Trim(); break; }
                    }
                    desc1 = d.Length > 30 ? d.Substring(0, 30) : d;
                    desc2 = (!string.IsNullOrEmpty(tName) && tName != desc1)
                        ? (tName.Length > 25 ? tName.Substring(0, 25) : tName)
                        : fName;
                }
            }

            return (desc1, desc2, desc3);
        }

        private string PStr(Element el, string pname)
        {
            try
            {
                Parameter p = el.LookupParameter(pname);
                if (p != null && p.StorageType == StorageType.String)
                {
                    string v = p.AsString();
                    return v != null ? v.Trim() : "";
                }
            }
            catch { }
            return "";
        }

        private double? PDouble(Element el, string pname)
        {
            try
            {
                Parameter p = el.LookupParameter(pname);
                if (p != null && p.StorageType == StorageType.Double)
                    return p.AsDouble();
            }
            catch { }
            return null;
        }

        // mm → "Prof.: X,XXm" (2 casas)
        private static string FmtProf(double mmVal)
        {
            return "Prof.: " + (mmVal / 1000.0).ToString("F2").Replace('.', ',') + "m";
        }

        // ft³ → "Vol. útil: XXXL"
        private static string FmtVolUtil(double ft3Val)
        {
            double L = Math.Round(ft3Val * 28.3168);
            return "Vol. útil: " + ((int)L) + "L";
        }

        // Extrai inteiros de uma string Marca "40 x 40 x 60"
        private static List<int> ParseNumsMarca(string marca)
        {
            return Regex.Matches(marca ?? "", @"\d+")
                        .Cast<Match>()
                        .Select(m => int.Parse(m.Value))
                        .ToList();
        }

        // Retorna o nome da família da peça (ou "")
        private string GetFamilyName(Element el)
        {
            try
            {
                ElementType et = _doc.GetElement(el.GetTypeId()) as ElementType;
                return et?.FamilyName ?? "";
            }
            catch { return ""; }
        }

        // Verifica se a peça/acessório deve ser ignorada
        private bool AlvoDeveSkip(Element el) => FiltroQueIgnoraPeca(el) != null;

        // Retorna o valor do Id da categoria do elemento (-1 se falhar)
        private int CatIdEl(Element el)
        {
            try { return (int)ElementIdCompat.ValorId(el.Category.Id); } catch { return -1; }
        }

        // Verifica se um OST_PipeAccessory deve ser incluído (está na lista de keywords)
        private bool ElDeveIncluirAcc(Element el)
        {
            if (INCLUDE_PIPE_ACCESSORY_KEYWORDS.Length == 0) return false;
            string fn = GetFamilyName(el).ToLower();
            return INCLUDE_PIPE_ACCESSORY_KEYWORDS.Any(kw => fn.Contains(kw));
        }

        // Coleta as peças e acessórios da vista que são alvos de tag.
        private List<Element> ColetarAlvos()
        {
            var pipes = new List<Element>(
                new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                    .WhereElementIsNotElementType()
                    .Cast<Element>());

            var accessories = new List<Element>(
                new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory(BuiltInCategory.OST_PipeAccessory)
                    .WhereElementIsNotElementType()
                    .Cast<Element>()
                    .Where(e => ElDeveIncluirAcc(e)));

            CarregarFlagsDaFronteiraPeca();

            var topo = pipes.Concat(accessories);
            var doosVistaAtiva = new List<Element>();
            foreach (var f in topo)
            {
                if (!AlvoLegitimoDePeca(f)) continue;
                if (!Artemis.BackEnd.Detalhamento.RecorteDaVista.CentroDentro(_view, f)) continue;
                doosVistaAtiva.Add(f);
            }
            LogarFronteiraPeca();
            // Profundidade da vista — critério único do Detalhamento (Artemis.BackEnd).
            return ProfMotor.Candidatos(doosVistaAtiva);
        }

        private FiltroDoMotor ProfMotor
        {
            get
            {
                // Re-cria se a vista for outra.
                if (_profMotor == null || !_profMotor.EhDaVista(_view))
                    _profMotor = new FiltroDoMotor(_view, "PECA");
                return _profMotor;
            }
        }

        // Separa os alvos que ainda não têm tag na vista.
        private (List<Element> alvosSemTag, List<IndependentTag> tagsDaVista) FiltrarJaTagueados(
            List<Element> alvosVista)
        {
            // Coletar todas as tags na view atual
            var tags = Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view).ToList();

            // Marcar elementos que já têm tag.
            // A decisao do criterio vive em Artemis.BackEnd — ver RegrasComunsPecaAcessorio.
            const long idCatPecaCurvatura = (long)BuiltInCategory.OST_PlumbingFixtures;
            const long idCatAcessorio = (long)BuiltInCategory.OST_PipeAccessory;
            var categoriasPorTag = new List<List<long>>(tags.Count);
            int tagsPeca = 0, tagsAcc = 0;
            foreach (var tag in tags)
            {
                try
                {
                    var cats = new List<long>();
                    bool v5 = false, v6 = false;
                    foreach (ElementId taggedId in tag.GetTaggedLocalElementIds())
                    {
                        cats.Add(ElementIdCompat.ValorId(taggedId));
                        if (v5 && v6) continue;
                        Element taggedEl = _doc.GetElement(taggedId);
                        if (taggedEl?.Category == null) continue;
                        long catId = ElementIdCompat.ValorId(taggedEl.Category.Id);
                        if (catId == idCatPecaCurvatura) v5 = true;
                        else if (catId == idCatAcessorio) v6 = true;
                    }
                    categoriasPorTag.Add(cats);
                    if (v5) tagsPeca++;
                    if (v6) tagsAcc++;
                }
                catch { }
            }

            var idsJaTagueados = Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.IdsJaTagueados(categoriasPorTag);

            // Registrar no BatchLog quantos alvos foram pulados por já estarem tagueados.
            try
            {
                int comDoodToTagueado = Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.ContarPulados(
                    alvosVista.Select(a => ElementIdCompat.ValorId(a.Id)), idsJaTagueados);
                Artemis.BackEnd.Detalhamento.BatchLog.Log(Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.LinhaD008PecaAcessorio(
                    "05.3 pecas", tags.Count, tagsPeca, tagsAcc, alvosVista.Count, comDoodToTagueado));
            }
            catch { }

            _idsJaTagueadosVistaPeca = idsJaTagueados;
            _excecoesPeca?.ZerarCache();
            _elegiveisVistaPeca = alvosVista
                .Where(f => !AlvoDeveSkip(f) && GetSymForEl(f) != null)
                .ToList();

            var alvosSemTag = alvosVista
                .Where(f => !idsJaTagueados.Contains(ElementIdCompat.ValorId(f.Id))
                         && !AlvoDeveSkip(f)                          // respeitar filtro do usuario
                         && GetSymForEl(f) != null)                    // garantir que tem Symbol
                .ToList();

            // Logar quais peças/acessorios da vista foram pulados por filtro.
            LogarPecasIgnoradasPorFiltro(alvosVista);

            return (alvosSemTag, tags);
        }

        // Carrega dimensões de tags medidas, pegando a maior largura/altura como G.
        private void CarregarDimensoesTags(List<Element> alvos)
        {
            _tagSizes.Clear();

            MedirTagSizes(Artemis.BackEnd.Detalhamento.GravacaoTagPecaAcessorio.OrdenarParaMedir(
                alvos, Artemis.Shared.CategoriaTagRaltaTix.PecaAcessorio));

            double fbWmm = TAG_LARGURA_MM_FALLBACK;
            double fbHmm = TAG_ALTURA_MM_FALLBACK;
            _fbW = MmP(fbWmm);
            _fbH = MmP(fbHmm);

            _maxW = _tagSizes.Count > 0 ? _tagSizes.Values.Max(x => x.w) : _fbW;
            _maxH = _tagSizes.Count > 0 ? _tagSizes.Values.Max(x => x.h) : _fbH;

            _tagLargG = _maxW;
            _tagAlturaG = _maxH;
            _meiaUG = _tagLargG / 2.0;
            _meiaVG = _tagAlturaG / 2.0;
            _espacoG = MmP(2.0);
            _vStepG = _tagAlturaG + _espacoG;
        }
    }
}
