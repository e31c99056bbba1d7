using DimensionamentoHidraulico;

namespace Artemis.FrontEnd.DimensionamentoFE
{
    /// <summary>Linha da lista de cargas: a ponta da rede e a vazão atribuída a ela.</summary>
    public class CargaUI
    {
        public NetworkNode No { get; set; }
        public VazaoAtribuida Vazao { get; set; }
    }
}
