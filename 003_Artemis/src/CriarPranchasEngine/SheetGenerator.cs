using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;

namespace CriarPranchasEngine
{
    public class SheetGenerator
    {
        private readonly Document _doc;
        private const double MM_TO_FEET = 1.0 / 304.8;

        // Desvio (em mm) entre o ponto de origem da folha no Revit
        // e o ponto (0,0) da área útil da folha. Quando o title block
        // tem sua origem deslocada da folha (ex: origem no canto
        // superior direito da folha), isso precisa ser subtraído
        // das coordenadas de colocação na folha.
        private double _origemXMm = 0;
        private double _origemYMm = 0;

        /// <summary>
        /// Converte coordenadas (em mm) relativas ao canto da ÁREA ÚTIL da folha
        /// para o XYZ absoluto, em pés, que o Revit espera em Viewport /
        /// ImageInstance / ScheduleSheetInstance:
        ///
        ///     Revit_feet = (origemXMm + xMm) / 304.8
        ///
        /// onde origemXMm e origemYMm são o desvio medido, por prancha, entre a
        /// origem da folha no Revit e o ponto (0,0) da área útil.
        /// </summary>
        // Folga (mm) de overlay do item sobre a zona atribuida que ainda e
        // aceita como encaixe. Acima disso vira aviso de que invade a vizinha.
        private const double FOLGA_ENCAIXE_MM = 5.0;

        private XYZ _NaFolha(double xMm, double yMm)
        {
            return new XYZ(
                (_origemXMm + xMm) * MM_TO_FEET,
                (_origemYMm + yMm) * MM_TO_FEET,
                0);
        }

