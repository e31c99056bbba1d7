/*
 * Pairs a condition tree with a label and a prefix-plus-digits format for the numbers it assigns.
 * The root starts as an empty AND group. The static helpers build the group and leaf nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ListaMateriaisCore.CondicoesAvancadas;

namespace Artemis.FrontEnd.Shared
{
    public class RegraEnumeracao
    {
        public bool Ativa = true;
        public string Rotulo = "";
        public string Prefixo = "";
        public int Digitos = 1;
        public No Raiz = NovoGrupo(TipoComposicao.E);

        public static No NovoGrupo(TipoComposicao comp)
        {
            // Id is the first eight hex characters of a new GUID.
            return new No
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                Tipo = "Grupo",
                Composicao = comp,
                Filhos = new List<No>()
            };
        }

        /// <summary>
        /// Leaf rules start case-insensitive with an empty child list.
        /// </summary>
        public static No NovaRegra(CampoRegra campo, OperadorRegra op, string valor)
        {
            return new No
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                Tipo = "Regra",
                Campo = campo,
                Operador = op,
                ValorTexto = valor,
                IgnorarCase = true,
                Filhos = new List<No>()
            };
        }

        public string Formatar(int numero)
        {
            // Digits are clamped to 1–6. Prefixo "T", Digitos 3 and numero 7 give "T007".
            int d = Digitos < 1 ? 1 : (Digitos > 6 ? 6 : Digitos);
            return Prefixo + numero.ToString(new string('0', d), CultureInfo.InvariantCulture);
        }

        public string Exemplo()
        {
            // Preview of the first three numbers, such as "T001, T002, T003".
            return string.Join(", ", new[] { 1, 2, 3 }.Select(Formatar));
        }
    }
}
