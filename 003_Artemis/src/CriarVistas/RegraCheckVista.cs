using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;

namespace CriarVistas
{
    /// <summary>
    /// Regras das marcações (checks) da Criação: as chaves de área, ambiente e detalhe nos mapas
    /// por disciplina (sigla -> chave -> marcado) e o valor de quem nunca foi mexido.
    /// </summary>
    public static class RegraCheckVista
    {
        public static string ChaveArea(AreaPrincipal a) => a?.Nome ?? "";

        public static string ChaveSub(AreaPrincipal a, SubArea s) => ChaveArea(a) + "_" + (s?.Nome ?? "");

        public static string ChaveDet(AreaPrincipal a, SubArea s, DetalheItem d) => ChaveSub(a, s) + "_" + (d?.Nome ?? "");

        /// <summary>Disciplina nunca alterada: marcada quando está ativa nas Preferências.</summary>
        public static bool PadraoDaDisciplina(string sigla)
        {
            DisciplinaVistaDef d = DisciplinasVista.Por(sigla);
            return d != null && d.Ativa;
        }

        /// <summary>O valor salvo da chave na disciplina; sem ele, o padrão da disciplina.</summary>
        public static bool Marcada(Dictionary<string, Dictionary<string, bool>> mapa, string sigla, string chave)
        {
            Dictionary<string, bool> d;
            bool v;
            if (mapa != null && sigla != null && mapa.TryGetValue(sigla, out d) && d != null && chave != null && d.TryGetValue(chave, out v)) return v;
            return PadraoDaDisciplina(sigla);
        }

        /// <summary>Escala de cada item da Criação ao entrar: a chave é nível, área, ambiente e detalhe.</summary>
        public static Dictionary<string, int> FotoEscalas(List<AreaPrincipal> areas)
        {
            var foto = new Dictionary<string, int>();
            foreach (AreaPrincipal a in areas ?? new List<AreaPrincipal>())
            {
                if (a == null) continue;
                foto[_ChaveFoto(a.LevelId, ChaveArea(a), "A")] = a.Escala;
                foreach (SubArea s in a.Subs ?? new List<SubArea>())
                {
                    if (s == null) continue;
                    foto[_ChaveFoto(a.LevelId, ChaveSub(a, s), "S")] = s.Escala;
                    foreach (DetalheItem d in s.Detalhes ?? new List<DetalheItem>())
                        if (d != null) foto[_ChaveFoto(a.LevelId, ChaveDet(a, s, d), "D")] = d.Escala;
                }
            }
            return foto;
        }

        private static string _ChaveFoto(long nivel, string chave, string tipo) => nivel + "|" + tipo + "|" + chave;

        /// <summary>Só as divergências cujo item mudou de escala desde a foto de entrada (sem foto, todas).</summary>
        public static List<DivergenciaEscala> SoMudadas(List<DivergenciaEscala> lista, Dictionary<string, int> foto)
        {
            if (lista == null) return new List<DivergenciaEscala>();
            return lista.Where(c => foto == null || c.Chave == null
                || !foto.TryGetValue(c.Chave, out int antes) || antes != c.Pretendida).ToList();
        }

        /// <summary>O item da Criação da vista (pela hierarquia) no nível; null quando ele não existe mais.</summary>
        private static object _Item(HierarquiaVista h, List<AreaPrincipal> areas, long nivel, string nomeNivel,
            Dictionary<string, Dictionary<string, bool>> checksArea, Dictionary<string, Dictionary<string, bool>> checksSub,
            Dictionary<string, Dictionary<string, bool>> checksDet, out Dictionary<string, Dictionary<string, bool>> mapa,
            out string chave, out string chaveFoto, out int escala)
        {
            mapa = null; chave = chaveFoto = null; escala = 0;
            if (h == null || h.Area == null || areas == null) return null;
            if (nomeNivel != null && h.Pavimento != null && h.Pavimento != nomeNivel) return null;
            AreaPrincipal a = areas.FirstOrDefault(x => x != null && x.Nome == h.Area && (x.LevelId < 0 || nivel < 0 || x.LevelId == nivel));
            if (a == null) return null;
            if (h.Sub == null)
            {
                mapa = checksArea; chave = ChaveArea(a); chaveFoto = _ChaveFoto(a.LevelId, chave, "A"); escala = a.Escala;
                return a;
            }
            SubArea s = (a.Subs ?? new List<SubArea>()).FirstOrDefault(x => x != null && x.Nome == h.Sub);
            if (s == null) return null;
            if (h.Detalhe == null)
            {
                mapa = checksSub; chave = ChaveSub(a, s); chaveFoto = _ChaveFoto(a.LevelId, chave, "S"); escala = s.Escala;
                return s;
            }
            DetalheItem d = (s.Detalhes ?? new List<DetalheItem>()).FirstOrDefault(x => x != null && x.Nome == h.Detalhe);
            if (d == null) return null;
            mapa = checksDet; chave = ChaveDet(a, s, d); chaveFoto = _ChaveFoto(a.LevelId, chave, "D"); escala = d.Escala;
            return d;
        }

