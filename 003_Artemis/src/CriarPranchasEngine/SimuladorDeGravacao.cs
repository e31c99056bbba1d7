/*
 * Predicts, in memory, the project snapshot that saving a sheet edit would leave. Depois walks the
 * draft sheets in order: it drops or keeps deleted ones, rebuilds changed ones from the draft and
 * copies unchanged ones. It then applies the pending scale, crop and column-width tasks and
 * resolves new viewport types. One local counter hands out predicted ids to new sheets, new shapes
 * (through _Gravada) and new viewport types, so each id depends only on the order in which items
 * are met.
 */
using System;
using System.Linq;

namespace CriarPranchasEngine
{
    internal static class ElementIdDe
    {
        public static Autodesk.Revit.DB.ElementId De(long id) => Autodesk.Revit.DB.ElementIdCompat.DeId(id);
    }

    /// <summary>
    /// Produz, em memória, o retrato do projeto DEPOIS de gravar uma edição:
    /// folhas sem alteração ficam como estão, folhas alteradas são refeitas a
    /// partir do rascunho, e as tarefas de escala, recorte e colunas são
    /// aplicadas às vistas.
    /// </summary>
    public static class SimuladorDeGravacao
    {
        /// <summary>
        /// Works on a copy and advances the caller's counter only for new shapes; existing shapes
        /// keep their ids. Example: with prox at 900003, a new shape gets ElementoId 900003 and Id
        /// "el:900003", and prox becomes 900004.
        /// </summary>
        private static FormaNaFolha _Gravada(FormaNaFolha f, ref int prox)
        {
            FormaNaFolha c = f.Copia();
            if (c.Nova)
            {
                c.ElementoId = prox++;
                // Keeps the draft id so the saved shape can still be matched to the one on screen
                // after its Id is replaced.
                c.FormaTelaId = f.Id;
                // id estável pelo elemento previsto.
                c.Id = "el:" + c.ElementoId.ToString();
            }
            return c;
        }

