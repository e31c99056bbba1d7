using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Artemis.DwgUnico
{
    /// <summary>
    /// XData de estilos, religacao de associativas e caminhos de xref/imagem.
    /// </summary>
    public sealed partial class JuncaoDwg
    {
        /// <summary>
        /// Estilos de texto criados nesta folha recebem o XData do estilo da fonte
        /// (onde vive a familia/negrito TrueType).
        /// </summary>
        string CopiarXDataEstilosNovos(CadDocument src, CadDocument destino, ISet<string> antes)
        {
            // Counts are only for the report line.
            int novos = 0, tinham = 0, semXData = 0;
            Dictionary<string, TextStyle> fonte = new Dictionary<string, TextStyle>(StringComparer.OrdinalIgnoreCase);
            foreach (TextStyle f in src.TextStyles) fonte[f.Name] = f;

            foreach (TextStyle e in destino.TextStyles.ToList())
            {
                // Only styles that appeared in the destination while this sheet was added are
                // treated.
                if (antes.Contains(e.Name)) continue;
                novos++;
                TextStyle mat;
                if (!fonte.TryGetValue(e.Name, out mat) || mat == null || !mat.ExtendedData.Any()) { semXData++; continue; }
                int antesN = e.ExtendedData.Count();
                CopiarXData(mat, e);
                // Counted only if copying actually added an application entry.
                if (e.ExtendedData.Count() > antesN) tinham++;
            }
            if (novos == 0) return null;
            return "estilo_texto: " + novos + " novo(s) nesta folha, XData da fonte (familia/negrito TrueType) copiada em " + tinham + " de " + novos +
                (semXData > 0 ? " (" + semXData + " sem XData na fonte)" : "");
        }

        void CopiarXData(CadObject de, CadObject para)
        {
            try
            {
                foreach (KeyValuePair<AppId, ACadSharp.XData.ExtendedData> kv in de.ExtendedData)
                {
                    // Existing entries on the target are never overwritten.
                    if (!para.ExtendedData.ContainsKeyName(kv.Key.Name))
                        para.ExtendedData.Add(kv.Key.Name, new ACadSharp.XData.ExtendedData(kv.Value.Records));
                }
            }
            catch (Exception e)
            {
                _falhasXData++;
                if (_falhasXData < 3) _op.Aviso("XData nao copiada: " + e.Message);
            }
        }

        /// <summary>
        /// Religa os caminhos de cada hachura associativa clonada as entidades
        /// clonadas do contorno; se alguma do contorno nao tiver par, a hachura
        /// deixa de ser associativa e isso vai para o relatorio.
        /// </summary>
        static void ReligarHachuras(List<KeyValuePair<Hatch, Hatch>> pares, Dictionary<ulong, Entity> mapa, FolhaRelatorio rel)
        {
            foreach (KeyValuePair<Hatch, Hatch> par in pares)
            {
                Hatch de = par.Key, para = par.Value;
                // Only associative hatches get their links rebuilt.
                if (!de.IsAssociative) continue;
                bool tudo = true;
                List<Hatch.BoundaryPath> pf = de.Paths.ToList(), pn = para.Paths.ToList();
                // Paths are matched by position, assuming the clone keeps the path order.
                for (int i = 0; i < pf.Count && i < pn.Count; i++)
                {
                    pn[i].Entities.Clear();
                    foreach (Entity e in pf[i].Entities)
                    {
                        Entity a;
                        // The boundary's clone is looked up by the source handle in the map filled
                        // during copying.
                        if (e != null && mapa.TryGetValue(e.Handle, out a))
                        {
                            pn[i].Entities.Add(a);
                            // The hatch is added as a reactor on the boundary copy so edits to the
                            // boundary still reach the hatch.
                            a.AddReactor(para); 
                        }
                        else tudo = false;
                    }
                }
                if (!tudo)
                {
                    // One missing boundary entity turns off associativity for the whole hatch.
                    para.IsAssociative = false;
                    rel.Renomeadas.Add("hachura: associatividade desligada h" + de.Handle.ToString("X"));
                }
            }
        }

        // ==================================================================
        // Layouts de papel
        // ==================================================================

        /// <summary>
        /// Camadas congeladas do viewport clonado passam a ser as camadas de mesmo
        /// nome do destino; camada sem par vai para as falhas.
        /// </summary>
        static void CongeladasDoViewport(Viewport src, Viewport cl, CadDocument destino, FolhaRelatorio rel)
        {
            if (src.FrozenLayers == null || src.FrozenLayers.Count == 0) return;
            cl.FrozenLayers.Clear();
            foreach (Layer l in src.FrozenLayers)
            {
                // Looks up the layer by name after renaming, so a renamed layer matches its
                // renamed counterpart.
                if (l != null && destino.Layers.Contains(l.Name)) cl.FrozenLayers.Add(destino.Layers[l.Name]);
                else rel.Falhas.Add("vp: camada congelada sem par no destino: " + (l != null ? l.Name : "null"));
            }
        }

        /// <summary>
        /// Caminho de xref passa a valer a partir da pasta do arquivo unico
        /// (relativo quando fica no mesmo disco).
        /// </summary>
        void CorrigirCaminhosXref(CadDocument src, CadDocument destino, string pastaFonte, string pastaSaida, FolhaRelatorio rel)
        {
            foreach (BlockRecord b in src.BlockRecords.Where(EhXref).ToList())
            {
                if (!destino.BlockRecords.Contains(b.Name)) continue;
                BlockRecord alvo = destino.BlockRecords[b.Name];
                string atual = b.BlockEntity != null ? b.BlockEntity.XRefPath : null;
                // Skips the entry when the destination block has a different path, so a same-name
                // block from another sheet is not repointed.
                if (string.IsNullOrEmpty(atual) || alvo.BlockEntity == null || alvo.BlockEntity.XRefPath != atual) continue;
                // When source and destination are the same document, already rewritten blocks are
                // skipped.
                if (src == destino && _jaCorrigidos.Contains(b)) continue;

                string abs = Path.IsPathRooted(atual) ? atual : Path.GetFullPath(Path.Combine(pastaFonte, atual));
                string novo = abs;
                // A relative path is only possible when the drive root matches; otherwise the
                // absolute path is kept.
                if (string.Equals(Path.GetPathRoot(abs), Path.GetPathRoot(pastaSaida), StringComparison.OrdinalIgnoreCase))
                    novo = CaminhoRelativo(pastaSaida, abs);
                if (novo != atual)
                {
                    alvo.BlockEntity.XRefPath = novo;
                    _jaCorrigidos.Add(alvo);
                    rel.Renomeadas.Add("xref '" + b.Name + "': '" + atual + "' -> '" + novo + "'" + (File.Exists(abs) ? "" : " (ARQUIVO NAO EXISTE)"));
                }
            }
        }

        /// <summary>
        /// Caminho relativo de imagem (a partir da pasta de origem das imagens)
        /// passa a valer a partir da pasta do arquivo unico.
        /// </summary>
        void CorrigirCaminhosImagem(CadDocument src, string pastaSaida, FolhaRelatorio rel)
        {
            if (string.IsNullOrEmpty(_op.PastaOrigemImagens)) return;
            try
            {
                foreach (ImageDefinition def in src.ImageDefinitions.ToList())
                {
                    string atual = def.FileName;
                    // Absolute paths are left alone; relative ones are resolved against the
                    // configured image folder.
                    if (string.IsNullOrEmpty(atual) || Path.IsPathRooted(atual)) continue;
                    string abs = Path.GetFullPath(Path.Combine(_op.PastaOrigemImagens, atual));
                    string novo = string.Equals(Path.GetPathRoot(abs), Path.GetPathRoot(pastaSaida), StringComparison.OrdinalIgnoreCase)
                        ? CaminhoRelativo(pastaSaida, abs) : abs;
                    def.FileName = novo;
                    rel.Renomeadas.Add("imagem: '" + atual + "' -> '" + novo + "'" + (File.Exists(abs) ? "" : " (ARQUIVO NAO EXISTE)"));
                }
            }
            catch (Exception e)
            {
                _op.Aviso("caminho de imagem nao conferido na prancha " + rel.Indice + ": " + e.Message);
            }
        }

        static string CaminhoRelativo(string deDir, string para)
        {
            char sep = Path.DirectorySeparatorChar;
            // A trailing separator is needed so the Uri treats the folder as a directory, not a
            // file.
            Uri de = new Uri(Path.GetFullPath(deDir).TrimEnd(sep) + sep);
            Uri alvo = new Uri(Path.GetFullPath(para));
            string r = Uri.UnescapeDataString(de.MakeRelativeUri(alvo).ToString()).Replace('/', sep);
            // Example: "img\a.png" becomes ".\img\a.png"; a path into a parent folder keeps its
            // "..".
            return r.StartsWith("..") ? r : "." + sep + r;
        }

        /// <summary>
        /// Insercao de bloco nomeado que o destino ja tem: a definicao da fonte e
        /// esvaziada antes de clonar a insercao.
        /// </summary>
        static void EsvaziarBlocoJaImportado(Entity e, CadDocument destino)
        {
            // Emptying the source definition keeps the clone from bringing a second copy of a
            // block the destination already has.
            Insert ins = e as Insert;
            if (ins == null || ins.Block == null) return;
            BlockRecord b = ins.Block;
            // Anonymous blocks and xrefs keep their content, since they were renamed or are
            // resolved separately.
            if (b.IsAnonymous || EhXref(b)) return;
            if (!destino.BlockRecords.Contains(b.Name)) return;
            if (b.Entities.Count() == 0) return;
            b.Entities.Clear();
        }
    }
}