        /// <summary>A escala da vista contra a do seu item marcado na Criação; null quando a vista não
        /// tem item (ou ele está desmarcado) neste nível.</summary>
        public static DivergenciaEscala CompararEscala(HierarquiaVista h, List<AreaPrincipal> areas, long nivel,
            Dictionary<string, Dictionary<string, bool>> checksArea, Dictionary<string, Dictionary<string, bool>> checksSub,
            Dictionary<string, Dictionary<string, bool>> checksDet, int atual)
        {
            object alvo = _Item(h, areas, nivel, null, checksArea, checksSub, checksDet, out var mapa, out string chave, out string chaveFoto, out int escala);
            if (alvo == null || !Marcada(mapa, h.Disciplina, chave)) return null;
            return new DivergenciaEscala
            {
                Alvo = alvo, Chave = chaveFoto, Origem = h, Disciplina = h.Disciplina, LevelId = nivel,
                Atual = atual, Pretendida = escala, Diverge = atual > 0 && escala > 0 && atual != escala
            };
        }

        public static string MensagemEscala(List<DivergenciaEscala> lista)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(lista.Count).Append(" vista(s) já criada(s) estão em outra escala que a da Criação:\n");
            foreach (DivergenciaEscala c in lista.Take(12))
                sb.Append("\n• ").Append(c.Nome).Append(": 1:").Append(c.Atual).Append(" → 1:").Append(c.Pretendida)
                  .Append(c.EhDependente ? (c.EmPrancha ? " (recriada; está em prancha)" : " (recriada)") : "");
            if (lista.Count > 12) sb.Append("\n… e mais ").Append(lista.Count - 12);
            sb.Append("\n\nAtualizar a escala dessas vistas?");
            return sb.ToString();
        }

        /// <summary>"Não, manter": os itens da Criação voltam à escala que as vistas já têm.</summary>
        public static int ManterEscalas(List<DivergenciaEscala> lista)
        {
            int n = 0;
            foreach (DivergenciaEscala c in lista ?? new List<DivergenciaEscala>())
            {
                if (c == null || c.Atual <= 0) continue;
                if (c.Alvo is AreaPrincipal a) a.Escala = c.Atual;
                else if (c.Alvo is SubArea s) s.Escala = c.Atual;
                else if (c.Alvo is DetalheItem d) d.Escala = c.Atual;
                else continue;
                n++;
            }
            return n;
        }

        /// <summary>As vistas da sessão e depois as marcadas do projeto, sem repetir.</summary>
        public static List<long> IdsDaRevisao(IEnumerable<long> sessao, IEnumerable<long> projeto)
        {
            var lista = new List<long>();
            var vistos = new HashSet<long>();
            foreach (long id in (sessao ?? new long[0]).Concat(projeto ?? new long[0]))
                if (vistos.Add(id)) lista.Add(id);
            return lista;
        }

        /// <summary>Vistas da sessão deste nível cujo item da Criação está desmarcado (riscadas na Revisão).</summary>
        public static List<long> IdsDesmarcados(IEnumerable<long> sessao, Dictionary<long, HierarquiaVista> hierarquia,
            string nomeNivel, long nivel, List<AreaPrincipal> areas, Dictionary<string, Dictionary<string, bool>> checksArea,
            Dictionary<string, Dictionary<string, bool>> checksSub, Dictionary<string, Dictionary<string, bool>> checksDet)
        {
            var ids = new List<long>();
            foreach (long id in sessao ?? new long[0])
            {
                if (hierarquia == null || !hierarquia.TryGetValue(id, out HierarquiaVista h) || h == null || h.Pavimento == null) continue;
                object alvo = _Item(h, areas, nivel, nomeNivel, checksArea, checksSub, checksDet, out var mapa, out string chave, out _, out _);
                if (alvo != null && !Marcada(mapa, h.Disciplina, chave)) ids.Add(id);
            }
            return ids;
        }

        /// <summary>Escreve o check da vista da sessão no item dela da Criação; false quando ela não é da
        /// sessão ou não tem item neste nível.</summary>
        public static bool MarcarVistaNoNivel(long id, bool daSessao, Dictionary<long, HierarquiaVista> hierarquia,
            string nomeNivel, long nivel, List<AreaPrincipal> areas, Dictionary<string, Dictionary<string, bool>> checksArea,
            Dictionary<string, Dictionary<string, bool>> checksSub, Dictionary<string, Dictionary<string, bool>> checksDet, bool ligado)
        {
            if (!daSessao || hierarquia == null || !hierarquia.TryGetValue(id, out HierarquiaVista h) || h == null
                || h.Pavimento == null || h.Disciplina == null) return false;
            object alvo = _Item(h, areas, nivel, nomeNivel, checksArea, checksSub, checksDet, out var mapa, out string chave, out _, out _);
            if (alvo == null || mapa == null) return false;
            if (!mapa.TryGetValue(h.Disciplina, out Dictionary<string, bool> porChave) || porChave == null)
                mapa[h.Disciplina] = porChave = new Dictionary<string, bool>();
            porChave[chave] = ligado;
            return true;
        }
    }
}
