namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>Identificacao de uma vista: pasta, pavimento e elevacao.</summary>
    internal sealed class InfoVistaDV
    {
        public string Pasta = "";
        /// <summary>Nome do pavimento do modelo.</summary>
        public string Pavimento = "";
        /// <summary>Elevacao da vista; double.MaxValue quando nao informada.</summary>
        public double Elevacao = double.MaxValue;
    }
}
