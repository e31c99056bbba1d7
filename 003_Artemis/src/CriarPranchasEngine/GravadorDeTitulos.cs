/*
 * Writes the sheet edits back into the Revit model: viewport detail numbers, title label offsets,
 * pins on viewports, schedule instances, images and elements, and the set of locked titles kept in
 * the sheet's mark. Each edited sheet (PranchaTela) is compared with its snapshot in ed.Retrato,
 * and only differences larger than 0,05 mm, or changed flags, are written, so an untouched sheet
 * costs nothing. DestravarAntes clears pins that the edit removes; Gravar then handles each sheet
 * in a fixed order: numbers, then titles and pins, then the lock set. Every failure is caught per
 * item and goes into r.Erros or r.Avisos, and every successful write raises a counter in r, so one
 * bad element never stops the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// O que o panorama mexeu no Revit: o título da vista numa folha (a numeração do
    /// Revit manda nele), a imagem de uma folha que existe (a folha é a do projeto,
    /// não é das regras), e o pino. Um elemento que sumiu vai para o aviso.
    /// </summary>
    public static class GravadorDeTitulos
    {
        /// <summary>
        /// Millimetres per internal foot: a value in mm divided by MM gives feet, e.g. 30,48 mm /
        /// 304,8 = 0,1 ft.
        /// </summary>
        private const double MM = 304.8;

        private static Viewport _ViewportDe(Document doc, ViewSheet sheet, long vistaId)
        {
            // Only the viewports placed on this sheet are searched, and the match is on the
            // numeric id of the view each one shows. A schedule is not a Viewport, so it never
            // matches here.
            foreach (ElementId vpId in sheet.GetAllViewports())
            {
                var vp = doc.GetElement(vpId) as Viewport;
                if (vp != null && ElementIdCompat.ValorId(vp.ViewId) == vistaId)
                    return vp;
            }
            return null;
        }

        /// <summary>A folha da prancha: a das regras, ou a que o Fazer acabou de montar.</summary>
        private static ViewSheet _FolhaDe(Document doc, EdicaoPranchas ed, PranchaTela p,
                                          Dictionary<string, ViewSheet> novas)
        {
            if (p.Nova)
            {
                ViewSheet feita;
                // A new sheet only exists in the dictionary filled by Fazer, keyed by Chave; a
                // null dictionary or a missing key gives null, and callers skip the sheet.
                return novas != null && novas.TryGetValue(p.Chave, out feita) ? feita : null;
            }
            FolhaDoProjeto f = ed.Retrato.Folha(p.Chave);
            // An existing sheet is found through the id stored in the snapshot; if that element is
            // gone or is not a sheet, the result is null.
            return f == null ? null : doc.GetElement(ElementIdCompat.DeId(f.Id)) as ViewSheet;
        }

        /// <summary>
        /// O destravar vem antes de tudo: pino segura parâmetro, um título de prancha
        /// móvel segura o deslocamento, uma vista segura o transformador da prancha.
        /// </summary>
        public static void DestravarAntes(Document doc, EdicaoPranchas ed, ResultadoAplicar r)
        {
            foreach (PranchaTela p in ed.Pranchas)
            {
                // New and deleted sheets have nothing to unlock, and a sheet missing from the
                // snapshot has no original state to compare with.
                if (p.Nova || p.Apagada) continue;
                FolhaDoProjeto f = ed.Retrato.Folha(p.Chave);
                if (f == null) continue;
                foreach (VistaNaFolha v in p.Vistas)
                {
                    VistaNaFolha orig = f.Vistas.FirstOrDefault(x => x.VistaId == v.VistaId);
                    // Only the locked-to-unlocked change is handled here; locking, and changes in
                    // the other direction, are written later in Gravar.
                    if (orig == null || !orig.VistaTravada || v.VistaTravada) continue;
                    try
                    {
                        Element el = doc.GetElement(ElementIdCompat.DeId(orig.ElementoId));
                        if (el != null && el.Pinned) el.Pinned = false;
                    }
                    catch (Exception e) { r.Erros.Add("Destravar " + v.Nome + ": " + e.Message); }
                }
            }
        }

        public static void Gravar(Document doc, EdicaoPranchas ed,
                                  Dictionary<string, ViewSheet> novas, string planoId, ResultadoAplicar r)
        {
            foreach (PranchaTela p in ed.Pranchas)
            {
                if (p.Apagada) continue;
                // For a new sheet f is null, so every orig lookup below gives null and every view
                // on it is handled as newly placed.
                FolhaDoProjeto f = p.Nova ? null : ed.Retrato.Folha(p.Chave);
                ViewSheet sheet = _FolhaDe(doc, ed, p, novas);
                if (sheet == null) continue;
                // Detail numbers are written before titles and pins on the same sheet.
                _Siglas(doc, sheet, p, f, r);
                bool mudouTravas = false;
                // Ids of the viewports whose title is locked; the set is written only when
                // mudouTravas turns true.
                var travasNovas = new HashSet<long>();
                foreach (VistaNaFolha v in p.Vistas)
                {
                    VistaNaFolha orig = f == null
                        ? null
                        : f.Vistas.FirstOrDefault(x => x.VistaId == v.VistaId);
                    if (v.EhTabela)
                    {
                        // A schedule only carries a pin. With no original, it counts as a change
                        // only when the edit asks for it to be locked.
                        bool mudouPin = orig == null ? v.VistaTravada : orig.VistaTravada != v.VistaTravada;
                        if (!mudouPin) continue;
                        try
                        {
                            // With an original, the stored element id is used. Otherwise the
                            // ScheduleSheetInstance on this sheet that shows the same schedule is
                            // looked up.
                            Element el = orig != null
                                ? doc.GetElement(ElementIdCompat.DeId(orig.ElementoId))
                                : new FilteredElementCollector(doc, sheet.Id)
                                    .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
                                    .FirstOrDefault(x => ElementIdCompat.ValorId(x.ScheduleId) == v.VistaId);
                            if (el != null) { el.Pinned = v.VistaTravada; r.PinosGravados++; }
                        }
                        catch (Exception e) { r.Erros.Add("Pino de " + v.Nome + ": " + e.Message); }
                        continue;
                    }
                    // The title moved if either axis differs from the snapshot by more than 0,05
                    // mm; this can only be true for a view that has an original.
                    bool mudouTit = orig != null &&
                        (Math.Abs(orig.TituloRelXMm - v.TituloRelXMm) > 0.05 ||
                         Math.Abs(orig.TituloRelYMm - v.TituloRelYMm) > 0.05);
                    bool mudouPinV = orig == null ? v.VistaTravada : orig.VistaTravada != v.VistaTravada;
                    // Any change of the title lock, or a new view that asks for one, means the
                    // sheet's lock set has to be rewritten.
                    if (orig == null ? v.TituloTravado : orig.TituloTravado != v.TituloTravado)
                        mudouTravas = true;
                    // A view whose title is locked is never skipped, even with nothing else
                    // changed. This keeps its viewport id in travasNovas, so rewriting the set
                    // does not drop locks that stayed the same.
                    if (!mudouTit && !mudouPinV && !v.TituloTravado &&
                        !(orig == null && (Math.Abs(v.TituloRelXMm) > 0.05 || Math.Abs(v.TituloRelYMm) > 0.05)))
                        continue;
                    Viewport vp = _ViewportDe(doc, sheet, v.VistaId);
                    // A view without a viewport on this sheet is passed over without any message.
                    if (vp == null) continue;
                    // Viewport novo: o título está no meio, o lugar do catálogo vira offset.
                    if (orig == null && (Math.Abs(v.TituloRelXMm) > 0.05 || Math.Abs(v.TituloRelYMm) > 0.05))
                    {
                        // A failure while placing the title is only a warning; the pin and lock of
                        // the same view are still handled.
                        try { _TituloNoLugar(doc, vp, v, r); }
                        catch (Exception e) { r.Avisos.Add("Título de " + v.Nome + ": " + e.Message); }
                    }
                    if (v.TituloTravado) travasNovas.Add(ElementIdCompat.ValorId(vp.Id));
                    try
                    {
                        if (mudouTit)
                        {
                            // A pinned viewport is unpinned to shift its label, then pinned again.
                            // The offset grows by the edited difference: moving from 10 to 15 mm
                            // in X adds 5 / 304,8 ≈ 0,0164 ft.
                            bool wasPinned = vp.Pinned;
                            if (wasPinned) vp.Pinned = false;
                            vp.LabelOffset = vp.LabelOffset + new XYZ(
                                (v.TituloRelXMm - orig.TituloRelXMm) / MM,
                                (v.TituloRelYMm - orig.TituloRelYMm) / MM, 0);
                            if (wasPinned) vp.Pinned = true;
                            r.TitulosMovidos++;
                        }
                        if (mudouPinV)
                        {
                            // The pin is set only when it differs, but the counter counts the
                            // requested change either way.
                            if (vp.Pinned != v.VistaTravada) vp.Pinned = v.VistaTravada;
                            r.PinosGravados++;
                        }
                    }
                    catch (Exception e) { r.Erros.Add("Título de " + v.Nome + ": " + e.Message); }
                }
                // The lock set is written once per sheet, after all of its views have been seen.
                if (mudouTravas) _GravarTravas(sheet, p, travasNovas, planoId, r);
            }
        }

        /// <summary>
        /// Colocar um viewport numa folha não deixa o título no lugar pedido: a diferença
        /// entre o centro do título e o lugar pedido é levada para o offset.
        /// </summary>
        private static void _TituloNoLugar(Document doc, Viewport vp, VistaNaFolha v, ResultadoAplicar r)
        {
            // The regenerate comes before reading the label outline, so the outline matches the
            // viewport as it is now placed.
            doc.Regenerate();                              // o offset da colocação continua valendo
            Outline o = vp.GetLabelOutline();
            // A missing or zero-size label outline gives nothing to align against.
            if (o == null || o.MinimumPoint.IsAlmostEqualTo(o.MaximumPoint)) return;
            XYZ c = vp.GetBoxCenter();
            double cx = (o.MinimumPoint.X + o.MaximumPoint.X) / 2;
            double cy = (o.MinimumPoint.Y + o.MaximumPoint.Y) / 2;
            // The target point is the box centre plus the requested relative place. With centre X
            // = 1,0 ft and TituloRelXMm = 30,48, tx = 1,1; if the label centre is 1,05, the offset
            // grows by 0,05 ft (15,24 mm).
            double tx = c.X + v.TituloRelXMm / MM;
            double ty = c.Y + v.TituloRelYMm / MM;
            // Within 0,05 mm on both axes the title already sits in place.
            if (Math.Abs(tx - cx) * MM < 0.05 && Math.Abs(ty - cy) * MM < 0.05) return;
            bool was = vp.Pinned;
            if (was) vp.Pinned = false;
            vp.LabelOffset = vp.LabelOffset + new XYZ(tx - cx, ty - cy, 0);
            if (was) vp.Pinned = true;
            r.TitulosMovidos++;
        }

        public static void Imagens(Document doc, EdicaoPranchas ed, ResultadoAplicar r)
        {
            foreach (PranchaTela p in ed.Pranchas)
            {
                if (p.Nova || p.Apagada) continue;
                FolhaDoProjeto f = ed.Retrato.Folha(p.Chave);
                if (f == null) continue;
                // The snapshot's images drive the loop, and the edited image is matched by element
                // id; an image with no edited counterpart is left alone.
                foreach (ImagemNaFolha o in f.Imagens)
                {
                    ImagemNaFolha i = p.Imagens.FirstOrDefault(x => x.ElementoId == o.ElementoId);
                    if (i == null) continue;
                    double dx = i.XMm - o.XMm, dy = i.YMm - o.YMm;
                    bool mudouPos = Math.Abs(dx) > 0.05 || Math.Abs(dy) > 0.05;
                    bool mudouTam = Math.Abs(i.WMm - o.WMm) > 0.05 || Math.Abs(i.HMm - o.HMm) > 0.05;
                    // Nothing changed in place, size or pin: no write.
                    if (!mudouPos && !mudouTam && i.Travada == o.Travada) continue;
                    try
                    {
                        Element el = doc.GetElement(ElementIdCompat.DeId(o.ElementoId));
                        if (el == null)
                        {
                            r.Erros.Add("Imagem " + o.Nome + " em " + p.Numero + ": não existe mais");
                            continue;
                        }
                        // The pin is dropped before any move, and the final pin state is set from
                        // i.Travada further down.
                        if (el.Pinned && (mudouPos || mudouTam)) el.Pinned = false;
                        // A resize keeps the old centre and then sets the centre shifted by dx and
                        // dy, so size and place are applied together. A resize on an element that
                        // is not an ImageInstance is ignored; only its move is applied.
                        if (mudouTam && el is ImageInstance im)
                        {
                            // Um de cada vez, com a proporção travada a altura vem junto.
                            XYZ pt = im.GetLocation(BoxPlacement.Center);
                            im.Width = i.WMm / MM;
                            if (!im.LockProportions) im.Height = i.HMm / MM;
                            im.SetLocation(new XYZ(pt.X + dx / MM, pt.Y + dy / MM, pt.Z),
                                BoxPlacement.Center);
                            r.ImagensMovidas++;
                        }
                        else if (mudouPos)
                        {
                            ElementTransformUtils.MoveElement(doc, el.Id, new XYZ(dx / MM, dy / MM, 0));
                            r.ImagensMovidas++;
                        }
                        // An image that was pinned and then moved gets pinned again here, and this
                        // counts as a pin write.
                        if (el.Pinned != i.Travada)
                        {
                            el.Pinned = i.Travada;
                            r.PinosGravados++;
                        }
                    }
                    catch (Exception e)
                    {
                        r.Erros.Add("Imagem " + o.Nome + " em " + p.Numero + ": " + e.Message);
                    }
                }
            }
        }

        /// <summary>O pino direto em elemento do desenho.</summary>
        public static void Pinos(Document doc, EdicaoPranchas ed, ResultadoAplicar r)
        {
            foreach (PinoDeElemento p in ed.PinosDeElemento)
            {
                try
                {
                    Element e = doc.GetElement(ElementIdCompat.DeId(p.ElementoId));
                    if (e == null) { r.Erros.Add("Pino de " + p.Rotulo + ": o elemento não existe mais"); continue; }
                    // The pin is written with no comparison, and success is recorded under the key
                    // "id|pino".
                    e.Pinned = p.Valor;
                    r.PinosGravados++;
                    r.ParametrosOk.Add(p.ElementoId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|pino");
                }
                catch (Exception ex) { r.Erros.Add("Pino de " + p.Rotulo + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Grava a sigla de cada vista que mudou em relação ao que estava, passando por
        /// valores temporários quando uma sigla já está ocupada na folha.
        /// </summary>
        private static void _Siglas(Document doc, ViewSheet sheet, PranchaTela p,
                                   FolhaDoProjeto f, ResultadoAplicar r)
        {
            // mudaram holds the viewports whose number must change; deFora holds their ids, which
            // are left out of the taken numbers because those numbers are about to be rewritten.
            var mudaram = new List<FolhaARenumerar>();
            var deFora = new HashSet<long>();
            foreach (VistaNaFolha v in p.Vistas)
            {
                // Schedules and blank requested numbers are skipped, so a blank never clears an
                // existing number.
                if (v.EhTabela || string.IsNullOrWhiteSpace(v.NumeroDetalhe)) continue;
                VistaNaFolha orig = f == null
                    ? null : f.Vistas.FirstOrDefault(x => x.VistaId == v.VistaId);
                // Numbers are compared trimmed and ordinal; a number equal to the snapshot means
                // the user did not change it.
                if (orig != null && string.Equals((orig.NumeroDetalhe ?? "").Trim(),
                                                  v.NumeroDetalhe.Trim(), StringComparison.Ordinal))
                    continue;
                Viewport vp = _ViewportDe(doc, sheet, v.VistaId);
                if (vp == null) continue;
                string atual = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?
                                 .AsString() ?? "";
                // A viewport that already holds the requested number needs no step.
                if (string.Equals(atual.Trim(), v.NumeroDetalhe.Trim(), StringComparison.Ordinal)) continue;
                mudaram.Add(new FolhaARenumerar
                { Id = ElementIdCompat.ValorId(vp.Id), Atual = atual, Final = v.NumeroDetalhe.Trim() });
                deFora.Add(ElementIdCompat.ValorId(vp.Id));
            }
            if (mudaram.Count == 0) return;
            // Numbers held by the other viewports on this sheet, with empty ones left out.
            var ocupados = sheet.GetAllViewports()
                .Where(id => !deFora.Contains(ElementIdCompat.ValorId(id)))
                .Select(id => doc.GetElement(id)?.get_Parameter(
                    BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() ?? "")
                .Where(s => s.Length > 0).ToList();
            List<string> perdidos;
            List<PassoDeNumero> plano = PlanoDeNumeracao.Montar(
                mudaram, ocupados, out perdidos, "~");
            // Every entry that the plan returns in perdidos is reported as an error for this
            // sheet.
            foreach (string a in perdidos)
                r.Erros.Add("Sigla em " + p.Numero + ": " + a);
            // All steps run in one SubTransaction: if any Set throws, the rollback restores every
            // number on the sheet, so no temporary value is left behind.
            using (SubTransaction st = new SubTransaction(doc))
            {
                st.Start();
                try
                {
                    foreach (PassoDeNumero s in plano)
                        doc.GetElement(ElementIdCompat.DeId(s.Id))
                            .get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER).Set(s.Valor);
                    st.Commit();
                    // Only final values count as written numbers; temporary steps do not.
                    r.SiglasGravadas += plano.Count(x => !x.Temporario);
                }
                catch (Exception e)
                {
                    st.RollBack();
                    r.Erros.Add("Siglas de " + p.Numero + " não gravadas: " + e.Message);
                }
            }
        }

        /// <summary>O jogo de ids travados entra na marca da prancha. Sem marca, nasce uma vazia.</summary>
        private static void _GravarTravas(ViewSheet sheet, PranchaTela p, HashSet<long> travas,
                                          string planoId, ResultadoAplicar r)
        {
            try
            {
                // A sheet with no mark gets a new one with empty PlanoId and LinhaId.
                MarcaPrancha marca = MarcaPranchaRaltaTix.Ler(sheet) ?? new MarcaPrancha
                { PlanoId = "", LinhaId = "" };
                // Extra is rewritten with the new set of locked titles; if this fails, it is only
                // a warning.
                marca.Extra = TravasDeTitulo.Escrever(marca.Extra, travas);
                MarcaPranchaRaltaTix.Marcar(sheet, marca);
                r.TravasDeTituloGravadas++;
            }
            catch (Exception e)
            {
                r.Avisos.Add("Cadeado de título de " + p.Numero + " não gravado na marca (" + e.Message + ")");
            }
        }
    }
}
