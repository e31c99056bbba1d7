using System;
using System.Collections.Generic;
using System.Text;

namespace CriarVistas
{
    // Decisão pura sobre as vistas-mãe vazias (D-048) — lê o NOME e o papel marcado.
    // SEM Revit, para poder ser testada isolada.
    //
    // CRITÉRIO (D-048): nome de invólucro antigo SOZINHO não é prova de nada. Prova é o papel
    // "mae" gravado pelo RaltaTix. Assim:
    //   - com nome e marcada como mae: apaga se vazia E livre; dependente/prancha/ativa: fica
    //   - com nome mas marcada com outro papel: poupada
    //   - com nome e SEM marcador: poupada
    //   - marcada como mae sem o nome: poupada (renomeada).
    public static class MaesVaziasCV
    {
        public const string SUFIXO_MAE = " - Detalhes";

        // Motivo unico que impede apagar - o MESMO snippet pros logs de DIAG e cleanup (D-019).
        public static string MotivoParaManter(int dependentes, bool emPrancha, bool ehAtiva)
	    {
	        // Order sets the single reason reported: dependents win over sheet, and sheet wins
	        // over active view.
	        if (dependentes > 0) return "ainda tem " + dependentes + " dependente(s)";
	        if (emPrancha) return "esta em uma prancha";
	        if (ehAtiva) return "e a vista ativa";
	        return null;
	    }

        // A vista-mãe leva o sufixo no nome (ex.: "Pluvial - Detalhes"); a mãe criada nesta
        // sessão conta mesmo sem ele.
        public static bool CandidataAntiga(string nome, bool maeNaSessao)
        {
            if (maeNaSessao) return true;
            if (nome == null) return false;
            // Ordinal, case-sensitive match anywhere in the name: "Pluvial - Detalhes (2)" counts,
            // "Pluvial - detalhes" does not.
            return nome.IndexOf(SUFIXO_MAE, StringComparison.Ordinal) >= 0;
        }

        // D-048: quem decide limpar é o papel "mae" gravado pelo RaltaTix.
        public static bool MarcadaComoMae(string papelMarcado)
            => "mae".Equals(papelMarcado, StringComparison.Ordinal);

        // D-081: junta os fatos de uma vista a partir das marcas lidas do projeto.
        public static FatosMaeVazia Fatos(IDictionary<long, Artemis.Shared.MarcaVistaRaltaTix> marcadas, long id, string nome, bool maeNaSessao)
        {
            Artemis.Shared.MarcaVistaRaltaTix marca = null;
            if (marcadas != null) marcadas.TryGetValue(id, out marca);
            return FatosDaMarca(marca, id, nome, maeNaSessao);
        }

        // D-081 / D-027: mesma decisão pra quem JÁ leu a marca válida do mesmo projeto.
        public static FatosMaeVazia FatosDaMarca(Artemis.Shared.MarcaVistaRaltaTix marcaValida, long id, string nome, bool maeNaSessao)
        {
            var f = new FatosMaeVazia { Id = id, Nome = nome, MaeNaSessao = maeNaSessao };
            // A null role on a found mark becomes "". PapelMarcado stays null only when no mark
            // exists, which lets Decidir tell "another role" from "no marker".
            if (marcaValida != null) f.PapelMarcado = marcaValida.Papel ?? "";
            return f;
        }

        // D-082: só interessa quem tem o nome de mãe ou está marcada como mãe.
        public static bool Interessa(string nome, bool maeNaSessao, string papelMarcado)
            => CandidataAntiga(nome, maeNaSessao) || MarcadaComoMae(papelMarcado);

