/*
 * Declares a paragraph-format value with field-by-field equality, plus plain holders with public
 * fields for a note's plan, the result of writing it and a candidate note; lists start empty
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace ExportarPranchas
{
    // formato de um parágrafo da nota: lista, recuo e número inicial
    public struct FormatoParagrafo : IEquatable<FormatoParagrafo>
    {
        public const int SEM_LEITURA = int.MinValue;

        public int Lista;
        public int Recuo;
        public int NumeroInicial;

        /// <summary>
        /// Two formats are equal only when all three fields match, so a different start number
        /// alone makes them differ.
        /// </summary>
        public bool Equals(FormatoParagrafo o)
            => Lista == o.Lista && Recuo == o.Recuo && NumeroInicial == o.NumeroInicial;

        /// <summary>
        /// Null or a boxed value of any other type gives false.
        /// </summary>
        public override bool Equals(object o) => o is FormatoParagrafo && Equals((FormatoParagrafo)o);

        /// <summary>
        /// Multiplication binds before XOR; for lista 1, recuo 2, numero inicial 3 the hash is 397
        /// ^ 62 ^ 3 = 432.
        /// </summary>
        public override int GetHashCode() => Lista * 397 ^ Recuo * 31 ^ NumeroInicial;

        public override string ToString()
            => "lista " + Lista.ToString() + ", recuo " + Recuo.ToString() + ", numero inicial " + NumeroInicial.ToString();
    }

    public sealed class PlanoDaNota
    {
        public string Texto = "";
        public List<TrechoParagrafo> Paragrafos = new List<TrechoParagrafo>();
        public List<TrocaTrecho> Trocas = new List<TrocaTrecho>();
    }

    public sealed class ResultadoDaNota
    {
        public bool Gravou;
        public int TrocasAplicadas;
        public bool NotaPulada;
        public string Motivo;
        public List<int> ParagrafosPulados = new List<int>();
    }

    public sealed class NotaCandidata
    {
        public string Id;
        public string Prancha;
        public int Trocas;
        public string ErroDeLeitura;
        public string MotivoGrupo;
        public SituacaoNoCentral Central;
        public bool Corrigir;
    }
}
