/*
 * A fallback numbering format made of a label, a prefix and a digit count, defaulting to "Gerais",
 * "G" and one digit. The Efetivo properties replace blank or out-of-range settings, and Formatar
 * uses only those.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Artemis.FrontEnd.Shared
{
    public class RestoEnumeracao
    {
        public const string ROTULO_FABRICA = "Gerais";

        public string Rotulo = ROTULO_FABRICA;
        public string Prefixo = "G";
        public int Digitos = 1;

        public string PrefixoEfetivo
        {
            get
            {
                return string.IsNullOrWhiteSpace(Prefixo) ? "G" : Prefixo.Trim();
            }
        }

        public int DigitosEfetivos
        {
            get
            {
                if (Digitos < 1) return 1;
                // A Digitos of 5 becomes 3, and 0 or a negative value becomes 1.
                if (Digitos > 3) return 3;
                return Digitos;
            }
        }

        public string RotuloEfetivo
        {
            get
            {
                return string.IsNullOrWhiteSpace(Rotulo) ? ROTULO_FABRICA : Rotulo.Trim();
            }
        }

        public string Formatar(int numero)
        {
            // Prefixo " X ", Digitos 2 and numero 4 give "X04".
            return PrefixoEfetivo + numero.ToString(new string('0', DigitosEfetivos), CultureInfo.InvariantCulture);
        }

        public string Exemplo()
        {
            return string.Join(", ", new[] { 1, 2, 3 }.Select(Formatar));
        }

        public bool NumeraComoFabrica
        {
            // Also true when Prefixo is blank and Digitos is out of range below 1, since both
            // resolve to the defaults.
            get { return PrefixoEfetivo.Equals("G", StringComparison.Ordinal) && DigitosEfetivos == 1; }
        }

        public static RestoEnumeracao Padrao()
        {
            return new RestoEnumeracao();
        }
    }
}
