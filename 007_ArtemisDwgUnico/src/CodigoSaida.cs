namespace Artemis.DwgUnico {
    /// <summary>
    /// Codigos de saida do programa. Quem chama decide pelo codigo numerico: nao apague nem renumere um ja publicado.
    /// </summary>
    public enum CodigoSaida {
        /// <summary>
        /// Exit codes are meant to be read by numeric value, so an existing number must not be
        /// given a new meaning.
        /// </summary>
        Ok = 0,                     // concluiu e, no modo de checagem, a juncao bate com as fontes
        Interno = 1,                // falha inesperada do programa; relate o diagnostico da saida
        Uso = 2,                    // linha de comando incompleta ou invalida
        Entrada = 3,                // arquivo de entrada ausente ou fora do formato esperado
        /// <summary>
        /// The jump from 3 to 10 sets input errors apart from the processing ones.
        /// </summary>
        XrefPrecisaBind = 10,       // ha XREF no grupo e a politica nao era manter-xrefs
        Memoria = 11,               // memoria insuficiente para processar o arquivo
        Checagem = 12,              // a juncao nao bate com as fontes no modo de checagem
        Conferencia = Checagem,     // a conferencia antes de gravar achou problema: o mesmo codigo
        Gravacao = 13,              // a gravacao do DWG falhou no disco ou no formato escolhido
        SemAutoCad = 14,            // AutoCAD nao esta instalado neste computador
        AutoCad = 15,               // o AutoCAD falhou, estourou o tempo ou reportou erro
        Falha = AutoCad,            // a juncao pelo AutoCAD falhou: o mesmo codigo
        /// <summary>
        /// Versao means the source DWG is newer than the target and cannot be written down to it.
        /// </summary>
        Versao = 16,                // o formato do DWG de origem e mais novo que o de destino
        Geometria = 17,             // entidade sem tradução segura para o formato canonico
    }
}
