/*
 * Holds one step's name, Revit result, message and elapsed milliseconds; Sucesso is true only for
 * a Succeeded result.
 */
using Autodesk.Revit.UI;

namespace DetalharPlantaBaixa
{
    /// <summary>
    /// Resultado de uma etapa + tempo.
    /// </summary>
    internal class ResultadoEtapa
    {
        public string Nome { get; set; }
        public Result Resultado { get; set; }
        public string Mensagem { get; set; }
        public long TempoMs { get; set; }
        public bool Sucesso => Resultado == Result.Succeeded;
    }
}