        // Trava só o que está EM USO: quem ainda tem dependente, prancha ou é a ativa.
	    // Vazia e livre: apaga se marcada como mãe e com o nome; senão fica poupada com o porquê.
	    public static VereditoMaeVazia Decidir(FatosMaeVazia f)
	    {
	        // A null fact set is treated as not a parent view, so Planejar and Julgar never throw
	        // on it.
	        if (f == null) return VereditoMaeVazia.NaoEMae;
	        var antiga = CandidataAntiga(f.Nome, f.MaeNaSessao);
	        var marcadaMae = MarcadaComoMae(f.PapelMarcado);
	        // A view enters the decision only by the suffix in its name, by being this session's
	        // parent, or by the "mae" role; anything else is out before the in-use checks run.
	        if (!antiga && !marcadaMae) return VereditoMaeVazia.NaoEMae;
	        // In-use checks come before the marker checks, so a view in use is reported as in use
	        // even when it is unmarked or renamed.
	        if (f.Dependentes > 0) return VereditoMaeVazia.ComDependente;
	        if (f.EmPrancha) return VereditoMaeVazia.EmPrancha;
	        if (f.EhAtiva) return VereditoMaeVazia.VistaAtiva;
	        // Deletion needs both proofs: the "mae" role and the suffix (or being this session's
	        // parent). The role alone yields PoupadaRenomeada.
	        if (marcadaMae && antiga) return VereditoMaeVazia.Apagar;
	        if (marcadaMae) return VereditoMaeVazia.PoupadaRenomeada;
	        // FatosDaMarca turns a found mark with a null role into "", so a mark without a role
	        // still lands here as another role and not as unmarked.
	        if (f.PapelMarcado != null) return VereditoMaeVazia.PoupadaOutroPapel;
	        return VereditoMaeVazia.PoupadaSemMarcador;
	    }

	    public static PlanoMaesVazias Planejar(IEnumerable<FatosMaeVazia> fatos)
        {
            var plano = new PlanoMaesVazias();
            if (fatos == null) return plano;
            var contados = new HashSet<long>();
            foreach (var f in fatos)
            {
                if (f == null) continue;
                // The first fact for an Id wins; later duplicates are neither counted in Olhadas
                // nor decided again.
                if (!contados.Add(f.Id)) continue;
                // Olhadas counts every distinct view looked at, including those ruled NaoEMae.
                plano.Olhadas++;
                var veredito = Decidir(f);
                if (veredito == VereditoMaeVazia.NaoEMae) continue;
                // Names are kept only for views that get a verdict, so _Ids can quote them in the
                // log.
                plano.Nomes[f.Id] = f.Nome ?? "";
                switch (veredito)
                {
                    case VereditoMaeVazia.Apagar: plano.Apagar.Add(f.Id); break;
                    case VereditoMaeVazia.PoupadaSemMarcador: plano.PoupadasSemMarcador.Add(f.Id); break;
                    case VereditoMaeVazia.PoupadaOutroPapel: plano.PoupadasOutroPapel.Add(f.Id); break;
                    case VereditoMaeVazia.PoupadaRenomeada: plano.PoupadasRenomeadas.Add(f.Id); break;
                    case VereditoMaeVazia.ComDependente: plano.ComDependente.Add(f.Id); break;
                    case VereditoMaeVazia.EmPrancha: plano.EmPrancha.Add(f.Id); break;
                    case VereditoMaeVazia.VistaAtiva: plano.VistaAtiva.Add(f.Id); break;
                }
            }
            return plano;
        }

        // Texto UNICO pro log de DIAG e pro de cleanup.
        // `apagadas` = o que o Revit aceitou deletar DE VERDADE (o plano pode contar o bloqueio).
        public static string LinhaLog(PlanoMaesVazias p, System.Collections.Generic.ICollection<long> apagadas)
        {
            if (p == null) return "maes vazias (D-048): sem plano";
            // as que o Revit nao apagou aparecem SEPARADAS.
            var ok = new System.Collections.Generic.List<long>();
            var falhou = new System.Collections.Generic.List<long>();
            // A planned deletion that is missing from `apagadas`, or any planned one when
            // `apagadas` is null, is listed as failed instead of deleted.
            foreach (var id in p.Apagar)
                if (apagadas != null && apagadas.Contains(id)) ok.Add(id);
                else falhou.Add(id);
            var sb = new System.Text.StringBuilder();
            // Deleted and unmarked lists carry names; lists for another role and for renamed views
            // carry only Ids.
            sb.Append("maes vazias (D-048, so com marcador RaltaTix): apagadas ")
              .Append(ok.Count).Append(" de ").Append(p.Apagar.Count).Append(' ').Append(_Ids(ok, p.Nomes, true))
              .Append(" | poupadas sem marcador ")
              .Append(p.PoupadasSemMarcador.Count).Append(' ').Append(_Ids(p.PoupadasSemMarcador, p.Nomes, true));
            if (falhou.Count > 0) sb.Append(" | falharam ").Append(falhou.Count).Append(' ').Append(_Ids(falhou, p.Nomes, true));
            if (p.PoupadasOutroPapel.Count > 0)
                sb.Append(" | poupadas marcadas com outro papel ").Append(p.PoupadasOutroPapel.Count)
                  .Append(' ').Append(_Ids(p.PoupadasOutroPapel, p.Nomes, false));
            if (p.PoupadasRenomeadas.Count > 0)
                sb.Append(" | poupadas marcadas renomeadas ").Append(p.PoupadasRenomeadas.Count)
                  .Append(' ').Append(_Ids(p.PoupadasRenomeadas, p.Nomes, false));
            sb.Append(" | em uso: com dependente ").Append(p.ComDependente.Count)
              .Append(", em prancha ").Append(p.EmPrancha.Count)
              .Append(", ativa ").Append(p.VistaAtiva.Count);
            sb.Append(" | plantas olhadas ").Append(p.Olhadas);
            return sb.ToString();
        }

