/*
 * Bill-of-materials generation settings with their defaults; ListaMateriaisConfigManager loads
 * them from a key=value file and saves them back, and a new instance is what loading returns when
 * no file exists.
 */
using System.Collections.Generic;

namespace ListaMateriaisCore
{
    public class ListaMateriaisConfig
    {
        public ModoTubos  ModoTubos  { get; set; } = ModoTubos.Ambos;
        /// <summary>
        /// Carregar keeps only file values above 0 and up to 24.
        /// </summary>
        public double     TamanhoBarra { get; set; } = 6.0; // metros
        public ModoSecoes ModoSecoes { get; set; }
        public ModoLayoutPavimentos ModoLayoutPavimentos { get; set; }
        public bool MostrarCategoria { get; set; }
        public bool IncluirVinculos { get; set; }
        public bool RetratoSeletivo { get; set; }

        /// <summary>Nomes dos vínculos a incluir; vazio = todos os carregados.</summary>
        public List<string> VinculosSelecionados { get; set; } = new List<string>();
        public bool AbrirAposGerar { get; set; } = true;

        public bool ConferenciaSemTravar { get; set; } = true;
    }
}
