/*
 * Pure decision rules for changing the scale of the dependent views under one parent view, with no
 * Revit calls. PlanejarNaMae chooses a mode: change the scale on the parent itself, recreate the
 * sub-areas, or refuse with an error. ReservarAlvo then turns a change-on-parent plan into a
 * recreation when its target id or name was already reserved during the same correction; the
 * caller's reserved set is the state shared across those calls. PlanoDaVista turns a recreation of
 * the open view into an error, and OrdemDoModo gives the sort order. LevarIrmasDoCartao can add
 * siblings to the target map first, so PlanejarNaMae treats them as targets and not as outside
 * dependents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;


namespace CriarVistas
{
    #region Plano da correção de escala

    /// <summary>O que a corre&ccedil;&atilde;o de escala fez com a vista-m&atilde;e.</summary>
    public sealed class PlanoEscalaMaeCV
    {
        public ModoEscalaMaeCV Modo;
        public string NovoNome;
        public string Motivo;
        /// <summary>
        /// Stays -1 unless a caller sets it; PlanejarNaMae never fills it, and PlanoDaVista only
        /// copies it into the error plan it builds.
        /// </summary>
        public long IdMae = -1L;

        /// <summary>Escala-alvo.</summary>
        public int Escala;
    }

    #endregion

    #region Regras puras da correção de escala

    /// <summary>
    /// <b>Corre&ccedil;&atilde;o de escala de sub-&aacute;reas</b>: as regras puras, sem Revit.
    /// Decidem se a escala muda na pr&oacute;pria vista-m&atilde;e ou se as sub-&aacute;reas
    /// precisam ser recriadas.
    /// </summary>
    public static class CorrecaoEscalaCV
    {
        /// <summary>
        /// Decide como mudar a escala das dependentes de uma vista-m&atilde;e: na pr&oacute;pria
        /// m&atilde;e (<c>NaMae</c>), recriando as sub-&aacute;reas (<c>Recriar</c>) ou n&atilde;o
        /// mudando (<c>Erro</c>).
        /// </summary>
        public static PlanoEscalaMaeCV PlanejarNaMae(long idMae,
            ICollection<long> dependentesDaMae, IDictionary<long, int> alvoPorDependente,
            bool maeDoRaltaTix, bool maeEmPrancha, PlanoMaeEscalaCV planoMae)
        {
            // Starts as Recriar, so every later return that sets only Motivo means "recreate the
            // sub-areas for this reason".
            var plano = new PlanoEscalaMaeCV { Modo = ModoEscalaMaeCV.Recriar };

            if (alvoPorDependente == null || alvoPorDependente.Count == 0)
            {
                plano.Modo = ModoEscalaMaeCV.Erro;
                plano.Motivo = "nenhuma escala pedida";
                return plano;
            }

            // Zero means "no scale seen yet". Values at or below zero end the loop as an error
            // when they are reached, so zero is never a real target. For example, {10:50, 11:50}
            // gives 50, while {10:50, 11:100} returns Recriar.
            int escalaMae = 0;
            foreach (var kv in alvoPorDependente)
            {
                if (kv.Value <= 0)
                {
                    plano.Modo = ModoEscalaMaeCV.Erro;
                    plano.Motivo = "escala inválida";
                    return plano;
                }

                if (escalaMae == 0)
                {
                    escalaMae = kv.Value;
                }
                else if (kv.Value != escalaMae)
                {
                    plano.Motivo = "as sub-áreas desta vista-mãe pedem escalas diferentes";
                    return plano;
                }
            }

            // Set before the remaining checks, so recreate and error plans still carry the target
            // scale that ReservarAlvo and PlanoDaVista read.
            plano.Escala = escalaMae;

            // Checked before the other conditions, so a name taken by another RaltaTix view always
            // gives an error, never a recreation.
            if (planoMae != null && planoMae.Como == ComoCasouCV.NomeOcupado)
            {
                plano.Modo = ModoEscalaMaeCV.Erro;
                plano.Motivo = "o nome “" + planoMae.NomeAlvo + "” é de outra vista do RaltaTix";
                return plano;
            }

            // Counts parent dependents that are missing from the target map. For example,
            // dependents {10, 11, 12} with targets {10, 11} give 1 and the singular message.
            int forasteiras = 0;
            if (dependentesDaMae != null)
            {
                foreach (long d in dependentesDaMae)
                {
                    if (!alvoPorDependente.ContainsKey(d))
                    {
                        forasteiras++;
                    }
                }
            }

            if (forasteiras > 0)
            {
                plano.Motivo = "a vista-mãe tem " + forasteiras +
                               (forasteiras == 1 ? " outra dependente" : " outras dependentes") +
                               " que não muda" + (forasteiras == 1 ? "" : "m") + " de escala";
                return plano;
            }

            if (!maeDoRaltaTix)
            {
                plano.Motivo = "a vista-mãe não é do RaltaTix";
                return plano;
            }

            if (maeEmPrancha)
            {
                plano.Motivo = "a vista-mãe está em prancha";
                return plano;
            }

            if (planoMae == null)
            {
                plano.Motivo = "a vista-mãe de 1:" + escalaMae + " não foi lida";
                return plano;
            }

            // The prepared parent for this scale is this same view, so its scale changes in place
            // and its name stays.
            if (planoMae.UsarId == idMae)
            {
                plano.Modo = ModoEscalaMaeCV.NaMae;
                plano.NovoNome = null;
                return plano;
            }

            // A positive id that is not idMae means a different view already fills that role.
            if (planoMae.UsarId > 0)
            {
                // Outra vista já é a vista-mãe desta escala.
                plano.Motivo = "já existe a vista-mãe de 1:" + escalaMae;
                return plano;
            }

            // No existing view, but a name was prepared, so the parent is changed in place and
            // renamed.
            if (!string.IsNullOrEmpty(planoMae.CriarComNome))
            {
                plano.Modo = ModoEscalaMaeCV.NaMae;
                plano.NovoNome = planoMae.CriarComNome;
                return plano;
            }

            plano.Motivo = "a vista-mãe de 1:" + escalaMae + " não pôde ser preparada";

            return plano;
        }

        /// <summary>
        /// Reserva a vista-alvo (por id e por nome) de um plano <c>NaMae</c>. Se outra
        /// vista-m&atilde;e desta corre&ccedil;&atilde;o j&aacute; a reservou, o plano passa a <c>Recriar</c>.
        /// </summary>
        public static PlanoEscalaMaeCV ReservarAlvo(ISet<string> reservados, PlanoEscalaMaeCV pm,
            string chaveAlvo, string nomeAlvo)
        {
            if (pm == null || reservados == null || pm.Modo != ModoEscalaMaeCV.NaMae)
            {
                return pm;
            }

            // The "id:" and "nome:" prefixes keep an id and a name from matching each other.
            // Trimming and upper-casing make " Planta 1:50" and "PLANTA 1:50" the same key.
            var porId = string.IsNullOrEmpty(chaveAlvo) ? null : "id:" + chaveAlvo;
            var porNome = string.IsNullOrEmpty(nomeAlvo) ? null : "nome:" + nomeAlvo.Trim().ToUpperInvariant();
            // Both keys are checked before either is added, so a plan that is downgraded reserves
            // nothing. pm is changed in place and the same instance is returned.
            if ((porId != null && reservados.Contains(porId)) || (porNome != null && reservados.Contains(porNome)))
            {
                pm.Modo = ModoEscalaMaeCV.Recriar;
                pm.Motivo = "outra vista-mãe desta área vai para 1:" + pm.Escala + " nesta correção";
                pm.NovoNome = null;
                return pm;
            }

            if (porId != null)
            {
                reservados.Add(porId);
            }

            if (porNome != null)
            {
                reservados.Add(porNome);
            }

            return pm;
        }

        /// <summary>Ordem de execu&ccedil;&atilde;o: primeiro as mudan&ccedil;as na m&atilde;e, por
        /// &uacute;ltimo as recria&ccedil;&otilde;es.</summary>
        public static int OrdemDoModo(ModoEscalaMaeCV modo)
        {
            // NaMae maps to 1, Recriar to 3, and every other mode (Erro included) to 2. An
            // ascending sort therefore runs the parent changes first and the recreations last.
            if (modo == ModoEscalaMaeCV.NaMae)
            {
                return 1;
            }

            if (modo == ModoEscalaMaeCV.Recriar)
            {
                return 3;
            }

            return 2;
        }

        /// <summary>Uma vista aberta no Revit n&atilde;o pode ser recriada.</summary>
        public static PlanoEscalaMaeCV PlanoDaVista(PlanoEscalaMaeCV daMae, bool ehAtiva)
        {
            // Only a Recriar plan for the active view changes. A new object is returned, so daMae
            // itself stays untouched.
            if (daMae == null || !ehAtiva || daMae.Modo != ModoEscalaMaeCV.Recriar)
            {
                return daMae;
            }

            return new PlanoEscalaMaeCV
            {
                Modo = ModoEscalaMaeCV.Erro,
                Escala = daMae.Escala,
                IdMae = daMae.IdMae,
                Motivo = "está aberta no Revit - abra outra vista e corrija de novo"
            };
        }

        /// <summary>
        /// Inclui no alvo as irm&atilde;s que j&aacute; est&atilde;o, no cart&atilde;o, na mesma
        /// escala pedida. Devolve quantas entraram (0 se alguma irm&atilde; n&atilde;o bate).
        /// </summary>
        public static int LevarIrmasDoCartao(ICollection<long> dependentesDaMae,
            IDictionary<long, int> alvoPorDependente, IDictionary<long, int> escalaNoCartao)
        {
            // All or nothing: the map is changed only after every check passes.
            if (dependentesDaMae == null || alvoPorDependente == null || alvoPorDependente.Count == 0 ||
                escalaNoCartao == null)
            {
                return 0;
            }

            // Zero marks "no scale read yet". If the targets disagree, nothing is added.
            int escala = 0;
            foreach (var kv in alvoPorDependente)
            {
                if (escala == 0)
                {
                    escala = kv.Value;
                }
                else if (kv.Value != escala)
                {
                    return 0;
                }
            }

            if (escala <= 0)
            {
                return 0;
            }

            var irmas = new List<long>();
            foreach (long d in dependentesDaMae)
            {
                if (alvoPorDependente.ContainsKey(d))
                {
                    continue;
                }

                // A sibling with no scale on the card, or a different one, blocks all of them. For
                // example, targets {10:50} and dependents {10, 11, 12}: a card of {11:50, 12:50}
                // adds 11 and 12 and returns 2, while a card of {11:50, 12:100} returns 0 and
                // leaves the map as it was.
                int noCartao;
                if (!escalaNoCartao.TryGetValue(d, out noCartao) || noCartao != escala)
                {
                    return 0;
                }

                irmas.Add(d);
            }

            // Writing happens only after the loop, so an early return leaves alvoPorDependente
            // unchanged.
            foreach (long d in irmas)
            {
                alvoPorDependente[d] = escala;
            }

            return irmas.Count;
        }

        public static string MensagemRecriar(int n, bool algumaEmPrancha)
        {
            // When nothing needs recreating, the message is empty.
            if (n <= 0)
            {
                return "";
            }

            if (n == 1)
            {
                return "Para mudar a escala, 1 sub-área precisa ser recriada: as anotações feitas nela se perdem" +
                       (algumaEmPrancha ? " e ela sai da prancha." : ".");
            }

            return "Para mudar a escala, " + n.ToString(CultureInfo.InvariantCulture) +
                   " sub-áreas precisam ser recriadas: as anotações feitas nelas se perdem" +
                   (algumaEmPrancha ? " e as que estão em prancha saem dela." : ".");
        }

        /// <summary>Vistas com a mesma m&atilde;e que <paramref name="id"/> (a pr&oacute;pria
        /// m&atilde;e inclusive); <paramref name="id"/> sempre entra.</summary>
        public static List<long> MesmaMae(IDictionary<long, long> primariaPorVista, long id)
        {
            var res = new List<long>();
            if (primariaPorVista == null)
            {
                res.Add(id);
                return res;
            }

            long mae;
            // A view that is missing from the map, or that maps to a non-positive value, is
            // treated as its own parent.
            if (!primariaPorVista.TryGetValue(id, out mae) || mae <= 0)
            {
                mae = id;
            }

            // Picks the parent itself and every view that maps to it. For example, with {20:7,
            // 21:7, 7:0}, both id 20 and id 7 give 20, 21 and 7, in dictionary order.
            foreach (var kv in primariaPorVista)
            {
                if (kv.Key == mae || kv.Value == mae)
                {
                    res.Add(kv.Key);
                }
            }

            // Guarantees id is present even when no entry matched, for example when id is not in
            // the map and no view points to it.
            if (!res.Contains(id))
            {
                res.Add(id);
            }

            return res;
        }
    }

    #endregion
}
