using System.Collections.Generic;
using System.Globalization;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    // a chave de cada vaga (cotas, sinalizadores, leitura pendente) era o texto de
    // tudo o que conta; agora o texto e somado num hash FNV de 64 bits, sem ser
    // montado, e vira um texto de 16 digitos.
    public static class ChaveFnv
    {
        const ulong BASE = 14695981039346656037UL;
        const ulong PRIMO = 1099511628211UL;
        const int SEPARAR_GRUPOS = 31;

        // soma um texto como se fosse uno so (letra a letra, nos dois bytes de cada
        // char); montar o texto antes, com + entre campos, enche o coletor.
        public static ulong Somar(ulong h, string s)
        {
            // A null text hashes as "\x1", which differs from "" by that extra char.
            if (s == null) s = "\x1";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Both bytes of each UTF-16 char are mixed in, low byte first, so chars above 255
                // are not folded together.
                h = (h ^ (byte)(c & 255)) * PRIMO;
                h = (h ^ (byte)(c >> 8)) * PRIMO;
            }
            // The group separator keeps field boundaries: ("ab","c") and ("a","bc") end with
            // different hashes.
            return (h ^ SEPARAR_GRUPOS) * PRIMO;
        }

        public static string De(IEnumerable<string> partes)
        {
            ulong h = BASE; int n = 0;
            foreach (var s in partes) { h = Somar(h, s); n++; }
            // The part count goes in front, e.g. "3:" + 16 hex digits, so lists that collide but
            // differ in length still differ.
            return n.ToString(CultureInfo.InvariantCulture) + ":" + h.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Round-trip format with invariant culture keeps the same double as the same text on any
        /// machine.
        /// </summary>
        public static string N(double x) { return x.ToString("R", CultureInfo.InvariantCulture); }

        // uma lista de ids por conjunto, somados na ordem em que chegam, sem
        // escrever o texto; o resultado leva a contagem de cada lista e o hash.
        public static string Assinatura(IEnumerable<(string nome, IEnumerable<long> ids)> listas)
        {
            var cabecas = new List<string>();
            ulong h = BASE;
            foreach (var (nome, ids) in listas)
            {
                int n = 0;
                h = Somar(h, nome);
                foreach (var i in ids)
                {
                    h = Somar(h, i.ToString(CultureInfo.InvariantCulture));
                    n++;
                }
                cabecas.Add(nome + "=" + n.ToString(CultureInfo.InvariantCulture));
            }
            // The output looks like "paredes=2,portas=0|" + 16 hex digits. The ids are hashed in
            // the order given, so reordering them changes the key.
            return string.Join(",", cabecas) + "|" + h.ToString("x16", CultureInfo.InvariantCulture);
        }
    }
}
