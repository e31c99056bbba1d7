using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    // Grava a edição do detalhe no modelo: confere o que mandou antes de mexer e,
    // se algo der errado, deixa a planilha como estava. Cada detalhe no seu bloco
    // de subtransação, para um estourar não levar os outros.
    public static class GravadorDeDetalhes
    {
        /// <summary>
        /// Millimetres per foot; Revit stores lengths in feet, so divide by this to write and
        /// multiply to read.
        /// </summary>
        const double MM = 304.8;

        // Mesmo ponto de referência para ler e gravar a posição das imagens.
        const BoxPlacement Ancora = 0;

        // Trava de leitura para o novo tamanho: ninguém consegue imprimir texto menor
        // que esse, mesmo pedindo reduzir. 0 desliga a trava.
        public static double TamanhoFinal(double mmOriginal, double fator, double minMm)
        {
            // Rounded to 0.01 mm before the minimum check. Example: 2.5 mm * 0.7 = 1.75; with
            // minimum 2 it becomes 2.
            double novo = Math.Round(mmOriginal * fator, 2);
            return (minMm > 0 && novo < minMm) ? minMm : novo;
        }

        public static double TamanhoMm(TextNoteType t)
        {
            var p = t.get_Parameter(BuiltInParameter.TEXT_SIZE);
            return p == null ? 0 : p.AsDouble() * MM;
        }

        // "10.00 mm" dentro do nome (default do Revit); nome sem mm leva o tamanho no fim para a troca ficar visível.
        public static string NomeDoTipo(string nome, double mm)
        {
            // Always written with a comma decimal (pt-BR): 2.5 gives "2,5 mm". The regex accepts
            // dot or comma so both forms are replaced.
            string trecho = mm.ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " mm";
            var casa = new Regex(@"\d+([.,]\d+)?\s*mm", RegexOptions.IgnoreCase);
            // Only the first size in the name is replaced.
            return casa.IsMatch(nome ?? "") ? casa.Replace(nome, trecho, 1) : (nome ?? "") + " " + trecho;
        }

        // Tipo que já existe com esse nome e esse tamanho; reusar cobre rodada repetida e legenda igual na prancha.
        public static TextNoteType TipoIgual(Document doc, string nome, double mm)
        {
            foreach (var t in new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>())
                if (string.Equals(t.Name, nome, StringComparison.Ordinal) && Math.Abs(TamanhoMm(t) - mm) < 0.01)
                    return t;
            return null;
        }

        // O tipo que esse texto usa, na mesma escala do resto (o fator é o do detalhe inteiro).
        // Tamanho inalterado (trava de leitura alcançou) reusa o tipo original.
        static TextNoteType _TipoProporcional(Document doc, TextNoteType orig, double f, double minMm, ResultadoAplicar r)
        {
            double novo = TamanhoFinal(TamanhoMm(orig), f, minMm);
            // When the minimum already holds the size, or the factor leaves it unchanged, the
            // original type is kept instead of a clone with identical size.
            if (Math.Abs(novo - TamanhoMm(orig)) < 0.001) return orig;      // na trava já: não cria clone idêntico

            string nome = NomeDoTipo(orig.Name, novo);
            var existente = TipoIgual(doc, nome, novo);
            if (existente != null) return existente;

            string nomeFinal = nome;                                         // outro nome com tamanho diferente
            int n = 2;
            var usados = new HashSet<string>(new FilteredElementCollector(doc)
                                             .OfClass(typeof(TextNoteType)).Select(x => x.Name));
            while (usados.Contains(nomeFinal)) nomeFinal = nome + " (" + (n++) + ")";

            var clone = (TextNoteType)orig.Duplicate(nomeFinal);
            clone.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(novo / MM);              // pés
            if (r != null) r.TiposDeTextoNovos++;
            return clone;
        }

        // Devolve uma linha para a prévia: quantas imagens, textos e linhas andaram.
        public static string AplicarNaVista(Document doc, View v, double f, bool textosJuntos, ResultadoAplicar r, double minMm = 0)
        {
            var els = LeitorDoDetalhe.Elementos(doc, v);
            var imgs = els.OfType<ImageInstance>().ToList();

            if (imgs.Count == 0)
            {
                // detalhe vetorial: escala da vista (a do próprio detalhe costuma ser a única)
                int escala0 = v.Scale;
                // The view scale is inverted against the factor and never below 1:1. Example: 1:50
                // with f=2 becomes 1:25; 1:1 with f=4 stays 1:1.
                int novo = System.Math.Max(1, (int)System.Math.Round(escala0 / f));
                if (novo != escala0)
                {
                    v.Scale = novo;
                    // Reading the scale back catches a view template that silently ignores the
                    // change.
                    if (v.Scale != novo)
                        throw new InvalidOperationException("a escala não mudou (ficou 1:" + v.Scale +
                            "). O modelo de vista pode estar controlando");
                }
                return "escala 1:" + escala0 + " > 1:" + novo;
            }

            // Every image and text scales about the corner of the largest image, so that image
            // stays put and the rest keeps its layout relative to it.
            var origem = imgs.OrderByDescending(i => i.Width * i.Height).First().GetLocation(Ancora);
            foreach (var i in imgs)
            {
                var o = i.GetLocation(Ancora);
                bool ligado = i.LockProportions;
                double novaLargura = i.Width * f, novaAltura = i.Height * f;
                // Resize pelo eixo travado; sem trava, a altura vem depois.
                i.LockProportions = true;
                i.Width = novaLargura;
                if (!ligado) { i.LockProportions = false; i.Height = novaAltura; i.LockProportions = false; }
                i.SetLocation(origem + (o - origem) * f, Ancora);
            }

            if (!textosJuntos)
                return imgs.Count + " imagem(ns)";

            // Tipo de texto por tamanho de origem (criado sob demanda, na mesma
            // escala do resto), senão encolher um texto arrastava os vizinhos.
            var tipoPorOrigem = new Dictionary<long, TextNoteType>();
            int textos = 0, linhas = 0, comp = 0;
            // Matriz da transformacao: componentes, linhas de detalhe e imagens da vista passam por ela.
            // Mover elemento por elemento Escala o que ja foi movido (ia em direcao ao canto da folha).
            var ajuste = Transform.CreateTranslation(origem)
                .Multiply(Transform.Identity.ScaleBasis(f))
                .Multiply(Transform.CreateTranslation(-origem));
            foreach (var e in els)
            {
                if (e is TextNote tn)
                {
                    // One new type per original type in this pass, so every note that shared a
                    // type still shares the scaled one.
                    long key = ElementIdCompat.ValorId(tn.GetTypeId());
                    if (!tipoPorOrigem.TryGetValue(key, out var tipo))
                        tipoPorOrigem[key] = tipo = _TipoProporcional(doc, (TextNoteType)doc.GetElement(tn.GetTypeId()), f, minMm, r);
                    if (tipo.Id != tn.GetTypeId()) tn.ChangeTypeId(tipo.Id);
                    // Only the anchor moves; the glyph size comes from the type change above.
                    tn.Coord = origem + (tn.Coord - origem) * f;
                    textos++;
                }
                else if (e is CurveElement cv)
                {
                    cv.SetGeometryCurve(cv.GeometryCurve.CreateTransformed(ajuste), true); linhas++;
                }
                else if (e is ImageInstance) { /* já escaladas acima */ }
                else if (e.Location is LocationPoint lp)
                {
                    ElementTransformUtils.MoveElement(doc, e.Id,
                        origem + (lp.Point - origem) * f - lp.Point);
                    comp++;
                }
            }
            return imgs.Count + " imagem(ns), " + textos + " texto(s), " + linhas + " linha(s), " + comp + " componente(s)";
        }

        // Ajustes finos: cada elemento anda no papel (mm) conforme a escala da sua vista.
        public static void MoverInternos(Document doc, EdicaoPranchas ed, ResultadoAplicar r)
        {
            foreach (var m in ed.MovimentosInternos)
            {
                try
                {
                    var vista = doc.GetElement(ElementIdCompat.DeId(m.VistaId)) as View;
                    var el = doc.GetElement(ElementIdCompat.DeId(m.ElementoId));
                    if (vista == null || el == null)
                    {
                        r.Erros.Add("Ajuste de " + m.Nome + ": o elemento " + m.ElementoId + " não existe mais");
                        continue;
                    }
                    if (el.Pinned)
                    {
                        r.Erros.Add("Ajuste de " + m.Nome + ": o elemento " + m.ElementoId + " está fixado");
                        continue;
                    }
                    if (el.GroupId != ElementId.InvalidElementId)
                    {
                        r.Erros.Add("Ajuste de " + m.Nome + ": o elemento " + m.ElementoId + " está num grupo do Revit");
                        continue;
                    }
                    // Paper millimetres times view scale give model millimetres; dividing by MM
                    // gives feet. Example: 5 mm at 1:50 moves 250 mm of model. Scale is never
                    // taken below 1.
                    double escala = Math.Max(1, vista.Scale);
                    var desloc = (vista.RightDirection * m.DxMm + vista.UpDirection * m.DyMm) * (escala / MM);
                    ElementTransformUtils.MoveElement(doc, el.Id, desloc);
                    r.InternosMovidos++;
                    r.ParametrosOk.Add(ResultadoAplicar.OkInterno(m.VistaId, m.ElementoId));
                }
                catch (Exception ex)
                {
                    r.Erros.Add("Ajuste de " + m.Nome + ": " + ex.Message);
                }
            }
        }

        // Primeiro elemento que vai andar e o Revit não deixa mexer (fixado ou em grupo); null se nenhum.
        static string _QuemEstaPreso(Document doc, View v, bool textosJuntos)
        {
            var els = LeitorDoDetalhe.Elementos(doc, v);
            // Without images the detail only changes view scale, so no element moves and none can
            // block it.
            if (!els.OfType<ImageInstance>().Any()) return null;

            foreach (var e in els)
            {
                bool anda = e is ImageInstance ||
                            (textosJuntos && (e is TextNote || e is CurveElement || e.Location is LocationPoint));
                if (!anda) continue;
                string quem = (e is ImageInstance ? "a imagem " : e is TextNote ? "o texto " : "o elemento ") +
                              ElementIdCompat.ValorId(e.Id);
                if (e.Pinned)
                    return quem + (e is ImageInstance ? " está fixada no Revit" : " está fixado no Revit");
                if (e.GroupId != ElementId.InvalidElementId)
                    return quem + " está num grupo do Revit";
            }
            return null;
        }

        public static void Gravar(Document doc, EdicaoPranchas ed, Dictionary<string, ViewSheet> novas, ResultadoAplicar r)
        {
            foreach (var e in ed.Escalas)
            {
                int tiposAntes = r.TiposDeTextoNovos;
                int avisosAntes = r.Avisos.Count;
                try
                {
                    var vista = doc.GetElement(ElementIdCompat.DeId(e.VistaId)) as View;
                    if (vista == null)
                    {
                        r.Erros.Add("Ampliar " + e.Nome + ": a vista não existe mais");
                        continue;
                    }
                    // Só a caixa: se a escala da vista também foi pedida, ela precisa ter sido gravada.
                    if (e.SoCaixa && ed.CamposDeVista.Any(c => c.VistaId == e.VistaId && c.Campo == "escala") &&
                        !r.ParametrosOk.Contains(ResultadoAplicar.OkCampo(e.VistaId, "escala")))
                        continue;

                    if (!e.SoCaixa)
                    {
                        // Checked before the subtransaction so a locked element rejects the whole
                        // detail with nothing changed.
                        string preso = _QuemEstaPreso(doc, vista, e.TextosJuntos);
                        if (preso != null)
                        {
                            r.Erros.Add("Ampliar " + e.Nome + ": " + preso + ". Nada mudou neste detalhe");
                            continue;
                        }
                    }

                    using (var st = new SubTransaction(doc))
                    {
                        st.Start();
                        if (!e.SoCaixa)
                        {
                            var conteudo = LeitorDoDetalhe.Ler(doc, e.VistaId);
                            if (conteudo.Imagens == 0 && conteudo.Textos > 0)
                                r.Avisos.Add(e.Nome + ": os textos mantêm o tamanho no papel");
                            AplicarNaVista(doc, vista, e.Fator, e.TextosJuntos, r, e.TextoMinimo ? 1 : 0);
                        }
                        // Regenerate so viewport boxes reflect the new content size before they
                        // are centred.
                        doc.Regenerate();

                        foreach (var prancha in ed.Pranchas.Where(x => !x.Apagada && x.Vista(e.VistaId) != null))
                        {
                            ViewSheet folha = null;
                            if (prancha.Nova)
                            {
                                if (novas != null) novas.TryGetValue(prancha.Chave, out folha);
                            }
                            else
                            {
                                var doProjeto = ed.Retrato.Folha(prancha.Chave);
                                folha = doProjeto == null ? null : doc.GetElement(ElementIdCompat.DeId(doProjeto.Id)) as ViewSheet;
                            }
                            var naFolha = prancha.Vista(e.VistaId);
                            if (folha == null || naFolha == null) continue;

                            // Stored positions are relative to the sheet origin; the offset is
                            // added back before converting to feet.
                            AplicadorDePranchas.OrigemDaFolha(doc, folha.Id, out double ox, out double oy);
                            foreach (var id in folha.GetAllViewports())
                            {
                                var vp = doc.GetElement(id) as Viewport;
                                if (vp == null || vp.ViewId != vista.Id) continue;
                                if (vp.Pinned)
                                    r.Avisos.Add(e.Nome + " está travada em " + prancha.Numero + ": o conteúdo mudou, a caixa não andou");
                                else
                                    vp.SetBoxCenter(new XYZ((naFolha.XMm + ox) / MM, (naFolha.YMm + oy) / MM, 0));
                            }
                        }
                        st.Commit();
                    }

                    int emPranchas = ed.Pranchas.Count(x => !x.Apagada && x.Vista(e.VistaId) != null);
                    if (emPranchas > 1)
                        r.Avisos.Add(e.Nome + " aparece em " + emPranchas + " pranchas: mudou em todas");
                    r.DetalhesAmpliados++;
                    r.ParametrosOk.Add(ResultadoAplicar.OkAmpliar(e.VistaId));
                }
                catch (Exception ex)
                {
                    // On failure the counters and warnings added by this detail are undone, so the
                    // report only lists what actually stayed.
                    r.TiposDeTextoNovos = tiposAntes;
                    if (r.Avisos.Count > avisosAntes)
                        r.Avisos.RemoveRange(avisosAntes, r.Avisos.Count - avisosAntes);
                    r.Erros.Add("Ampliar " + e.Nome + ": " + ex.Message);
                }
            }
        }
    }

    // Prévia: o mesmo AplicarNaVista, dentro de uma transação que cada exportação desfaz no
    // finally, e a folha de verdade vira um PNG.
    public static class PreviaDeDetalhe
    {
        // Devolve o PNG da prévia gravado em pasta; null se falhar.
        public static string Exportar(Document doc, long viewId, double f, bool textosJuntos, string pasta, out string motivo, double minMm = 0)
        {
            motivo = null;
            string png = null;
            try
            {
                var v = doc.GetElement(ElementIdCompat.DeId(viewId)) as View;
                if (v == null) { motivo = "vista não encontrada"; return null; }
                // Cache name holds view, factor in thousandths and text mode, so different
                // previews never share one file.
                string cache = "det" + viewId + "_" + ((int)Math.Round(f * 1000)).ToString(CultureInfo.InvariantCulture) +
                               (textosJuntos ? (minMm > 0 ? "m" : "t") : "i");
                using (var tg = new TransactionGroup(doc, "RaltaTix - prévia do detalhe"))
                {
                    tg.Start();
                    try
                    {
                        using (var t = new Transaction(doc, "RaltaTix - prévia do detalhe"))
                        {
                            // Aviso do Revit não pode virar uma janela no meio da exportação.
                            var op = t.GetFailureHandlingOptions();
                            // Failures are cleared after rollback and no dialog opens; the
                            // transaction group is rolled back anyway, so the model stays
                            // untouched.
                            op.SetClearAfterRollback(true);
                            op.SetFailuresPreprocessor(new AplicadorDePranchas._SemAvisoModal());
                            t.SetFailureHandlingOptions(op);
                            t.Start();
                            GravadorDeDetalhes.AplicarNaVista(doc, v, f, textosJuntos, null, minMm);
                            t.Commit();
                        }
                        png = ExportadorDeFolhaTemporaria.Exportar(doc, v.Id, pasta, cache, 1600);
                    }
                    finally
                    {
                        // Toda exportação desfaz, inclusive no erro: nada grava no modelo.
                        if (tg.HasStarted()) tg.RollBack();
                    }
                }
                if (png == null) { motivo = "o Revit não gerou a imagem"; return null; }
                // Cropping is optional; the uncropped PNG is still returned when it fails.
                try { RecorteDeImagem.PeloConteudo(png, 4); } catch { }
                return png;
            }
            catch (Exception ex) { motivo = ex.Message; return null; }
        }
    }
}