        /// <summary>
        /// Aplica em memória o que a gravação aplica ao projeto: folhas
        /// apagadas saem, folha nova entra com o id previsto, folha alterada é
        /// refeita a partir do rascunho e a inalterada fica como está. O teto
        /// <paramref name="maxPranchas"/> limita quantas folhas são gravadas.
        /// Depois aplica escalas, recortes, larguras de coluna e tipos novos
        /// de viewport às vistas.
        /// </summary>
        public static RetratoDoProjeto Depois(EdicaoPranchas ed, int? maxPranchas = null)
        {
            RetratoDoProjeto ra = ed.Retrato;
            // Project-wide settings are carried over, but the viewport-type list is rebuilt as a
            // new list so that adding predicted types below leaves the edit's own snapshot list
            // unchanged.
            var p = new RetratoDoProjeto
            {
                Lido = true,
                Agrupa = ra.Agrupa,
                ParamGrupoId = ra.ParamGrupoId,
                ParamGrupoNome = ra.ParamGrupoNome,
                PorReferencia = ra.PorReferencia,
                TiposRegiao = ra.TiposRegiao,
                TiposTexto = ra.TiposTexto,
                TiposViewport = ra.TiposViewport.Select(t => t).ToList(),
                FamiliasTitulo = ra.FamiliasTitulo,
            };
            int prox = 900000;
            int qtd = 0;
            // A null ceiling means no limit.
            int teto = maxPranchas ?? int.MaxValue;
            foreach (PranchaTela f in ed.Pranchas)
            {
                // Decided before this sheet is handled, so a sheet that reaches the ceiling is
                // itself still written. With teto 2, the first two sheets that need writing are
                // written and later ones fall back to the project state.
                bool pode = qtd < teto;
                // A sheet that is not new and has no match in the snapshot is neither written nor
                // kept, so it is absent from the result.
                var alvo = f.Nova ? null : ra.Folha(f.Chave);
                if (f.Nova)
                {
                    // A new sheet past the ceiling is left out entirely. The initializer takes its
                    // sheet id from prox before its shapes take theirs.
                    if (pode)
                    {
                        qtd++;
                        p.Folhas.Add(new FolhaDoProjeto
                        {
                            Id = prox++, UniqueId = "uid-" + f.Chave,
                            Numero = f.Numero, Nome = f.Nome, Grupo = f.Grupo,
                            CarimboTipoId = f.CarimboTipoId, CarimboNome = f.CarimboNome,
                            FolhaWMm = f.FolhaWMm, FolhaHMm = f.FolhaHMm,
                            LinhaId = f.Chave,
                            Vistas = f.Vistas.Select(v => v.Copia()).ToList(),
                            Formas = f.Formas.Select(x => _Gravada(x, ref prox)).ToList(),
                        });
                    }
                }
                else if (alvo != null)
                {
                    // Under the ceiling, a deletion uses up one slot and the sheet disappears;
                    // past it, the sheet stays as it was.
                    if (f.Apagada)
                    {
                        // com teto, a retirada conta no número.
                        if (pode) qtd++;
                        else p.Folhas.Add(alvo.CopiaParaLer());
                        continue;
                    }
                    // a folha só é refeita se algo nela mudou em relação ao projeto.
                    bool inalterada = string.Equals(alvo.Grupo ?? "", f.Grupo, StringComparison.OrdinalIgnoreCase)
                        && alvo.Vistas.Count == f.Vistas.Count
                        && !f.Vistas.Any(v =>
                        {
                            var u = alvo.Vistas.FirstOrDefault(x => x.VistaId == v.VistaId);
                            // A view missing from the project copy, or moved by more than 0.05 mm
                            // on either axis, counts as a change.
                            return u == null || Math.Abs(u.XMm - v.XMm) > 0.05 || Math.Abs(u.YMm - v.YMm) > 0.05;
                        })
                        && !f.Formas.Any(x => x.Nova)
                            && f.Formas.Count == alvo.Formas.Count
                        && !f.Vistas.Any(v => ed.Recorte(v.VistaId) != null
                            || ed.Colunas(v.VistaId) != null || ed.Escala(v.VistaId) != null
                            || ed.MovimentosInternos.Any(m => m.VistaId == v.VistaId))
                        && !f.Formas.Any(x =>
                        {
                            var u = alvo.Formas.FirstOrDefault(y => y.Id == x.Id);
                            // Shapes absent from the project copy are skipped here; new shapes are
                            // already caught by the Nova check.
                            return u != null && EdicaoPranchas.FormaEditada(u, x);
                        })
                        && string.Equals(EloDeFolha.SerializarLista(alvo.Elos), EloDeFolha.SerializarLista(f.Elos),
                            StringComparison.Ordinal)
                        && !f.Formas.Any(x =>
                        {
                            var u = alvo.Formas.FirstOrDefault(y => y.Id == x.Id);
                            return u != null && u.Travada != x.Travada;
                        })
                        && !f.Imagens.Any(x =>
                        {
                            var u = alvo.Imagens.FirstOrDefault(y => y.ElementoId == x.ElementoId);
                            return u != null && (u.Travada != x.Travada
                                || Math.Abs(u.WMm - x.WMm) > 0.05 || Math.Abs(u.HMm - x.HMm) > 0.05
                                || Math.Abs(u.XMm - x.XMm) > 0.05 || Math.Abs(u.YMm - x.YMm) > 0.05);
                        })
                        && string.Equals(alvo.Numero ?? "", f.Numero ?? "", StringComparison.Ordinal)
                        && string.Equals(alvo.Nome ?? "", f.Nome ?? "", StringComparison.Ordinal)
                        && !f.Vistas.Any(v =>
                        {
                            var o = alvo.Vistas.FirstOrDefault(x => x.VistaId == v.VistaId);
                            return o != null && (v.NovoTipo != null || v.TipoViewportId != o.TipoViewportId
                                || v.TituloTravado != o.TituloTravado || v.VistaTravada != o.VistaTravada
                                || !string.Equals(v.NumeroDetalhe ?? "", o.NumeroDetalhe ?? "", StringComparison.Ordinal)
                                || Math.Abs(v.TituloRelXMm - o.TituloRelXMm) > 0.05
                                || Math.Abs(v.TituloRelYMm - o.TituloRelYMm) > 0.05);
                        })
                        && !f.Formas.Any(x =>
                        {
                            var o = alvo.Formas.FirstOrDefault(y => y.Id == x.Id);
                            // Only the first point of each shape is compared, with the same 0.05
                            // mm tolerance, so a move is detected but changes further along the
                            // outline are left to FormaEditada.
                            return o != null && x.Pontos.Count > 0 && o.Pontos.Count > 0
                                && (Math.Abs(x.Pontos[0][0] - o.Pontos[0][0]) > 0.05
                                    || Math.Abs(x.Pontos[0][1] - o.Pontos[0][1]) > 0.05);
                        });
                    // Unchanged sheets, and changed sheets past the ceiling, both end up in the
                    // else branch and are copied from the project.
                    if (!inalterada && pode)
                        qtd++;
                    else
                    {
                        p.Folhas.Add(alvo.CopiaParaLer());
                        continue;
                    }
                    // The rebuilt sheet keeps the project identity, title block and size, and
                    // takes number, name, group, views, images, links and shapes from the draft.
                    p.Folhas.Add(new FolhaDoProjeto
                    {
                        Id = alvo.Id, UniqueId = alvo.UniqueId,
                        Numero = f.Numero, Nome = f.Nome, Grupo = f.Grupo,
                        CarimboTipoId = alvo.CarimboTipoId, CarimboNome = alvo.CarimboNome,
                        FolhaWMm = alvo.FolhaWMm, FolhaHMm = alvo.FolhaHMm,
                        FolhaEstimada = alvo.FolhaEstimada, LinhaId = alvo.LinhaId,
                        Vistas = f.Vistas.Select(v => v.Copia()).ToList(),
                        Imagens = f.Imagens.Select(x => x.Copia()).ToList(),
                        Elos = f.Elos.Select(x => x.Copia()).ToList(),
                        Formas = f.Formas.Select(x => _Gravada(x, ref prox)).ToList(),
                    });
                }
            }

            // as três tarefas de corte
            foreach (EscalaDeDetalhe c in ed.Escalas)
            foreach (VistaNaFolha v in p.Folhas.SelectMany(f => f.Vistas).Where(x => x.VistaId == c.VistaId))
            {
                // Scaling runs first, so crop amounts are taken off the scaled size. Example: a
                // 100 mm wide view with Fator 2 and L 10 ends at 190 mm.
                v.WMm *= c.Fator; v.HMm *= c.Fator;
            }
            foreach (RecorteDeVista c in ed.Recortes)
            foreach (VistaNaFolha v in p.Folhas.SelectMany(f => f.Vistas).Where(x => x.VistaId == c.VistaId))
            {
                // These tasks reach every matching view in the result, including views on sheets
                // copied unchanged.
                v.WMm -= c.L + c.R; v.HMm -= c.T + c.B;
                // The position moves by half the imbalance between opposite sides. Example: L 10
                // and R 0 shift X by +5; B 4 and T 0 shift Y by +2.
                v.XMm += (c.L - c.R) / 2; v.YMm += (c.B - c.T) / 2;
            }
            foreach (ColunasDeTabela c in ed.LargurasDeColuna)
            foreach (VistaNaFolha v in p.Folhas.SelectMany(f => f.Vistas).Where(x => x.VistaId == c.VistaId))
            {
                // Example: originals summing to 80 mm and new widths summing to 100 mm give d 20,
                // widening the view by 20 mm and shifting X by 10.
                double d = c.Novas.Sum() - c.Originais.Sum();
                v.WMm += d; v.XMm += d / 2;
                v.LargurasColunaMm = c.Novas;
            }

            // tipo escolhido para a vista gravada: reusa um tipo com o mesmo
            // nome ou cria um previsto com o próximo id.
            foreach (VistaNaFolha v in p.Folhas.SelectMany(f => f.Vistas).Where(x => x.NovoTipo != null).ToList())
            {
                // Names match regardless of case. A type predicted for one view is added to the
                // list, so a later view asking for the same name reuses it instead of creating a
                // second one.
                var existente = p.TiposViewport.FirstOrDefault(t =>
                    string.Equals(t.Nome, v.NovoTipo.Nome, StringComparison.OrdinalIgnoreCase));
                var previsto = existente ?? new TipoDeViewport
                {
                    Id = prox++, Nome = v.NovoTipo.Nome,
                    FamiliaTituloId = v.NovoTipo.FamiliaTituloId,
                    FamiliaTituloNome = v.NovoTipo.FamiliaTituloNome,
                    MostrarTitulo = v.NovoTipo.MostrarTitulo,
                };
                if (existente == null)
                    p.TiposViewport.Add(previsto);
                v.TipoViewportId = previsto.Id;
                v.TipoViewportNome = previsto.Nome;
                // Clearing it marks the view's type request as resolved in the result.
                v.NovoTipo = null;
            }
            return p;
        }
    }
}
