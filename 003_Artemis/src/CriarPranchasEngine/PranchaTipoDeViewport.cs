using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CriarPranchasEngine
{
    // O tipo de viewport na folha: a família do título e se o título
    // aparece (Não / Sim / Quando há várias), escolhido entre os que já
    // existem ou criado quando a combinação falta.
    public sealed class TipoDeViewport
    {
        public const int MOSTRAR_NAO = 0;
        public const int MOSTRAR_SIM = 1;
        public const int MOSTRAR_QUANDO_VARIAS = 2;

        public long Id = -1;
        public string Nome = "";
        public long FamiliaTituloId = -1;
        public string FamiliaTituloNome = "";
        /// <summary>
        /// Defaults to showing the title. The numeric values follow Revit's "show title" parameter.
        /// </summary>
        public int MostrarTitulo = MOSTRAR_SIM; // o jeito do Revit
    }

    public sealed class FamiliaDeTitulo
    {
        public long Id = -1;
        public string Nome = "";
    }

    // Para criar o que falta: o tipo de base, a família e o título dizem
    // pra onde o título deve apontar.
    public sealed class NovoTipoDeViewport
    {
        public long BaseId = -1;          // o tipo de base
        public long FamiliaTituloId = -1; // o tipo de título escolhido
        public string FamiliaTituloNome = "";
        public int MostrarTitulo = TipoDeViewport.MOSTRAR_SIM;
        public string Nome = ""; // o nome que o tipo vai ganhar no arquivo
    }

    public static class CombinacaoDeViewport
    {
        public static string NomeDoMostrar(int v)
        {
            // Any value that is not recognised is shown as "Sim", which matches the default of
            // MostrarTitulo.
            switch (v)
            {
                case TipoDeViewport.MOSTRAR_QUANDO_VARIAS: return "Quando há várias";
                case TipoDeViewport.MOSTRAR_NAO: return "Não";
                default: return "Sim";
            }
        }

        // O tipo com a família e o jeito de mostrar pedidos. Desempate: o
        // que a prancha já tem; depois, o primeiro.
        public static TipoDeViewport Achar(
            IEnumerable<TipoDeViewport> tipos,
            long atualId, long familiaId, int mostrar)
        {
            // Null tipos are treated as empty, and with no match the result is null. The id the
            // sheet already uses wins the tie.
            var cs = (tipos ?? new TipoDeViewport[0])
                .Where(t => t.FamiliaTituloId == familiaId
                    && t.MostrarTitulo == mostrar)
                .ToList();
            return cs.FirstOrDefault(t => t.Id == atualId)
                ?? cs.FirstOrDefault();
        }

        // O nome de fábrica pro tipo criado: a base e o título. Se já
        // existe, ganha sufixo.
        public static string NomeNovo(
            IEnumerable<TipoDeViewport> tipos,
            string baseNome, string familiaNome, int mostrar)
        {
            string titulo = familiaNome ?? "";
            // Only the part after " : " is kept. For "Família : Título" that gives "Título". When
            // the separator is at position 0, nothing is cut.
            int c = titulo.IndexOf(" : ", StringComparison.Ordinal);
            if (c > 0) titulo = titulo.Substring(c + 3);
            string nome = (baseNome ?? "Viewport")
                + (titulo.Length > 0 ? " - " + titulo : "");
            if (mostrar == TipoDeViewport.MOSTRAR_NAO)
                nome += " (sem título)";
            else if (mostrar == TipoDeViewport.MOSTRAR_QUANDO_VARIAS)
                nome += " (título se houver várias)";
            var nomes = new HashSet<string>(
                (tipos ?? new TipoDeViewport[0]).Select(t => t.Nome ?? ""),
                StringComparer.OrdinalIgnoreCase);
            string baseFinal = nome;
            // Names are compared case-insensitively, and suffixes are tried from " 2" up to "
            // 499". If all of those are taken, the last attempt is returned even though it still
            // clashes.
            for (int i = 2; nomes.Contains(nome) && i < 500; i++)
                nome = baseFinal + " " + i.ToString(CultureInfo.InvariantCulture);
            return nome;
        }
    }
}
