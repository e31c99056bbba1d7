using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Windows.Forms;
namespace Artemis.Shared
{
    /// <summary>
    /// Resultado da numeração.
    /// </summary>
    public sealed class ResultadoNumeracao
    {
        /// <summary>
        /// Stays false until set elsewhere; the other fields keep their zero or empty defaults
        /// until then.
        /// </summary>
        public bool Numerou;
        public int ConexoesTrocadas, PecasTrocadas;
        public int Chaves, ChavesNovas, Colisoes;
        public int Semeadas;

        /// <summary>
        /// Valores a escrever, por id de elemento.
        /// </summary>
        public Dictionary<long, string> Escrever = new();

        /// <summary>Trocas de valor para a tabela de auditoria.</summary>
        public List<string> Trocas = new();

        /// <summary>Ids cuja escrita foi pulada por não serem graváveis.</summary>
        public List<long> PuladasNaoGravaveis = new();

        /// <summary>Maior número usado por prefixo.</summary>
        public Dictionary<string, int> MaxPorPrefixo = new(StringComparer.Ordinal);

        /// <summary>Chave → código do sistema.</summary>
        public Dictionary<string, string> CodigoPorChave = new(StringComparer.Ordinal);

        /// <summary>Chave → prefixo da família de sistema.</summary>
        public Dictionary<string, string> PrefixoPorChave = new(StringComparer.Ordinal);

        /// <summary>
        /// Counts per transition key for connections. Ordinal comparison means keys match only when
        /// identical byte for byte, with case and culture ignored as a factor, so differently cased
        /// keys are counted apart.
        /// </summary>
        public Dictionary<string, int> TransicoesConexoes = new(StringComparer.Ordinal);

        /// <summary>
        /// Same counting rule as the connection transitions, kept separate for parts.
        /// </summary>
        public Dictionary<string, int> TransicoesPecas = new(StringComparer.Ordinal);
    }
}