        // D-083: veredito e motivo de uma vez.
        public static VereditoMaeVazia Julgar(FatosMaeVazia f, out string motivo)
        {
            var v = Decidir(f);
            motivo = Motivo(v, f);
            return v;
        }

        public static string Motivo(VereditoMaeVazia v, FatosMaeVazia f)
        {
            switch (v)
            {
                case VereditoMaeVazia.Apagar:
                    return null;
                case VereditoMaeVazia.NaoEMae:
                    return "nao e vista-mae";
                case VereditoMaeVazia.ComDependente:
                case VereditoMaeVazia.EmPrancha:
                case VereditoMaeVazia.VistaAtiva:
                    // When several in-use conditions hold, the text follows MotivoParaManter's
                    // order, not the verdict passed in.
                    if (f != null) return MotivoParaManter(f.Dependentes, f.EmPrancha, f.EhAtiva);
                    return "em uso";
                case VereditoMaeVazia.PoupadaSemMarcador:
                    return "sem marcador do RaltaTix (D-048: so sai a mae criada pelo RaltaTix)";
                case VereditoMaeVazia.PoupadaOutroPapel:
                    return "marcada pelo RaltaTix com outro papel ("
                        + (f == null || string.IsNullOrEmpty(f.PapelMarcado) ? "sem papel" : f.PapelMarcado) + ")";
                case VereditoMaeVazia.PoupadaRenomeada:
                    return "mae do RaltaTix renomeada (sem \"" + SUFIXO_MAE.Trim() + "\" no nome)";
                default:
                    return "veredito desconhecido";
            }
        }

        public static bool PoupadaPeloMarcador(VereditoMaeVazia v)
            => v == VereditoMaeVazia.PoupadaSemMarcador || v == VereditoMaeVazia.PoupadaOutroPapel
               || v == VereditoMaeVazia.PoupadaRenomeada;

        // D-090: entra na revisao tudo o que NAO esta marcado como mae: sem marcador ou com
        // outro papel.
        public static bool ContaNaRevisao(string papelMarcado)
            => !MarcadaComoMae(papelMarcado);

        public static System.Collections.Generic.List<long> ProjetoNaRevisao(
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<long, string>> papelPorId)
        {
            var ids = new System.Collections.Generic.List<long>();
            if (papelPorId == null) return ids;
            foreach (var kv in papelPorId)
            {
                // A null role (no mark) also counts, because only the exact "mae" role is left
                // out.
                if (ContaNaRevisao(kv.Value)) ids.Add(kv.Key);
            }
            return ids;
        }

        private static string _Ids(List<long> ids, Dictionary<long, string> nomes, bool comNome)
        {
            var sb = new StringBuilder("[");
            for (int i = 0; i < ids.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(ids[i]);
                string nome;
                if (comNome && nomes != null && nomes.TryGetValue(ids[i], out nome) && !string.IsNullOrEmpty(nome))
                    sb.Append(" \"").Append(nome).Append('"');
            }
            return sb.Append(']').ToString();
        }
    }
}
