using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// A memoria de ciclo fechado: padroes-tag guardados em JSONL. Inicia
    /// VAZIA: os padroes aprendidos na obra sao produto da sessao, nao algo
    /// que veio pronto.
    ///
    /// Um padrao entra em prova e so passa a firme apos ser confirmado em
    /// outra vista. Ha tetos para firmes, para padroes em prova e para
    /// novos por lote; sem espaco, sai o menos confirmado.
    ///
    /// Persistencia: escreve .tmp e troca (Replace sem backup), nunca um
    /// pela metade. Arquivo ausente = caminho vazio.
    /// </summary>
    public sealed class BibliotecaDePadroes
    {
        public const int MAX_FIRMES = 256;
        public const int MAX_PROVA = 512;
        public const int MAX_NOVOS_POR_LOTE = 16;

        /// <summary>Zerado pelo orquestrador no inicio de cada lote.</summary>
        public int NovosNesteLote;

        // ----- chaveado por id, ordinal: deterministico na ordem e entre rodadas
        private readonly SortedDictionary<string, PadraoTag> _porChave =
            new SortedDictionary<string, PadraoTag>(StringComparer.Ordinal);

        public static BibliotecaDePadroes Carregar(string caminho)
        {
            var b = new BibliotecaDePadroes();
            if (!File.Exists(caminho))
                return b;
            foreach (var linha in File.ReadAllLines(caminho, Encoding.UTF8))
            {
                // Blank lines and '#' lines are skipped; this is how the header written by Salvar
                // is ignored.
                if (linha.Length == 0 || linha[0] == '#')
                    continue;
                var p = PadraoTag.DeLinha(linha);          // linha quebrada: pula, segue
                if (p == null)
                    continue;
                // Saving writes each key once, so duplicates only come from hand edits or appends.
                b._porChave[p.Chave] = p;                  // duplicata: mais recente vence
            }
            return b;
        }

        public int Firmes
        {
            // Any state other than "firme" counts as probation, including unknown values read from
            // the file.
            get { return _porChave.Values.Count(p => p.Estado == "firme"); }
        }
        public int EmProva
        {
            get { return _porChave.Values.Count(p => p.Estado != "firme"); }
        }

        /// <summary>Casa os padroes do arquivo de fabrica que nao existam ainda
        /// na memoria local (mesma chave). Nunca sobrescreve o aprendido:
        /// o de fabrica so preenche lacunas.</summary>
        public int CompletarCom(BibliotecaDePadroes fabrica)
        {
            if (fabrica == null)
                return 0;
            int n = 0;
            foreach (var kv in fabrica._porChave)
                if (!_porChave.ContainsKey(kv.Key))
                {
                    // The factory instance itself is inserted, not a copy, so later Registrar
                    // updates also change it inside the factory library.
                    _porChave[kv.Key] = kv.Value;
                    n++;
                }
            return n;
        }

        public void Salvar(string caminho)
        {
            // A bare file name has no directory part, so nothing is created and the current
            // directory is used.
            string dir = Path.GetDirectoryName(caminho);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // The header begins with '#' so Carregar skips it.
            var linhas = new List<string> { "# RaltaTix - memoria de padroes de etiquetagem (TESTE) v1" };
            linhas.AddRange(_porChave.Values.Select(p => p.ParaLinha()));
            string tmp = caminho + ".tmp";
            // Writing goes to .tmp without a BOM first, so a failure midway leaves the previous
            // file intact.
            File.WriteAllLines(tmp, linhas, new UTF8Encoding(false));
            // Replace needs the target to exist; on first save Move is used instead. A .tmp left
            // by an earlier failure is overwritten by WriteAllLines.
            if (File.Exists(caminho))
                File.Replace(tmp, caminho, null);          // substitui de uma vez
            else
                File.Move(tmp, caminho);
        }

        /// <summary>Padroes do tipo que casam com o descritor: mesma familia
        /// de eixo, pontuados pela distancia de rho ao meio do intervalo e
        /// pela distancia de K a faixa do padrao.</summary>
        public List<KeyValuePair<PadraoTag, double>> Consultar(string tipo, Descritor d, int max = 3)
        {
            // Axis "N" maps to the "nuvem" family; any other axis only matches patterns on the
            // same axis.
            string mine = d.Eixo == "N" ? "nuvem" : "fileira-" + d.Eixo;
            var scored = new List<KeyValuePair<PadraoTag, double>>();
            foreach (var p in _porChave.Values)
            {
                if (p.Tipo != tipo)
                    continue;
                string fam = p.Eixo == "N" ? "nuvem" : "fileira-" + p.Eixo;
                if (fam != mine)
                    continue;
                double mid = 0.5 * (p.RhoLo + p.RhoHi);
                // Rho distance counts in units of 0.25 and K overshoot in units of 4; with a
                // midpoint of 1.0, rho 1.5 and K two above KMax, the score is 2.0 + 0.5 = 2.5.
                // Lower is better.
                double sc = Math.Abs(d.RhoMin - mid) / 0.25;
                // K fora da faixa do padrao soma uma penalidade leve
                if (d.K < p.KMin) sc += (p.KMin - d.K) / 4.0;
                else if (d.K > p.KMax) sc += (d.K - p.KMax) / 4.0;
                scored.Add(new KeyValuePair<PadraoTag, double>(p, sc));
            }
            // ordem: melhor score; no empate, firmes primeiro; depois NVal alto, id
            return scored.OrderBy(r => r.Value)
                .ThenBy(r => r.Key.Estado == "firme" ? 0 : 1)
                .ThenByDescending(r => r.Key.NVal)
                .ThenBy(r => r.Key.Id, StringComparer.Ordinal)
                .Take(max).ToList();
        }

        /// <summary>Padroes do tipo que tem o molde k (opcionalmente so os
        /// firmes): firmes primeiro, depois NVal alto, menor QRef, id.</summary>
        public List<PadraoTag> ComMolde(string tipo, int k, bool soFirmes)
        {
            return _porChave.Values
                .Where(p => p.Tipo == tipo && p.TemMolde(k) &&
                            (!soFirmes || p.Estado == "firme"))
                .OrderBy(p => p.Estado == "firme" ? 0 : 1)
                .ThenByDescending(p => p.NVal)
                .ThenBy(p => p.QRef)
                .ThenBy(p => p.Id, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>Fileiras com lei do eixo: firmes primeiro, depois NVal
        /// alto, menor QRef, id.</summary>
        public List<PadraoTag> ComLei(string tipo, string eixo)
        {
            return _porChave.Values
                .Where(p => p.Tipo == tipo && p.Eixo == eixo && p.TemLei)
                .OrderBy(p => p.Estado == "firme" ? 0 : 1)
                .ThenByDescending(p => p.NVal)
                .ThenBy(p => p.QRef)
                .ThenBy(p => p.Id, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>Radiais com particao para o molde k (faixa de K com folga
        /// de 2). Firmes primeiro; depois mais usados, NVal alto, menor QRef,
        /// id.</summary>
        public List<PadraoTag> Radiais(string tipo, int k)
        {
            return _porChave.Values
                .Where(p => p.Tipo == tipo && p.Familia == "radial" &&
                            !string.IsNullOrEmpty(p.Particao) &&
                            k >= p.KMin - 2 && k <= p.KMax + 2)
                .OrderBy(p => p.Estado == "firme" ? 0 : 1)
                .ThenByDescending(p => p.NUsos)
                .ThenByDescending(p => p.NVal)
                .ThenBy(p => p.QRef)
                .ThenBy(p => p.Id, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>Integra um padrao validado pelo orquestrador. Um padrao
        /// ja conhecido soma uso; so valida de novo em vista distinta (NVal
        /// conta vistas distintas), alarga as faixas e adota as medidas do
        /// novo se a qualidade for melhor. Com NVal 2 passa a firme. Um
        /// padrao novo entra em prova, respeitando o teto de novos por lote
        /// e despejando um em prova se nao houver espaco.</summary>
        public string Registrar(PadraoTag novo, string vistaChave)
        {
            PadraoTag cur;
            if (_porChave.TryGetValue(novo.Chave, out cur))
            {
                cur.NUsos++;
                string ok = "reforcou";
                // Only the last view is remembered, so views alternating A, B, A count three
                // validations.
                if (vistaChave != cur.UltimaVista)
                {
                    cur.NVal++;
                    cur.UltimaVista = vistaChave;
                }
                // Ranges only widen: K 3..5 merged with 4..8 becomes 3..8, and a later narrower
                // pattern never shrinks them.
                cur.KMin = Math.Min(cur.KMin, novo.KMin);
                cur.KMax = Math.Max(cur.KMax, novo.KMax);
                cur.RhoLo = Math.Min(cur.RhoLo, novo.RhoLo);
                cur.RhoHi = Math.Max(cur.RhoHi, novo.RhoHi);
                // The 1e-9 margin keeps equal or float-noise QRef values from replacing the
                // measures, so only a strictly better quality is adopted.
                if (novo.QRef < cur.QRef - 1e-9)
                {
                    cur.Afast0H = novo.Afast0H;
                    cur.PassoNW = novo.PassoNW;
                    cur.DyMedH = novo.DyMedH;
                    cur.DyTolH = novo.DyTolH;
                    cur.RaioH = novo.RaioH;
                    cur.QRef = novo.QRef;
                    ok = "melhorou";
                }
                // Only a plain reinforcement is relabelled; a "melhorou" result keeps its label
                // even when moulds were merged too.
                if (cur.JuntarMoldes(novo.Molde) && ok == "reforcou")
                    ok = "reforcou+molde";
                if (cur.Estado != "firme" && cur.NVal >= 2)
                {
                    // Eviction runs before the state change, so the pattern being promoted is
                    // still counted as in probation and cannot be the one evicted from the
                    // confirmed set.
                    if (Firmes >= MAX_FIRMES)
                        Despejar(true);
                    cur.Estado = "firme";
                    ok += "+promoveu";
                }
                return ok;
            }
            // The per-batch cap only limits new keys; reinforcing known patterns is never refused.
            // It depends on the orchestrator resetting NovosNesteLote.
            if (NovosNesteLote >= MAX_NOVOS_POR_LOTE)
                return "descartado (teto de novos por lote)";
            // Eviction happens before insertion, so probation stays at MAX_PROVA at most; the new
            // pattern is never the one removed.
            if (EmProva >= MAX_PROVA)
                Despejar(false);
            novo.NVal = 1;
            novo.NUsos = 1;
            novo.UltimaVista = vistaChave;
            novo.Estado = "prova";
            _porChave[novo.Chave] = novo;
            NovosNesteLote++;
            return "novo";
        }

        /// <summary>Despejo: dentre os firmes ou os em prova, sai o menos
        /// confirmado — menos validacoes, menos uso, mais antigo, id.</summary>
        private void Despejar(bool firme)
        {
            // The weakest goes first: fewest validations, then fewest uses, then oldest Data by
            // ordinal text, then id, so the choice is deterministic. On an empty group nothing is
            // removed.
            var perde = _porChave.Values
                .Where(p => (p.Estado == "firme") == firme)
                .OrderBy(p => p.NVal).ThenBy(p => p.NUsos)
                .ThenBy(p => p.Data, StringComparer.Ordinal)
                .ThenBy(p => p.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            if (perde != null)
                _porChave.Remove(perde.Chave);
        }
    }
}
