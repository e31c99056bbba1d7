/*
 * Builds the preview of a sigla rule and writes the resulting siglas back. _padResultados is the
 * shared input for both. Drawing shows a summary line, then rows for the views on the sheet keyed
 * by _chaveSel, then rows for the selected rule's views on other sheets. Applying saves the
 * changed siglas per sheet. It then reloads the views and runs _PadRecalcular before refreshing
 * the window.
 */
using Artemis.Acesso;
using Artemis.Core;
using Artemis.FrontEnd.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
#nullable disable

namespace Artemis.FrontEnd.CriarPranchasFE;

public partial class MainWindowCP
{
    private void _PadDesenharPrevia()
    {
        if (_padPrevia == null)
            return;
        // Rows are queued as factories and built together just before they are handed to the
        // list.
        var itens = new List<Func<FrameworkElement>>();
        var regras = _PadRegras;
        int nMudam = _padResultados.Count(x => x.Muda);
        int nAvisos = _padResultados.Count(x => x.Casou && x.Aviso != null);
        // For example, with _padSel 0, 3 of 10 results on rule 0 and one change, this reads "Regra
        // 1: 3 de 10 vistas no projeto. 1 sigla muda." The "Regra" prefix is dropped when _padSel
        // is not below the rule count.
        _padResumoPrevia.Text = (_padSel < regras.Count ? "Regra " + (_padSel + 1) + ": " + _padResultados.Count(x => x.IndiceRegra == _padSel) + " de " + _padResultados.Count + " vistas no projeto. " : "") + nMudam + (nMudam == 1 ? " sigla muda" : " siglas mudam") + (nAvisos > 0 ? ", " + nAvisos + " com aviso." : ".");
        var daPrancha = _padResultados.Where(x => x.Vista.Chave == _chaveSel).ToList();
        if (daPrancha.Count > 0)
        {
            string rotA = "Nesta prancha: " + daPrancha.Count(x => x.Casou) + " de " + daPrancha.Count;
            itens.Add(() => _PadRotuloPrevia(rotA));
            foreach (var x in daPrancha)
            {
                var x0 = x;
                itens.Add(() => _PadLinhaPrevia(x0, false));
            }
        }
        // Views on the current sheet are left out here so that no view is listed twice. These rows
        // are built with comPrancha true, so they also show their sheet number.
        var oSel = _padResultados.Where(x => x.IndiceRegra == _padSel && x.Vista.Chave != _chaveSel).ToList();
        string rotP = "No projeto, com esta regra: " + oSel.Count + (daPrancha.Count > 0 ? " fora desta prancha" : "");
        itens.Add(() => _PadRotuloPrevia(rotP));
        foreach (var x in oSel)
        {
            var x0 = x;
            itens.Add(() => _PadLinhaPrevia(x0, true));
        }
        _padPrevia.ItemsSource = itens.Select(f => f()).ToList();
    }

    private static TextBlock _PadRotuloPrevia(string t)
    {
        return new TextBlock
        {
            Text = t,
            FontSize = 11,
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontFamily = M_FONTE,
            Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush,
            Margin = new Thickness(0, 6, 0, 2)
        };
    }

    /// <summary>
    /// Builds one row: a fixed 94-pixel sigla column and a star-sized name column. The Tag carries
    /// the view id after "pad-previa:", and the tooltip prefers the warning over the view name.
    /// </summary>
    private FrameworkElement _PadLinhaPrevia(CriarPranchasEngine.ResultadoDeRegra x, bool comPrancha)
    {
        var grade = new Grid
        {
            Margin = new Thickness(0, 0, 0, 1),
            Tag = "pad-previa:" + x.Vista.VistaId,
            ToolTip = x.Aviso ?? x.Vista.Nome
        };
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(94) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // If Antes is "A1" and Depois is "B2" on a matched, changing view, this shows "A1 → B2".
        // An unmatched view with an empty Antes shows "sem regra".
        string sig = !x.Casou ? (string.IsNullOrEmpty(x.Antes) ? "sem regra" : x.Antes + " (sem regra)") : x.Muda ? (string.IsNullOrEmpty(x.Antes) ? "" : x.Antes + " → ") + x.Depois : x.Depois;
        // Colour precedence runs from a warning, to unmatched, to changed, to plain body text.
        grade.Children.Add(new TextBlock
        {
            Text = sig,
            FontSize = 10.5,
            FontFamily = M_FONTE,
            FontWeight = x.Muda ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            Foreground = x.Aviso != null ? Artemis.FrontEnd.Shared.ArtemisTheme.StatusErroTextoBrush : !x.Casou ? Artemis.FrontEnd.Shared.ArtemisTheme.AvisoTextoBrush : x.Muda ? Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush : Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        var nome = new TextBlock
        {
            Text = (comPrancha ? x.Vista.NumeroPrancha + "  " : "") + x.Vista.Nome,
            FontSize = 10.5,
            FontFamily = M_FONTE,
            Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nome, 1);
        grade.Children.Add(nome);
        return grade;
    }

    /// <summary>
    /// A null soEstaChave saves changes across every sheet; otherwise only the sheet with that key
    /// is saved. Results that do not change are never sent.
    /// </summary>
    private int _PadAplicarSiglas(string soEstaChave)
    {
        int gravadas = 0;
        var erros = new List<string>();
        foreach (var grupo in _padResultados.Where(x => x.Muda && (soEstaChave == null || x.Vista.Chave == soEstaChave)).GroupBy(x => x.Vista.Chave))
        {
            // A view that appears in several results keeps the Depois of its first result.
            var porId = grupo.GroupBy(x => x.Vista.VistaId).ToDictionary(g => g.Key, g => g.First().Depois);
            string erro = _edicao.DefinirSiglasEmLote(grupo.Key, porId);
            // A failed sheet adds nothing to the count. For example, a failure on a sheet with 3
            // views and a success on one with 2 returns 2, and the message then shows the first
            // error instead of the count.
            if (erro != null)
                erros.Add(erro);
            else
                gravadas += porId.Count;
        }

        // The views are reloaded and the results recomputed, so _padResultados reflects the saved
        // siglas before the rest of the window is refreshed.
        _padVistas = _VistasNasFolhas();
        _PadRecalcular();
        _DepoisDeEditar(false, true);
        _RemontarPopupTitulo();
        _padAviso.Text = erros.Count > 0 ? erros[0] : gravadas + (gravadas == 1 ? " sigla pendente" : " siglas pendentes") + " até Aplicar no Revit.";
        return gravadas;
    }
}
