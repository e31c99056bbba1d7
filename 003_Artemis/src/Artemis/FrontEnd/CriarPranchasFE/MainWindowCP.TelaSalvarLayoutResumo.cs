/*
 * Builds the summary line of the save-layout screen from the package's items and areas, and
 * enables the save button only for a non-blank name not already in use. Both _AtualizarResumo and
 * Salvar use NomeRepetido, which compares the trimmed typed name against _nomesUsados. Salvar
 * repeats the button's checks, stores the trimmed name, sets Salvou and then invokes Fechar. Small
 * mutable holder classes follow.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE;

public partial class MainWindowCP
{
    internal sealed partial class TelaSalvarLayout
    {
        /// <summary>Atualiza o resumo do layout e o estado do botão de salvar.</summary>
        private void _AtualizarResumo()
        {
            // Until the summary text block exists, nothing is updated, not even the button state.
            if (_resumo == null)
            {
                return;
            }
            // Area-only items are left out of the item counts and counted as areas instead;
            // LevarComRevisar items also count as taken here.
            int levados = Pacote.Itens.Count(i => !_SoArea(i) && i.Destino != CriarPranchasEngine.DestinoDoItem.NaoLevar);
            // Areas whose Item is null or empty also need review, so 2 LevarComRevisar items plus
            // 1 such area give 3.
            int revisar = Pacote.Itens.Count(i => !_SoArea(i) && i.Destino == CriarPranchasEngine.DestinoDoItem.LevarComRevisar)
                + Pacote.Areas.Count(a => string.IsNullOrEmpty(a.Item));
            int fora = Pacote.Itens.Count(i => !_SoArea(i) && i.Destino == CriarPranchasEngine.DestinoDoItem.NaoLevar);
            int areas = Pacote.Itens.Count(_SoArea);

            // With 5 taken, 2 areas, 3 to review and 0 left out, this yields "5 itens · 2 áreas ·
            // 3 REVISAR".
            string texto = levados.ToString(CultureInfo.InvariantCulture) + " itens · "
                + areas.ToString(CultureInfo.InvariantCulture) + " áreas";
            if (revisar > 0)
            {
                texto += " · " + revisar.ToString(CultureInfo.InvariantCulture) + " REVISAR";
            }
            if (fora > 0)
            {
                texto += " · " + fora.ToString(CultureInfo.InvariantCulture) + " fora";
            }
            _resumo.Text = texto;

            bool repetido = NomeRepetido;
            // A repeated name replaces the whole summary with the warning.
            if (repetido)
            {
                _resumo.Text = "Já existe um layout com esse nome";
            }
            _resumo.Foreground = repetido ? ArtemisTheme.AvisoTextoBrush : ArtemisTheme.TextoDicaBrush;

            if (_btnSalvar != null && _nome != null)
            {
                _btnSalvar.IsEnabled = !string.IsNullOrWhiteSpace(_nome.Text) && !repetido;
                // Half opacity is the only visual cue that the button is disabled.
                _btnSalvar.Opacity = _btnSalvar.IsEnabled ? 1.0 : 0.5;
            }
        }

        /// <summary>Indica se o nome digitado já pertence a outro layout.</summary>
        public bool NomeRepetido => _nome != null && _nomesUsados.Contains(_nome.Text.Trim());

        /// <summary>Grava o nome no pacote e fecha a tela.</summary>
        public void Salvar()
        {
            if (string.IsNullOrWhiteSpace(_nome?.Text) || NomeRepetido)
            {
                return;
            }
            // The name is trimmed here just as NomeRepetido trims it, so the stored name matches
            // what was checked.
            Pacote.Nome = _nome.Text.Trim();
            Salvou = true;
            Fechar?.Invoke();
        }
    }

    private sealed class AlvoTab
    {
        public string Tipo;
        public long Id;
        public string FormaId;
        public Rect Caixa;
        public string Nome = "";
    }

    private sealed class TravaDeItem
    {
        public bool Travado;
        public Action<bool> Definir;
    }

    private sealed class ZoomDaFolha
    {
        public double Dx;
        public double Dy;
        public double Z = 1.0;
    }

    private sealed class MelhoraDeImagem
    {
        public bool Carimbo;
        public string Caminho;
        public int Degrau;
        public long VistaId = -1L;
    }
}
