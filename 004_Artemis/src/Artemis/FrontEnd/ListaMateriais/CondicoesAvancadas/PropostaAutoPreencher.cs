/*
 * Plain data holder of six independent auto-properties with no validation, so strings default to
 * null and both flags to false until set.
 */
namespace Artemis.FrontEnd.ListaMateriais.CondicoesAvancadas
{
    public class PropostaAutoPreencher
    {
        public string Chave { get; set; }
        public string NomeAntes { get; set; }
        public string NomePropoto { get; set; }
        public bool CondicaoDispara { get; set; }
        public string Detalhes { get; set; }
        public bool Aceitar { get; set; }

    }
}
