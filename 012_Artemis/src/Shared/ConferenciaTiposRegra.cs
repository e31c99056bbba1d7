/*
 * Checks the family types that the configuration requests against the types each family in the
 * project already has. It groups the missing types by family, plans which parameter values can be
 * copied to create a type, and builds the Portuguese warnings and the one-line log summary.
 * Conferir walks the requests, calls the caller's lookup once per family, and can fill a
 * ResultadoConferenciaTipos that LinhaDiario later turns into text. PlanejarDuplicacao sorts each
 * source parameter by the storage kind that a caller function reports for the project. Type names
 * match through TemTipo, and _AddSemRepetir keeps the lists free of repeats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Artemis.Shared
{
    /// <summary>
    /// One requested type. The constructor trims the family and type names, turns a null key into
    /// an empty string and does not trim it. The parameterless constructor leaves every field
    /// empty.
    /// </summary>
    public sealed class TipoPedido
    {
        public string Familia = "";
        public string Tipo = "";
        public string Chave = "";

        public TipoPedido() { }

        public TipoPedido(string familia, string tipo, string chave)
        {
            Familia = (familia ?? "").Trim();
            Tipo = (tipo ?? "").Trim();
            Chave = chave ?? "";
        }
    }

    /// <summary>
    /// Every missing type of one family, gathered by Conferir. Tipos and Chaves never hold two
    /// entries that are equal ignoring case.
    /// </summary>
    public sealed class FaltaDeTipos
    {
        public bool DeFabrica;
        public string Familia = "";
        public List<string> Tipos = new List<string>();
        public List<string> Chaves = new List<string>();
    }

    /// <summary>
    /// Summary of one check. LinhaDiario looks at Desligada first, then NaoRodou, and only formats
    /// the counters when neither applies.
    /// </summary>
    public sealed class ResultadoConferenciaTipos
    {
        public bool Desligada;
        /// <summary>
        /// A non-null value means the check did not run and holds the reason; null means it ran.
        /// </summary>
        public string NaoRodou;
        public int Pedidos;
        public int FamiliasConferidas;
        public int FamiliasAusentes;
        public int TiposParaCriar;
        public int TiposCriados;
        public long Ms;
        public List<FaltaDeTipos> Faltas = new List<FaltaDeTipos>();
        public List<string> Completadas = new List<string>();
        /// <summary>
        /// Keyed by family name ignoring case, so "Tag" and "TAG" share one entry.
        /// </summary>
        public Dictionary<string, List<string>> AindaFaltam =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public List<string> Avisos = new List<string>();
        public List<string> Detalhes = new List<string>();
    }

    /// <summary>
    /// One parameter value of a source type. Armazenamento holds one of the four constants below,
    /// and that constant decides which value field is meaningful.
    /// </summary>
    public sealed class ValorDeTipo
    {
        public const int INTEIRO = 1;
        public const int REAL = 2;
        public const int TEXTO = 3;
        public const int ID = 4;

        public int Armazenamento;
        public int Inteiro;
        public double Real;
        public string Texto;
        /// <summary>
        /// Only Id values with this flag set are copied by PlanejarDuplicacao.
        /// </summary>
        public bool IdNenhum;
        public string Parametro = "";
    }

    public sealed class PlanoDuplicacao
    {
        public string Tipo = "";
        public List<ValorDeTipo> Gravar = new List<ValorDeTipo>();
        public List<string> Faltando = new List<string>();
        public List<string> ForaSemImpedir = new List<string>();

        /// <summary>
        /// ForaSemImpedir never blocks creation; only entries in Faltando do.
        /// </summary>
        public bool PodeCriar
        {
            get { return Faltando.Count == 0; }
        }
    }

    /// <summary>
    /// Conferencia dos tipos de familia pedidos pela configuracao contra os tipos existentes no projeto.
    /// </summary>
    public static class ConferenciaTiposRegra
    {
        public const string CHAVE_CFG = "conferir_tipos_familia";
        public const string NOME_TRANSACAO = "RaltaTix — Completar tipos da família de tag";

        /// <summary>
        /// noProjeto returns the storage kind of the parameter in the project. Zero, a thrown
        /// exception or a null function all count as missing, and -1 counts as read-only. Any other
        /// value is compared with the source's constant. Example: the source is REAL and the
        /// project reports TEXTO, so the parameter goes to Faltando as "(outro tipo de dado)" and
        /// PodeCriar becomes false.
        /// </summary>
        public static PlanoDuplicacao PlanejarDuplicacao(
            string tipo, IList<ValorDeTipo> daFabrica, Func<string, int> noProjeto)
        {
            PlanoDuplicacao plano = new PlanoDuplicacao { Tipo = tipo ?? "" };
            // A null source list yields an empty plan whose PodeCriar is true.
            if (daFabrica == null) return plano;

            foreach (ValorDeTipo v in daFabrica)
            {
                if (v == null || string.IsNullOrEmpty(v.Parametro)) continue;

                int armazenamento;
                try { armazenamento = noProjeto != null ? noProjeto(v.Parametro) : 0; }
                catch { armazenamento = 0; }

                // Missing parameters are recorded by bare name; the suffixed variants below are
                // separate entries.
                if (armazenamento == 0)
                {
                    _AddSemRepetir(plano.Faltando, v.Parametro, StringComparison.Ordinal);
                    continue;
                }
                if (armazenamento == -1)
                {
                    _AddSemRepetir(plano.ForaSemImpedir, v.Parametro + " (somente leitura)",
                        StringComparison.Ordinal);
                    continue;
                }

                // Parametro por Id: o Id da origem nao vale no projeto, so se copia "nenhum".
                if (v.Armazenamento == ValorDeTipo.ID)
                {
                    // The Id check runs before the type comparison, so an Id parameter never
                    // blocks creation. It is written only when the project also stores an Id and
                    // the value is "none"; otherwise it is only listed in ForaSemImpedir.
                    if (armazenamento == ValorDeTipo.ID && v.IdNenhum)
                        plano.Gravar.Add(v);
                    else
                        _AddSemRepetir(plano.ForaSemImpedir,
                            v.Parametro + " (id)", StringComparison.Ordinal);
                    continue;
                }

                // Tipo de dado diferente no projeto: o parametro conta como faltando.
                if (armazenamento != v.Armazenamento)
                {
                    _AddSemRepetir(plano.Faltando,
                        v.Parametro + " (outro tipo de dado)", StringComparison.Ordinal);
                    continue;
                }
                plano.Gravar.Add(v);
            }
            return plano;
        }

        /// <summary>
        /// Uses the plural wording only for two or more parameters. A null or empty list reads as
        /// the singular with "?" as the name.
        /// </summary>
        public static string AvisoParametroFaltando(string familia, string tipo,
            IList<string> parametros)
        {
            string quem = parametros != null && parametros.Count > 1
                ? "os parâmetros " + _Lista(parametros)
                : "o parâmetro " + _Lista(parametros);
            return "A família \"" + (familia ?? "?") + "\" deste projeto não tem " + quem +
                " para criar o tipo \"" + (tipo ?? "?") + "\" que as Preferências pedem; " +
                "o plugin não a recarrega (as tags desse tipo não são lançadas).";
        }

        // Manda no "conferir_tipos_familia"
        public static bool Ligada(string valorCfg)
        {
            // A missing setting means the check is on. Only the listed words turn it off, after
            // trimming and lowercasing. For example, " FALSE " turns it off, while "no" leaves it
            // on.
            if (valorCfg == null) return true;
            string v = valorCfg.Trim().ToLowerInvariant();
            return !(v == "false" || v == "0" || v == "nao" || v == "não" || v == "off");
        }

        /// <summary>
        /// tiposNoDocumento returns a family's type names, or null when the family is not in the
        /// project. ehFabrica is asked only for families that have a missing type.
        /// </summary>
        public static List<FaltaDeTipos> Conferir(
            IList<TipoPedido> pedidos,
            Func<string, ICollection<string>> tiposNoDocumento,
            Func<string, bool> ehFabrica,
            ResultadoConferenciaTipos r = null)
        {
            List<FaltaDeTipos> faltas = new List<FaltaDeTipos>();
            // With no requests or no lookup, the result is empty and r is not touched.
            if (pedidos == null || tiposNoDocumento == null) return faltas;

            // familia (OrdinalIgnoreCase) -> faltas da familia, marcada se e' de fabrica.
            Dictionary<string, FaltaDeTipos> porFamilia =
                new Dictionary<string, FaltaDeTipos>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> conferidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> ausentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Cache por FAMILIA: varios pedidos repetem a mesma familia.
            Dictionary<string, ICollection<string>> tiposDaFamilia =
                new Dictionary<string, ICollection<string>>(StringComparer.OrdinalIgnoreCase);
            int pedidosValidos = 0;

            foreach (TipoPedido p in pedidos)
            {
                if (p == null) continue;
                string familia = (p.Familia ?? "").Trim();
                string tipo = (p.Tipo ?? "").Trim();
                // Requests with a blank family or type after trimming are skipped and not counted
                // in Pedidos.
                if (familia.Length == 0 || tipo.Length == 0) continue;
                pedidosValidos++;

                ICollection<string> tipos;
                // A null result, including one from a thrown exception, is cached too, so a family
                // is looked up at most once per call.
                if (!tiposDaFamilia.TryGetValue(familia, out tipos))
                {
                    try { tipos = tiposNoDocumento(familia); }
                    catch { tipos = null; }
                    tiposDaFamilia[familia] = tipos;
                }

                // An absent family is counted once in the set, however many requests name it, and
                // is not counted as checked.
                if (tipos == null)
                {
                    ausentes.Add(familia);
                    continue;
                }
                conferidas.Add(familia);
                if (TemTipo(tipos, tipo)) continue;

                FaltaDeTipos falta;
                // The first missing type of a family creates its entry and asks ehFabrica once.
                // faltas keeps the order in which families first show a missing type.
                if (!porFamilia.TryGetValue(familia, out falta))
                {
                    bool fabrica = false;
                    try { fabrica = ehFabrica != null && ehFabrica(familia); }
                    catch { fabrica = false; }
                    falta = new FaltaDeTipos { Familia = familia, DeFabrica = fabrica };
                    porFamilia[familia] = falta;
                    faltas.Add(falta);
                }
                // Example: the requests ("Tag", "A") and ("tag", "a") share one entry, with
                // Familia kept as "Tag" and Tipos holding only "A".
                _AddSemRepetir(falta.Tipos, tipo, StringComparison.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(p.Chave))
                    _AddSemRepetir(falta.Chaves, p.Chave, StringComparison.OrdinalIgnoreCase);
            }

            if (r != null)
            {
                r.Pedidos = pedidosValidos;
                r.FamiliasConferidas = conferidas.Count;
                r.FamiliasAusentes = ausentes.Count;
                // r.Faltas becomes the same list instance that is returned, not a copy.
                r.Faltas = faltas;
            }
            return faltas;
        }

        /// <summary>
        /// Both passes trim each entry and the target, so a match on either pass returns true. For
        /// example, " Tipo A" matches "tipo a" on the second pass. A null collection or an empty
        /// name gives false.
        /// </summary>
        public static bool TemTipo(ICollection<string> tipos, string tipo)
        {
            if (tipos == null || string.IsNullOrEmpty(tipo)) return false;
            string alvo = tipo.Trim();
            foreach (string t in tipos)
                if (string.Equals((t ?? "").Trim(), alvo, StringComparison.Ordinal)) return true;
            foreach (string t in tipos)
                if (string.Equals((t ?? "").Trim(), alvo, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// With a null type collection, every non-empty requested name counts as missing, with
        /// repeats ignoring case dropped.
        /// </summary>
        public static List<string> QueFaltam(ICollection<string> tipos, IList<string> pedidos)
        {
            List<string> falta = new List<string>();
            if (pedidos == null) return falta;
            foreach (string p in pedidos)
                if (!TemTipo(tipos, p)) _AddSemRepetir(falta, p, StringComparison.OrdinalIgnoreCase);
            return falta;
        }

        // ---- Mensagens ------------------------------------------------------------------------

        /// <summary>A propria familia do projeto nao tem o(s) tipo(s) pedido(s): aviso curto ao
        /// usuario.</summary>
        public static string AvisoPropria(string familia, IList<string> tipos)
        {
            return "A família \"" + (familia ?? "?") + "\" não tem " + _OsTipos(tipos) +
                " que as Preferências pedem.";
        }

        /// <summary>Familia de fabrica incompleta que a duplicacao nao conseguiu completar.</summary>
        public static string AvisoFabricaNaoCompletada(string familia, IList<string> tipos,
            string motivo)
        {
            return "A família \"" + (familia ?? "?") + "\" deste projeto é de uma versão antiga e " +
                "não tem " + _OsTipos(tipos) + " que as Preferências pedem; o plugin não conseguiu " +
                "atualizá-la" + (string.IsNullOrWhiteSpace(motivo)
                    ? "." : " (" + motivo.Trim() + ").");
        }

        /// <summary>
        /// Only n equal to 1 takes the singular, so zero reads "0 tubos". The place is optional and
        /// appears trimmed in parentheses.
        /// </summary>
        public static string AvisoTubosSemTag(int n, string familia, IList<string> tipos, string onde)
        {
            string quantos = (n == 1 ? "1 tubo" : n.ToString(CultureInfo.InvariantCulture) + " tubos");
            string faltam = tipos != null && tipos.Count > 1
                ? "os tipos " + _Lista(tipos) + " não existem" : "o tipo " + _Lista(tipos) + " não existe";
            return quantos + " sem tag" +
                (string.IsNullOrWhiteSpace(onde) ? "" : " (" + onde.Trim() + ")") +
                ": " + faltam + " neste projeto (família \"" + (familia ?? "?") + "\").";
        }

        /// <summary>
        /// The view count is written with the invariant culture, and only 1 takes the singular
        /// "vista".
        /// </summary>
        public static string AvisoSessaoSemTipo(string sessao, int vistas, string familia,
            IList<string> tipos)
        {
            string faltam = tipos != null && tipos.Count > 1
                ? "os tipos " + _Lista(tipos) + " não existem" : "o tipo " + _Lista(tipos) + " não existe";
            return "A tag \"" + (sessao ?? "?") + "\" não foi lançada em " +
                vistas.ToString(CultureInfo.InvariantCulture) + (vistas == 1 ? " vista" : " vistas") +
                ": " + faltam + " neste projeto (família \"" + (familia ?? "?") + "\").";
        }

        // Relatorio / diario -------------------------------------------------------------------

        public static string LinhaDiario(ResultadoConferenciaTipos r)
        {
            if (r == null) return "[TIPOS] sem conferencia";
            if (r.Desligada) return "[TIPOS] desligada (conferir_tipos_familia=false)";
            if (r.NaoRodou != null) return "[TIPOS] nao rodou: " + r.NaoRodou;

            StringBuilder sb = new StringBuilder();
            sb.Append("[TIPOS] ").Append(r.Ms.ToString(CultureInfo.InvariantCulture))
              .Append(" ms | ").Append(r.Pedidos)
              .Append(" tipo(s) pedido(s) pelo cfg em ").Append(r.FamiliasConferidas)
              .Append(" familia(s) do projeto (+").Append(r.FamiliasAusentes)
              .Append(" fora do projeto) | ");
            // Splits the families with a missing type into factory families and the project's own
            // families.
            int fab = 0, own = 0;
            foreach (FaltaDeTipos f in r.Faltas) { if (f.DeFabrica) fab++; else own++; }
            sb.Append(r.Faltas.Count).Append(" com tipo faltando (")
              .Append(fab).Append(" de fabrica, ").Append(own).Append(" propria(s))");
            // The duplication counters and the warning count appear only when some type was
            // planned for creation.
            if (r.TiposParaCriar > 0)
                sb.Append(" | criados por duplicacao: ").Append(r.TiposCriados)
                  .Append(" de ").Append(r.TiposParaCriar)
                  .Append(" | avisos: ").Append(r.Avisos.Count);
            sb.Append(" | completadas: ")
              .Append(r.Completadas.Count == 0 ? "0" : string.Join("; ", r.Completadas.ToArray()));
            // Lists each family still missing types in dictionary enumeration order, with its type
            // names separated by commas.
            if (r.AindaFaltam.Count > 0)
            {
                List<string> partes = new List<string>();
                foreach (KeyValuePair<string, List<string>> kv in r.AindaFaltam)
                {
                    partes.Add(kv.Key + ": " + string.Join(", ", kv.Value.ToArray()));
                }
                sb.Append(" | AINDA faltam: ").Append(string.Join("; ", partes.ToArray()));
            }
            if (r.Detalhes.Count > 0)
                sb.Append(" | ").Append(string.Join("; ", r.Detalhes.ToArray()));
            return sb.ToString();
        }

        /// <summary>
        /// Treats a null list and a single type alike, so the singular "o tipo" wording is used.
        /// </summary>
        private static string _OsTipos(IList<string> tipos)
        {
            if (tipos == null || tipos.Count <= 1) return "o tipo " + _Lista(tipos);
            return "os tipos " + _Lista(tipos);
        }
        /// <summary>
        /// Quotes each name and joins the last one with "e". Example: ["A","B","C"] gives "A", "B"
        /// e "C", each name quoted. A null or empty list gives a quoted "?".
        /// </summary>
        private static string _Lista(IList<string> tipos)
        {
            if (tipos == null || tipos.Count == 0) return "\"?\"";
            List<string> tpl = new List<string>();
            foreach (string t in tipos) tpl.Add("\"" + t + "\"");
            if (tpl.Count == 1) return tpl[0];
            return string.Join(", ", tpl.GetRange(0, tpl.Count - 1).ToArray()) +
                " e " + tpl[tpl.Count - 1];
        }
        /// <summary>
        /// A linear scan keeps the first spelling seen, and null or empty values are never added.
        /// </summary>
        private static void _AddSemRepetir(List<string> l, string v, StringComparison cmp)
        {
            if (string.IsNullOrEmpty(v)) return;
            foreach (string x in l) if (string.Equals(x, v, cmp)) return;
            l.Add(v);
        }
    }
}
