/*
 * Keeps the preview area in step with the chosen family and type. _RefreshPreview switches between
 * the empty and filled panels, refills the type combo and then either keeps the vector preview or
 * asks Revit for an image of the family's first symbol. _OnPreviewTipoChanged saves the types the
 * user picks and requests the image of the matching symbol. _PedirPreviaDoRevit skips the request
 * while the edit action runs; otherwise it closes the family document held open and queues the
 * request with a callback that sets the image. _FindName finds named controls by walking the
 * logical tree.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagPeca
{
    public partial class TagPecaPage
    {
        private void _RefreshPreview()
        {
            bool temSelecionada = _famSelecionada != null;

            if (_lblPreviewVazio != null)
                _lblPreviewVazio.Visibility = temSelecionada ? Visibility.Collapsed : Visibility.Visible;
            if (_panelPreviewTag != null)
                _panelPreviewTag.Visibility = temSelecionada ? Visibility.Visible : Visibility.Collapsed;

            if (!temSelecionada)
            {
                if (_lblInfo != null) _lblInfo.Text = "Nenhuma família selecionada.";
                PreviaMotor.CancelarNaJanela(_imgPreview, "TagPeca: nenhuma familia selecionada");
                return;
            }

            if (_lblTagNome != null)
                _lblTagNome.Text = _famSelecionada.Nome;
            if (_lblTagTipo != null)
                _lblTagTipo.Text = $"Tipos disponíveis: {_famSelecionada.Tipos.Count}";
            if (_lblInfo != null)
                _lblInfo.Text = $"{_famSelecionada.Nome}\n{_famSelecionada.Tipos.Count} tipo(s) disponível(is).";

            if (_cmbPreviewTipo != null)
            {
                _suppressTipoPersist = true;
                try
                {
                    _cmbPreviewTipo.Items.Clear();
                    // Index 0 is always the placeholder, so real types start at index 1, and the
                    // search below starts there.
                    _cmbPreviewTipo.Items.Add("-- Nenhum --");
                    foreach (string tipo in _famSelecionada.Tipos)
                        _cmbPreviewTipo.Items.Add(tipo);

                    int sel = 0;
                    if (!string.IsNullOrEmpty(_tipoSalvoCfg))
                    {
                        // Example: if the saved type is "Tipo B" and it sits at index 2, sel
                        // becomes 2. An empty saved type or no match keeps 0.
                        for (int i = 1; i < _cmbPreviewTipo.Items.Count; i++)
                        {
                            if (_cmbPreviewTipo.Items[i]?.ToString() == _tipoSalvoCfg)
                            { sel = i; break; }
                        }
                    }
                    // This runs while _suppressTipoPersist is set, so _OnPreviewTipoChanged does
                    // not write the restored type back to the cfg.
                    _cmbPreviewTipo.SelectedIndex = sel;
                }
                finally { _suppressTipoPersist = false; }
            }

            if (_MostrarPreviaEmbutida())
            {
                PreviaMotor.CancelarNaJanela(_imgPreview, "TagPeca: previa vetorial");
                return;
            }

            // A saved type above "-- Nenhum --" was already requested by the combo's selection handler.
            if (_imgPreview != null && (_cmbPreviewTipo == null || _cmbPreviewTipo.SelectedIndex <= 0))
            {
                // The old image is cleared before the new request, so the previous family's
                // preview is not left on screen.
                _imgPreview.Source = null;
                _imgPreview.StretchDirection = StretchDirection.Both;
                _PedirPreviaDoRevit(_famSelecionada.PrimeiroSimboloId);
            }
        }

        private void _OnPreviewTipoChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_famSelecionada == null || _cmbPreviewTipo?.SelectedItem == null) return;

            string tipoSelecionado = _cmbPreviewTipo.SelectedItem.ToString();
            // Only selections made while the flag is down are saved, which excludes the selections
            // set by code in _RefreshPreview and _RestaurarFamiliaPadrao.
            if (!_suppressTipoPersist)
            {
                var grav = tipoSelecionado == "-- Nenhum --" ? "" : tipoSelecionado;
                _tipoSalvoCfg = grav;
                _SalvarTipoPadrao(grav);
            }

            if (_imgPreview == null) return;

            if (_MostrarPreviaEmbutida())
            {
                PreviaMotor.CancelarNaJanela(_imgPreview, "TagPeca: previa vetorial");
                return;
            }

            // "Nenhum": mostra a imagem do primeiro tipo da família.
            if (tipoSelecionado == "-- Nenhum --")
            {
                _PedirPreviaDoRevit(_famSelecionada.PrimeiroSimboloId);
                return;
            }

            try
            {
                // The symbol is found by walking every symbol of the first symbol's family and
                // comparing its name parameter with the combo text; the first match is used.
                var fs = _doc.GetElement(_famSelecionada.PrimeiroSimboloId) as FamilySymbol;
                if (fs?.Family != null)
                {
                    foreach (ElementId symbolId in fs.Family.GetFamilySymbolIds())
                    {
                        if (_doc.GetElement(symbolId) is FamilySymbol sym
                            && sym.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() == tipoSelecionado)
                        {
                            _PedirPreviaDoRevit(symbolId);
                            return;
                        }
                    }
                }
            }
            catch { }

            // This is reached when no symbol matched or the lookup threw.
            PreviaMotor.CancelarNaJanela(_imgPreview, "TagPeca: tipo nao encontrado");
        }

        private void _PedirPreviaDoRevit(ElementId simboloId)
        {
            // While the edit action is running, no preview is requested, and the edit action's
            // open document is left untouched.
            if (EditarFamiliaAction.EmCurso)
            {
                DiagAba.Linha("   previa TagPeca: pedido PULADO - dentro do botao Editar (o documento dele fica aberto)");
                return;
            }
            // The open family document and view are passed by ref so the callee can close them and
            // update these fields.
            EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);

            PreviaMotor.PedirDoRevit("TagPeca", _imgPreview,
                _doc, simboloId, false,
                img =>
            {
                // The callback runs after the request; it checks the image control again before
                // using it.
                if (_imgPreview == null) return;
                _imgPreview.StretchDirection = System.Windows.Controls.StretchDirection.Both;
                _imgPreview.Source = img;
            });
        }

        private static T _FindName<T>(DependencyObject parent, string name) where T : FrameworkElement => _FindInTree<T>(parent, name);

        /// <summary>
        /// Depth-first search of the logical tree that returns the first FrameworkElement with a
        /// matching Name. The parent itself is never tested, and it returns null if nothing
        /// matches.
        /// </summary>
        private static T _FindInTree<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;
            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is T fe && fe.Name == name) return fe;
                if (child is DependencyObject dep)
                {
                    var found = _FindInTree<T>(dep, name);
                    if (found != null) return found;
                }
            }
            return null;
        }
    }
}
