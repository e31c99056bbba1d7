/*
 * Applies the shapes changed in the body (EdicaoPranchas) to Revit sheets. For each sheet that is
 * not deleted, it resolves the ViewSheet, then walks the sheet's earlier shapes to delete, edit,
 * move or pin their elements, and finally draws the shapes marked new. Body coordinates are in
 * millimetres; _X shifts them by the measured view origin and converts them to Revit feet. _Editar
 * changes an element in place, or recreates a region whose boundary changed, while _Criar and
 * _Curva make new elements and tag each one with its shape id through MarcaDeForma. One
 * GraphicsStyle cache is shared by every sheet in a call, and a failure on one shape goes to
 * r.Erros without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    // Troca, na folha do Revit, as formas que a marcação mudou:
    //  - uma forma que existe igual no corpo só muda de posição -> move o
    //    elemento no Revit (sem apagar e refazer);
    //  - uma forma nova no corpo -> cria o elemento na folha;
    //  - uma forma da folha que já não está no corpo -> apaga o elemento.
    // Cada forma do corpo guarda o id do elemento do Revit, e o elemento guarda
    // o id da forma do corpo.
    public static class GravadorDeFormas
    {
        /// <summary>
        /// Millimetres per foot: dividing a millimetre value by this gives Revit's internal feet,
        /// e.g. 609.6 mm -&gt; 2 ft.
        /// </summary>
        private const double MM = 304.8;

        // Origem da vista na folha, da mesma medida da retaguarda: aí a forma
        // do Revit passa pro mundo real e entra no lugar certo da folha
        private static void _Origem(
            Document doc, ElementId sheetId, out double ox, out double oy)
        {
            // Both start at zero, so a null measurement or an origin that was never measured adds
            // no offset.
            ox = 0; oy = 0;
            var fm = MedidorDeFolha.MedirInstancia(doc, sheetId);
            if (fm != null && fm.OrigemMedida)
            {
                ox = fm.OrigemXMm;
                oy = fm.OrigemYMm;
            }
        }

        // X de um ponto do corpo
        private static XYZ _X(double[] p, double ox, double oy)
        {
            // The origin is added while still in millimetres and the sum is then converted to
            // feet. For p = {100, 50} and an origin of (204.8, 254.8), the result is (304.8/304.8,
            // 304.8/304.8) = (1, 1, 0).
            return new XYZ((p[0] + ox) / MM, (p[1] + oy) / MM, 0);
        }

        /// <summary>
        /// New sheets are looked up in novas by the sheet key, and existing ones through the
        /// snapshot ed.Retrato. A sheet that cannot be resolved to a ViewSheet is skipped without
        /// any error.
        /// </summary>
        public static void Aplicar(
            Document doc, EdicaoPranchas ed,
            Dictionary<string, ViewSheet> novas, ResultadoAplicar r)
        {
            // estilos cacheados pra não procurar o mesmo a cada forma
            var cacheEstilos = new Dictionary<string, GraphicsStyle>();

            foreach (var pr in ed.Pranchas)
            {
                // A deleted sheet is passed over whole, so none of its elements are touched here.
                if (pr.Apagada) continue;
                ViewSheet sheet = null;
                FolhaDoProjeto velha = null;
                if (pr.Nova)
                {
                    // For a new sheet velha stays null, so the pass over changed shapes finds
                    // nothing and only the creation pass runs.
                    if (!novas.TryGetValue(pr.Chave, out sheet)) continue;
                }
                else
                {
                    velha = ed.Retrato.Folha(pr.Chave);
                    if (velha == null) continue;
                    sheet = doc.GetElement(ElementIdCompat.DeId(velha.Id))
                        as ViewSheet;
                }
                if (sheet == null) continue;

                // Label used in every message: the sheet number, or the name when the number is
                // empty.
                string rot = string.IsNullOrEmpty(pr.Numero)
                    ? pr.Nome : pr.Numero;
                // a origem só é medida se a folha já tem formas
                double vOx = 0, vOy = 0;
                // Only _Editar needs this origin. The creation pass measures it again further
                // down, because a new sheet has no old shapes.
                if (velha != null && velha.Formas.Count > 0)
                    _Origem(doc, sheet.Id, out vOx, out vOy);

                // --- alteradas e movidas
                foreach (var old in velha?.Formas ?? new List<FormaNaFolha>())
                {
                    string nome = GeometriaDeForma.NomeDoTipo(old.Tipo);
                    // Old and new shapes are matched by shape id; no match means the shape was
                    // removed from the body.
                    var nea = pr.Formas.FirstOrDefault(x => x.Id == old.Id);
                    try
                    {
                        // The element can be null if it was already removed in Revit. Deleting
                        // then only counts, while editing or moving reports an error.
                        var el = doc.GetElement(
                            ElementIdCompat.DeId(old.ElementoId));
                        // destravada no corpo: o pino do Revit sai junto
                        if (nea != null && el != null
                            && old.Travada && !nea.Travada)
                        {
                            // Unpinning is done before the delete, edit or move below, so those
                            // steps work on an element that is already unpinned.
                            el.Pinned = false;
                            r.PinosDeForma++;
                        }
                        if (nea == null)
                        {
                            // Counted as deleted even when the element no longer existed.
                            if (el != null) doc.Delete(el.Id);
                            r.FormasApagadas++;
                        }
                        else if (EdicaoPranchas.FormaEditada(old, nea))
                        {
                            if (el == null)
                            {
                                r.Erros.Add("Editar " + nome
                                    + " em " + rot + ": o elemento não existe mais");
                                continue;
                            }
                            // The element is reassigned because _Editar may return a new region
                            // that replaces the deleted one. The pin below then goes on that new
                            // element.
                            el = _Editar(doc, sheet, el, old, nea,
                                vOx, vOy, cacheEstilos, r,
                                nome + " em " + rot);
                            // Counted whenever _Editar returns, including the hatch-off case where
                            // the region stays as it was and only a warning is added.
                            r.FormasEditadas++;
                            // travada no corpo: o elemento fica travado
                            // também no Revit
                            if (el != null && nea.Travada && !old.Travada)
                            {
                                el.Pinned = true;
                                r.PinosDeForma++;
                            }
                        }
                        else if (nea.Pontos.Count > 0 && old.Pontos.Count > 0)
                        {
                            // An unedited shape is compared only by its first point. An offset
                            // above 0.05 mm moves it: dx = 0.04 leaves it in place, dx = 0.06
                            // moves it. The shift needs no origin because it is a difference.
                            double dx = nea.Pontos[0][0] - old.Pontos[0][0];
                            double dy = nea.Pontos[0][1] - old.Pontos[0][1];
                            if (Math.Abs(dx) > 0.05 || Math.Abs(dy) > 0.05)
                            {
                                if (el == null)
                                {
                                    r.Erros.Add("Mover " + nome
                                        + " em " + rot + ": o elemento não existe mais");
                                    continue;
                                }
                                // The offset is converted to feet: 30.48 mm -> 0.1 ft.
                                var shift = new XYZ(dx / MM, dy / MM, 0);
                                ElementTransformUtils.MoveElement(
                                    doc, el.Id, shift);
                                r.FormasMovidas++;
                            }
                            // travada no corpo: o elemento fica travado
                            // também no Revit
                            if (el != null && nea.Travada && !old.Travada)
                            {
                                el.Pinned = true;
                                r.PinosDeForma++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The action word is worked out again with the same tests as above, so the
                        // message names the step that was attempted.
                        r.Erros.Add(
                            (nea == null ? "Apagar "
                                : (EdicaoPranchas.FormaEditada(old, nea) ? "Editar " : "Mover ")) + nome
                            + " em " + rot + ": " + ex.Message);
                    }
                }

                // --- novas
                var novasNaPrancha = pr.Formas
                    .Where(x => x.Nova
                        && (x.Tipo != TipoForma.Hachura
                            || EdicaoPranchas.HachuraLigada))
                    .ToList();
                // Hatch shapes are left out of creation unless EdicaoPranchas.HachuraLigada is
                // set. With nothing to create, the origin is not measured.
                if (novasNaPrancha.Count == 0) continue;
                // Measured here whatever the old shape count, because new sheets skipped the
                // earlier measurement.
                _Origem(doc, sheet.Id, out double ox, out double oy);
                foreach (var f in novasNaPrancha)
                {
                    try
                    {
                        _Criar(doc, sheet, f, ox, oy, cacheEstilos);
                        r.FormasCriadas++;
                        // uma forma travada nasce travada: o pino vai em
                        // cada elemento da folha que leva a marca dela
                        if (f.Travada)
                            foreach (var x in
                                new FilteredElementCollector(
                                    doc, sheet.Id)
                                    .WhereElementIsNotElementType())
                            {
                                // One shape can become several elements, for instance one line per
                                // polyline segment. So every element on the sheet whose mark
                                // equals the shape id is pinned.
                                if (MarcaDeForma.Ler(x) != f.Id) continue;
                                x.Pinned = true;
                                r.PinosDeForma++;
                            }
                    }
                    catch (Exception ex)
                    {
                        // A failed shape is reported and the loop goes on with the next one.
                        r.Erros.Add("Desenhar "
                            + GeometriaDeForma.NomeDoTipo(f.Tipo) + " em " + rot + ": " + ex.Message);
                    }
                }
            }
        }

        // Mexe no que já está na folha: a geometria, a posição, o tipo, o
        // texto ou o estilo. Região com o limite mudado é recriada; o resto
        // segue o mesmo elemento.
        private static Element _Editar(
            Document doc, ViewSheet sheet, Element el,
            FormaNaFolha o, FormaNaFolha a,
            double ox, double oy, Dictionary<string, GraphicsStyle> cache,
            ResultadoAplicar r, string rot)
        {
            // A geometry change and a move are judged separately; the move uses the same 0.05 mm
            // limit on the first point as Aplicar.
            bool geo = EdicaoPranchas.MudouGeometria(o, a);
            double dx = 0, dy = 0;
            if (a.Pontos.Count > 0 && o.Pontos.Count > 0)
            {
                dx = a.Pontos[0][0] - o.Pontos[0][0];
                dy = a.Pontos[0][1] - o.Pontos[0][1];
            }
            bool move = Math.Abs(dx) > 0.05 || Math.Abs(dy) > 0.05;

            // For curves, a geometry change rebuilds the whole curve from the new points;
            // otherwise only a move is applied.
            if (el is CurveElement ce)
            {
                if (geo)
                {
                    Curve nova;
                    switch (a.Tipo)
                    {
                        case TipoForma.Linha:
                            // A line takes the first two points as its ends.
                            nova = Line.CreateBound(_X(a.Pontos[0], ox, oy),
                                _X(a.Pontos[1], ox, oy));
                            break;
                        case TipoForma.Arco:
                            // Arc.Create takes the two ends and then a point on the arc, so the
                            // first and third points are the ends and the second lies on the arc.
                            nova = Arc.Create(_X(a.Pontos[0], ox, oy),
                                _X(a.Pontos[2], ox, oy), _X(a.Pontos[1], ox, oy));
                            break;
                        case TipoForma.Circulo:
                            // Circle: the first point is the centre and the radius is the distance
                            // to the second point, in feet, e.g. 152.4 mm -> 0.5 ft.
                            nova = Arc.Create(_X(a.Pontos[0], ox, oy),
                                GeometriaDeForma.Dist(a.Pontos[0], a.Pontos[1]) / MM,
                                0, 2 * Math.PI,
                                XYZ.BasisX, XYZ.BasisY);
                            break;
                        default:
                            throw new InvalidOperationException(
                                "tipo de curva não editável");
                    }
                    // The new curve replaces the geometry of the same element, so its id and its
                    // mark stay.
                    ce.SetGeometryCurve(nova, true);
                }
                else if (move)
                    ElementTransformUtils.MoveElement(doc, el.Id,
                        new XYZ(dx / MM, dy / MM, 0));
                // The style is applied after the geometry. A style that cannot be found throws,
                // and Aplicar reports it as an edit error.
                if (EdicaoPranchas.MudouEstilo(o, a))
                {
                    var gs = EstiloNoRevit.Obter(doc, a, cache);
                    if (gs == null)
                        throw new InvalidOperationException(
                            "estilo de linha não encontrado");
                    ce.LineStyle = gs;
                }
                return el;
            }
            if (el is TextNote tn)
            {
                // The type changes only when it differs and the new id is positive; otherwise the
                // current type stays.
                if (a.TipoTextoId != o.TipoTextoId && a.TipoTextoId > 0)
                    tn.ChangeTypeId(ElementIdCompat.DeId(a.TipoTextoId));
                // The texts are compared ordinally, with null taken as empty.
                if (!string.Equals(o.Texto ?? "", a.Texto ?? "", StringComparison.Ordinal))
                    tn.Text = (a.Texto ?? "").Replace("\n", "\r");
                if (move)
                    ElementTransformUtils.MoveElement(doc, el.Id,
                        new XYZ(dx / MM, dy / MM, 0));
                return el;
            }
            if (el is FilledRegion fr)
            {
                if (geo)
                {
                    // This early return also skips any move, type or style change for the region.
                    if (!EdicaoPranchas.HachuraLigada)
                    {
                        // hachura desligada: a região fica como está
                        r.Avisos.Add(rot + ": o limite da região não é editável na folha; ela ficou como está");
                        return el;
                    }
                    var bs = fr.GetBoundaries();
                    // Only a region with a single outline is rebuilt; more outlines throw.
                    if (bs.Count > 1)
                        throw new InvalidOperationException(
                            "a região tem mais de um contorno: o limite não é editável aqui");
                    var pts = GeometriaDeForma.Amostrar(a);
                    var loop = new CurveLoop();
                    // The sampled points are joined in order, so n points give n-1 lines.
                    for (int i = 0; i + 1 < pts.Count; i++)
                        loop.Append(Line.CreateBound(
                            _X(pts[i], ox, oy), _X(pts[i + 1], ox, oy)));
                    // The region type falls back to the old one when the new id is not positive.
                    var tipo = a.TipoRegiaoId > 0
                        ? a.TipoRegiaoId : o.TipoRegiaoId;
                    var nova = FilledRegion.Create(doc,
                        ElementIdCompat.DeId(tipo), sheet.Id,
                        new List<CurveLoop> { loop });
                    var gs = EstiloNoRevit.Obter(doc, a, cache);
                    if (EdicaoPranchas.MudouEstilo(o, a) && gs != null
                        && FilledRegion.IsValidLineStyleIdForFilledRegion(
                            doc, gs.Id))
                        nova.SetLineStyleId(gs.Id);
                    // The new region is tagged with the shape id so later runs and pinning can
                    // find it.
                    MarcaDeForma.Marcar(nova, a.Id);
                    // travada antes e depois: a região recriada fica travada
                    if (o.Travada && a.Travada)
                    {
                        nova.Pinned = true;
                        r.PinosDeForma++;
                    }
                    // The old region is deleted last. If anything above throws, the old one stays
                    // on the sheet.
                    doc.Delete(el.Id);
                    r.Avisos.Add(rot + ": o limite da região não é editável pela API; ela foi recriada");
                    return nova;
                }
                if (move)
                    ElementTransformUtils.MoveElement(doc, el.Id,
                        new XYZ(dx / MM, dy / MM, 0));
                if (a.TipoRegiaoId != o.TipoRegiaoId && a.TipoRegiaoId > 0)
                    fr.ChangeTypeId(ElementIdCompat.DeId(a.TipoRegiaoId));
                if (EdicaoPranchas.MudouEstilo(o, a))
                {
                    var gs = EstiloNoRevit.Obter(doc, a, cache);
                    // A style that is not valid for a region border is not applied; only a warning
                    // is added.
                    if (gs != null && FilledRegion.IsValidLineStyleIdForFilledRegion(doc, gs.Id))
                        fr.SetLineStyleId(gs.Id);
                    else
                        r.Avisos.Add(rot + ": este estilo não vale para a borda de região");
                }
                return el;
            }
            // Any other element type throws, and Aplicar reports it as an edit error.
            throw new InvalidOperationException("este tipo de elemento não é editável aqui");
        }

        /// <summary>
        /// Creates one detail curve on the sheet, applies the style when one was found, and tags it
        /// with the shape id.
        /// </summary>
        private static void _Curva(Document doc, ViewSheet sheet,
            Curve c, GraphicsStyle gs, string formaId)
        {
            var dc = doc.Create.NewDetailCurve(sheet, c);
            if (gs != null) dc.LineStyle = gs;
            MarcaDeForma.Marcar(dc, formaId);
        }

        /// <summary>
        /// Builds the Revit elements for a new shape from its points, converted through _X with the
        /// given origin.
        /// </summary>
        private static void _Criar(
            Document doc, ViewSheet sheet, FormaNaFolha f,
            double ox, double oy, Dictionary<string, GraphicsStyle> cache)
        {
            var p = f.Pontos;
            switch (f.Tipo)
            {
                case TipoForma.Linha:
                    _Curva(doc, sheet,
                        Line.CreateBound(_X(p[0], ox, oy), _X(p[1], ox, oy)),
                        EstiloNoRevit.Obter(doc, f, cache), f.Id);
                    return;
                case TipoForma.Arco:
                    _Curva(doc, sheet,
                        Arc.Create(_X(p[0], ox, oy), _X(p[2], ox, oy), _X(p[1], ox, oy)),
                        EstiloNoRevit.Obter(doc, f, cache), f.Id);
                    return;
                case TipoForma.Circulo:
                    double rr = GeometriaDeForma.Dist(p[0], p[1]) / MM;
                    // o círculo inteiro é um arco de 0 a 2π
                    _Curva(doc, sheet,
                        Arc.Create(_X(p[0], ox, oy), rr, 0, 2 * Math.PI,
                            XYZ.BasisX, XYZ.BasisY),
                        EstiloNoRevit.Obter(doc, f, cache), f.Id);
                    return;
                // Rectangles, polygons and polylines become separate straight detail lines, one
                // for each pair of consecutive sampled points, all sharing the same style and
                // shape id.
                case TipoForma.Retangulo:
                case TipoForma.Poligono:
                case TipoForma.Polilinha:
                    var line = GeometriaDeForma.Amostrar(f);
                    var gs = EstiloNoRevit.Obter(doc, f, cache);
                    for (int i = 0; i + 1 < line.Count; i++)
                        _Curva(doc, sheet,
                            Line.CreateBound(_X(line[i], ox, oy),
                                _X(line[i + 1], ox, oy)), gs, f.Id);
                    return;
                case TipoForma.Hachura:
                    var pts = GeometriaDeForma.Amostrar(f);
                    var loop = new CurveLoop();
                    for (int i = 0; i + 1 < pts.Count; i++)
                        loop.Append(Line.CreateBound(
                            _X(pts[i], ox, oy), _X(pts[i + 1], ox, oy)));
                    // The region type comes straight from the shape, with no fallback.
                    var fr = FilledRegion.Create(doc,
                        ElementIdCompat.DeId(f.TipoRegiaoId), sheet.Id,
                        new List<CurveLoop> { loop });
                    var gsr = EstiloNoRevit.Obter(doc, f, cache);
                    if (gsr != null && FilledRegion.IsValidLineStyleIdForFilledRegion(doc, gsr.Id))
                        fr.SetLineStyleId(gsr.Id);
                    MarcaDeForma.Marcar(fr, f.Id);
                    return;
                case TipoForma.Texto:
                    // The note is placed at the first point with the shape's text type and is
                    // tagged like the other elements.
                    MarcaDeForma.Marcar(TextNote.Create(doc, sheet.Id,
                        _X(p[0], ox, oy), f.Texto,
                        ElementIdCompat.DeId(f.TipoTextoId)), f.Id);
                    return;
            }
        }
    }
}
