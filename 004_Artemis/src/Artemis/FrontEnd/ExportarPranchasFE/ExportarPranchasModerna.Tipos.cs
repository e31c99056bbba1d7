/*
 * Holds the window's private enums and worker result, a progress mapper for the single-DWG merge
 * step, and sheet and folder-tree data types. TryRegistrar feeds steps into Mapear, and
 * PctPorIndice reports the last index and fraction they stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Artemis.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ExportarPranchas;
using WForms = System.Windows.Forms;

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    public partial class ExportarPranchasModerna : Window
    {
        private enum DwgPastaEscolha { Cancelado, MesmaPasta, OutraPasta, SubpastasSeparadas }
        private enum DwgPastaModo { Mesma, Separadas, Subpastas }
        private enum FiltroSelecao { Todas, Selecionadas, NaoSelecionadas }

        private struct ResultadoWorker
        {
            public bool Cancelado;
            public Exception Excecao;
        }
    }

    sealed class MapaPctDwgUnico
    {
        internal const string PREFIXO_FALLBACK = "DWG único não gerado";
        private double _ultimo;
        private double _baseFallback = -1;
        /// <summary>
        /// Step i of n maps to (i-1)/n clamped to 0..1, so i=3, n=4 gives 0.5; with n of zero or
        /// less the last value is returned unchanged.
        /// </summary>
        internal double Mapear(int i, int n, string texto)
        {
            if (n <= 0) return _ultimo;
            double p = Math.Max(0, i - 1) / (double)n;
            if (p > 1) p = 1;
            if (texto != null && texto.StartsWith(PREFIXO_FALLBACK, StringComparison.Ordinal))
            {
                // The base is fixed at the first fallback step, so with base 0.6 a raw 0.5 becomes
                // 0.6 + 0.4 × 0.5 = 0.8, and fallback steps never fall below where progress
                // already was.
                if (_baseFallback < 0) _baseFallback = _ultimo;
                p = _baseFallback + (1 - _baseFallback) * p;
            }
            _ultimo = p;
            return p;
        }

        private int _atual = -1;
        // registra o passo da junção; verdadeiro quando o % da folha mudou (ou no primeiro passo)
        internal bool TryRegistrar(int atual, int total, string folha)
        {
            // Captured before Mapear overwrites _ultimo, so the comparison sees whether this step
            // changed the fraction.
            double antes = _ultimo;
            bool primeiro = _atual < 0;
            _atual = atual;
            return Mapear(atual, total, folha) != antes || primeiro;
        }

        // o % real do último passo registrado, pelo índice da folha
        internal IEnumerable<KeyValuePair<int, double>> PctPorIndice()
        {
            // Yields exactly one pair; before any step is registered it is index -1 with fraction
            // 0.
            yield return new KeyValuePair<int, double>(_atual, _ultimo);
        }
    }

    public sealed class PranchaEntrada
    {
        public long Id;
        public string Numero = "";
        public string Nome = "";
        public string Rotulo => Numero + " — " + Nome;
        public IList<string> Pastas;
    }

    // Nó da árvore recursiva de pastas do Revit.
    public sealed class NoGrupoPranchas
    {
        public string Nome = "";
        public string Chave = "";
        public int Nivel = -1;
        public bool SemGrupo;
        public int OrdemAparicao;
        public int Total;
        public readonly List<NoGrupoPranchas> Filhos = new List<NoGrupoPranchas>();
        public readonly List<PranchaEntrada> Pranchas = new List<PranchaEntrada>();
    }
}
