using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Binding = System.Windows.Data.Binding;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.TagTubo;
using Artemis.FrontEnd.Shared;
using static Artemis.FrontEnd.Familias.TagTubo.TagTuboPage;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Static state: ImportarTeste and the type-combo table are shared by every button and combo
    /// created in the process.
    /// </summary>
    public static class BotaoImportarFamilia
    {
        /// <summary>A tag do botão.</summary>
        public const string TAG = "familia-importar";

        public const string DICA = "Importar família";
        public const string DICA_SEM_REVIT = "Importar família: disponível com um projeto aberto no Revit";

        /// <summary>Substitui o diálogo de importação quando definido.</summary>
        internal static Func<string> ImportarTeste = null;

        /// <summary>Habilitado com um projeto aberto ou com o importar de teste.</summary>
        public static bool Habilitado(Document doc)
            => doc != null || ImportarTeste != null;

        /// <summary>
        /// O botão da linha do combo. <paramref name="lado"/> &gt; 0 quando a linha não tem que
        /// acompanhar a altura de nada.
        /// </summary>
        public static Border Criar(double lado, FrameworkElement acompanharAltura,
            bool habilitado, Func<string> importar, Action<string> aoImportar)
        {
            var ico = _Icone("M 8,11 L 8,2.8 M 4.8,6 L 8,2.8 L 11.2,6 M 3,13.3 L 13,13.3",
                ArtemisTheme.TextoTituloBrush, 1.5, 16);
            var b = new Border
            {
                CornerRadius  = new CornerRadius(8),
                Background    = ArtemisTheme.InputFundoBrush,
                BorderBrush   = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                Tag           = TAG,
                Child         = ico,
            };
            b.SnapsToDevicePixels = true;
            b.IsEnabled = habilitado;
            b.Opacity   = habilitado ? 1.0 : 0.45;
            b.Cursor    = habilitado ? Cursors.Hand : Cursors.Arrow;
            b.ToolTip   = habilitado ? DICA : DICA_SEM_REVIT;
            // Desabilitado, o tooltip não apareceria, e é ele que diz por quê.
            ToolTipService.SetShowOnDisabled(b, true);
            b.VerticalAlignment = VerticalAlignment.Center;

            // A positive lado fixes a square size; otherwise the button follows the combo's
            // height, or falls back to 34 by 34.
            if (lado > 0) { b.Width = lado; b.Height = lado; }
            else if (acompanharAltura != null)
            {
                // Acompanha a altura do combo.
                b.SetBinding(FrameworkElement.HeightProperty,
                    new Binding("ActualHeight") { Source = acompanharAltura });
                b.SetBinding(FrameworkElement.WidthProperty,
                    new Binding("ActualHeight") { Source = acompanharAltura });
            }
            else { b.Width = 34; b.Height = 34; }

            b.MouseEnter += (_, __) =>
            {
                // A disabled button gets no hover colours; MouseLeave always resets, which is
                // harmless either way.
                if (!b.IsEnabled) return;
                b.Background  = ArtemisTheme.NavAtivoFundoBrush;
                b.BorderBrush = _BrAzulTexto;
                ico.Stroke    = _BrAzulTexto;
            };
            b.MouseLeave += (_, __) =>
            {
                b.Background  = ArtemisTheme.InputFundoBrush;
                b.BorderBrush = ArtemisTheme.InputBordaBrush;
                ico.Stroke    = ArtemisTheme.TextoTituloBrush;
            };
            b.MouseLeftButtonDown += (_, e) =>
            {
                // Marking the press handled stops it from bubbling to parent elements.
                e.Handled = true;
                Clicar(importar, aoImportar);
            };
            return b;
        }

        /// <summary>
        /// O clique. Erros da importação e do combo são registrados no log e não derrubam a interface.
        /// </summary>
        internal static void Clicar(Func<string> importar, Action<string> aoImportar)
        {
            string nome = null;
            // ImportarTeste wins over the importar passed in, so a test hook replaces the dialog
            // for all buttons at once.
            try { nome = (ImportarTeste ?? importar)?.Invoke() ?? null; }
            catch (Exception exImp)
            {
                // A failing import is treated like a cancel: it is logged and the combo keeps its
                // selection.
                DiagAba.Linha("   D-184 importar familia da condicao: " + exImp.GetType().Name + ": " + exImp.Message);
                nome = null;
            }
            // Null, empty or blank names all mean nothing was loaded; aoImportar never runs for
            // them.
            if (string.IsNullOrWhiteSpace(nome)) return;   // cancelou, o combo fica como estava
            // The name is trimmed before it reaches the combo.
            try { aoImportar?.Invoke(nome.Trim()); }
            catch (Exception ex) {
                DiagAba.Linha("   D-184 combo depois de importar: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>O combo com o botão do lado, já dentro do grid das duas colunas.</summary>
        public static Grid ComboComImportar(ComboBox cmb, Document doc, Func<string> importar)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(cmb);

            // A NaN or zero Height passes 0, so Criar binds the button's size to the combo's
            // ActualHeight instead of fixing it.
            double alt = !double.IsNaN(cmb.Height) && cmb.Height > 0 ? cmb.Height : 0;
            var b = Criar(alt, cmb, Habilitado(doc), importar,
                nome => SelecionarNoCombo(cmb, nome));
            b.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(b, 1);
            g.Children.Add(b);
            return g;
        }

        /// <summary>Quem é o combo de tipos de cada combo de família.</summary>
        private static readonly ConditionalWeakTable<ComboBox, ComboBox> _tipoDoCombo = new();

        /// <summary>
        /// Liga o combo de tipos que cada combo de família enche, para que reimportar a família
        /// já escolhida mantenha o tipo que estava selecionado, se ele ainda existir na lista.
        /// A ligação é fraca, para não manter o combo de tipos vivo pelo resto da sessão.
        /// </summary>
        public static void ManterTipoAoReimportar(ComboBox cmbFamilia, ComboBox cmbTipo)
        {
            if (cmbFamilia == null || cmbTipo == null) return;
            // Remove before Add because ConditionalWeakTable.Add throws when the key already
            // exists; calling again rebinds the family combo.
            _tipoDoCombo.Remove(cmbFamilia);
            _tipoDoCombo.Add(cmbFamilia, cmbTipo);
        }

        /// <summary>
        /// Põe o nome no combo. Se a lista corrente ainda não o traz (a importação acaba de
        /// acrescentá-lo), insere na posição da ordenação alfabética e seleciona.
        /// </summary>
        public static void SelecionarNoCombo(ComboBox cmb, string nome)
        {
            if (cmb == null || string.IsNullOrWhiteSpace(nome)) return;
            // aCima starts at Count, so a name greater than every item is appended at the end.
            int achou = -1, aCima = cmb.Items.Count;
            for (int i = 0; i < cmb.Items.Count; i++)
            {
                // Non-string items are compared by ToString; null items become "" and never match
                // a non-blank name.
                string s = cmb.Items[i] as string ?? cmb.Items[i]?.ToString() ?? "";
                if (string.Equals(s.Trim(), nome.Trim(), StringComparison.OrdinalIgnoreCase)) { achou = i; break; }
                // Only the first larger item sets aCima, which keeps a sorted list sorted, e.g.
                // inserting "B" into ["A","C"] lands at index 1.
                if (aCima == cmb.Items.Count && string.Compare(s, nome, StringComparison.CurrentCultureIgnoreCase) > 0) aCima = i;
            }
            // A match found by the trimmed case-insensitive test reuses the existing item, so
            // "abc" does not add a duplicate of "ABC".
            if (achou < 0) { cmb.Items.Insert(aCima, nome); achou = aCima; }
            if (cmb.SelectedIndex != achou) { cmb.SelectedIndex = achou; return; }

            // Já estava nessa posição: o SelectionChanged não passaria. Desmarca e remarca para
            // o handler existente recarregar os tipos, e depois devolve o tipo que estava.
            string tipoAntes = null;
            ComboBox cmbTipo;
            if (_tipoDoCombo.TryGetValue(cmb, out cmbTipo) && cmbTipo.SelectedItem != null)
                tipoAntes = cmbTipo.SelectedItem.ToString();
            // Going through -1 forces two SelectionChanged events, so handlers must tolerate an
            // empty selection.
            cmb.SelectedIndex = -1;
            cmb.SelectedIndex = achou;

            // With no linked type combo or no previous type, the reload picks whatever type the
            // handler chooses.
            if (cmbTipo == null || string.IsNullOrEmpty(tipoAntes)) return;
            for (int i = 0; i < cmbTipo.Items.Count; i++)
            {
                // Types are matched by exact ordinal text; if the old type is gone after reimport,
                // the handler's choice stands.
                if (cmbTipo.Items[i] == null
                 || !string.Equals(cmbTipo.Items[i].ToString(), tipoAntes, StringComparison.Ordinal))
                    continue;
                if (cmbTipo.SelectedIndex != i) cmbTipo.SelectedIndex = i;
                return;
            }
        }
        /// <summary>
        /// O predicado de categoria das abas que têm lista de tipos por categoria:
        /// o símbolo entra se serve na categoria da aba, pelo critério do TagMulticategoriaRevit.
        /// </summary>
        public static Func<FamilySymbol, bool> DaCategoria(BuiltInCategory cat)
            => sym => TagMulticategoriaRevit.ServeNaAba(sym, cat);

        /// <summary>
        /// O que o botão faz quando é mesmo para importar: o diálogo e o carregamento da família
        /// no projeto. Devolve o nome da família pronto para o combo ficar selecionado nela,
        /// ou null se não carregou nada.
        ///
        /// O <paramref name="aceita"/> é o critério da aba: se a família importada não servir nele,
        /// ela fica no projeto, mas a seleção não muda e um aviso diz o que foi carregado.
        /// </summary>
        public static string Importar(Document doc, Window dono, ref List<FamiliaInfo> familias,
                                      Func<FamilySymbol, bool> aceita, string oQueAceita)
        {
            if (doc == null) return null;
            // The family list is passed by ref and may be replaced by the load; the check below
            // reads the updated list.
            string carregada = ImportarFamiliaAction.ExecuteDevolvendoNome(
                doc, dono, ref familias, null, BuiltInCategory.INVALID, false);
            if (string.IsNullOrWhiteSpace(carregada)) return null;

            // With no criterion every loaded family is accepted and selected.
            if (aceita == null) { DialogoAviso.Info(dono, "Ela fica selecionada nesta condição.", "Família \"" + carregada + "\" importada"); return carregada; }

            bool serve = false;
            if (familias != null)
                foreach (var fam in familias)
                {
                    // Entries without a first symbol cannot be checked and are skipped; if none
                    // qualifies, serve stays false and the family is rejected.
                    if (fam == null || fam.PrimeiroSimboloId == null) continue;
                    if (!string.Equals((fam.Nome ?? "").Trim(), carregada.Trim(),
                            StringComparison.OrdinalIgnoreCase)) continue;
                    FamilySymbol sym = null;
                    try { sym = doc.GetElement(fam.PrimeiroSimboloId) as FamilySymbol; }
                    catch { /* simbolo sumiu, o serve fica com o que o critério disser de null */ }
                    // sym may be null when the element is missing or not a FamilySymbol, and
                    // aceita must handle null.
                    serve = aceita(sym);
                    break;    // vale a primeira achada
                }
            if (serve)
            {
                DialogoAviso.Info(dono, "Ela fica selecionada nesta condição.", "Família \"" + carregada + "\" importada");
                return carregada;
            }
            DiagAba.Linha("   D-184 familia importada fora da categoria da condicao: " + carregada);
            DialogoAviso.Alerta(dono, "Ela foi carregada no projeto, mas não é " + (oQueAceita ?? "uma tag desta lista") + ". " +
                "Escolha um arquivo dessa categoria.", "\"" + carregada + "\" não entra nesta lista");
            // Returning null leaves the combo untouched, while the rejected family stays loaded in
            // the project.
            return null;
        }

        /// <summary>
        /// Acrescenta o nome importado no fim da lista, se ainda não estiver nela.
        /// </summary>
        public static void AcrescentarNaLista(ListBox lst, string nome)
        {
            if (lst == null || string.IsNullOrWhiteSpace(nome)) return;
            // O filtro sai durante a busca, para achar também os itens escondidos por ele.
            System.Predicate<object> flt = lst.Items.Filter;
            // Filter is restored in finally, even on the early return when the name is found.
            if (flt != null) lst.Items.Filter = null;
            try
            {
                // Only string items are compared; other items give null and never match.
                foreach (var o in lst.Items)
                    if (string.Equals(o as string, nome, StringComparison.OrdinalIgnoreCase))
                        return;
                lst.Items.Add(nome);
            }
            finally { if (flt != null) lst.Items.Filter = flt; }
        }
    }
}
