/*
 * Builds the merged document and checks it before anything is written. Montar reads the first
 * sheet and uses it as the destination, trimming its layouts to the useful ones. Each later sheet
 * is read, checked, given a model-space shift to a cell in a grid, has its table names resolved,
 * and then has its model entities and each useful paper layout cloned into the destination. Each
 * sheet's counts, region, shift and created layouts go into one FolhaRelatorio. Checar then
 * compares layout order, model entity counts and every viewport's view window against the shifted
 * regions, and throws FalhaJuncao if anything is wrong.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Collections;
using ACadSharp.Tables;
using CSMath;

namespace Artemis.DwgUnico
{
    public sealed partial class JuncaoDwg
    {
        /// <summary>
        /// Junta as pranchas na primeira: o model de cada uma vai deslocado para
        /// a sua casa numa grade, e cada folha de papel util vira uma folha nova.
        /// Confere o resultado antes de devolver.
        /// </summary>
        public CadDocument Montar(IList<FolhaEntrada> folhas, string saidaFinal, ResultadoJuncao res)
        {
            // An empty list is a usage error, raised before any file is read.
            if (folhas == null || folhas.Count == 0)
                throw new FalhaJuncao(CodigoSaida.Uso, "Nenhuma prancha para juntar.");

            // usados is shared by every SanitizarNomeLayout call, so layout names stay unique
            // across all sheets. nomes keeps the final names in tab order for Checar.
            List<string> usados = new List<string>();
            List<string> nomes = new List<string>();
            // Output folder, used to rewrite xref and image paths relative to the merged file.
            string pastaSaida = Path.GetDirectoryName(Path.GetFullPath(saidaFinal));
            int total = folhas.Count;
            Stopwatch sw = Stopwatch.StartNew();

            _op.Progresso(1, total, "Lendo a prancha 1 de " + total);
            // Sheet 1 becomes the destination. Its model entities stay where they are, and the
            // other sheets are placed around its region.
            CadDocument destino = Ler(folhas[0].Caminho);
            // Each check throws FalhaJuncao and stops the whole merge, so a rejected first sheet
            // means nothing is merged.
            ConferirVersaoEntrada(destino, folhas[0].Caminho);
            ConferirXref(destino, folhas[0].Caminho);
            if (!_op.TesteSemConferirGeometria)
                ConferirGeometria(destino, folhas[0].Caminho);
            FolhaRelatorio rel0 = new FolhaRelatorio { Indice = 1, Arquivo = Path.GetFileName(folhas[0].Caminho), MsLeitura = sw.ElapsedMilliseconds };
            sw.Restart();

            // Must run before the unused layouts are removed below, since it decides which layouts
            // stay.
            List<Layout> uteis0 = LayoutsDePapelUteis(destino);
            string pasta0 = Path.GetDirectoryName(Path.GetFullPath(folhas[0].Caminho));
            // Sheet 1's model region anchors the grid; its shift stays zero.
            rel0.Regiao = RegiaoModel(destino, uteis0, pasta0);
            rel0.ModelFonte = destino.ModelSpace.Entities.Count();

            // Paper layouts that are not useful are removed, together with their block records, so
            // the merged file only keeps the sheets that are published.
            foreach (Layout sobra in destino.Layouts.Where(delegate (Layout l) { return l.Name != "Model" && !uteis0.Contains(l); }).ToList())
            {
                Layout removido;
                destino.Layouts.Remove(sobra.Name, out removido);
                if (removido != null && removido.AssociatedBlock != null && destino.BlockRecords.Contains(removido.AssociatedBlock.Name))
                    destino.BlockRecords.Remove(removido.AssociatedBlock.Name);
            }

            int tab = 1;
            foreach (Layout lay in uteis0)
            {
                // A sheet with one useful layout uses NomeLayout as is. With several, " 1", " 2",
                // … are appended before sanitizing.
                string nome = SanitizarNomeLayout(uteis0.Count == 1 ? folhas[0].NomeLayout : folhas[0].NomeLayout + " " + tab, usados, 255);
                nomes.Add(nome);
                lay.Name = nome;
                // tab keeps counting across all sheets, which gives the order Checar expects.
                lay.TabOrder = tab++;
                rel0.Layouts.Add(nome);
                // The main viewport is found first, the other viewports are moved after it, and
                // only then is the page configured. ConfigurarPagina may resize that main
                // viewport.
                Viewport geral0 = AcharGeral(lay.AssociatedBlock);
                NormalizarViewports(lay.AssociatedBlock, geral0);
                // The destination is passed as docSeCorrente, so if this layout is the current
                // paper space its header limits follow the new page.
                string pagina = ConfigurarPagina(lay, geral0, ExtensaoPapel(destino, lay), MmPorUnidade(destino), destino);
                if (pagina != null) rel0.Renomeadas.Add(pagina);
                rel0.LayoutsNoUnico.Add(new KeyValuePair<Layout, Viewport>(lay, geral0));
                // Counts viewports other than the main one, matching what Checar inspects.
                rel0.Viewports += lay.AssociatedBlock.Entities.OfType<Viewport>().Count(delegate (Viewport v) { return v != geral0; });
                rel0.PapelCopiadas += lay.AssociatedBlock.Entities.Count();
            }
            rel0.Layout = string.Join(" | ", rel0.Layouts);
            // Sheet 1's model is not copied, so copied equals source and Checar's count matches
            // for it.
            rel0.ModelCopiadas = rel0.ModelFonte;
            // Paths are rewritten only with the Manter policy; with Rejeitar, ConferirXref has
            // already refused sheets that have xrefs.
            if (_op.Xref == PoliticaXref.Manter)
                CorrigirCaminhosXref(destino, destino, pasta0, pastaSaida, rel0);
            CorrigirCaminhosImagem(destino, pastaSaida, rel0);
            rel0.MsCopia = sw.ElapsedMilliseconds;
            res.Folhas.Add(rel0);

            // grade: porLinha pranchas por linha, da esquerda para a direita e
            // de cima para baixo, com folga proporcional a maior prancha
            double direita = rel0.Regiao.HasValue ? rel0.Regiao.Value.Max.X : 0;
            // Largest sheet width and height seen so far, used to size the gap between cells.
            double larguraMax = rel0.Regiao.HasValue ? rel0.Regiao.Value.Max.X - rel0.Regiao.Value.Min.X : 0;
            double alturaMax = rel0.Regiao.HasValue ? rel0.Regiao.Value.Max.Y - rel0.Regiao.Value.Min.Y : 0;
            // Sheets per row: ceil(sqrt(total)). For example 5 sheets give 3 per row and 9 give 3.
            int porLinha = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(total)));
            // esquerda is the left edge of column 0, topo the top of the current row and fundo the
            // lowest point placed in it so far.
            double esquerda = rel0.Regiao.HasValue ? rel0.Regiao.Value.Min.X : 0;
            double topo = rel0.Regiao.HasValue ? rel0.Regiao.Value.Max.Y : 0;
            double fundo = rel0.Regiao.HasValue ? rel0.Regiao.Value.Min.Y : 0;
            // Sheet 1 already fills the first cell of the first row.
            int naLinha = 1;

            for (int i = 1; i < total; i++)
            {
                FolhaRelatorio rel = new FolhaRelatorio { Indice = i + 1, Arquivo = Path.GetFileName(folhas[i].Caminho) };
                _op.Progresso(i + 1, total, "Lendo a prancha " + (i + 1) + " de " + total);
                sw.Restart();
                CadDocument src = Ler(folhas[i].Caminho);
                ConferirVersaoEntrada(src, folhas[i].Caminho);
                ConferirXref(src, folhas[i].Caminho);
                if (!_op.TesteSemConferirGeometria)
                    ConferirGeometria(src, folhas[i].Caminho);
                rel.MsLeitura = sw.ElapsedMilliseconds;
                sw.Restart();
                _op.Progresso(i + 1, total, "Juntando a prancha " + (i + 1) + " de " + total);

                string pasta = Path.GetDirectoryName(Path.GetFullPath(folhas[i].Caminho));
                List<Layout> uteis = LayoutsDePapelUteis(src);
                // Region in the sheet's own coordinates; Checar uses its shifted form.
                rel.Regiao = RegiaoModel(src, uteis, pasta);
                rel.ModelFonte = src.ModelSpace.Entities.Count();

                // A sheet with no region (no finite entities and no viewport windows) is not
                // shifted and does not take a grid cell.
                XYZ desloc = XYZ.Zero;
                if (rel.Regiao.HasValue)
                {
                    BoundingBox reg = rel.Regiao.Value;
                    larguraMax = Math.Max(larguraMax, reg.Max.X - reg.Min.X);
                    alturaMax = Math.Max(alturaMax, reg.Max.Y - reg.Min.Y);
                    // The gap is a quarter of the largest sheet so far, but never below FolgaMin.
                    // With a largest side of 40000 it is 10000.
                    double folga = Math.Max(_op.FolgaMin, 0.25 * Math.Max(larguraMax, alturaMax));
                    // Row full: the next row starts one gap below the lowest point of this row and
                    // back at the left edge. fundo is reset to MaxValue so Math.Min below starts
                    // over.
                    if (naLinha >= porLinha)
                    {
                        topo = fundo - folga;
                        direita = esquerda - folga;
                        fundo = double.MaxValue;
                        naLinha = 0;
                    }
                    // dx rounds up and dy rounds down to multiples of 1000, so the sheet's left
                    // edge is at or past direita + folga and its top at or below topo. For direita
                    // 50000, folga 12500 and reg.Min.X 0: dx = 63000. For topo 30000 and reg.Max.Y
                    // 28000: dy = 2000.
                    double dx = Math.Ceiling((direita + folga - reg.Min.X) / 1000) * 1000;
                    double dy = Math.Floor((topo - reg.Max.Y) / 1000) * 1000;
                    desloc = new XYZ(dx, dy, 0);
                    if (_op.TesteSemDeslocamento)
                        desloc = XYZ.Zero;
                    direita = reg.Max.X + desloc.X;
                    fundo = Math.Min(fundo, reg.Min.Y + desloc.Y);
                    naLinha++;
                }
                // A shift built from a non-finite region would place every entity at NaN, so the
                // merge stops here.
                if (double.IsNaN(desloc.X) || double.IsInfinity(desloc.X) || double.IsNaN(desloc.Y) || double.IsInfinity(desloc.Y))
                    throw new FalhaJuncao(CodigoSaida.Conferencia,
                        "Deslocamento invalido (NaN) calculado para a prancha " + (i + 1) + " — a caixa do conteudo dela nao e finita.");
                rel.Deslocamento = desloc;

                // src is passed as both source and destination: the paths are rewritten in the
                // source before cloning, so the clones carry the new paths.
                if (_op.Xref == PoliticaXref.Manter)
                    CorrigirCaminhosXref(src, src, pasta, pastaSaida, rel);
                CorrigirCaminhosImagem(src, pastaSaida, rel);
                // Renames happen in the source before cloning, so the clones refer to the right
                // layers, styles and blocks.
                ResolverNomes(src, destino, rel);
                // Text style names before this sheet is cloned, so CopiarXDataEstilosNovos can
                // tell which styles this sheet brought in.
                HashSet<string> estilosAntes = new HashSet<string>(destino.TextStyles.Select(delegate (TextStyle s) { return s.Name; }), StringComparer.OrdinalIgnoreCase);

                // Source handle to clone, used to rewire the boundaries of associative hatches
                // once all model entities are copied.
                Dictionary<ulong, Entity> mapa = new Dictionary<ulong, Entity>();
                List<KeyValuePair<Hatch, Hatch>> hachuras = new List<KeyValuePair<Hatch, Hatch>>();
                foreach (Entity e in src.ModelSpace.Entities.ToList())
                {
                    try
                    {
                        // If the destination already has a named block with this name, the source
                        // definition is emptied before the insert is cloned.
                        EsvaziarBlocoJaImportado(e, destino);
                        Entity copia = (Entity)e.Clone();
                        CopiarXData(e, copia);
                        if (desloc.X != 0 || desloc.Y != 0 || desloc.Z != 0)
                            Translacao.Transladar(copia, desloc);
                        destino.ModelSpace.Entities.Add(copia);
                        // Keyed by the source handle; handles of the two documents never meet in
                        // this map.
                        mapa[e.Handle] = copia;
                        if (e is Hatch)
                            hachuras.Add(new KeyValuePair<Hatch, Hatch>((Hatch)e, (Hatch)copia));
                        rel.ModelCopiadas++;
                    }
                    catch (OutOfMemoryException)
                    {
                        throw;
                    }
                    catch (FalhaJuncao)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        rel.ModelFalhas++;
                        // Up to 20 messages per sheet, shared with other failure kinds.
                        if (rel.Falhas.Count < 20)
                            rel.Falhas.Add("model " + e.ObjectName + " h" + e.Handle.ToString("X") + ": " + ex.GetType().Name + " " + ex.Message);
                    }
                }
                // Run after the loop, so boundary entities cloned after their hatch are already in
                // the map.
                ReligarHachuras(hachuras, mapa, rel);

                int n = 1;
                foreach (Layout lsrc in uteis)
                {
                    string nome = SanitizarNomeLayout(uteis.Count == 1 ? folhas[i].NomeLayout : folhas[i].NomeLayout + " " + n, usados, 255);
                    nomes.Add(nome);
                    n++;
                    string bloco;
                    // Paper-space block names are "*Paper_Space" plus _papelSeq, a counter shared
                    // across sheets, skipping any name the destination already has.
                    do { bloco = "*Paper_Space" + (_papelSeq++).ToString(CI); }
                    while (destino.BlockRecords.Contains(bloco));

                    // A new layout comes with its own block record. The main viewport is read from
                    // that block just below.
                    Layout novo = new Layout(nome, bloco);
                    CopiarPlotagem(lsrc, novo, _op.Aviso);
                    // Must follow CopiarPlotagem, because it overwrites flags, limits and extents
                    // that CopiarPlotagem just copied.
                    AjustarVariaveisDoLayoutCorrente(src, lsrc, novo, rel);
                    novo.TabOrder = tab++;
                    destino.Layouts.Add(novo);
                    rel.Layouts.Add(nome);

                    Dictionary<ulong, Entity> mapaPapel = new Dictionary<ulong, Entity>();
                    Viewport geralFonte = AcharGeral(lsrc.AssociatedBlock);
                    Viewport geralNovo = novo.AssociatedBlock.Entities.OfType<Viewport>().FirstOrDefault();
                    if (geralFonte != null && geralNovo != null)
                    {
                        // The new layout's main viewport takes the source's placement and view. It
                        // is a paper viewport, so it is not shifted.
                        geralNovo.Center = geralFonte.Center;
                        geralNovo.Width = geralFonte.Width;
                        geralNovo.Height = geralFonte.Height;
                        geralNovo.ViewCenter = geralFonte.ViewCenter;
                        geralNovo.ViewHeight = geralFonte.ViewHeight;
                        geralNovo.ViewTarget = geralFonte.ViewTarget;
                        geralNovo.Status = geralFonte.Status;
                        // Mapped so a viewport clipped by the main viewport can be relinked.
                        mapaPapel[geralFonte.Handle] = geralNovo;
                    }
                    else
                    {
                        rel.Falhas.Add("viewport-geral: fonte=" + (geralFonte != null) + " novo=" + (geralNovo != null));
                    }

                    List<KeyValuePair<Hatch, Hatch>> hachurasPapel = new List<KeyValuePair<Hatch, Hatch>>();
                    foreach (Entity e in lsrc.AssociatedBlock.Entities.ToList())
                    {
                        // The source main viewport is skipped only if the new layout has its own;
                        // otherwise it is cloned like any other entity.
                        if (geralNovo != null && e == geralFonte) continue;
                        try
                        {
                            EsvaziarBlocoJaImportado(e, destino);
                            Entity copia = (Entity)e.Clone();
                            CopiarXData(e, copia);
                            Viewport vp = copia as Viewport;
                            if (vp != null)
                            {
                                // Each viewport's view moves by the sheet's model shift, so it
                                // still shows the same drawing.
                                DeslocarVista(vp, desloc);
                                rel.Viewports++;
                            }
                            novo.AssociatedBlock.Entities.Add(copia);
                            // After the clone is added: frozen layers are matched by name to the
                            // destination's layers, which ResolverNomes has already settled.
                            if (vp != null)
                                CongeladasDoViewport((Viewport)e, vp, destino, rel);
                            if (e is Hatch)
                                hachurasPapel.Add(new KeyValuePair<Hatch, Hatch>((Hatch)e, (Hatch)copia));
                            mapaPapel[e.Handle] = copia;
                            rel.PapelCopiadas++;
                        }
                        catch (OutOfMemoryException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            rel.PapelFalhas++;
                            if (rel.Falhas.Count < 20)
                                rel.Falhas.Add("papel " + e.ObjectName + ": " + ex.GetType().Name + " " + ex.Message);
                        }
                    }
                    // Called again because cloning may have left viewports before the main one in
                    // the new block.
                    NormalizarViewports(novo.AssociatedBlock, geralNovo);

                    // docSeCorrente is null: a new layout never updates the destination header
                    // limits.
                    string pagina = ConfigurarPagina(novo, geralNovo, ExtensaoPapel(src, lsrc), MmPorUnidade(src), null);
                    if (pagina != null) rel.Renomeadas.Add(pagina);
                    ReligarHachuras(hachurasPapel, mapaPapel, rel);
                    // A cloned viewport still points at the source boundary entity; both the
                    // viewport and its boundary are looked up by source handle and the clone is
                    // pointed at the cloned boundary.
                    foreach (Viewport vf in lsrc.AssociatedBlock.Entities.OfType<Viewport>().Where(delegate (Viewport v) { return v.Boundary != null; }))
                    {
                        Entity vc, bc;
                        if (mapaPapel.TryGetValue(vf.Handle, out vc) && mapaPapel.TryGetValue(vf.Boundary.Handle, out bc))
                            ((Viewport)vc).Boundary = bc;
                        else
                            rel.Falhas.Add("viewport clip nao religado h" + vf.Handle.ToString("X"));
                    }
                    rel.LayoutsNoUnico.Add(new KeyValuePair<Layout, Viewport>(novo, geralNovo));
                }

                // Done after all layouts so styles added by model and paper entities alike are
                // counted.
                string xd = CopiarXDataEstilosNovos(src, destino, estilosAntes);
                if (xd != null) rel.Renomeadas.Add(xd);
                rel.Layout = string.Join(" | ", rel.Layouts);
                rel.MsCopia = sw.ElapsedMilliseconds;
                res.Folhas.Add(rel);
                // Drops the source, clears the block box cache (keyed by this sheet's blocks) and
                // collects, so one sheet's memory is freed before the next is read. MemMB is
                // measured after that.
                src = null;
                _caixaBloco.Clear();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                rel.MemMB = GC.GetTotalMemory(true) / 1048576L;
            }

            _op.Progresso(total, total, "Conferindo o DWG unico antes de gravar");
            // Checar throws on any problem, so a document that fails the check is never returned.
            Checar(destino, nomes, res);
            res.Layouts = nomes;
            return destino;
        }

        /// <summary>
        /// Conferencia antes de gravar: folhas na ordem pedida, contagem do model,
        /// centro de cada viewport dentro da propria prancha e nenhum viewport
        /// enxergando outra prancha. Qualquer problema para a juncao.
        /// </summary>
        public static void Checar(CadDocument doc, IList<string> esperados, ResultadoJuncao res)
        {
            List<string> problemas = new List<string>();
            // Layouts other than Model, in tab order, compared with the names Montar produced.
            List<string> folhas = doc.Layouts.Where(delegate (Layout l) { return l.Name != "Model"; })
                                             .OrderBy(delegate (Layout l) { return l.TabOrder; })
                                             .Select(delegate (Layout l) { return l.Name; }).ToList();
            // Ordinal comparison: the names must match exactly, including case.
            bool igual = folhas.Count == esperados.Count && folhas.SequenceEqual(esperados, StringComparer.Ordinal);
            res.Checagens.Add("C1 layouts: " + folhas.Count + " de " + esperados.Count + " esperados, ordem " + (igual ? "igual" : "DIFERENTE"));
            if (!igual)
                problemas.Add("as folhas do arquivo unico (" + folhas.Count + ") nao batem com as pranchas pedidas (" + esperados.Count + ") na ordem");

            int somaFontes = 0, comDiferenca = 0;
            foreach (FolhaRelatorio p in res.Folhas)
            {
                // The sum includes sheet 1, whose entities were in the destination from the start.
                somaFontes += p.ModelFonte;
                // A sheet is flagged if any model entity was not copied or any model or paper
                // entity failed.
                if (p.ModelCopiadas != p.ModelFonte || p.ModelFalhas > 0 || p.PapelFalhas > 0)
                {
                    comDiferenca++;
                    problemas.Add("prancha " + p.Indice + ": model " + p.ModelCopiadas + " de " + p.ModelFonte + " copiadas (" + p.ModelFalhas +
                        " falhas), papel com " + p.PapelFalhas + " falhas" + (p.Falhas.Count > 0 ? " — " + p.Falhas[0] : ""));
                }
            }
            // The merged model must hold exactly the sum of the source model counts.
            int noUnico = doc.ModelSpace.Entities.Count();
            res.Checagens.Add("C2 model: " + noUnico + " entidades no unico, soma das fontes " + somaFontes + ", pranchas com diferenca " + comDiferenca);
            if (noUnico != somaFontes)
                problemas.Add("o model do arquivo unico tem " + noUnico + " entidades, a soma das pranchas e " + somaFontes);

            int conferidos = 0, fora = 0, cruzados = 0;
            // Index j holds sheet j+1, since Montar adds the reports in sheet order with Indice
            // equal to position + 1.
            List<BoundingBox?> regioes = res.Folhas.Select(delegate (FolhaRelatorio f) { return f.RegiaoDeslocada; }).ToList();
            foreach (FolhaRelatorio r in res.Folhas)
            {
                BoundingBox? propria = r.RegiaoDeslocada;
                foreach (KeyValuePair<Layout, Viewport> par in r.LayoutsNoUnico)
                {
                    foreach (Viewport w in par.Key.AssociatedBlock.Entities.OfType<Viewport>())
                    {
                        double hw, hh;
                        // The main viewport and viewports with no valid size are not checked.
                        if (w == par.Value || !Meias(w, out hw, out hh)) continue;
                        conferidos++;
                        // ViewCenter is in the view plane, relative to the view target; the sheet
                        // regions are projected into that same plane for comparison.
                        Dcs dcs = BaseDcs(w);
                        double cx = w.ViewCenter.X;
                        double cy = w.ViewCenter.Y;
                        if (propria.HasValue)
                        {
                            // World-space centre, built only for the error message.
                            XYZ centro = new XYZ(dcs.O.X + dcs.X.X * cx + dcs.Y.X * cy,
                                                 dcs.O.Y + dcs.X.Y * cx + dcs.Y.Y * cy,
                                                 dcs.O.Z + dcs.X.Z * cx + dcs.Y.Z * cy);
                            double[] caixa = Projetar(propria.Value, dcs);
                            // Tolerance is 1e-6 of the projected box's larger side (at least 1e-6)
                            // plus 0.001. A 100000-wide box gives 0.101.
                            double tol = 1e-6 * Math.Max(1, Math.Max(Math.Abs(caixa[2] - caixa[0]), Math.Abs(caixa[3] - caixa[1]))) + 0.001;
                            if (cx < caixa[0] - tol || cx > caixa[2] + tol || cy < caixa[1] - tol || cy > caixa[3] + tol)
                            {
                                fora++;
                                problemas.Add("prancha " + r.Indice + " folha '" + par.Key.Name + "': o centro de um viewport (" + F(centro) + ") caiu fora da regiao da propria prancha");
                            }
                        }
                        // The view window (cx ± hw, cy ± hh) is tested against every other sheet's
                        // projected region. Strict comparisons mean windows that only touch an
                        // edge do not count.
                        for (int j = 0; j < regioes.Count; j++)
                        {
                            if (j == r.Indice - 1 || !regioes[j].HasValue) continue;
                            double[] outra = Projetar(regioes[j].Value, dcs);
                            if (outra[0] < cx + hw && outra[2] > cx - hw && outra[1] < cy + hh && outra[3] > cy - hh)
                            {
                                cruzados++;
                                // All overlaps are counted, but only the first six are described.
                                if (cruzados <= 6)
                                    problemas.Add("prancha " + r.Indice + " folha '" + par.Key.Name + "': um viewport" +
                                        (Planta(w) ? "" : " (vista 3D/nao-planta)") + " enxerga a regiao da prancha " + (j + 1));
                            }
                        }
                    }
                }
            }
            res.Checagens.Add("C3 viewports: " + conferidos + " conferidos, centro fora da propria prancha " + fora);
            res.Checagens.Add("C4 viewports que enxergam outra prancha: " + cruzados);
            // The message lists up to eight problems and gives the count of the rest.
            if (problemas.Count > 0)
                throw new FalhaJuncao(CodigoSaida.Conferencia,
                    "A conferencia antes de gravar falhou (nada foi gravado): " + string.Join("; ", problemas.Take(8)) +
                    (problemas.Count > 8 ? " (+" + (problemas.Count - 8) + ")" : ""));
        }

        /// <summary>Caixa projetada no plano da vista: { minX, minY, maxX, maxY }.</summary>
        static double[] Projetar(BoundingBox bx, Dcs d)
        {
            // All eight corners are projected because a tilted or twisted view can make any corner
            // the extreme one. Each corner is measured from the view target along the view's X and
            // Y axes.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (double x in new double[] { bx.Min.X, bx.Max.X })
            {
                foreach (double y in new double[] { bx.Min.Y, bx.Max.Y })
                {
                    foreach (double z in new double[] { bx.Min.Z, bx.Max.Z })
                    {
                        double rx = x - d.O.X, ry = y - d.O.Y, rz = z - d.O.Z;
                        double u = rx * d.X.X + ry * d.X.Y + rz * d.X.Z;
                        double v = rx * d.Y.X + ry * d.Y.Y + rz * d.Y.Z;
                        minX = Math.Min(minX, u);
                        maxX = Math.Max(maxX, u);
                        minY = Math.Min(minY, v);
                        maxY = Math.Max(maxY, v);
                    }
                }
            }
            return new double[] { minX, minY, maxX, maxY };
        }

        /// <summary>
        /// Three decimals at most, invariant culture: (1.5,2,0).
        /// </summary>
        public static string F(XYZ p)
        {
            return "(" + p.X.ToString("0.###", CI) + "," + p.Y.ToString("0.###", CI) + "," + p.Z.ToString("0.###", CI) + ")";
        }
    }
}
