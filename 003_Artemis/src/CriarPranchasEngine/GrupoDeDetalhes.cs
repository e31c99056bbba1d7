/*
 * Keeps groups of detail views that are tied together by sheet links and saves them to a per-plan
 * text file. ComCorrente builds a group's links by keeping the creator's internal links and
 * chaining any unlinked member below the previous one. TrocarId rewrites a member id in both the
 * member list and the links. ArmazemDeGrupos writes pipe-separated V, G, M and E lines with
 * URI-escaped fields, reads them back, and saves through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>Um membro do grupo; o nome é só informativo no arquivo.</summary>
    public sealed class MembroDeGrupo
    {
        /// <summary>
        /// This view id is turned into a "v:" key through Chave.
        /// </summary>
        public long Id;
        public string Nome = "";
    }

    /// <summary>
    /// Um grupo de detalhes: várias vistas ligadas entre si por associações.
    /// </summary>
    public sealed class GrupoDeDetalhes
    {
        /// <summary>
        /// Each new instance gets a random 32-hex-digit id; Interpretar overwrites it with the
        /// stored one.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Nome = "";
        public List<MembroDeGrupo> Membros = new List<MembroDeGrupo>();
        public List<EloDeFolha> Elos = new List<EloDeFolha>();
        /// <summary>
        /// The gap in millimetres between chained members; EloDaCorrente uses it as a negative Y
        /// spacing, which places each member below its target.
        /// </summary>
        public const double ESPACO_MM = 5;

        /// <summary>
        /// This matches the "v:" viewport keys GravadorDeElos builds, so group links address the
        /// same boxes.
        /// </summary>
        public static string Chave(long id) =>
            "v:" + id.ToString(CultureInfo.InvariantCulture);

        /// <summary>O elo único de uma corrente: este membro sob o anterior.</summary>
        public static EloDeFolha EloDaCorrente(long filho, long alvo) => new EloDeFolha
        {
            Filho = Chave(filho), PontoFilho = 0,
            Eixos = "XY", AlvoTipo = "v",
            AlvoId = alvo.ToString(CultureInfo.InvariantCulture),
            PontoAlvo = 6, EspacoX = 0, EspacoY = -ESPACO_MM,
        };

        /// <summary>
        /// Elos de um grupo recém-criado: a corrente embaixo dele, com os
        /// ajustes que o criador já tinha (9.3).
        /// </summary>
        public static List<EloDeFolha> ComCorrente(IList<long> ordem, IEnumerable<EloDeFolha> elos)
        {
            // Only links whose child and target are both members survive, and they are copied so
            // the caller's links are left unchanged.
            HashSet<string> dentro = new HashSet<string>(ordem.Select(Chave), StringComparer.Ordinal);
            List<EloDeFolha> keep = (elos ?? new EloDeFolha[0])
                .Where(e => dentro.Contains(e.Filho) && dentro.Contains(e.Alvo))
                .Select(e => e.Copia()).ToList();
            // The loop starts at 1 because the first member has nothing above it. With order
            // [10,20,30] and an existing link whose child is v:30, only v:20 gets a chain link
            // under v:10. A chain link is also dropped if MotorDeElos says it would close a cycle.
            for (int i = 1; i < (ordem?.Count ?? 0); i++)
            {
                string filho = Chave(ordem[i]);
                if (keep.Any(e => e.Filho == filho))
                    continue;
                EloDeFolha c = EloDaCorrente(ordem[i], ordem[i - 1]);
                if (!MotorDeElos.CriariaCiclo(keep, c.Filho, c.Alvo, c.Eixos))
                    keep.Add(c);
            }
            return keep;
        }

        /// <summary>Troca o id de um membro no grupo e nas associações.</summary>
        public void TrocarId(long antigo, long novo)
        {
            // Child keys carry the "v:" prefix, while AlvoId holds the bare number, so both forms
            // are needed.
            string sa = Chave(antigo), sn = Chave(novo);
            string ia = antigo.ToString(CultureInfo.InvariantCulture);
            string in2 = novo.ToString(CultureInfo.InvariantCulture);
            foreach (MembroDeGrupo m in Membros)
                if (m.Id == antigo)
                    m.Id = novo;
            foreach (EloDeFolha e in Elos)
            {
                if (e.Filho == sa)
                    e.Filho = sn;
                // Only view-type targets are renamed; other target kinds keep their ids.
                if (e.AlvoTipo == "v" && e.AlvoId == ia)
                    e.AlvoId = in2;
            }
        }
    }

    /// <summary>Arquivo <c>&lt;plano id&gt;.grupos</c>, junto do rascunho.</summary>
    public static class ArmazemDeGrupos
    {
        public const string EXTENSAO = ".grupos";

        /// <summary>
        /// A null or empty plan id is stored under the name "sem-id".
        /// </summary>
        public static string Arquivo(string planoId) =>
            Path.Combine(RascunhoDoPlano.Pasta,
                (string.IsNullOrEmpty(planoId) ? "sem-id" : planoId) + EXTENSAO);

        /// <summary>
        /// Escaping keeps '|' and newlines out of field text, since both act as separators.
        /// </summary>
        private static string E(string s) => Uri.EscapeDataString(s ?? "");
        private static string U(string s)
        {
            // A malformed escape returns the raw text instead of failing the whole read.
            try { return Uri.UnescapeDataString(s ?? ""); }
            catch { return s ?? ""; }
        }

        public static string Serializar(IEnumerable<GrupoDeDetalhes> grupos)
        {
            StringBuilder sb = new StringBuilder();
            // The version line has only two fields, so Interpretar skips it.
            sb.Append("V|1\n");
            foreach (GrupoDeDetalhes g in grupos ?? new GrupoDeDetalhes[0])
            {
                sb.Append("G|").Append(E(g.Id)).Append('|').Append(E(g.Nome)).Append('\n');
                foreach (MembroDeGrupo m in g.Membros)
                    sb.Append("M|").Append(E(g.Id)).Append('|')
                        .Append(m.Id.ToString(CultureInfo.InvariantCulture))
                        .Append('|').Append(E(m.Nome)).Append('\n');
                // The serialized link list is escaped again so it fits in one field.
                if (g.Elos.Count > 0)
                    sb.Append("E|").Append(E(g.Id)).Append('|')
                        .Append(E(EloDeFolha.SerializarLista(g.Elos))).Append('\n');
            }
            return sb.ToString();
        }

        public static List<GrupoDeDetalhes> Interpretar(string texto)
        {
            List<GrupoDeDetalhes> grupos = new List<GrupoDeDetalhes>();
            foreach (string raw in (texto ?? "").Split('\n'))
            {
                // Trimming '\r' lets files with CRLF line endings parse.
                string[] b = raw.TrimEnd('\r').Split('|');
                if (b.Length < 3)
                    continue;
                // M and E lines attach to the first group with a matching id. Lines that come
                // before their G line, or that name an unknown id, are dropped.
                if (b[0] == "G")
                {
                    grupos.Add(new GrupoDeDetalhes { Id = U(b[1]), Nome = U(b[2]) });
                    continue;
                }
                GrupoDeDetalhes g = grupos.FirstOrDefault(x => x.Id == U(b[1]));
                if (g == null)
                    continue;
                // Lines with an unparsable member id are ignored.
                if (b[0] == "M" && b.Length >= 4 && long.TryParse(b[2],
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
                    g.Membros.Add(new MembroDeGrupo { Id = id, Nome = U(b[3]) });
                else if (b[0] == "E")
                    g.Elos = EloDeFolha.LerLista(U(b[2]));
            }
            return grupos;
        }

        public static List<GrupoDeDetalhes> Ler(string planoId)
        {
            try
            {
                string f = Arquivo(planoId);
                // A missing file, or any read or parse error, yields an empty list.
                return File.Exists(f) ? Interpretar(File.ReadAllText(f, Encoding.UTF8)) : new List<GrupoDeDetalhes>();
            }
            catch { return new List<GrupoDeDetalhes>(); }
        }

        /// <summary>Grava os grupos; devolve a mensagem de erro ou null se deu certo.</summary>
        public static string Salvar(string planoId, IEnumerable<GrupoDeDetalhes> grupos)
        {
            try
            {
                string f = Arquivo(planoId);
                // The text is written to a temporary file first, which is then moved or swapped
                // in, so the existing file is never overwritten in place.
                string tmp = f + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                // The file is written as UTF-8 without a byte order mark.
                File.WriteAllText(tmp, Serializar(grupos), new UTF8Encoding(false));
                if (File.Exists(f))
                    File.Replace(tmp, f, null);
                else
                    File.Move(tmp, f);
                // Null means success; any failure is returned as a message rather than thrown.
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
