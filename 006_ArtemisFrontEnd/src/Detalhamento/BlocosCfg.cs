/*
 * Maps the block-layout keys of a key=value cfg to one on/off flag per view, and back again.
 * EstadoDe reads the raw mode, views and families values into a bool array that is indexed like
 * VISTAS. ValoresParaGravar or Coletar turn an edited array into key values, where null means
 * delete. AplicarChaves then merges those values into the cfg lines. Unknown view names found in
 * the raw views value are written back through Extras, so a save keeps them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.FrontEnd.Detalhamento
{
    // Domínio do "Bloco" no cfg: leitura e gravação das chaves de disposição dos blocos.
    //
    // CONTRATO:
    //   • LIGA com modo=primeiro + vistas marcadas, e com familias válidas se presente
    //     (vazio = "sem constraint de família");
    //   • DESLIGA com modo=desligado ou modo ausente.
    internal static class BlocosCfg
    {
        internal const string CHAVE_MODO = "disposicao_blocos_modo";
        internal const string CHAVE_VISTAS = "disposicao_blocos_vistas";
        internal const string CHAVE_FAMILIAS = "disposicao_blocos_familias";
        internal const string MODO_PRIMEIRO = "primeiro";
        internal const string MODO_DESLIGADO = "desligado";

        /// <summary>
        /// The order here fixes each flag's index in every state array and the order in which views
        /// are written back. Planta is the only view left out of the defaults.
        /// </summary>
        internal static readonly string[] VISTAS = { "3d", "corte", "elevacao", "planta" };
        private static readonly string[] VISTAS_PADRAO = { "3d", "corte", "elevacao" };
        private static readonly string[] FAMILIAS_CONHECIDAS = {
            "coluna", "cascata", "escalonado", "linha", "split", "lateral"
        };

        // Chaves geridas pelo editor (modo e vistas).
        internal static bool EhChave(string chave)
        {
            if (string.IsNullOrEmpty(chave))
            {
                return false;
            }
            // The key is trimmed and compared without case. The families key does not count as
            // editor-managed.
            string k = chave.Trim();
            return string.Equals(k, CHAVE_MODO, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k, CHAVE_VISTAS, StringComparison.OrdinalIgnoreCase);
        }

        // Estado = um booleano por VISTA. FÁBRICA = tudo DESLIGADO.
        internal static bool[] EstadoDeFabrica()
        {
            return new bool[VISTAS.Length];
        }

        internal static bool EhFabrica(bool[] estado)
        {
            bool[] f = EstadoDeFabrica();
            // Returns false for null or for an array whose length differs from VISTAS. Such arrays
            // never reach the key-removal branch in ValoresParaGravar.
            if (estado == null || estado.Length != f.Length)
            {
                return false;
            }
            for (int i = 0; i < f.Length; i++)
            {
                if (estado[i] != f[i])
                {
                    return false;
                }
            }
            return true;
        }

        internal static string Assinatura(bool[] estado)
        {
            if (estado == null)
            {
                return "";
            }
            // Writes one character per flag, e.g. {true,false,true,false} gives "1010".
            return string.Concat(estado.Select(b => b ? "1" : "0").ToArray());
        }

        // Cada vista fica ligada se modo=primeiro, familias válidas e a vista consta da
        // lista do cfg (lista ausente = vistas padrão).
        internal static bool[] EstadoDe(string modoRaw, string vistasRaw, string familiasRaw)
        {
            // Mode and families gate every view at once. For example, modo " Primeiro ", an empty
            // vistas and familias "coluna" give {true,true,true,false}, because a missing views
            // list falls back to VISTAS_PADRAO.
            bool ligado = ModoLigado(modoRaw) && FamiliasValidas(familiasRaw);
            HashSet<string> marcadas = VistasDoCfg(vistasRaw);
            bool[] e = new bool[VISTAS.Length];
            for (int i = 0; i < VISTAS.Length; i++)
            {
                e[i] = ligado && marcadas.Contains(VISTAS[i]);
            }
            return e;
        }

        private static bool ModoLigado(string raw)
        {
            // A blank mode counts as desligado. Any other value is trimmed and lowercased, and
            // only primeiro turns the views on.
            return string.Equals(
                    string.IsNullOrWhiteSpace(raw) ? MODO_DESLIGADO : raw.Trim().ToLowerInvariant(),
                    MODO_PRIMEIRO, StringComparison.Ordinal);
        }

        // Famílias fora do conjunto mapeado: inválido ⇒ desligado; vazio = sem restrição.
        private static bool FamiliasValidas(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return true;
            }
            // Accepts the list when at least one entry matches a known family after lowercasing.
            // For example, "Coluna,xyz" passes, while "xyz" alone fails.
            return Lista(raw).Select(s => s.ToLowerInvariant())
                .Any(s => Array.Exists(FAMILIAS_CONHECIDAS, k => k == s));
        }

        private static HashSet<string> VistasDoCfg(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new HashSet<string>(VISTAS_PADRAO, StringComparer.OrdinalIgnoreCase);
            }
            return new HashSet<string>(Lista(raw).Select(NormVista), StringComparer.OrdinalIgnoreCase);
        }

        private static IEnumerable<string> Lista(string s)
        {
            // Commas, semicolons, spaces and pipes all separate entries. For example, "3d; corte
            // |planta" yields 3d, corte and planta, and null yields nothing.
            return (s ?? "").Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0);
        }

        private static string NormVista(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            // Ausente do mapa ⇒ não tratada ⇒ Extras a PRESERVA ao regravar.
            if (s == "elevação" || s == "elevacoes" || s == "elevações")
            {
                return "elevacao";
            }
            if (s == "cortes") return "corte";
            if (s == "plantas") return "planta";
            if (s == "3") return "3d";
            return s;
        }

        private static List<string> Extras(string vistasRaw)
        {
            if (string.IsNullOrWhiteSpace(vistasRaw))
            {
                return new List<string>();
            }
            // Keeps the normalised names that are not in VISTAS, once each regardless of case. For
            // example, "cortes,fachada,Fachada" gives only fachada.
            return Lista(vistasRaw).Select(NormVista)
                .Where(v => v.Length > 0 && !Array.Exists(VISTAS, k => k.Equals(v, StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string ListaDeVistas(bool[] estado, string vistasRawAtual)
        {
            List<string> partes = new List<string>();
            // estado must hold at least VISTAS.Length flags. Known views come first in VISTAS
            // order, then the extras, e.g. {false,true,false,true} with raw "x" gives
            // "corte,planta,x".
            for (int i = 0; i < VISTAS.Length; i++)
            {
                if (estado[i])
                {
                    partes.Add(VISTAS[i]);
                }
            }
            partes.AddRange(Extras(vistasRawAtual)); // extras desconhecidos SOBREVIVEM
            return string.Join(",", partes.ToArray());
        }

        // Gravação SELETIVA: fábrica sem extras = remove modo e vistas; nenhum ligado =
        // modo=desligado; algum ligado = modo=primeiro + vistas=<marcadas+extras>.
        // Famílias inválidas com algum eixo ligado são removidas. null = remover do cfg.
        internal static Dictionary<string, string> ValoresParaGravar(
            bool[] estado, string vistasRawAtual, string familiasRawAtual)
        {
            Dictionary<string, string> valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool algumLigado = estado.Any(b => b);
            // estado must not be null. Both keys are removed only for the factory state with no
            // extras. When extras exist but no view is on, the mode is set to desligado and the
            // vistas key is still removed.
            if (EhFabrica(estado) && Extras(vistasRawAtual).Count == 0)
            {
                valores[CHAVE_MODO] = null;
                valores[CHAVE_VISTAS] = null;
            }
            else if (!algumLigado)
            {
                valores[CHAVE_MODO] = MODO_DESLIGADO;
                valores[CHAVE_VISTAS] = null;
            }
            else
            {
                valores[CHAVE_MODO] = MODO_PRIMEIRO;
                valores[CHAVE_VISTAS] = ListaDeVistas(estado, vistasRawAtual);
            }
            // Families are touched only when some view is on. Otherwise no families entry is
            // returned, so AplicarChaves leaves that line as it is.
            if (algumLigado && !FamiliasValidas(familiasRawAtual))
            {
                valores[CHAVE_FAMILIAS] = null;
            }
            return valores;
        }

        // Escolha do USUÁRIO por cima do dicionário de destino.
        internal static void Coletar(IDictionary<string, string> destino, bool[] estado, string vistasRawAtual)
        {
            bool algumLigado = estado.Any(b => b);
            // The mode is always written. When every view is off, an existing vistas entry in
            // destino is left unchanged.
            destino[CHAVE_MODO] = algumLigado ? MODO_PRIMEIRO : MODO_DESLIGADO;
            if (algumLigado)
            {
                destino[CHAVE_VISTAS] = ListaDeVistas(estado, vistasRawAtual);
            }
        }

        // PRESERVA as demais linhas; substitui no lugar cada chave tratada (null remove)
        // e ANEXA ao fim, sob o cabeçalho, as que ainda não existiam.
        internal static List<string> AplicarChaves(
            IEnumerable<string> linhas, IDictionary<string, string> valores, string cabecalho)
        {
            HashSet<string> tratadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> saida = new List<string>();
            foreach (string l in linhas ?? Array.Empty<string>())
            {
                string trim = (l ?? "").Trim();
                int eq = trim.IndexOf('=');
                // A key is the trimmed text before the first '='. This applies only when '=' is
                // not the first character and the line is not a # comment; any other line is
                // copied verbatim.
                string key = eq > 0 && !trim.StartsWith("#") ? trim.Substring(0, eq).Trim() : null;
                if (key != null && valores.TryGetValue(key, out string valor))
                {
                    // Add runs before the null test, so a key is marked as handled even when its
                    // line is removed, and it is not appended later. Later lines for the same key
                    // are dropped. The rewritten line keeps the file's spelling of the key but
                    // loses its original spacing.
                    if (tratadas.Add(key) && valor != null)
                    {
                        saida.Add(key + "=" + valor);
                    }
                    // valor null ⇒ linha REMOVIDA
                }
                else
                {
                    saida.Add(l);
                }
            }
            // Only non-null values for keys missing from the lines are appended. A null for a
            // missing key adds nothing.
            List<KeyValuePair<string, string>> novas = valores
                .Where(kv => kv.Value != null && !tratadas.Contains(kv.Key)).ToList();
            if (novas.Count > 0)
            {
                // A blank separator goes first unless the output is empty or already ends blank.
                // The header follows if there is one, then the new keys in the dictionary's
                // enumeration order.
                if (saida.Count > 0 && saida[saida.Count - 1].Trim().Length > 0)
                {
                    saida.Add("");
                }
                if (!string.IsNullOrEmpty(cabecalho))
                {
                    saida.Add(cabecalho);
                }
                foreach (KeyValuePair<string, string> kv in novas)
                {
                    saida.Add(kv.Key + "=" + kv.Value);
                }
            }
            return saida;
        }
    }
}
