using System.Globalization;
using System.IO;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>Memora, por documento, quais nomes o arquivo de modelos (conteiner) ja mostrou nao ter.</summary>
    public sealed class MemoModelosVista
    {
        /// <summary>
        /// Keys are document identities compared ordinally. Entries stay until Invalidar is called.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Entrada> _porDoc =
            new System.Collections.Generic.Dictionary<string, Entrada>(System.StringComparer.Ordinal);
        private readonly object _trava = new object();

        /// <summary>Assinatura do conteiner (caminho + tamanho + UTC da ultima gravacao): mudou o arquivo, o memo recomeca.
        /// null se o caminho for vazio, o arquivo nao existir ou nao puder ser lido.</summary>
        public static string AssinaturaConteiner(string caminho)
        {
            if (string.IsNullOrEmpty(caminho)) return null;
            try
            {
                var fi = new FileInfo(caminho);
                if (!fi.Exists) return null;
                // Any change in length or in UTC write time changes the signature, so every memo
                // entry for the old file no longer matches.
                return caminho + "|" + fi.Length.ToString(CultureInfo.InvariantCulture) + "|" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        /// <summary>Devolve os nomes a pedir ao conteiner; em <paramref name="semReabrir"/> ficam os que este documento ja ouviu
        /// nao existirem no mesmo conteiner e que tambem nao estao no projeto.</summary>
        public System.Collections.Generic.List<string> NomesAPedir(string doc, string conteiner,
            System.Collections.Generic.IEnumerable<string> nomes,
            System.Collections.Generic.ICollection<string> existentesNoProjeto,
            out System.Collections.Generic.List<string> semReabrir)
        {
            semReabrir = new System.Collections.Generic.List<string>();
            var pedir = new System.Collections.Generic.List<string>();
            lock (_trava)
            {
                Entrada e = null;
                // With a null document or container, or an entry from a different container,
                // nothing is held back and every name is requested.
                if (doc != null && conteiner != null && _porDoc.TryGetValue(doc, out e) &&
                    !string.Equals(e.Conteiner, conteiner, System.StringComparison.Ordinal))
                    e = null;
                foreach (var nome in nomes ?? System.Linq.Enumerable.Empty<string>())
                {
                    if (string.IsNullOrWhiteSpace(nome)) continue;
                    bool existeNoProjeto = existentesNoProjeto != null && existentesNoProjeto.Contains(nome);
                    // A name already in the project is always requested, even if it is remembered
                    // as absent.
                    if (e != null && !existeNoProjeto && e.Ausentes.Contains(nome)) { semReabrir.Add(nome); continue; }
                    pedir.Add(nome);
                }
            }
            return pedir;
        }

        /// <summary>Lembra, para o documento, os <paramref name="ausentesNaOrigem"/> que este conteiner nao tem;
        /// se o conteiner mudou, a entrada recomeca.</summary>
        public void Registrar(string doc, string conteiner, System.Collections.Generic.IEnumerable<string> ausentesNaOrigem)
        {
            if (doc == null || conteiner == null || ausentesNaOrigem == null) return;
            lock (_trava)
            {
                // When the container changes, the old entry is replaced rather than merged, so
                // absences from the earlier file are dropped.
                if (!_porDoc.TryGetValue(doc, out var e) || !string.Equals(e.Conteiner, conteiner, System.StringComparison.Ordinal))
                {
                    e = new Entrada { Conteiner = conteiner };
                    _porDoc[doc] = e;
                }
                foreach (var nome in ausentesNaOrigem)
                    if (!string.IsNullOrWhiteSpace(nome)) e.Ausentes.Add(nome.Trim());
            }
        }

        /// <summary>Esquece tudo que o documento ouviu.</summary>
        public void Invalidar(string doc)
        {
            if (doc == null) return;
            lock (_trava) { _porDoc.Remove(doc); }
        }

        /// <summary>Quantos nomes ausentes estao lembrados para o documento.</summary>
        public int AusentesLembrados(string doc)
        {
            if (doc == null) return 0;
            lock (_trava) { return _porDoc.TryGetValue(doc, out var e) ? e.Ausentes.Count : 0; }
        }

        private sealed class Entrada
        {
            public string Conteiner;
            public readonly System.Collections.Generic.HashSet<string> Ausentes =
                new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        }
    }
}