        // ===================================================================
        // CHAVE DE COMPARAÇÃO DE NÚMERO DE PRANCHA (dedupe)
        // ===================================================================
        // Ignora espaços e caixa: "a 01" e "A01" contam como o mesmo número.
        // Normalizar aqui, em UM lugar, evita a divergência entre o que a UI
        // considera duplicado e o que o motor considera.
        public static string ChaveNumero(string numero)
        {
            if (string.IsNullOrEmpty(numero)) return "";
            var sb = new System.Text.StringBuilder(numero.Length);
            foreach (char c in numero)
            {
                if (!char.IsWhiteSpace(c)) sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        // Números de prancha JÁ no projeto → nome (chave = ChaveNumero).
        // Varrida única por lote, atualizada enquanto o grupo grava.
        private Dictionary<string, string> _NumerosNoDocumento()
        {
            var mapa = new Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach (ViewSheet s in new FilteredElementCollector(_doc)
                         .OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                string k = ChaveNumero(s.SheetNumber);
                if (k.Length > 0 && !mapa.ContainsKey(k))
                    mapa[k] = s.Name ?? "";
            }
            return mapa;
        }

        public SheetGenerator(Document doc)
        {
            _doc = doc;
        }

        public GenerationResult GenerateSheets(List<SheetGroup> groups, LayoutManager layoutManager,
            System.Action<int, int, string> onProgress = null)
        {
            var result = new GenerationResult();
            int total = groups.Count;

            // A medida da folha muda grupo a grupo; reusar a medida de uma execução anterior seria um bug silencioso. Limpa o cache que a execucao anterior deixou.
            MedidorDeFolha.LimparCache();

            // Guarda global de itens de plano unico ja colocados em qualquer prancha do lote.
            var jaColocados = new HashSet<long>();

            // Números já no projeto, para não tentar um número repetido (exceção do Revit).
            Dictionary<string, string> numerosOcupados = _NumerosNoDocumento();

            for (int i = 0; i < groups.Count; i++)
            {
                var group = groups[i];
                onProgress?.Invoke(i + 1, total, group.Name);

                // Resultado POR GRUPO, sempre (também quando nada é criado): a UI pinta
                // cada linha com o que está aqui dentro.
                var rg = new ResultadoDoGrupo();
                result.PorGrupo[group.Id] = rg;

                using (var transaction = new Transaction(_doc, $"RaltaTix - Gerar Prancha: {group.Name}"))
                {
                    var colocadosDoGrupo = new List<PlaceableItem>();
                    try
                    {
                        transaction.Start();
                        var created = _CreateSheet(
                            group, layoutManager, jaColocados, colocadosDoGrupo, numerosOcupados);

                        if (created.sheetId != null)
                        {
                            TransactionStatus status = transaction.Commit();
                            if (status == TransactionStatus.Committed)
                            {
                                result.CreatedSheetIds.Add(created.sheetId);
                                result.SheetsCreated++;
                                result.ViewportsPlaced += created.vps;
                                result.Warnings.AddRange(created.warnings);
                                result.GruposCriados.Add(group.Id);
                                // Marca os itens como "já em prancha" e guarda o número em que
                                // ficaram.
                                foreach (var it in colocadosDoGrupo)
                                {
                                    it.IsOnSheet = true;
                                    it.SheetNumber = created.numero;
                                }
                                // Este número entrou em uso; o próximo grupo do lote não pode repeti-lo.
                                string kOcup = ChaveNumero(created.numero);
                                if (kOcup.Length > 0) numerosOcupados[kOcup] = group.Name ?? "";
                                // O que este grupo gravou — a UI atualiza só o que mudou.
                                rg.Criada = true;
                                rg.Numero = created.numero;
                                rg.SheetId = created.sheetId;
                                rg.Vistas = created.vps;
                                rg.Avisos.AddRange(created.warnings);
                            }
                            else
                            {
                                // A transação NÃO foi confirmada: nada foi
                                // criado, então os itens voltam a ficar livres.
                                foreach (var p in colocadosDoGrupo) jaColocados.Remove(p.Id.ValorId());
                                result.Warnings.Add(
                                    $"Grupo '{group.Name}': a transacao nao foi confirmada ({status}) — nada foi criado.");
                                rg.Erro = $"o Revit nao confirmou a transacao ({status})";
                            }
                        }
                        else
                        {
                            transaction.RollBack();
                            // Itens colocados antes da falha foram revertidos:
                            // liberar para tentar em outro grupo.
                            foreach (var p in colocadosDoGrupo) jaColocados.Remove(p.Id.ValorId());
                            result.Warnings.Add($"Grupo '{group.Name}': {created.err}");
                            rg.Erro = created.err;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        if (transaction.HasStarted())
                            try { transaction.RollBack(); } catch { }
                        // Mesma razão: nada disto foi confirmado no documento.
                        foreach (var p in colocadosDoGrupo) jaColocados.Remove(p.Id.ValorId());
                        result.Warnings.Add($"Grupo '{group.Name}' (excecao): {ex.Message}");
                        rg.Erro = ex.Message;
                    }
                }
            }

            // Success stays true even when every group failed; the failure of each group is
            // reported through PorGrupo and Warnings.
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Cria as pranchas do lote como UMA operação no Desfazer. Se o TransactionGroup
        /// não puder ser aberto, gera as pranchas sem ele.
        /// </summary>
        public GenerationResult GenerateSheetsEmLote(List<SheetGroup> groups, LayoutManager layoutManager,
            string nomeDesfazer, System.Action<int, int, string> onProgress = null)
        {
            TransactionGroup tg = null;
            try
            {
                tg = new TransactionGroup(_doc, string.IsNullOrEmpty(nomeDesfazer) ? "RaltaTix - Criar pranchas" : nomeDesfazer);
                tg.Start();
            }
            catch { try { tg?.Dispose(); } catch { } tg = null; }

            if (tg == null)
                return GenerateSheets(groups, layoutManager, onProgress);

            using (tg)
            {
                GenerationResult r = null;
                try
                {
                    r = GenerateSheets(groups, layoutManager, onProgress);
                }
                finally
                {
                    try
                    {
                        if (tg.HasStarted())
                        {
                            // Assimilate merges the inner transactions into one undo entry. With
                            // zero sheets created there is nothing to merge, so the empty group is
                            // rolled back.
                            if (r != null && r.SheetsCreated > 0)
                            {
                                tg.Assimilate();
                                r.UmDesfazer = true;
                            }
                            else
                            {
                                tg.RollBack();
                            }
                        }
                    }
                    catch { }
                }
                return r;
            }
        }
        private (ElementId sheetId, int vps, List<string> warnings, string err, string numero) _CreateSheet(
            SheetGroup group, LayoutManager layoutManager, HashSet<long> jaColocados, List<PlaceableItem> colocados,
            Dictionary<string, string> numerosOcupados = null)
        {
            var warnings = new List<string>();
            int viewportsPlaced = 0;

            // Reset defensivo: o desvio medido num grupo não vale para o próximo.
            _origemXMm = 0;
            _origemYMm = 0;
            if (numerosOcupados == null) numerosOcupados = _NumerosNoDocumento();

            // NÚMERO PEDIDO: o grupo pode carregar o número que o usuário
            // digitou na lista. Checa ANTES de criar a prancha.
            string nDesejado = string.IsNullOrWhiteSpace(group.NumeroDesejado)
                ? null : group.NumeroDesejado.Trim();
            // The desired number is checked through ChaveNumero, so "a 01" blocks "A01". Failing
            // before ViewSheet.Create means nothing is created for a rejected number.
            if (nDesejado != null && numerosOcupados.TryGetValue(ChaveNumero(nDesejado), out string dono))
                return (null, 0, warnings, $"o número {nDesejado} já existe no projeto ({dono})", null);

            // 1) Title block
            ElementId titleBlockId = ResolveTitleBlockId(_doc, group);
            if (titleBlockId == ElementId.InvalidElementId)
                return (null, 0, warnings, "Nenhum title block encontrado no modelo.", null);

            // 2) Create sheet
            string numeroCriado = null;
            ViewSheet sheet;
            try
            {
                sheet = ViewSheet.Create(_doc, titleBlockId);
                // Nome: só com o que foi pedido; sem nome, fica o padrão do Revit.
                if (!string.IsNullOrEmpty(group.Name))
                {
                    // A name the Revit rejects is ignored, and the sheet keeps its default name.
                    try { sheet.Name = group.Name; } catch { }
                }
                // Número: o pedido, se houver (com o erro no motivo); senão o próximo livre.
                if (nDesejado != null)
                    {
                        try { sheet.SheetNumber = nDesejado; }
                        catch (System.Exception ex)
                        {
                            return (null, 0, warnings, $"o Revit recusou o número {nDesejado} ({ex.Message})", null);
                        }
                    }
                else
                    {
                        try
                        {
                            // Próximo número depois do maior existente, pulando
                            // os que já estão ocupados.
                            int next = _GetNextSheetNumber();
                            while (numerosOcupados.ContainsKey(ChaveNumero(next.ToString("D2"))))
                                next++;
                            sheet.SheetNumber = next.ToString("D2");
                        }
                        catch { /* Revit auto-assigns */ }
                    }
                // O número FINAL da prancha (pode diferir do esperado).
                try { numeroCriado = sheet.SheetNumber; } catch { }
            }
            catch (System.Exception ex)
            {
                return (null, 0, warnings, $"Erro ao criar prancha: {ex.Message}", null);
            }

            // Marca de reconhecimento da prancha: a chave de quem a gerou.
            if (!string.IsNullOrEmpty(group.MarcaLinhaId))
            {
                try
                {
                    MarcaPranchaRaltaTix.Marcar(sheet, new MarcaPrancha
                    {
                        PlanoId = group.MarcaPlanoId,
                        LinhaId = group.MarcaLinhaId,
                        Disciplina = group.MarcaDisciplina,
                        Pavimento = group.MarcaPavimento
                    });
                }
                catch (System.Exception ex)
                {
                    // Sem a marca, uma próxima execução NÃO reconhece esta prancha.
                    warnings.Add($"Prancha '{group.Name}': criada, mas a marca de reconhecimento não foi gravada ({ex.Message}); uma nova execução pode não reconhecê-la.");
                }
            }

            // 3) Layout template (by ID from group, fallback to first)
            var template = layoutManager.GetTemplate(group.LayoutTemplateId);
            if (template == null && layoutManager.Templates.Count > 0)
                template = layoutManager.Templates[0];

            // 4) Sheet size e área útil.
            //    A folha REAL vem do carimbo escolhido; as margens
            //    continuam vindo do layout.
            SheetSize sheetSize = _ResolveSheetSize(group, template, titleBlockId);

            // REGENERA antes de medir: sem isso, o BoundingBox do carimbo pode não estar atualizado.
            try { _doc.Regenerate(); } catch { }

            FolhaMedida medida = MedidorDeFolha.MedirInstancia(_doc, sheet.Id);
            if (medida != null && medida.OrigemMedida)
                { _origemXMm = medida.OrigemXMm; _origemYMm = medida.OrigemYMm; }
            else
                warnings.Add($"Prancha '{group.Name}': não deu para medir onde a folha do carimbo está; as vistas foram postas supondo a folha a partir de (0,0).");

            if (medida != null)
            {
                if (System.Math.Abs(medida.LarguraMm - sheetSize.WidthMm) > 2.0 ||
                    System.Math.Abs(medida.AlturaMm - sheetSize.HeightMm) > 2.0)
                    warnings.Add($"Prancha '{group.Name}': o carimbo tem " +
                        $"{medida.LarguraMm:0}x{medida.AlturaMm:0} mm e o layout foi montado em " +
                        $"{sheetSize.WidthMm:0}x{sheetSize.HeightMm:0} mm — as zonas foram reescaladas para a folha real.");
                sheetSize.WidthMm  = medida.LarguraMm;
                sheetSize.HeightMm = medida.AlturaMm;
            }

            // 5) Área útil pelo que o carimbo ocupa; o que ele não diz vem das margens do layout.
            AreaUtil = AreaUtilDaPrancha(_doc, titleBlockId, sheetSize, sheet.Id);
            sheetSize.MarginLeft   = AreaUtil.Esq;
            sheetSize.MarginRight  = AreaUtil.Dir;
            sheetSize.MarginTop    = AreaUtil.Sup;
            sheetSize.MarginBottom = AreaUtil.Inf;

            // 5b) Grupo do Navegador do Projeto com o valor que o usuário digitou.
            if (!string.IsNullOrWhiteSpace(group.ValorNavegador))
            {
                string falhaNav = null;
                try { falhaNav = GrupoDoNavegador.Gravar(
                        _doc, sheet, group.ValorNavegador.Trim(), group.NavegadorParamId); }
                catch (System.Exception exNav) { falhaNav = "grupo do Navegador não gravado (" + exNav.Message + ")"; }
                if (!string.IsNullOrEmpty(falhaNav)) warnings.Add(falhaNav);
            }

            // 5) Place viewports/schedules.
            //    a) Itens com zona ATRIBUÍDA na UI vão para a sua zona.
            //    b) O que sobrar vai para as zonas vagas, na ordem da lista.
            //    c) O que sobrar de tudo vai para o autoplace (grade na área
            //       útil).
            if (template != null && template.Regions.Count > 0)
            {
                var assignedIds = new HashSet<long>();
                viewportsPlaced += _ColocarAtribuidos(
                    sheet, group, template, sheetSize, warnings, jaColocados, colocados, null, assignedIds);

                // Zonas não atribuídas, na ordem da lista, para os itens não colocados
                var restantes = group.Items.Where(it => !assignedIds.Contains(it.Id.ValorId())).ToList();
                if (restantes.Count > 0)
                {
                    var assignedRegionIds = new HashSet<string>(group.RegionAssignments.Keys);
                    var freeRegions = template.Regions.Where(r => !assignedRegionIds.Contains(r.Id)).ToList();
                    int ri = 0, i2 = 0;
                    // Free zones and leftover items are paired one to one in list order. Whatever
                    // has no zone goes to the grid.
                    for (; i2 < restantes.Count && ri < freeRegions.Count; ri++, i2++)
                    {
                        var point = _CalcularPosicaoNaFolha(sheetSize, freeRegions[ri]);
                        if (_PlaceItemOnSheet(sheet, restantes[i2], point, warnings, jaColocados, colocados,
                                freeRegions[ri], sheetSize))
                            viewportsPlaced++;
                    }
                    if (i2 < restantes.Count)
                    {
                        var resto = restantes.Skip(i2).ToList();
                        _AutoPlaceItems(sheet, resto, sheetSize, warnings, jaColocados, colocados, ref viewportsPlaced);
                    }
                }
            }
            else
            {
                // Sem zonas: autoplace tudo na área útil
                _AutoPlaceItems(sheet, group.Items, sheetSize, warnings, jaColocados, colocados, ref viewportsPlaced);
            }

            // 6) Insert logo: o caminho do grupo, senão o da configuração.
            string logoPath = !string.IsNullOrEmpty(group.LogoPath) ? group.LogoPath : ArtemisConfig.PranchaLogoPath;
            // A path that is set but whose file does not exist is skipped without a warning.
            if (!string.IsNullOrEmpty(logoPath) && System.IO.File.Exists(logoPath))
            {
                try { _InserirLogo(sheet, sheetSize, logoPath); }
                catch (System.Exception ex) { warnings.Add($"Logo nao foi inserida: {ex.Message}"); }
            }

            // A sheet with zero placed views still counts as created, because only the error field
            // triggers a rollback.
            return (sheet.Id, viewportsPlaced, warnings, null, numeroCriado);
        }

        /// <summary>
        /// Coloca os itens que a UI já decidiu em zonas e devolve quantos colocou.
        /// Os ids que ficaram em zona vão para <paramref name="assignedIds"/> (nulo = não
        /// registra), para o chamador NÃO os repetir nas zonas vagas nem na grade do
        /// autoplace. Ids em <paramref name="pular"/> já estão na prancha e não são recolocados.
        /// </summary>
        private int _ColocarAtribuidos(ViewSheet sheet, SheetGroup group, LayoutTemplate template,
            SheetSize sheetSize, List<string> warnings, HashSet<long> jaColocados, List<PlaceableItem> colocados,
            HashSet<long> pular, HashSet<long> assignedIds)
        {
            int colocadas = 0;
            foreach (var region in template.Regions)
            {
                // A zone with no assignment is skipped. An assignment pointing to an item of
                // another group is skipped too, without registering that id.
                if (!group.RegionAssignments.TryGetValue(region.Id, out long itemIdVal)) continue;
                var item = group.Items.FirstOrDefault(it => it.Id.ValorId() == itemIdVal);
                if (item == null) continue; // zona atribuída a um item que não é deste grupo
                // The id is registered before the skip for items already on the sheet, so those
                // items do not fall through to free zones or the grid either.
                assignedIds?.Add(itemIdVal);
                if (pular != null && pular.Contains(itemIdVal)) continue; // já está na prancha

                // POSIÇÃO NATIVA na folha: se a UI guardou onde o item ficou, ele
                // volta para aquele ponto, reescalado da folha onde foi medido para a real.
                PosicaoNaFolha pos = default;
                bool temPos = group.Posicoes != null && group.Posicoes.TryGetValue(itemIdVal, out pos) && pos.Valida;
                XYZ point;
                if (temPos)
                {
                    double fx = sheetSize.WidthMm / pos.FolhaWMm;       // fator de folha (1,0 sem reescalagem)
                    double fy = sheetSize.HeightMm / pos.FolhaHMm;
                    point = _NaFolha(pos.XMm * fx, pos.YMm * fy);
                }
                else
                {
                    point = _CalcularPosicaoNaFolha(sheetSize, region);
                }
                // posicaoLivre: o item TEM lugar nativo na folha (fora da zona inclusive) — o aviso de invasão da zona não vale.
                if (_PlaceItemOnSheet(sheet, item, point, warnings, jaColocados, colocados, region, sheetSize, temPos))
                    colocadas++;
            }
            return colocadas;
        }

        // =====================================================================
        // COMPLETAR
        // =====================================================================
        // Os itens atribuídos a zonas que a prancha ainda não tem entram na sua
        // zona; os que já estão na prancha não são refeitos.
        // `jaNaPrancha` = ids que JÁ estão na prancha.
        public ResultadoDoGrupo CompletarPrancha(ElementId sheetId, SheetGroup group, LayoutManager layoutManager, HashSet<long> jaNaPrancha)
        {
            // An empty ResultadoDoGrupo with Erro set means nothing changed; Criada is true only
            // after a confirmed commit.
            var rg = new ResultadoDoGrupo();
            var sheet = _doc?.GetElement(sheetId) as ViewSheet;
            if (sheet == null) { rg.Erro = "a prancha não existe mais no modelo"; return rg; }

            var template = layoutManager.GetTemplate(group.LayoutTemplateId);
            if (template == null && layoutManager.Templates.Count > 0) template = layoutManager.Templates[0];
            if (template == null || template.Regions.Count == 0)
            { rg.Erro = "o layout do plano não tem zonas"; return rg; }

            // Folha e geometria, o mesmo critério da criação (carimbo mandando).
            // Medida da folha desta prancha de novo.
            MedidorDeFolha.LimparCache();
            var warnings = new List<string>();
            var colocados = new List<PlaceableItem>();
            using (var t = new Transaction(_doc, "RaltaTix - Completar prancha " + sheet.SheetNumber))
            {
                try
                {
                    t.Start();
                    // The origin offset is reset so that a value left over from another sheet is
                    // never applied here.
                    _origemXMm = 0; _origemYMm = 0;
                    ElementId ts = ElementId.InvalidElementId;
                    try
                    {
                        if (new FilteredElementCollector(_doc, sheet.Id)
                                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                                .WhereElementIsNotElementType().FirstOrDefault() is FamilyInstance fi)
                            ts = fi.Symbol.Id;
                    }
                    catch { }
                    if (ts == ElementId.InvalidElementId) ts = ResolveTitleBlockId(_doc, group);

                    SheetSize ss = _ResolveSheetSize(group, template, ts);
                    FolhaMedida med = MedidorDeFolha.MedirInstancia(_doc, sheet.Id);
                    if (med != null && med.OrigemMedida)
                        { _origemXMm = med.OrigemXMm; _origemYMm = med.OrigemYMm; }
                    if (med != null)
                        { ss.WidthMm = med.LarguraMm; ss.HeightMm = med.AlturaMm; }
                    AreaUtilFolha au = AreaUtilDaPrancha(_doc, ts, ss, sheet.Id);
                    ss.MarginLeft = au.Esq; ss.MarginRight = au.Dir;
                    ss.MarginTop = au.Sup;  ss.MarginBottom = au.Inf;

                    // `jaColocados` nasce VAZIO aqui: passar os ids da prancha nele
                    // desativaria a guarda de plano único. Os ids que já estão na
                    // prancha vão em `pular`.
                    int n = _ColocarAtribuidos(sheet, group, template, ss, warnings,
                        new HashSet<long>(), colocados,
                        jaNaPrancha ?? new HashSet<long>(), null);
                    // When nothing was added, the transaction is rolled back so that no empty undo
                    // entry is left, and the warnings explain why.
                    if (n == 0)
                    {
                        t.RollBack();
                        rg.Erro = "nada a acrescentar" +
                            (warnings.Count > 0 ? ": " + string.Join(" · ", warnings) : "");
                        return rg;
                    }

                    var st = t.Commit();
                    if (st != TransactionStatus.Committed)
                    { rg.Erro = $"o Revit não confirmou a transação ({st})"; return rg; }

                    // SheetNumber is read after the commit, so it is the number actually stored on
                    // the existing sheet.
                    foreach (var it in colocados) { it.IsOnSheet = true; it.SheetNumber = sheet.SheetNumber; }
                    rg.Criada = true;
                    rg.Numero = sheet.SheetNumber;
                    rg.SheetId = sheet.Id;
                    rg.Vistas = n;
                    rg.Avisos.AddRange(warnings);
                }
                catch (System.Exception ex)
                {
                    try { if (t.HasStarted()) t.RollBack(); } catch { }
                    rg.Erro = ex.Message;
                }
            }
            return rg;
        }

        /// <summary>
        /// O TITLE BLOCK de uma prancha: o do grupo, senão o da configuração,
        /// senão o primeiro do modelo. Só aceita símbolos da categoria Title Blocks,
        /// que é o que `ViewSheet.Create` exige.
        /// </summary>
        public static ElementId ResolveTitleBlockId(Document doc, SheetGroup group)
        {
            // Returns InvalidElementId for an empty value, a value that is not a number, a missing
            // element, or a symbol outside Title Blocks. This lets the caller fall through to the
            // next source.
            ElementId TryParseId(string raw)
            {
                if (string.IsNullOrEmpty(raw)) return ElementId.InvalidElementId;
                if (!long.TryParse(raw, out long v)) return ElementId.InvalidElementId;
                var eid = new ElementId(v);
                Element el = null;
                try { el = doc.GetElement(eid); } catch { }
                return el is FamilySymbol fs && _IsTitleBlockSymbol(fs)
                    ? eid : ElementId.InvalidElementId;
            }

            if (doc == null) return ElementId.InvalidElementId;
            ElementId id = TryParseId(group?.TitleBlockId);
            if (id != ElementId.InvalidElementId) return id;
            id = TryParseId(ArtemisConfig.PranchaTitleBlock);
            if (id != ElementId.InvalidElementId) return id;
            var syms = GetTitleBlockSymbols(doc);
            return syms.Count > 0 ? syms[0].id : ElementId.InvalidElementId;
        }

        // True se o symbol pertence à categoria Title Blocks.
        private static bool _IsTitleBlockSymbol(FamilySymbol fs)
        {
            try
            {
                if (fs.Category == null) return false;
                // Compares the category's numeric id with the built-in enum value; an exception
                // reading the category counts as not a title block.
                return fs.Category.Id.ValorId() == (long)BuiltInCategory.OST_TitleBlocks;
            }
            catch { return false; }
        }

        // =====================================================================
        // ÁREA ÚTIL
        // =====================================================================
        // A área útil da última prancha criada.
        public AreaUtilFolha AreaUtil { get; private set; }

        // PURO: só LÊ o documento (a UI pode chamar fora de transação). A área útil vem do que o
        // carimbo ocupa; sem medida do carimbo, ficam as margens do layout.
        public static AreaUtilFolha AreaUtilDaPrancha(Document doc, ElementId titleBlockId,
            double folhaW, double folhaH, double mEsq, double mDir, double mSup, double mInf,
            ElementId sheetId = null)
        {
            List<RetMm> oc = null;
            try { oc = MedidorDeCarimbo.Ocupacao(doc, titleBlockId, sheetId); }
            catch { oc = null; }
            // When Ocupacao fails or returns null, AreaUtilFolha.De works only from the layout
            // margins, and Fonte records that.
            var au = AreaUtilFolha.De(folhaW, folhaH, mEsq, mDir, mSup, mInf, oc);
            if (oc == null) au.Fonte = "margens do layout (carimbo ainda nao medido: nenhuma prancha com ele)";
            return au;
        }

        // Sobrecarga com as medidas e margens de um SheetSize.
        private static AreaUtilFolha AreaUtilDaPrancha(Document doc, ElementId titleBlockId,
            SheetSize ss, ElementId sheetId)
        {
            return AreaUtilDaPrancha(doc, titleBlockId, ss.WidthMm, ss.HeightMm,
                ss.MarginLeft, ss.MarginRight, ss.MarginTop, ss.MarginBottom, sheetId);
        }

        // Carimbo mandando: a medida do title block substitui a do template
        // quando existe; o armazenado no template é fallback.
        private SheetSize _ResolveSheetSize(SheetGroup group, LayoutTemplate template, ElementId titleBlockId)
        {
            var s = _ResolveSheetSizeDoTemplate(group, template);
            FolhaMedida m = MedidorDeFolha.Medir(_doc, titleBlockId);
            // A measurement of zero or a negative value is ignored, and the template or standard
            // size is kept.
            if (m != null && m.LarguraMm > 0 && m.AlturaMm > 0)
                { s.WidthMm = m.LarguraMm; s.HeightMm = m.AlturaMm; }
            return s;
        }

        private SheetSize _ResolveSheetSizeDoTemplate(SheetGroup group, LayoutTemplate template)
        {
            // 1) Se o template já tem dimensões custom, use-as (qualquer tamanho)
            if (template != null)
            {
                double w = _GetDoubleProp(template, "LarguraMm", 0);
                double h = _GetDoubleProp(template, "AlturaMm", 0);
                if (w > 0 && h > 0)
                {
                    // Respeitar orientacao do template.
                    string ori = _GetStringProp(template, "Orientacao", "Paisagem") ?? "Paisagem";
                    if (ori.Equals("Retrato", System.StringComparison.OrdinalIgnoreCase) && w > h) { double t = w; w = h; h = t; }
                    else if (ori.Equals("Paisagem", System.StringComparison.OrdinalIgnoreCase) && h > w) { double t = w; w = h; h = t; }
                    return new SheetSize
                    {
                        Name = template.SheetSizeName ?? "Custom",
                        WidthMm = w,
                        HeightMm = h,
                        MarginLeft = _GetDoubleProp(template, "MargemEsq", 25),
                        MarginRight = _GetDoubleProp(template, "MargemDir", 7),
                        MarginTop = _GetDoubleProp(template, "MargemSup", 7),
                        MarginBottom = _GetDoubleProp(template, "MargemInf", 7)
                    };
                }
            }

            // 2) Senão, buscar pelo nome do tamanho
            var sizeName = group?.SheetSizeName;
            if (string.IsNullOrEmpty(sizeName) && template != null)
                sizeName = template.SheetSizeName;

            // An unmatched or empty size name falls back to the first standard size, so this never
            // returns null.
            return SheetSize.GetStandardSizes()
                       .FirstOrDefault(s => s.Name == sizeName)
                   ?? SheetSize.GetStandardSizes().First();
        }

        /// <summary>
        /// Read by reflection so that templates without these properties fall back to the default;
        /// a value that cannot be converted also falls back.
        /// </summary>
        private double _GetDoubleProp(object obj, string name, double fallback)
        {
            try
            {
                var prop = obj.GetType().GetProperty(name);
                if (prop == null) return fallback;
                var val = prop.GetValue(obj);
                if (val == null) return fallback;
                return System.Convert.ToDouble(val);
            }
            catch { return fallback; }
        }

        private string _GetStringProp(object obj, string name, string fallback)
        {
            try
            {
                var prop = obj.GetType().GetProperty(name);
                if (prop == null) return fallback;
                return prop.GetValue(obj) as string ?? fallback;
            }
            catch { return fallback; }
        }

        private XYZ _CalcularPosicaoNaFolha(SheetSize sheetSize, LayoutRegion region)
        {
            // GetXMm and GetYMm are taken as the lower-left corner of the zone, so this is the
            // center of the zone in mm within the usable-area system.
            double centerX = region.GetXMm(sheetSize) + region.GetWidthMm(sheetSize) / 2.0;
            double centerY = region.GetYMm(sheetSize) + region.GetHeightMm(sheetSize) / 2.0;

            return _NaFolha(centerX, centerY);
        }

        private bool _PlaceItemOnSheet(ViewSheet sheet, PlaceableItem item, XYZ point,
            List<string> warnings, HashSet<long> jaColocados, List<PlaceableItem> colocados,
            LayoutRegion region = null, SheetSize sheetSize = null, bool posicaoLivre = false)
        {
            try
            {
                var view = _doc.GetElement(item.Id) as View;
                if (view == null)
                {
                    warnings.Add($"'{item.Name}': elemento nao encontrado.");
                    return false;
                }

                // Items already on another sheet are skipped unless they can be placed several
                // times, as schedules can.
                if (item.IsOnSheet && !item.CanBePlacedMultiple)
                {
                    warnings.Add($"'{item.Name}': ja esta na prancha {item.SheetNumber}. Pulando.");
                    return false;
                }

                // Vista de plano único que já está numa prancha desta execução.
                long iid = item.Id.ValorId();
                if (!item.CanBePlacedMultiple && jaColocados.Contains(iid))
                {
                    warnings.Add($"'{item.Name}': ja foi colocada noutra prancha deste lote. Pulando.");
                    return false;
                }

                if (view is ViewSchedule)
                {
                    var sched = ScheduleSheetInstance.Create(_doc, sheet.Id, item.Id, point);
                    // POSIÇÃO NATIVA: a tabela volta para o ponto guardado pela
                    // sua BOUNDING BOX (o ponto de inserção muda com a ancoragem
                    // da tabela).
                    if (posicaoLivre && sched != null)
                    {
                        try
                        {
                            _doc.Regenerate();
                            var bb = sched.get_BoundingBox(sheet);
                            if (bb != null)
                            {
                                // The insertion point of a schedule is not its center, so after
                                // regenerating it is moved until the center of its box sits on the
                                // requested point. Shifts of 0.5 mm or less are ignored.
                                var meio = (bb.Min + bb.Max) / 2.0;
                                var mover = new XYZ(point.X - meio.X, point.Y - meio.Y, 0);
                                if (mover.GetLength() / MM_TO_FEET > 0.5)
                                    ElementTransformUtils.MoveElement(_doc, sched.Id, mover);
                            }
                        }
                        catch (System.Exception exP)
                        {
                            warnings.Add($"'{item.Name}': tabela colocada, mas nao centrada na posicao pedida ({exP.Message}).");
                        }
                    }
                }
                else
                {
                    if (!Viewport.CanAddViewToSheet(_doc, sheet.Id, item.Id))
                    {
                        warnings.Add($"'{item.Name}': nao pode ser adicionado a esta prancha.");
                        return false;
                    }
                    var vp = Viewport.Create(_doc, sheet.Id, item.Id, point);
                    _ConferirEncaixe(vp, item, region, sheetSize, warnings, posicaoLivre);
                }

                // Registro SÓ depois de o Revit ter colocado o item.
                if (!item.CanBePlacedMultiple)
                    jaColocados.Add(iid);
                colocados.Add(item);

                return true;
            }
            catch (System.Exception ex)
            {
                warnings.Add($"'{item.Name}': {ex.Message}");
                return false;
            }
        }

        // Confere, DEPOIS de colocado, se o item cabe na zona (ou na folha,
        // quando tem posição própria). Só avisa.
        private void _ConferirEncaixe(Viewport vp, PlaceableItem item, LayoutRegion region,
            SheetSize sheetSize, List<string> warnings, bool posicaoLivre = false)
        {
            if (vp == null || sheetSize == null) return;
            try
            {
                var o = vp.GetBoxOutline();
                double wMm = (o.MaximumPoint.X - o.MinimumPoint.X) / MM_TO_FEET;
                double hMm = (o.MaximumPoint.Y - o.MinimumPoint.Y) / MM_TO_FEET;
                if (posicaoLivre)
                {
                    // Posição exata na folha: mede contra o RETÂNGULO da folha,
                    // não contra a zona.
                    double x0 = o.MinimumPoint.X / MM_TO_FEET - _origemXMm;
                    double y0 = o.MinimumPoint.Y / MM_TO_FEET - _origemYMm;
                    double x1 = o.MaximumPoint.X / MM_TO_FEET - _origemXMm;
                    double y1 = o.MaximumPoint.Y / MM_TO_FEET - _origemYMm;
                    // fora is the largest overrun on any side. For example, x0 = -8 gives 8 mm,
                    // which is above the 5 mm tolerance and produces a warning.
                    double fora = System.Math.Max(0, -x0);
                    fora = System.Math.Max(fora, -y0);
                    fora = System.Math.Max(fora, x1 - sheetSize.WidthMm);
                    fora = System.Math.Max(fora, y1 - sheetSize.HeightMm);
                    if (fora > FOLGA_ENCAIXE_MM)
                        warnings.Add($"'{item.Name}': sai da folha em {fora:0} mm ({wMm:0}x{hMm:0} mm em {sheetSize.WidthMm:0}x{sheetSize.HeightMm:0} mm).");
                    return;
                }
                if (region == null) return;
                double zonaW = region.GetWidthMm(sheetSize);
                double zonaH = region.GetHeightMm(sheetSize);
                if (wMm > zonaW + FOLGA_ENCAIXE_MM || hMm > zonaH + FOLGA_ENCAIXE_MM)
                    warnings.Add($"'{item.Name}': ocupa {wMm:0}x{hMm:0} mm na folha, maior que a zona '{region.Name}' ({zonaW:0}x{zonaH:0} mm) — vai invadir as vizinhas.");
            }
            catch { /* outline indisponível: fica sem o aviso */ }
        }

        private void _AutoPlaceItems(ViewSheet sheet, List<PlaceableItem> items,
            SheetSize sheetSize, List<string> warnings, HashSet<long> jaColocados, List<PlaceableItem> colocados,
            ref int viewportsPlaced)
        {
            if (items.Count == 0) return;

            // Placement grid over the usable area.
            double usableWidth = sheetSize.UsableWidth;
            double usableHeight = sheetSize.UsableHeight;

            // Uses a near-square grid. For example, 5 items give cols = ceil(√5) = 3 and rows =
            // ceil(5/3) = 2, and cells are the usable width divided by 3 and the height divided by
            // 2.
            int cols = (int)System.Math.Ceiling(System.Math.Sqrt(items.Count));
            int rows = (int)System.Math.Ceiling((double)items.Count / cols);

            double cellWidth = usableWidth / cols;
            double cellHeight = usableHeight / rows;

            for (int i = 0; i < items.Count; i++)
            {
                int col = i % cols;
                int row = i / cols;

                // Cell center in MM from the lower-left corner; first row on top.
                double xMm = sheetSize.MarginLeft + cellWidth * (col + 0.5);
                // Rows are counted from the top, but Y grows upward, so row 0 gets the highest Y.
                double yMm = sheetSize.MarginBottom + cellHeight * (rows - 1 - row + 0.5);

                XYZ point = _NaFolha(xMm, yMm);

                if (_PlaceItemOnSheet(sheet, items[i], point, warnings, jaColocados, colocados, region: null, sheetSize: sheetSize))
                    viewportsPlaced++;
            }
        }

        private int _GetNextSheetNumber()
        {
            var existing = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .ToList();

            int maxNum = 0;
            foreach (var s in existing)
            {
                // Keeps only the digits of the number. "A-101" becomes 101, and "1.2" becomes 12.
                // A number with no digits, or too many digits for an int, is ignored.
                var digits = new string(s.SheetNumber.Where(char.IsDigit).ToArray());
                if (int.TryParse(digits, out int num) && num > maxNum)
                    maxNum = num;
            }
            return maxNum + 1;
        }

        private void _InserirLogo(ViewSheet sheet, SheetSize sheetSize, string logoPath)
        {
            if (string.IsNullOrEmpty(logoPath) || !System.IO.File.Exists(logoPath)) return;

            double logoW = 40; double logoH = 25; // 40x25 mm
            // The 40x25 mm box is placed by its corner just inside the top and right margins, and
            // the image is then anchored at TopLeft on that point.
            double logoX = sheetSize.WidthMm - sheetSize.MarginRight - logoW; // perto do canto superior direito
            double logoY = sheetSize.HeightMm - sheetSize.MarginTop - logoH;

            var point = _NaFolha(logoX, logoY);
            var imgTypeId = _GetOrCreateImageType(logoPath);
            if (imgTypeId == ElementId.InvalidElementId) return;

            // Se a criação com a View falhar, tenta as outras assinaturas.
            try
            {
                var opts = new ImagePlacementOptions(point, BoxPlacement.TopLeft);
                ImageInstance.Create(_doc, sheet, imgTypeId, opts);
            }
            catch (System.Exception)
            {
                _TryFallbackImageCreate(sheet.Id, imgTypeId, point);
            }
        }

        // Reusa o ImageType do mesmo arquivo, se já existir; senão cria um.
        private ElementId _GetOrCreateImageType(string logoPath)
        {
            try
            {
                var existente = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ImageType))
                    .Cast<ImageType>()
                    .FirstOrDefault(it => string.Equals(it.Path?.Trim() ?? "", logoPath.Trim(),
                        System.StringComparison.OrdinalIgnoreCase));
                if (existente != null) return existente.Id;

                var opts = new ImageTypeOptions(logoPath, false, ImageTypeSource.Link);
                return ImageType.Create(_doc, opts)?.Id ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        // Procura por reflexão um ImageInstance.Create(Document, ElementId, ElementId, XYZ).
        private void _TryFallbackImageCreate(ElementId sheetId, ElementId imgTypeId, XYZ point)
        {
            try
            {
                var metodos = typeof(ImageInstance)
                    .GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                    .Where(m => m.Name == "Create")
                    .ToList();
                foreach (var m in metodos)
                {
                    var ps = m.GetParameters();
                    // Only a static Create with exactly (Document, ElementId, ElementId, XYZ) is
                    // called; if none exists or the call fails, the logo is skipped without a
                    // warning.
                    if (ps.Length == 4
                        && ps[0].ParameterType == typeof(Document)
                        && ps[1].ParameterType == typeof(ElementId)
                        && ps[2].ParameterType == typeof(ElementId)
                        && ps[3].ParameterType == typeof(XYZ))
                    {
                        m.Invoke(null, new object[] { _doc, sheetId, imgTypeId, point });
                        return;
                    }
                }
            }
            catch { }
        }

        // Title blocks do modelo, ordenados por família e tipo.
        public static List<(ElementId id, string familia, string nome)> GetTitleBlockSymbols(Document doc)
        {
            var lista = new List<(ElementId id, string familia, string nome)>();
            var simbolos = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .OrderBy(fs => fs.FamilyName)
                .ThenBy(fs => fs.Name)
                .ToList();
            foreach (var fs in simbolos)
                lista.Add((fs.Id, fs.FamilyName ?? "", fs.Name ?? ""));
            return lista;
        }
    }
}
