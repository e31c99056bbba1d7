using System;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Dados hidráulicos dos aparelhos da tabela Ferreto, com a pressão dinâmica mínima da
    /// NBR 5626: 10 kPa em geral, 5 kPa na caixa de descarga e 15 kPa na válvula de descarga.
    /// </summary>
    public static class FixtureHydraulicTable
    {
        /// <summary>Aparelho cujo nome está contido no nome dado (sem diferenciar caixa); null se nenhum.</summary>
        public static FixtureHydraulicData FindByName(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return null;
            foreach (AparelhoFerreto a in TabelasFerreto.Aparelhos)
            {
                if (nome.IndexOf(a.Nome, StringComparison.OrdinalIgnoreCase) < 0) continue;
                double pMin = a.Nome.Contains("válvula de descarga") ? 15 : a.Nome.Contains("caixa acoplada") ? 5 : 10;
                return new FixtureHydraulicData
                {
                    FixtureType = a.Nome, FixtureTypePT = a.Nome, FlowRate = a.VazaoLs,
                    HydraulicWeight = a.Peso, MinPressure = pMin, System = "Agua fria"
                };
            }
            return null;
        }
    }
}
