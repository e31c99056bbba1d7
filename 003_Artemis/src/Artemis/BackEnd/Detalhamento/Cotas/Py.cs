using System;
using System.Collections;
using System.Globalization;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>
    /// As regras de texto e de numero do Python que o motor de cotas foi escrito para seguir:
    /// str/repr dos valores, round com empate para o par, divisao inteira e resto com o sinal do divisor.
    /// </summary>
    public static class Py
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>str(x): None, True/False, numero como o repr, texto como esta.</summary>
        public static string Str(object x)
        {
            switch (x)
            {
                case null: return "None";
                case string s: return s;
                case bool b: return b ? "True" : "False";
                case double d: return Repr(d);
                case float f: return Repr(f);
                case IFormattable n: return n.ToString(null, Inv);
            }
            return x.ToString();
        }

        /// <summary>repr de um float: o mais curto que volta ao mesmo valor, com ".0" quando inteiro.</summary>
        public static string Repr(double x)
        {
            if (double.IsNaN(x)) return "nan";
            if (double.IsInfinity(x)) return x > 0 ? "inf" : "-inf";
            string s = x.ToString("R", Inv);
            if (s.Contains("E"))
            {
                // O Python escreve o expoente com sinal e ao menos dois digitos: 1e-05, 1e+16.
                int e = s.IndexOf('E');
                string m = s.Substring(0, e), ex = s.Substring(e + 1);
                int v = int.Parse(ex, Inv);
                return m + "e" + (v < 0 ? "-" : "+") + Math.Abs(v).ToString("00", Inv);
            }
            return s.IndexOf('.') < 0 ? s + ".0" : s;
        }

        /// <summary>round(x, nd) com empate para o par.</summary>
        public static double Round(double x, int nd)
        {
            if (double.IsNaN(x) || double.IsInfinity(x)) return x;
            return Math.Round(x, Math.Max(0, Math.Min(15, nd)), MidpointRounding.ToEven);
        }

        /// <summary>round(x) como inteiro, empate para o par.</summary>
        public static int RoundInt(double x) { return (int)Math.Round(x, MidpointRounding.ToEven); }

        /// <summary>f"{x:.{nd}f}".</summary>
        public static string F(double x, int nd) { return x.ToString("F" + nd.ToString(Inv), Inv); }

        /// <summary>a // b: piso da divisao.</summary>
        public static double FloorDiv(double a, double b) { return Math.Floor(a / b); }

        /// <summary>a % b com o sinal do divisor.</summary>
        public static double Mod(double a, double b)
        {
            double r = a % b;
            return r != 0 && (r < 0) != (b < 0) ? r + b : r;
        }

        public static double Hypot(double dx, double dy) { return Math.Sqrt(dx * dx + dy * dy); }
    }
}
