/*
 * Places saved sheet layouts onto the project's sheets in Revit. Abrir runs first and opens the
 * stored content file of each layout that is still to be placed; a missing, too-new or unopenable
 * file becomes a warning and that layout stays pending. Lancar then walks each sheet, gets the
 * steps for its layout from PlanoDeImportacao and sends each step through _Passo to the handlers
 * that copy views, schedules, sheet elements, groups and the title block from the opened file. One
 * Contexto per sheet holds the documents and a cached sheet origin, while the Trazidos map is
 * shared by every sheet so each item of a layout is copied only once. Positions are millimetres
 * from the sheet origin, divided by MM to get Revit feet, and REVISAR marks are drawn over items
 * and areas flagged for review.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Artemis.Core;

namespace CriarPranchasEngine;

/// <summary>
/// Grava os layouts: abre cada arquivo salvo, traz o que não está aqui,
/// coloca nas pranchas, põe os parâmetros e desenha o que foi para revisão.
/// </summary>
public static class GravadorDeLayouts
{
    /// <summary>
    /// Millimetres per foot. Every layout coordinate in mm is divided by this to get Revit's
    /// internal feet, and a result in feet is multiplied by it to get mm back.
    /// </summary>
    private const double MM = 304.8;

    // 35° em radianos
    private const double AnguloRevisar = 0.6108652381980153;

    /// <summary>
    /// Builds the key that Lancar adds to ParametrosOk when a sheet's layout was placed with no new
    /// errors.
    /// </summary>
    public static string OkLayout(string chave)
    {
        return chave + "|layout";
    }

    /// <summary>
    /// A new options object is made for every copy. Because of TiposIguais, any type name that
    /// already exists resolves to the project's own type, so the project's version of a type always
    /// wins over the layout's.
    /// </summary>
    private static CopyPasteOptions _Opcoes()
    {
        var opcoes = new CopyPasteOptions();
        opcoes.SetDuplicateTypeNamesHandler(new TiposIguais());
        return opcoes;
    }

    /// <summary>
    /// Always answers UseDestinationTypes. Copied elements then reuse same-named types already in
    /// the project instead of bringing duplicates.
    /// </summary>
    private sealed class TiposIguais : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
        {
            return DuplicateTypeAction.UseDestinationTypes;
        }
    }

    // ---------- abrir e puxar ----------

    public static PacotesAbertos Abrir(Document doc, EdicaoPranchas ed, ResultadoAplicar r)
    {
        // Both dictionaries are keyed by layout name. A layout that fails any check below appears
        // in neither, and Lancar then skips its sheets.
        var abertos = new PacotesAbertos();
        // If the version string does not parse, agora stays 0 and the version check below is
        // skipped.
        int.TryParse(doc.Application.VersionNumber, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int agora);
        // Distinct, so a layout used on several sheets opens only once.
        var usados = ed.Pranchas.Where(p => !p.Apagada && !string.IsNullOrEmpty(p.LayoutALancar))
            .Select(p => p.LayoutALancar).Distinct();
        foreach (string nome in usados)
        {
            string pasta = ArmazemDeLayouts.PastaDoPacote(nome);
            PacoteDeLayout pac = PacoteDeLayout.LerDaPasta(pasta);
            if (pac == null)
            {
                // o arquivo foi apagado fora do Artemis: nunca some em silêncio
                r.Avisos.Add("O layout não foi encontrado: continua pendente.");
                continue;
            }
            string rvt = System.IO.Path.Combine(pasta, "conteudo.rvt");
            // Runs only when the running version is known (agora > 0). For example, a package
            // saved in 2025 read in 2024 is skipped; one saved in 2023 goes on to open.
            if (pac.AnoRevit > agora && agora > 0)
            {
                // salvo em versão nova, aqui não abre: como pendente, não como erro
                r.Avisos.Add("O layout " + pac.Nome + " foi salvo no Revit " + pac.AnoRevit + " e não abre no " + agora + ": continua pendente.");
                continue;
            }
            if (!System.IO.File.Exists(rvt))
            {
                r.Avisos.Add("O layout " + pac.Nome + " está sem o arquivo do conteúdo: continua pendente.");
                continue;
            }
            try
            {
                // Documents is set before Pacotes, but if opening throws, neither entry is added.
                abertos.Documentos[nome] = doc.Application.OpenDocumentFile(rvt);
                abertos.Pacotes[nome] = pac;
            }
            catch (Exception ex)
            {
                r.Avisos.Add("O layout " + pac.Nome + " não abriu: " + ex.Message);
            }
        }
        return abertos;
    }

    public static void Lancar(Document doc, EdicaoPranchas ed, Dictionary<string, ViewSheet> novas,
        PacotesAbertos ab, ResultadoAplicar r)
    {
        if (ab == null || ab.Documentos.Count == 0)
            return;
        // Collects the names of every schedule item across all opened packages, compared without
        // regard to case, and passes them to LeitorDoLayout.Destino.
        var temTabela = new HashSet<string>(ab.Pacotes.Values.SelectMany(x => x.Itens)
            .Where(i => i.Tipo == TipoDeItemDoLayout.Tabela).Select(i => i.Nome),
            System.StringComparer.OrdinalIgnoreCase);
        ProjetoDeDestino destino = LeitorDoLayout.Destino(doc, temTabela);
        // Shared by every sheet in this call. It maps keys made from layout name and item key to
        // the id of the element already copied into the project.
        var trazidos = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (PranchaTela prancha in ed.Pranchas.Where(p => !p.Apagada && !string.IsNullOrEmpty(p.LayoutALancar)))
        {
            // A sheet whose layout did not open in Abrir is left untouched here. It got no OK key,
            // so it stays pending.
            if (!ab.Documentos.TryGetValue(prancha.LayoutALancar, out Document fonte) ||
                !ab.Pacotes.TryGetValue(prancha.LayoutALancar, out PacoteDeLayout pac))
            {
                continue;
            }
            ViewSheet sheet = null;
            // New sheets come from the dictionary the caller filled by sheet key. Existing ones
            // are found through the id recorded in Retrato.
            if (prancha.Nova)
                novas.TryGetValue(prancha.Chave, out sheet);
            else
            {
                FolhaDoProjeto f = ed.Retrato.Folha(prancha.Chave);
                if (f != null)
                    sheet = doc.GetElement(ElementIdCompat.DeId(f.Id)) as ViewSheet;
            }
            if (sheet == null)
                continue;
            // Snapshot of the error count, so that only errors raised for this sheet decide
            // whether it is marked done.
            int erros = r.Erros.Count;
            var c = new Contexto { Doc = doc, Fonte = fonte, Pacote = pac, Sheet = sheet,
                Prancha = prancha, Layout = prancha.LayoutALancar, Trazidos = trazidos, R = r };
            // OrderBy is stable, so it only moves title block steps to the front and keeps the
            // plan's order for the rest. The title block goes first because placing or retyping it
            // resets the cached origin that every later position depends on.
            foreach (PassoDeImportacao s in PlanoDeImportacao.Montar(pac, destino).OrderBy(
                x => pac.Itens.First(i => i.Chave == x.Item).Tipo == TipoDeItemDoLayout.Carimbo ? 0 : 1))
            {
                ItemDoLayout i = pac.Itens.First(x => x.Chave == s.Item);
                try
                {
                    _Passo(c, i, s);
                }
                catch (Exception ex)
                {
                    // An item that fails is logged as an error and the loop moves on to the next
                    // item, so one bad item does not stop the rest of the sheet.
                    r.Erros.Add("Layout em " + prancha.Numero + ": " + i.Nome + ": " + ex.Message);
                }
            }
            // Areas with no item attached are free-standing review marks drawn on every sheet of
            // this layout. Their failures are only warnings, so they never block the OK key.
            foreach (CarimboDeArea area in pac.Areas.Where(x => string.IsNullOrEmpty(x.Item)))
            {
                try { _Revisar(c, area.XMm, area.YMm, area.WMm, area.HMm, area.Texto); }
                catch (Exception ex) { r.Avisos.Add("REVISAR em " + prancha.Numero + ": " + ex.Message); }
            }
            // Warnings do not count here. Only a sheet that produced no new errors gets
            // LayoutsLancados incremented and its OK key recorded.
            if (r.Erros.Count == erros)
            {
                r.LayoutsLancados++;
                r.ParametrosOk.Add(OkLayout(prancha.Chave));
            }
        }
    }

    private static void _Passo(Contexto c, ItemDoLayout i, PassoDeImportacao s)
    {
        // Items that already exist or only reserve space need nothing placed and get no REVISAR
        // mark either.
        if (s.Acao == AcaoNaImportacao.JaExiste || s.Acao == AcaoNaImportacao.ReservarLugar)
            return;
        if (s.Acao == AcaoNaImportacao.SoAImagem)
        {
            c.R.Avisos.Add(i.Nome + ": " + s.Motivo);
            return;
        }
        switch (i.Tipo)
        {
            case TipoDeItemDoLayout.Carimbo:
                _Carimbo(c, i, s);
                break;
            case TipoDeItemDoLayout.Legenda:
            case TipoDeItemDoLayout.VistaDeDesenho:
                // Views, legends and schedules with the same name already on this sheet are
                // skipped before anything is copied, so running again does not place them twice.
                if (_JaNaFolha(c, i))
                    return;
                _PorVista(c, i, _Trazer(c, i, s));
                break;
            case TipoDeItemDoLayout.Tabela:
                if (_JaNaFolha(c, i))
                    return;
                _PorTabela(c, i, _Trazer(c, i, s));
                break;
            case TipoDeItemDoLayout.Imagem:
            case TipoDeItemDoLayout.Texto:
            case TipoDeItemDoLayout.Forma:
                _DaFolha(c, i);
                break;
            case TipoDeItemDoLayout.GrupoDeDetalhe:
                _Grupo(c, i, s);
                break;
            case TipoDeItemDoLayout.FamiliaNaFolha:
                // a do projeto é a que fica: não substitui nem apaga
                if (s.Acao == AcaoNaImportacao.Reaproveitar)
                    _AvisarUmaVez(c, "A família " + i.Nome + " já existe neste projeto: ficou a do projeto.");
                // Families are copied like any other sheet element, then the text parameters the
                // layout does not carry are blanked on the copies.
                _SemParametrosTirados(c, i, _DaFolha(c, i));
                break;
            default:
                // Unknown types return here, before the REVISAR check, so they never get a mark.
                c.R.Avisos.Add(i.Nome + ": este tipo ainda não é lançado.");
                return;
        }
        // The mark uses the item's position for this sheet and its size from the package. X and Y
        // are treated as the centre of the area.
        if (s.ComRevisar)
            _Revisar(c, c.X(i), c.Y(i), i.WMm, i.HMm, "REVISAR");
    }

    /// <summary>
    /// Matches by name without regard to case. It looks at views already placed on the sheet and at
    /// schedule instances whose owner is this sheet, found by scanning every schedule instance in
    /// the document.
    /// </summary>
    private static bool _JaNaFolha(Contexto c, ItemDoLayout i)
    {
        foreach (ElementId id in c.Sheet.GetAllPlacedViews())
        {
            if (string.Equals(c.Doc.GetElement(id)?.Name, i.Nome, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        foreach (ScheduleSheetInstance s in new FilteredElementCollector(c.Doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
        {
            if (s.OwnerViewId == c.Sheet.Id && string.Equals(s.Name, i.Nome, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    // ---------- trazer vistas do arquivo ----------

    private static ElementId _Trazer(Contexto c, ItemDoLayout i, PassoDeImportacao s)
    {
        // Cache key is layout plus item key, so the same item of one layout is copied into the
        // project only once, across all sheets; a drafting view already placed on another sheet
        // is duplicated with its detailing for each further sheet.
        string chave = c.Layout + "|" + i.Chave;
        // A cached view is reused directly when it can still go on this sheet. The duplicate made
        // when it cannot is not cached.
        if (c.Trazidos.TryGetValue(chave, out long jaTrazido))
        {
            ElementId ja = ElementIdCompat.DeId(jaTrazido);
            if (i.Tipo == TipoDeItemDoLayout.VistaDeDesenho && c.Doc.GetElement(ja) is View vistaJa &&
                !Viewport.CanAddViewToSheet(c.Doc, c.Sheet.Id, ja))
                return vistaJa.Duplicate(ViewDuplicateOption.WithDetailing);
            return ja;
        }
        if (s.Acao == AcaoNaImportacao.Reaproveitar)
        {
            // Reaproveitar takes the first non-template view with the same name, ignoring case. It
            // throws if that view is no longer in the project, which Lancar records as an error
            // for the item.
            View existente = new FilteredElementCollector(c.Doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(x => !x.IsTemplate && string.Equals(x.Name, i.Nome, StringComparison.OrdinalIgnoreCase));
            if (existente == null)
                throw new InvalidOperationException("não está mais no projeto");
            c.Trazidos[chave] = ElementIdCompat.ValorId(existente.Id);
            return existente.Id;
        }
        // A negative package id means the item has no element in the content file to copy.
        if (i.IdNoPacote < 0)
            throw new InvalidOperationException("não está no arquivo do layout");
        var ids = new List<ElementId> { ElementIdCompat.DeId(i.IdNoPacote) };
        ICollection<ElementId> copiados = ElementTransformUtils.CopyElements(
            c.Fonte, ids, c.Doc, Transform.Identity, _Opcoes());
        // Only one id is copied, so the first returned id is taken as the new view or schedule.
        ElementId novoId = copiados.First();
        c.Trazidos[chave] = ElementIdCompat.ValorId(novoId);
        // Revit renamed the copied schedule because of a name clash. The warning reports the name
        // it was given.
        if (s.Acao == AcaoNaImportacao.CriarTabelaComOutroNome)
            c.R.Avisos.Add("O projeto já tem outra tabela " + i.Nome + ": a do layout entrou como " + c.Doc.GetElement(novoId)?.Name + ".");
        return novoId;
    }

    private static void _PorVista(Contexto c, ItemDoLayout i, ElementId id)
    {
        c.Origem(out double ox, out double oy);
        // Converts the item's mm position plus the sheet origin to feet. For example, X 150 with
        // origin 10 gives 160 / 304.8 ≈ 0.525 ft.
        XYZ pt = new XYZ((c.X(i) + ox) / MM, (c.Y(i) + oy) / MM, 0);
        // Checked before creating the viewport, so a view that is already on another sheet fails
        // with a readable message.
        if (!Viewport.CanAddViewToSheet(c.Doc, c.Sheet.Id, id))
            throw new InvalidOperationException("o Revit não aceita nesta prancha");
        Viewport vp = Viewport.Create(c.Doc, c.Sheet.Id, id, pt);
        _TipoDoTitulo(c, vp, i);
        // The centre is set again after the title type change, so the box centre ends up at pt
        // whatever the new type did to it.
        vp.SetBoxCenter(pt);
        c.R.Colocadas++;
    }

    /// <summary>
    /// Dá ao Viewport o tipo de título do layout; se o projeto não o tem,
    /// traz o tipo do arquivo do layout uma vez por layout.
    /// </summary>
    private static void _TipoDoTitulo(Contexto c, Viewport vp, ItemDoLayout i)
    {
        if (string.IsNullOrEmpty(i.TipoDeTitulo))
            return;
        try
        {
            // Looks for a type with the exact name, matching case, among the types this viewport
            // accepts.
            ElementId tipoAlvo = vp.GetValidTypes().Select(x => c.Doc.GetElement(x))
                .FirstOrDefault(x => x != null && x.Name == i.TipoDeTitulo)?.Id;
            if (tipoAlvo == null)
            {
                // The key includes the layout, so a missing title type is copied from each
                // layout's file at most once, and later sheets reuse it.
                string chave = c.Layout + "|titulo|" + i.TipoDeTitulo;
                if (c.Trazidos.TryGetValue(chave, out long jaProjeto))
                {
                    tipoAlvo = ElementIdCompat.DeId(jaProjeto);
                }
                else
                {
                    // Searches the content file for an element type of the viewport category with
                    // that name.
                    ElementType tipoFonte = new FilteredElementCollector(c.Fonte).OfClass(typeof(ElementType))
                        .Cast<ElementType>().FirstOrDefault(x => x.Name == i.TipoDeTitulo &&
                            x.Category != null && ElementIdCompat.ValorId(x.Category.Id) == (long)BuiltInCategory.OST_Viewports);
                    if (tipoFonte == null)
                    {
                        c.R.Avisos.Add(i.Nome + ": o tipo de título " + i.TipoDeTitulo + " não veio no layout.");
                        return;
                    }
                    tipoAlvo = ElementTransformUtils.CopyElements(c.Fonte,
                        new List<ElementId> { tipoFonte.Id }, c.Doc, Transform.Identity, _Opcoes()).First();
                    c.Trazidos[chave] = ElementIdCompat.ValorId(tipoAlvo);
                }
            }
            if (vp.GetTypeId() != tipoAlvo)
                vp.ChangeTypeId(tipoAlvo);
        }
        catch (Exception ex)
        {
            // Any failure here is only a warning. The viewport stays placed with whatever type it
            // already had.
            c.R.Avisos.Add(i.Nome + ": tipo de título: " + ex.Message);
        }
    }

    /// <summary>
    /// Coloca a tabela com o canto superior esquerdo no ponto do layout
    /// (centrada nele quando o layout não tem as medidas) e avisa quando
    /// ela passa da borda de baixo da prancha.
    /// </summary>
    private static void _PorTabela(Contexto c, ItemDoLayout i, ElementId id)
    {
        c.Origem(out double ox, out double oy);
        XYZ alvo = new XYZ((c.X(i) + ox) / MM, (c.Y(i) + oy) / MM, 0);
        // Created at the target point first, because the schedule's real size is known only after
        // regeneration.
        ScheduleSheetInstance s = ScheduleSheetInstance.Create(c.Doc, c.Sheet.Id, id, alvo);
        c.Doc.Regenerate();
        BoundingBoxXYZ box = s.get_BoundingBox(c.Sheet);
        // With known sizes, X and Y are the item's centre, so the wanted top-left corner is (X −
        // W/2, Y + H/2). For example, X 100 and W 80 put the left edge at 60 mm, and the schedule
        // is shifted by the gap between that and box.Min.X, and between the top and box.Max.Y.
        if (box != null && i.WMm > 0 && i.HMm > 0)
        {
            s.Point = s.Point + new XYZ(
                ((c.X(i) - i.WMm / 2) + ox) / MM - box.Min.X,
                ((c.Y(i) + i.HMm / 2) + oy) / MM - box.Max.Y, 0);
        }
        else if (box != null)
        {
            // Without sizes, the schedule's box centre is moved onto the target point.
            s.Point = s.Point + new XYZ(alvo.X - (box.Min.X + box.Max.X) / 2, alvo.Y - (box.Min.Y + box.Max.Y) / 2, 0);
        }
        c.R.Colocadas++;

        try
        {
            c.Doc.Regenerate();
            BoundingBoxXYZ box2 = s.get_BoundingBox(c.Sheet);
            // Converts the bottom of the box back to mm and compares it with the origin Y,
            // allowing 1 mm. Measurement failures are ignored, so the schedule stays placed either
            // way.
            if (box2 != null && box2.Min.Y * MM < oy - 1)
                c.R.Avisos.Add("A tabela " + s.Name + " ficou maior que no layout e passou da borda da prancha " + c.Prancha.Numero + ".");
        }
        catch
        {
        }
    }

    // ---------- desenhar no layout ----------

    private static ICollection<ElementId> _DaFolha(Contexto c, ItemDoLayout i)
    {
        ViewSheet sheet;
        // The translation moves the element from its spot on the file's sheet to where this sheet
        // wants it, with both origins taken into account.
        XYZ mov = _Deslocamento(c, i, out sheet);
        var ids = new List<ElementId> { ElementIdCompat.DeId(i.IdNoPacote) };
        // Called before the copy because the copy keeps the project's text type, so the text will
        // show the project's font.
        _AvisarFonte(c, i, ElementIdCompat.DeId(i.IdNoPacote));
        ICollection<ElementId> copiados = ElementTransformUtils.CopyElements(
            sheet, ids, c.Sheet, Transform.CreateTranslation(mov), _Opcoes());
        c.R.Colocadas++;
        return copiados;
    }

    /// <summary>
    /// Na família copiada para a folha, esvazia os parâmetros de texto
    /// que o layout não leva.
    /// </summary>
    private static void _SemParametrosTirados(Contexto c, ItemDoLayout i, ICollection<ElementId> novos)
    {
        if (novos == null || i.Tipo != TipoDeItemDoLayout.FamiliaNaFolha)
            return;
        // Every parameter marked not to be carried is blanked on every copied element. Only
        // writable string parameters are changed.
        foreach (ParametroDoLayout p in i.Parametros.Where(x => !x.Levar))
        {
            foreach (ElementId id in novos)
            {
                Parameter par = c.Doc.GetElement(id)?.LookupParameter(p.Nome);
                if (par != null && !par.IsReadOnly && par.StorageType == StorageType.String)
                    par.Set("");
            }
        }
    }

    /// <summary>
    /// Avisa quando o tipo de texto do layout já existe neste projeto
    /// com outra fonte.
    /// </summary>
    private static void _AvisarFonte(Contexto c, ItemDoLayout i, ElementId idFonte)
    {
        if (i.Tipo != TipoDeItemDoLayout.Texto)
            return;
        try
        {
            // Reads the source element's type. Any exception, such as a missing element, is
            // swallowed, so the only result is that no warning is given.
            ElementType tipoFonte = c.Fonte.GetElement(c.Fonte.GetElement(idFonte).GetTypeId()) as ElementType;
            Element tipoAqui = new FilteredElementCollector(c.Doc).OfClass(typeof(TextNoteType))
                .FirstOrDefault(x => x.Name == tipoFonte.Name);
            if (tipoAqui == null)
                return;
            string fa = tipoFonte.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString();
            string fb = tipoAqui.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString();
            // Fonts are compared without regard to case. A type that exists only in the layout is
            // copied with its own font and gives no warning.
            if (!string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase))
                c.R.Avisos.Add("O texto do layout usa o tipo " + tipoFonte.Name + ": aqui ele tem a fonte " + fb + ", e não " + fa + ".");
        }
        catch
        {
        }
    }

    private static XYZ _Deslocamento(Contexto c, ItemDoLayout i, out ViewSheet folhaFonte)
    {
        if (i.IdNoPacote < 0)
            throw new InvalidOperationException("não está no arquivo do layout");
        // Uses the first sheet found in the content file as the source sheet.
        folhaFonte = new FilteredElementCollector(c.Fonte).OfClass(typeof(ViewSheet)).FirstElement() as ViewSheet;
        if (folhaFonte == null)
            throw new InvalidOperationException("o arquivo do layout está sem folha");
        c.Origem(out double ox, out double oy);
        AplicadorDePranchas._Origem(c.Fonte, folhaFonte.Id, out double fox, out double foy);
        // Translation = (origin here − origin in file + position here − position in package) / MM.
        // For example, origin 10 vs 0 and X 120 vs 100 give (10 + 20) / 304.8 ft.
        return new XYZ((ox - fox + c.X(i) - i.XMm) / MM, (oy - foy + c.Y(i) - i.YMm) / MM, 0);
    }

    /// <summary>
    /// O grupo é ligado ao arquivo: se o destino já tem, coloca o que está
    /// aqui; se não, traz o do arquivo e deixa para usar outras vezes.
    /// </summary>
    private static void _Grupo(Contexto c, ItemDoLayout i, PassoDeImportacao s)
    {
        ViewSheet folhaFonte;
        XYZ mov = _Deslocamento(c, i, out folhaFonte);
        // The group's location in the content file. When it is null, the path that reuses a placed
        // group cannot be used.
        XYZ origemDoItem = (c.Fonte.GetElement(ElementIdCompat.DeId(i.IdNoPacote))?.Location as LocationPoint)?.Point;

        string chave = c.Layout + "|" + i.Chave;
        Group pronto = null;
        bool jaDoProjeto = false;
        // A group cached by an earlier sheet of this layout comes first. Otherwise Reaproveitar
        // looks for a view-owned group whose type has the same name, ignoring case.
        if (c.Trazidos.TryGetValue(chave, out long trazido))
            pronto = c.Doc.GetElement(ElementIdCompat.DeId(trazido)) as Group;
        else if (s.Acao == AcaoNaImportacao.Reaproveitar)
        {
            pronto = new FilteredElementCollector(c.Doc).OfClass(typeof(Group)).Cast<Group>()
                .FirstOrDefault(g => g.OwnerViewId != ElementId.InvalidElementId &&
                    string.Equals(g.GroupType?.Name, i.Nome, StringComparison.OrdinalIgnoreCase));
            jaDoProjeto = pronto != null;
        }

        XYZ alvo = (pronto?.Location as LocationPoint)?.Point;
        View viewProj = pronto != null ? c.Doc.GetElement(pronto.OwnerViewId) as View : null;
        // Copies the existing instance from the view that owns it onto this sheet, shifted so its
        // location lands where the file's group would land after the usual translation.
        if (viewProj != null && alvo != null && origemDoItem != null)
        {
            XYZ destino = origemDoItem + mov;
            ElementTransformUtils.CopyElements(viewProj, new List<ElementId> { pronto.Id },
                c.Sheet, Transform.CreateTranslation(new XYZ(destino.X - alvo.X, destino.Y - alvo.Y, 0)), _Opcoes());
            c.R.Colocadas++;
            if (jaDoProjeto)
                _AvisarUmaVez(c, "O grupo " + i.Nome + " já existe neste projeto: ficou o do projeto.");
            return;
        }
        // Fallback when there is nothing to reuse, or it has no view or location: copy from the
        // file's sheet and cache the new group for later sheets.
        ICollection<ElementId> copiados = _DaFolha(c, i);
        Group novoGrupo = copiados?.Select(x => c.Doc.GetElement(x)).OfType<Group>().FirstOrDefault();
        if (novoGrupo == null)
            return;
        c.Trazidos[chave] = ElementIdCompat.ValorId(novoGrupo.Id);
        // A different type name means Revit renamed the copied group type because of a clash.
        if (!string.Equals(novoGrupo.GroupType?.Name, i.Nome, StringComparison.OrdinalIgnoreCase))
            _AvisarUmaVez(c, "O projeto já tem outro grupo " + i.Nome + ": o do layout entrou como " + novoGrupo.GroupType?.Name + ".");
    }

    private static void _AvisarUmaVez(Contexto c, string texto)
    {
        // Avisos is shared by every sheet, so the same message is kept only once per run.
        if (!c.R.Avisos.Contains(texto))
            c.R.Avisos.Add(texto);
    }

    // ---------- carimbo ----------

    private static void _Carimbo(Contexto c, ItemDoLayout i, PassoDeImportacao s)
    {
        ElementId alvo = null;
        // Reaproveitar looks in the project for a title block type whose family and type names
        // match, ignoring case. If none is found, alvo stays null and no title block is placed or
        // changed, but the parameters are still written.
        if (s.Acao == AcaoNaImportacao.Reaproveitar)
        {
            // a tarja do projeto com a mesma família e o mesmo tipo
            ElementType t = new FilteredElementCollector(c.Doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType().Cast<ElementType>()
                .FirstOrDefault(x => string.Equals(x.FamilyName, i.Familia, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Name, i.TipoFamilia, StringComparison.OrdinalIgnoreCase));
            if (t != null)
                alvo = t.Id;
        }
        else if (i.IdNoPacote >= 0)
        {
            string chave = c.Layout + "|" + i.Chave;
            // The title block type is copied from the file once per layout and reused on later
            // sheets.
            if (c.Trazidos.TryGetValue(chave, out long jaTrazido))
                alvo = ElementIdCompat.DeId(jaTrazido);
            else
            {
                alvo = ElementTransformUtils.CopyElements(
                    c.Fonte, new List<ElementId> { ElementIdCompat.DeId(i.IdNoPacote) }, c.Doc, Transform.Identity, _Opcoes()).First();
                c.Trazidos[chave] = ElementIdCompat.ValorId(alvo);
            }
        }

        // The first title block instance owned by this sheet, if there is one.
        Element tarja = new FilteredElementCollector(c.Doc)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType().ToElements().FirstOrDefault(e => e.OwnerViewId == c.Sheet.Id);
        if (alvo != null)
        {
            if (tarja == null)
            {
                // A new instance goes at the sheet's zero point. The symbol is activated first if
                // it is not active yet.
                FamilySymbol fs = c.Doc.GetElement(alvo) as FamilySymbol;
                if (fs != null)
                {
                    if (!fs.IsActive) fs.Activate();
                    tarja = c.Doc.Create.NewFamilyInstance(XYZ.Zero, fs, c.Sheet);
                }
            }
            else if (tarja.GetTypeId() != alvo)
            {
                tarja.ChangeTypeId(alvo);
            }
            // Regenerate and then reset the cached origin, because the title block just placed or
            // retyped may change it, and every later step positions against it.
            c.Doc.Regenerate();
            c.OrigemMudou();
        }
        int faltam = 0;
        foreach (ParametroDoLayout p in i.Parametros.Where(x => x.Levar))
        {
            // Each carried parameter is looked up on the title block first, then on the sheet
            // itself.
            Parameter alvoP = tarja?.LookupParameter(p.Nome) ?? c.Sheet.LookupParameter(p.Nome);
            if (alvoP == null)
                faltam++;
            else if (!alvoP.IsReadOnly && !_Gravar(alvoP, p.Valor))
                faltam++;
        }
        if (faltam > 0)
            c.R.Avisos.Add(faltam + " parâmetros do layout não existem na prancha " + c.Prancha.Numero + ".");
    }

    /// <summary>
    /// Grava o valor do layout: texto vai como texto; o resto pela string
    /// de valor e, nos inteiros, também como número ou sim/não.
    /// </summary>
    private static bool _Gravar(Parameter alvo, string valor)
    {
        valor = valor ?? "";
        try
        {
            // String parameters always take the raw value, and an empty or null value clears them.
            if (alvo.StorageType == StorageType.String)
                return alvo.Set(valor);
            // For other storage types Revit's display-string parser is tried first, which covers
            // lengths, numbers with units and similar values.
            if (alvo.SetValueString(valor))
                return true;
            // Integer fallback: "3" gives 3. Then "sim", "yes", "verdadeiro" or "true" give 1, and
            // the negative words give 0, after trimming and lower-casing, so " Sim " also gives 1.
            if (alvo.StorageType == StorageType.Integer)
            {
                string v = valor.Trim().ToLowerInvariant();
                if (int.TryParse(v, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int n))
                    return alvo.Set(n);
                if (v == "sim" || v == "yes" || v == "verdadeiro" || v == "true") return alvo.Set(1);
                if (v == "não" || v == "nao" || v == "no" || v == "falso" || v == "false") return alvo.Set(0);
            }
        }
        catch
        {
        }
        // Any exception, or text that none of the steps accepts, returns false, and _Carimbo
        // counts it as missing.
        return false;
    }

    // ---------- REVISAR ----------

    /// <summary>
    /// Tipo de texto do REVISAR no tamanho pedido, criado uma vez em cada
    /// documento a partir do tipo de texto padrão.
    /// </summary>
    private static ElementId _TipoRevisar(Document doc, int mm)
    {
        // The name includes the size, so each size gets its own type, made once per document and
        // found by exact name after that.
        string nome = "RaltaTix REVISAR " + mm.ToString(System.Globalization.CultureInfo.InvariantCulture) + " mm";
        Element existe = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))
            .FirstOrDefault(x => x.Name == nome);
        if (existe != null) return existe.Id;
        // Duplicates the document's default text type.
        TextNoteType novo = (TextNoteType)((ElementType)doc.GetElement(doc.GetDefaultElementTypeId(
            ElementTypeGroup.TextNoteType)) as TextNoteType).Duplicate(nome);
        // The text size is stored in feet, so 12 mm becomes 12 / 304.8 ft.
        novo.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(mm / MM);
        novo.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(1);
        novo.get_Parameter(BuiltInParameter.LINE_COLOR)?.Set(255);      // vermelho
        novo.get_Parameter(BuiltInParameter.TEXT_BOX_VISIBILITY)?.Set(1); // com caixa
        return novo.Id;
    }

    /// <summary>
    /// REVISAR em vermelho, a 35°, no centro da área, com o tamanho do texto
    /// tirado da menor medida da área, e um contorno vermelho tracejado em volta.
    /// </summary>
    private static void _Revisar(Contexto c, double x, double y, double w, double h, string texto)
    {
        c.Origem(out double ox, out double oy);
        // The text height is 20% of the smaller side, kept between 3 and 40 mm and rounded. For
        // example, 100×60 gives 12 mm, 10×10 gives 3, and 300×500 gives 40.
        int mm = (int)Math.Round(Math.Max(3, Math.Min(40, Math.Min(w, h) * 0.2)));
        double px = (x + ox) / MM;
        double py = (y + oy) / MM;
        // Half the text height, in feet.
        double meio = mm / MM / 2;
        var opcoes = new TextNoteOptions(_TipoRevisar(c.Doc, mm))
        {
            Rotation = AnguloRevisar,
            HorizontalAlignment = HorizontalTextAlignment.Center
        };
        // The insertion point is moved half a text height along the direction at right angles to
        // the 35° baseline (−sin, cos), so the text sits on the centre of the area instead of
        // starting from it.
        TextNote.Create(c.Doc, c.Sheet.Id, new XYZ(
            px - Math.Sin(AnguloRevisar) * meio, py + Math.Cos(AnguloRevisar) * meio, 0),
            texto ?? "REVISAR", opcoes);
        try
        {
            // Contorno vermelho tracejado em volta da área
            double migX = w / MM / 2, migY = h / MM / 2;
            XYZ a = new XYZ(px - migX, py - migY, 0);
            XYZ b = new XYZ(px + migX, py - migY, 0);
            XYZ d = new XYZ(px + migX, py + migY, 0);
            XYZ e = new XYZ(px - migX, py + migY, 0);
            var ov = new OverrideGraphicSettings();
            ov.SetProjectionLineColor(new Color(255, 0, 0));
            // Uses the first line pattern whose name contains "dash" or "tracej". If there is
            // none, the outline is drawn solid red.
            var tipo = new FilteredElementCollector(c.Doc).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>()
                .FirstOrDefault(p => p.Name.IndexOf("dash", StringComparison.OrdinalIgnoreCase) >= 0
                    || p.Name.IndexOf("tracej", StringComparison.OrdinalIgnoreCase) >= 0);
            if (tipo != null)
                ov.SetProjectionLinePatternId(tipo.Id);

            XYZ[] v = { a, b, d, e };
            for (int n = 0; n < 4; n++)
            {
                // Joins each corner to the next, with % 4 closing the rectangle back to a. Each
                // line gets the override on this sheet only.
                DetailCurve ln = c.Doc.Create.NewDetailCurve(c.Sheet, Line.CreateBound(v[n], v[(n + 1) % 4]));
                c.Sheet.SetElementOverrides(ln.Id, ov);
            }
        }
        catch (Exception ex)
        {
            // The text is already created at this point. Only the outline is lost, and that is
            // reported as a warning.
            c.R.Avisos.Add("Contorno do REVISAR: " + ex.Message);
        }
    }

    /// <summary>
    /// Per-sheet state for Lancar. Everything except Trazidos and R belongs to one sheet, and those
    /// two are shared by all sheets.
    /// </summary>
    private sealed class Contexto
    {
        public Document Doc;
        public Document Fonte;
        public PacoteDeLayout Pacote;
        public ViewSheet Sheet;
        public PranchaTela Prancha;
        public string Layout;
        public Dictionary<string, long> Trazidos;
        public ResultadoAplicar R;

        private bool _temOrigem;
        private double _ox;
        private double _oy;

        /// <summary>
        /// The sheet origin is computed once and reused by every position on the sheet until
        /// OrigemMudou is called.
        /// </summary>
        public void Origem(out double ox, out double oy)
        {
            if (!_temOrigem)
            {
                AplicadorDePranchas._Origem(Doc, Sheet.Id, out _ox, out _oy);
                _temOrigem = true;
            }
            ox = _ox;
            oy = _oy;
        }

        public void OrigemMudou()
        {
            // Forces the next Origem call to recompute after _Carimbo has changed the title block.
            _temOrigem = false;
        }

        /// <summary>
        /// A position set for this sheet, keyed by item key, overrides the package position. pos[0]
        /// is X and pos[1] is Y, in mm.
        /// </summary>
        public double X(ItemDoLayout i)
        {
            if (Prancha.LayoutPosicoes == null || !Prancha.LayoutPosicoes.TryGetValue(i.Chave, out double[] pos))
                return i.XMm;
            return pos[0];
        }

        public double Y(ItemDoLayout i)
        {
            if (Prancha.LayoutPosicoes == null || !Prancha.LayoutPosicoes.TryGetValue(i.Chave, out double[] pos))
                return i.YMm;
            return pos[1];
        }
    }
}
