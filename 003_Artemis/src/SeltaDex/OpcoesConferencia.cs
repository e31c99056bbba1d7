using System;
using System.Collections.Generic;

namespace SeltaDex
{
    /// <summary>
    /// Parametros da conferencia de tags contra os valores dos hospedeiros.
    /// </summary>
    public sealed class OpcoesConferencia
    {
        public bool CandidatoPorTexto;
        /// <summary>Sobrescreve o que ja esta escrito em vez de so preencher vazio.</summary>
        public bool SobrescreverTexto;
        /// <summary>
        /// Prefixos do plugin, em ordem de precedencia. <c>null</c> = todo prefixo vale.
        /// </summary>
        public IList<string> PrefixosDoPlugin;
        /// <summary>
        /// Pergunta se um valor pertence ao plugin.
        /// </summary>
        public Func<string, bool> EhValorDoPlugin;
        public bool ComentariosEhDoPlugin;
        /// <summary>Aviso por rotulo sem campo.</summary>
        public Action<string> AoRotuloSemCampo;
        /// <summary>Aviso por rotulo resolvido.</summary>
        public Action<string> AoRotuloResolvido;
    }
}
