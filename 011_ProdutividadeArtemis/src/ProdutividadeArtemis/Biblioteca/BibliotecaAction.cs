/*
 * Manages a family library on disk. The base folder holds one subfolder per category, and each
 * item file (.rfa, .rvt or image) there can have a sibling .png thumbnail, a metadata file whose
 * path comes from MetaBiblioteca.CaminhoInfo, and a .spin\<name> subfolder. The list, rename,
 * move, copy, import and remove operations treat these pieces as one set through _Conjunto and
 * _PastaSpin, which build source and destination lists in the same order. The Revit methods load
 * families and save project families or selections into the library as .rfa or .rvt files. They
 * also copy view templates, pipe types and grouped pre-modelled elements back into a project. Most
 * of them open their own transactions, but CarregarNoProjeto needs the caller's transaction to be
 * open already.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Regex = System.Text.RegularExpressions.Regex;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.Biblioteca
{
    /// <summary>
    /// Biblioteca de Famílias: a pasta da biblioteca guarda uma subpasta por categoria, e em cada
    /// uma os itens (.rfa = família, .rvt = pré-modelagem / sistema / modelos de vista, imagens)
    /// com a miniatura (&lt;nome&gt;.png), o .info (MetaBiblioteca) e os subcomponentes em .spin\&lt;nome&gt;.
    /// O que toca o Revit roda no thread da API (BibliotecaApiHandler).
    /// </summary>
    public static class BibliotecaAction
    {
        /// <summary>
        /// Listar compares these against a lowercased extension, so each entry must stay lowercase.
        /// </summary>
        static readonly string[] EXT_IMAGEM = { ".png", ".jpg", ".jpeg", ".bmp" };
        /// <summary>
        /// Kept under the user's roaming AppData and not under PastaBase, so the suggested tags are
        /// shared by every library folder the user switches to.
        /// </summary>
        static readonly string CFG_ETIQUETAS = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "biblioteca_etiquetas.cfg");
        // Sufixo de versão no nome: "Registro_R2024", "Tee (2023)", "Caixa - Revit 2025"
        static readonly Regex SUFIXO_VERSAO = new Regex(
            @"(?:[\s_\-]+(?:R|Revit\s*|v)?|[\s_\-]*[\(\[](?:R|Revit\s*)?)(20\d\d)[\)\]]?$", RegexOptions.IgnoreCase);

        // ======================================================================
        //  PASTA / CATEGORIAS
        // ======================================================================

        /// <summary>Pasta usada no lugar da biblioteca do usuário (a overlay da aba RaltaTix); null = a do usuário.</summary>
        public static string BaseOverride { get; set; }

        /// <summary>
        /// This is evaluated on every access, so each call re-reads BibliotecaConfig unless an
        /// override is set; an empty override counts as no override.
        /// </summary>
        public static string PastaBase => !string.IsNullOrEmpty(BaseOverride) ? BaseOverride : BibliotecaConfig.LerPasta();

        public static bool TemPastaConfigurada
        {
            // Both conditions are required: a configured path that was later deleted or moved also
            // counts as not configured, so listing returns empty instead of throwing.
            get { var p = PastaBase; return !string.IsNullOrEmpty(p) && Directory.Exists(p); }
        }

        /// <summary>
        /// This only changes the user's configured folder; while BaseOverride is non-empty,
        /// PastaBase keeps returning the override.
        /// </summary>
        public static void DefinirPasta(string pasta) => BibliotecaConfig.DefinirAtiva(pasta);

        public static List<string> ListarCategorias()
        {
            if (!TemPastaConfigurada) return new List<string>();
            // Folders whose names start with a dot are hidden from the category list, and the
            // result is sorted without regard to case.
            return Directory.GetDirectories(PastaBase).Select(Path.GetFileName)
                .Where(n => !n.StartsWith(".")).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The name is sanitized first, so "Tubos/Conexões" becomes the folder "Tubos_Conexões";
        /// creating a folder that already exists does nothing.
        /// </summary>
        public static void CriarCategoria(string categoria)
            => Directory.CreateDirectory(Path.Combine(PastaBase, _NomeSeguro(categoria)));

        /// <summary>Apaga a pasta da categoria com tudo o que ela tem.</summary>
        public static void ExcluirCategoria(string categoria)
        {
            // The name is combined as given, without _NomeSeguro, so it must match the folder name
            // returned by ListarCategorias.
            var dir = Path.Combine(PastaBase, categoria);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        public static void RenomearCategoria(string antiga, string nova)
        {
            // Only the new name is sanitized; the old name must be the existing folder name.
            nova = _NomeSeguro(nova);
            string de = Path.Combine(PastaBase, antiga), para = Path.Combine(PastaBase, nova);
            if (!Directory.Exists(de)) return;
            // Só a caixa muda: o Windows não move "a" para "A" direto, passa por um nome temporário
            if (de.Equals(para, StringComparison.OrdinalIgnoreCase))
            {
                // Example: renaming "tubos" to "Tubos" makes de and para equal when case is
                // ignored, so the folder goes to "tubos.renomeando" first and then to "Tubos".
                // Renaming to exactly the same name also takes this path.
                var tmp = de + ".renomeando";
                Directory.Move(de, tmp);
                de = tmp;
            }
            else if (Directory.Exists(para)) throw new IOException("Já existe a categoria \"" + nova + "\".");
            // On the case-only path, the temporary name is the source, so this second move
            // performs the actual rename.
            Directory.Move(de, para);
        }

        // ======================================================================
        //  ITENS
        // ======================================================================

        /// <summary>Todos os itens das categorias da pasta, com os metadados do .info.</summary>
        public static List<ItemBiblioteca> Listar()
        {
            var lista = new List<ItemBiblioteca>();
            foreach (var cat in ListarCategorias())
            {
                var dir = Path.Combine(PastaBase, cat);
                // The file list is read once per category so that the thumbnail test below can
                // compare each image against its siblings in the same folder.
                var arquivos = Directory.GetFiles(dir);
                foreach (var arq in arquivos)
                {
                    var ext = Path.GetExtension(arq).ToLowerInvariant();
                    TipoItem tipo;
                    // Example: "Tee.rfa" next to "Tee.png" gives one Familia item, and the png is
                    // used as its preview; a "Foto.png" with no same-named .rfa or .rvt gives an
                    // Imagem item. Metadata files and other extensions fall through to continue.
                    if (ext == ".rfa") tipo = TipoItem.Familia;
                    else if (ext == ".rvt") tipo = TipoItem.Modelo;
                    else if (EXT_IMAGEM.Contains(ext)
                             // a miniatura de uma família/modelo não é item
                             && !arquivos.Any(o => o != arq && Path.GetFileNameWithoutExtension(o).Equals(Path.GetFileNameWithoutExtension(arq), StringComparison.OrdinalIgnoreCase)
                                                && (o.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase) || o.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))))
                        tipo = TipoItem.Imagem;
                    else continue;
                    lista.Add(_Item(arq, cat, tipo));
                }
            }
            // Items are grouped by category and then by name, both without regard to case, no
            // matter what order the folders returned them in.
            return lista.OrderBy(i => i.Categoria, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(i => i.Nome, StringComparer.OrdinalIgnoreCase).ToList();
        }

        static ItemBiblioteca _Item(string arq, string categoria, TipoItem tipo)
        {
            var fi = new FileInfo(arq);
            // Metadata is read for every item type, including images, although images use only the
            // text fields.
            var info = MetaBiblioteca.Ler(arq);
            // The thumbnail is looked for at the same path with the .png extension; a missing one
            // leaves CaminhoPreview null for families and models.
            var png = Path.ChangeExtension(arq, ".png");
            // Null lists from the metadata become empty lists and an empty Substitui becomes null,
            // so callers can iterate and test without null checks.
            return new ItemBiblioteca
            {
                Nome = Path.GetFileNameWithoutExtension(arq),
                CaminhoArquivo = arq,
                CaminhoPreview = tipo == TipoItem.Imagem ? arq : (File.Exists(png) ? png : null),
                Categoria = categoria,
                Tipo = tipo,
                VersaoRevit = tipo == TipoItem.Imagem ? null : info.VersaoRevit,
                TamanhoBytes = fi.Length,
                DataAdicionada = fi.CreationTime,
                Descricao = info.Descricao,
                Comentarios = info.Comentarios,
                Conteudo = info.Conteudo ?? "",
                Etiquetas = info.Etiquetas ?? new List<string>(),
                Tipos = info.Tipos ?? new List<string>(),
                SubstituiIdRemoto = string.IsNullOrEmpty(info.Substitui) ? null : info.Substitui,
                SubstituiHash = info.SubstituiHash
            };
        }

        /// <summary>Apaga o item com a miniatura, o .info e os subcomponentes. true se o arquivo saiu do disco.</summary>
        public static bool Remover(ItemBiblioteca it)
        {
            // A null item or an empty path returns false without touching the disk.
            if (it == null || string.IsNullOrEmpty(it.CaminhoArquivo)) return false;
            try
            {
                // The main file is deleted first, then the thumbnail (for non-images), then the
                // metadata file; pieces that are missing are skipped.
                foreach (var a in _Conjunto(it.CaminhoArquivo, it.Tipo)) if (File.Exists(a)) File.Delete(a);
                var spin = _PastaSpin(it.CaminhoArquivo);
                // The subcomponent folder is removed with everything inside it.
                if (Directory.Exists(spin)) Directory.Delete(spin, true);
            }
            catch { }
            // Every exception is swallowed, so the result depends only on the main file. If the
            // .png delete fails after the main file is gone, this still returns true and the .spin
            // folder stays on disk.
            return !File.Exists(it.CaminhoArquivo);
        }

        /// <summary>Renomeia o conjunto do item. Devolve o caminho novo; null se nada mudou.</summary>
        public static string RenomearItem(ItemBiblioteca it, string novoNome)
        {
            var nome = _NomeSeguro(novoNome);
            // A name that is empty after sanitizing, or equal to the current name with the same
            // case, returns null and nothing moves.
            if (it == null || nome.Length == 0 || nome == it.Nome) return null;
            var dir = Path.GetDirectoryName(it.CaminhoArquivo);
            var novo = Path.Combine(dir, nome + Path.GetExtension(it.CaminhoArquivo));
            // A file that exists at the same path, ignoring case, is the item itself, so a
            // case-only rename such as "tee" to "Tee" is allowed to continue.
            if (File.Exists(novo) && !novo.Equals(it.CaminhoArquivo, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Já existe um item \"" + nome + "\" nesta categoria.");
            // This moves the file, thumbnail, metadata and .spin folder together, so the set stays
            // matched under the new name.
            _MoverConjunto(it, novo, false);
            return novo;
        }

        /// <summary>Move o conjunto do item para outra categoria. Devolve o caminho novo; null se já estava lá.</summary>
        public static string MoverCategoria(ItemBiblioteca it, string categoria)
        {
            // The file name is kept and only the folder changes; the target category is sanitized,
            // so it is created if missing.
            var destino = Path.Combine(PastaBase, _NomeSeguro(categoria), Path.GetFileName(it.CaminhoArquivo));
            // The same category, compared without regard to case, returns null and does no file
            // work.
            if (destino.Equals(it.CaminhoArquivo, StringComparison.OrdinalIgnoreCase)) return null;
            // This refuses to overwrite an item with the same file name in the target category;
            // the message shows the category as typed.
            if (File.Exists(destino)) throw new IOException("Já existe \"" + it.Nome + "\" em \"" + categoria + "\".");
            _MoverConjunto(it, destino, false);
            return destino;
        }

        /// <summary>Copia o conjunto do item para a categoria (nome livre: "X (2)"). Devolve o caminho da cópia.</summary>
        public static string CopiarParaCategoria(ItemBiblioteca it, string categoria)
        {
            var dir = Path.Combine(PastaBase, _NomeSeguro(categoria));
            // _CaminhoLivre picks a name that does not clash. Example: if "Tee.rfa" exists in the
            // target, the copy becomes "Tee (2).rfa", and its thumbnail and metadata follow the
            // same new name.
            var destino = _CaminhoLivre(dir, it.Nome, Path.GetExtension(it.CaminhoArquivo));
            // copiar=true copies each piece, overwriting files that already have the destination
            // names, and copies .spin one file at a time.
            _MoverConjunto(it, destino, true);
            return destino;
        }

        /// <summary>Traz um arquivo do disco para a categoria, com a miniatura e o .info que estiverem ao lado.</summary>
        public static string ImportarDoDisco(string caminho, string categoria)
        {
            var dir = Path.Combine(PastaBase, _NomeSeguro(categoria));
            // Import never overwrites: a clash in the category adds " (2)", " (3)" and so on to
            // the name.
            var destino = _CaminhoLivre(dir, Path.GetFileNameWithoutExtension(caminho), Path.GetExtension(caminho));
            // Any extension other than .rfa is treated as a model; images come in through
            // ImportarImagem.
            var tipo = caminho.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase) ? TipoItem.Familia : TipoItem.Modelo;
            // This copies the file and also any .png and metadata file found next to the source.
            _CopiarConjunto(caminho, destino, tipo);
            // If metadata came along with the source, it is read back from the destination;
            // otherwise this works on a new record.
            var info = MetaBiblioteca.Ler(destino);
            // The Revit version is read from the file only when the metadata lacks one, so a
            // version that came with the copied metadata is kept.
            if (!info.VersaoRevit.HasValue) info.VersaoRevit = LerVersaoArquivoRevit(destino);
            // The source path is recorded as origin only if none was already set.
            if (string.IsNullOrEmpty(info.Origem)) info.Origem = caminho;
            MetaBiblioteca.Gravar(destino, info);
            return destino;
        }

        public static string ImportarImagem(string arquivo, string categoria)
        {
            var dir = Path.Combine(PastaBase, _NomeSeguro(categoria));
            var destino = _CaminhoLivre(dir, Path.GetFileNameWithoutExtension(arquivo), Path.GetExtension(arquivo));
            // Only the image itself is copied; an image is its own thumbnail and has no metadata
            // or .spin folder here.
            File.Copy(arquivo, destino);
            return destino;
        }

        /// <summary>Troca o arquivo do item pelo escolhido (miniatura e .info ficam).</summary>
        public static void SubstituirPorArquivo(ItemBiblioteca alvo, string arquivo)
        {
            // The chosen file overwrites the item's file in place; the thumbnail, metadata and
            // .spin folder are left as they were.
            File.Copy(arquivo, alvo.CaminhoArquivo, true);
            var info = MetaBiblioteca.Ler(alvo.CaminhoArquivo);
            // If the version cannot be read from the new file (null), the version already in the
            // metadata is kept.
            info.VersaoRevit = LerVersaoArquivoRevit(alvo.CaminhoArquivo) ?? info.VersaoRevit;
            MetaBiblioteca.Gravar(alvo.CaminhoArquivo, info);
        }

        // ======================================================================
        //  ETIQUETAS / VERSÕES
        // ======================================================================

        public static List<string> ListarEtiquetas(IEnumerable<ItemBiblioteca> itens)
            => (itens ?? Enumerable.Empty<ItemBiblioteca>()).Where(i => i?.Etiquetas != null).SelectMany(i => i.Etiquetas)
                .Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// Blank lines and lines starting with "#" are skipped, and duplicates are dropped ignoring
        /// case; any read error gives an empty list.
        /// </summary>
        public static List<string> ListarEtiquetasSugeridas()
        {
            try
            {
                if (File.Exists(CFG_ETIQUETAS))
                    return File.ReadAllLines(CFG_ETIQUETAS, Encoding.UTF8).Select(l => l.Trim())
                        .Where(l => l.Length > 0 && !l.StartsWith("#")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch { }
            return new List<string>();
        }

        public static void AdicionarEtiquetaSugerida(string etiqueta)
        {
            // A null tag becomes empty, and it is then ignored by the length check below.
            var t = (etiqueta ?? "").Trim();
            var l = ListarEtiquetasSugeridas();
            // A tag that is already present, compared without regard to case, is not written
            // again.
            if (t.Length == 0 || l.Any(x => x.Equals(t, StringComparison.OrdinalIgnoreCase))) return;
            l.Add(t);
            _GravarSugeridas(l);
        }

        public static void RemoverEtiquetaSugerida(string etiqueta)
        {
            var l = ListarEtiquetasSugeridas();
            // The file is rewritten only when at least one entry was removed.
            if (l.RemoveAll(x => x.Equals((etiqueta ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) > 0) _GravarSugeridas(l);
        }

        static void _GravarSugeridas(List<string> l)
        {
            try
            {
                // This creates the folder under AppData on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(CFG_ETIQUETAS));
                // The list comes from ListarEtiquetasSugeridas, so "#" lines and duplicates that
                // were filtered out on reading are not written back. Write errors are swallowed.
                File.WriteAllLines(CFG_ETIQUETAS, l, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>O nome sem o sufixo de versão: "Registro_R2024" → "Registro".</summary>
        public static string NomeCanonicoVersao(string nome)
        {
            // Null gives "", and an empty name is returned as it is.
            if (string.IsNullOrEmpty(nome)) return nome ?? "";
            // Examples: "Registro_R2024" becomes "Registro", "Tee (2023)" becomes "Tee", and
            // "Caixa - Revit 2025" becomes "Caixa". A bare "2024" does not match, because the
            // first alternative needs a separator before the year.
            var canon = SUFIXO_VERSAO.Replace(nome, "").Trim();
            // If removing the suffix leaves nothing, as with "(2024)", the original name is kept
            // so the item still has a key.
            return canon.Length == 0 ? nome : canon;
        }

        /// <summary>Do mesmo item salvo em várias versões (mesma categoria, tipo e nome canônico) fica um:
        /// a versão mais nova que o host abre; se nenhuma abre, a mais antiga.</summary>
        public static List<ItemBiblioteca> DeduplicarPorVersao(List<ItemBiblioteca> itens, int versaoHost)
        {
            // Example: "Registro_R2023" and "Registro_R2025" in the same category and type share a
            // key. With a host of 2024, only 2023 qualifies and is kept. With a host of 2022,
            // neither qualifies, so the oldest (2023) is kept. A missing version counts as 0,
            // which always qualifies but ranks below any known version.
            return itens.GroupBy(i => (i.Categoria ?? "").ToLowerInvariant() + "|" + i.Tipo + "|" + NomeCanonicoVersao(i.Nome).ToLowerInvariant())
                .Select(g => g.Count() == 1 ? g.First()
                    : g.Where(i => (i.VersaoRevit ?? 0) <= versaoHost).OrderByDescending(i => i.VersaoRevit ?? 0).FirstOrDefault()
                      ?? g.OrderBy(i => i.VersaoRevit ?? 0).First())
                .ToList();
        }

        public static int? LerVersaoArquivoRevit(string caminho)
            => Artemis.FrontEnd.Shared.VersaoArquivoRevit.LerVersaoArquivo(caminho);

        /// <summary>
        /// The offset comes from the item's metadata, and 0 is used when none was recorded.
        /// </summary>
        public static double ObterOffsetZNivel(Document doc, string caminho)
            => MetaBiblioteca.Ler(caminho).OffsetZNivel ?? 0;

        // ======================================================================
        //  REVIT: FAMÍLIAS
        // ======================================================================

        /// <summary>Carrega a família (dentro da transação de quem chama). Já carregada: devolve a do projeto.</summary>
        public static bool CarregarNoProjeto(Document doc, string caminho, out Family familia)
        {
            // LoadFamily returns false when the family is not loaded, including when it is already
            // in the project. In that case the project family whose name matches the file name,
            // ignoring case, is used.
            if (!doc.LoadFamily(caminho, out familia))
            {
                string nome = Path.GetFileNameWithoutExtension(caminho);
                familia = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                    .FirstOrDefault(f => f.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
            }
            // If the family inside the file has a name different from its file name and was not
            // newly loaded, this ends with null and false.
            return familia != null;
        }

        /// <summary>Carrega as famílias do lote numa transação. Devolve quantas entraram; a última vai para colocar.</summary>
        public static int CarregarVarias(Document doc, List<ItemBiblioteca> itens, out int falhas, out Family ultima)
        {
            int ok = 0; falhas = 0; ultima = null;
            using (var t = new Transaction(doc, "RaltaTix — Carregar da Biblioteca"))
            {
                t.Start();
                // Null items and non-family items are skipped and are not counted as failures.
                foreach (var it in itens.Where(i => i != null && i.Tipo == TipoItem.Familia))
                {
                    try
                    {
                        Family f;
                        // A missing file counts as a failure; ultima keeps the last family that
                        // loaded, for the caller to place.
                        if (File.Exists(it.CaminhoArquivo) && CarregarNoProjeto(doc, it.CaminhoArquivo, out f)) { ok++; ultima = f; }
                        else falhas++;
                    }
                    catch { falhas++; }
                }
                // All families that did load are committed together; a failure on one item is
                // caught per item and does not roll back the others.
                t.Commit();
            }
            return ok;
        }

        /// <summary>Famílias carregáveis do projeto (nem no local, nem de sistema), por nome.</summary>
        public static List<Family> ListarFamiliasDoProjeto(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => f.IsEditable && !f.IsInPlace).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Salva a família do projeto na biblioteca (.rfa + .info). Sem categoria: a da família.
        /// Devolve o caminho gravado.</summary>
        public static string AdicionarDoProjeto(Document doc, Family fam, string categoria, string nome)
        {
            // With no category given, the family's own category name is used, and "Sem categoria"
            // when it has none.
            if (string.IsNullOrWhiteSpace(categoria)) categoria = fam.FamilyCategory?.Name ?? "Sem categoria";
            if (string.IsNullOrWhiteSpace(nome)) nome = fam.Name;
            var destino = Path.Combine(PastaBase, _NomeSeguro(categoria), _NomeSeguro(nome) + ".rfa");
            // An existing .rfa at the destination is overwritten.
            _SalvarFamilia(doc, fam, destino);
            // Metadata is read before it is updated, so fields already stored for this path, such
            // as tags, are kept; the date, origin, version and type names are then replaced.
            var info = MetaBiblioteca.Ler(destino);
            info.AdicionadaEm = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            info.Origem = doc.Title;
            info.VersaoRevit = _VersaoHost(doc);
            // Type names are taken from the family's symbols; ids that no longer resolve are
            // dropped.
            info.Tipos = fam.GetFamilySymbolIds().Select(doc.GetElement).Where(e => e != null).Select(e => e.Name).ToList();
            MetaBiblioteca.Gravar(destino, info);
            return destino;
        }

        /// <summary>Adiciona o lote; cada falha entra na lista como "nome: motivo". Devolve quantas entraram.</summary>
        public static int AdicionarVarias(Document doc, List<Family> familias, string categoriaOverride,
            Action<int, int, string> progresso, List<string> falhas)
        {
            int ok = 0, i = 0;
            foreach (var f in familias)
            {
                i++;
                // Progress is reported before each attempt, with a 1-based index, the total and
                // the family name.
                progresso?.Invoke(i, familias.Count, f.Name);
                // The family's own name is passed, so the library file keeps the project name; a
                // null override lets each family go to its own category.
                try { AdicionarDoProjeto(doc, f, categoriaOverride, f.Name); ok++; }
                catch (Exception ex) { falhas?.Add(f.Name + ": " + ex.Message); }
            }
            return ok;
        }

        /// <summary>Grava a família do projeto por cima do arquivo do item.</summary>
        public static void SubstituirPorFamilia(Document doc, ItemBiblioteca alvo, Family fam)
        {
            // The project family is saved over the item's file, so the thumbnail and other
            // metadata stay linked to the same path.
            _SalvarFamilia(doc, fam, alvo.CaminhoArquivo);
            var info = MetaBiblioteca.Ler(alvo.CaminhoArquivo);
            // The version is set to the running host's version, since the file was just saved by
            // it.
            info.VersaoRevit = _VersaoHost(doc);
            MetaBiblioteca.Gravar(alvo.CaminhoArquivo, info);
        }

        /// <summary>Abre e regrava no Revit atual as famílias locais salvas antes da versão dada.</summary>
        public static int AtualizarFamiliasParaVersaoAtual(Document doc, List<ItemBiblioteca> itens, int versao,
            Action<string> progresso, out int falhas)
        {
            int ok = 0; falhas = 0;
            // Only local family items with a known version older than the target are processed;
            // items with no recorded version are left alone.
            foreach (var it in (itens ?? new List<ItemBiblioteca>()).Where(i => i != null && !i.EhRemoto && i.Tipo == TipoItem.Familia
                                                                              && i.VersaoRevit.HasValue && i.VersaoRevit.Value < versao))
            {
                progresso?.Invoke(it.Nome);
                try
                {
                    // The family is opened in the running Revit and saved back over the same path,
                    // which rewrites it in the host's format.
                    var famDoc = doc.Application.OpenDocumentFile(it.CaminhoArquivo);
                    famDoc.SaveAs(it.CaminhoArquivo, new SaveAsOptions { OverwriteExistingFile = true });
                    // The document is closed without saving again, because SaveAs already wrote
                    // it.
                    famDoc.Close(false);
                    var info = MetaBiblioteca.Ler(it.CaminhoArquivo);
                    // The metadata version is set to the requested target, not read back from the
                    // file.
                    info.VersaoRevit = versao;
                    MetaBiblioteca.Gravar(it.CaminhoArquivo, info);
                    ok++;
                }
                catch { falhas++; }
            }
            return ok;
        }

        /// <summary>Miniatura do .rfa: a vista 3D da família exportada em PNG. false se não saiu imagem.</summary>
        public static bool _PreviewRealistaDoRfa(Autodesk.Revit.ApplicationServices.Application app, string rfa, string png)
        {
            Document famDoc = null;
            try
            {
                famDoc = app.OpenDocumentFile(rfa);
                // The first 3D view that is not a template is exported; a family with no such view
                // returns false.
                var v3d = new FilteredElementCollector(famDoc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate);
                if (v3d == null) return false;
                // FilePath is the png path without its extension; success is judged only by
                // whether a file exists at png afterwards.
                var opt = new ImageExportOptions
                {
                    FilePath = Path.ChangeExtension(png, null), ExportRange = ExportRange.SetOfViews,
                    HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_150, ZoomType = ZoomFitType.FitToPage, PixelSize = 512
                };
                // Only that one view is exported, because ExportRange is SetOfViews.
                opt.SetViewsAndSheets(new List<ElementId> { v3d.Id });
                famDoc.ExportImage(opt);
                return File.Exists(png);
            }
            catch { return false; }
            finally { try { famDoc?.Close(false); } catch { } }
        }

        // ======================================================================
        //  REVIT: PRÉ-MODELAGEM, SISTEMA, MODELOS DE VISTA, IMAGEM
        // ======================================================================

        public static List<View> ListarModelosDeVista(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate)
                .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// The pipe types in the project are returned as ElementType, sorted by name without regard
        /// to case.
        /// </summary>
        public static List<ElementType> ListarTiposDeTubo(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<ElementType>()
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Salva os elementos de modelo num .rvt da biblioteca; as anotações de vista ficam de fora
        /// (contadas em excluidos). O .info guarda a altura da base sobre o nível da vista.</summary>
        public static string SalvarElementosComoModelo(Document doc, ICollection<ElementId> ids, string nome, string categoria,
            out int excluidos, View vista)
        {
            var elems = ids.Select(doc.GetElement).Where(e => e != null).ToList();
            // View-specific elements such as annotations are left out, and their count is reported
            // through excluidos.
            var modelo = elems.Where(e => !e.ViewSpecific).ToList();
            excluidos = elems.Count - modelo.Count;
            // A selection with only view-specific elements throws, so no empty .rvt is written.
            if (modelo.Count == 0) throw new InvalidOperationException("Nenhum elemento de modelo na seleção.");
            // An empty content tag marks a pre-modelled item, unlike the "vistas" and "sistema"
            // tags used by the two methods below.
            var caminho = _SalvarModelo(doc, modelo.Select(e => e.Id).ToList(), nome, categoria, "");
            var zs = modelo.Where(e => e.Caixa != null).Select(e => e.Caixa.Min.Z).ToList();
            var info = MetaBiblioteca.Ler(caminho);
            // Example: if the lowest element bottom is at 3.2 ft and the view's level is at 3.0
            // ft, the offset is 0.2 ft. With no view or no level, it is measured from 0.
            if (zs.Count > 0) info.OffsetZNivel = zs.Min() - (vista?.GenLevel?.Elevation ?? 0);
            // _SalvarModelo has already written the metadata; it is read back here and rewritten
            // with the offset added.
            MetaBiblioteca.Gravar(caminho, info);
            return caminho;
        }

        public static string SalvarModelosDeVista(Document doc, List<ElementId> ids, string nome, string categoria)
            => _SalvarModelo(doc, ids, nome, categoria, "vistas");

        public static string SalvarSistemaTubos(Document doc, List<ElementId> ids, string nome, string categoria)
            => _SalvarModelo(doc, ids, nome, categoria, "sistema");

        /// <summary>
        /// Only view templates are copied, and templates already in the project under the same
        /// name, ignoring case, are skipped.
        /// </summary>
        public static int CarregarModelosDeVistaNoProjeto(Document doc, string caminho)
            => _CopiarDoArquivo(doc, caminho, e => e is View v && v.IsTemplate, "RaltaTix — Modelos de vista da Biblioteca");

        /// <summary>
        /// Only pipe types are copied, and names already in the project are skipped.
        /// </summary>
        public static int CarregarSistemaNoProjeto(Document doc, string caminho)
            => _CopiarDoArquivo(doc, caminho, e => e is PipeType, "RaltaTix — Sistema da Biblioteca");

        /// <summary>O tipo de grupo da pré-modelagem: reaproveita o do projeto com o mesmo nome ou traz os
        /// elementos do .rvt e os agrupa (o grupo semente volta em seedId, para ser apagado depois).
        /// fixarQ: o item tem altura sobre o nível gravada. null se o arquivo não tem elementos de modelo.</summary>
        public static GroupType PrepararGrupoDoModelo(Document doc, string caminho, string nome, out ElementId seedId,
            out bool fixarQ, double cotaAlvo, double offsetZ)
        {
            seedId = ElementId.InvalidElementId;
            // This is true whenever the metadata has an offset, even when an existing group type
            // is reused below.
            fixarQ = MetaBiblioteca.Ler(caminho).OffsetZNivel.HasValue;
            var existente = new FilteredElementCollector(doc).OfClass(typeof(GroupType)).Cast<GroupType>()
                .FirstOrDefault(g => g.Name == nome);
            // A group type with exactly this name, case included, is reused; seedId stays invalid,
            // so the caller has no seed group to delete.
            if (existente != null) return existente;
            Document origem = doc.Application.OpenDocumentFile(caminho);
            try
            {
                // Views, types, families, levels and groups are excluded, so the seed group gets
                // only model instances and the project's own levels are not duplicated.
                var ids = origem.Elementos.Where(e => !e.ViewSpecific && !(e is View) && !(e is ElementType) && !(e is Family)
                                                      && !(e is Level) && !(e is Group)).Select(e => e.Id).ToList();
                // A file with no model elements returns null; the finally block still closes the
                // source document.
                if (ids.Count == 0) return null;
                using (var t = new Transaction(doc, "RaltaTix — Preparar pré-modelagem"))
                {
                    t.Start();
                    // Copying with the identity transform keeps the elements at the coordinates
                    // they had in the .rvt.
                    var copiados = ElementTransformUtils.CopyElements(origem, ids, doc, Transform.Identity, new CopyPasteOptions());
                    var seed = doc.Create.NewGroup(copiados);
                    // The group type takes the requested name, so a later call with the same name
                    // finds it in the search above.
                    seed.GroupType.Name = nome;
                    seedId = seed.Id;
                    t.Commit();
                    return seed.GroupType;
                }
            }
            finally { origem.Close(false); }
        }

        /// <summary>Coloca o grupo no ponto. anatomiaZ: a base do grupo acima do nível logo abaixo dela.</summary>
        public static Group ColocarGrupoNoPonto(Document doc, GroupType tipo, XYZ ponto, out double anatomiaZ)
        {
            Group g;
            using (var t = new Transaction(doc, "RaltaTix — Inserir pré-modelagem"))
            {
                t.Start();
                // The transaction is committed before the members are measured, so their bounding
                // data reflects the placed group.
                g = doc.Create.PlaceGroup(ponto, tipo);
                t.Commit();
            }
            // This looks for the lowest bottom among the member elements whose Caixa is not null.
            var zs = g.GetMemberIds().Select(doc.GetElement).Where(e => e?.Caixa != null).Select(e => e.Caixa.Min.Z).ToList();
            // If no member has one, the placement point's Z is used as the bottom.
            double fundo = zs.Count > 0 ? zs.Min() : ponto.Z;
            // The highest level at or below the bottom is chosen; the 1e-6 tolerance lets a bottom
            // lying on a level count as above that level.
            var nivel = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Where(l => l.Elevation <= fundo + 1e-6).OrderByDescending(l => l.Elevation).FirstOrDefault();
            // Example: with a bottom at 10.5 ft and levels at 0 and 10 ft, anatomiaZ is 0.5 ft.
            // With no level below, the height is measured from 0.
            anatomiaZ = fundo - (nivel?.Elevation ?? 0);
            return g;
        }

        /// <summary>Tira o nome do tipo de grupo quebrado, para a próxima preparação não o reaproveitar.</summary>
        public static void AposentarTipoQuebrado(Document doc, GroupType tipo)
        {
            using (var t = new Transaction(doc, "RaltaTix — Aposentar tipo de grupo"))
            {
                t.Start();
                // The suffix uses yyyyMMddHHmmss digits in the invariant culture, so each retired
                // type gets a different name per second, and an exact-name lookup no longer
                // matches.
                tipo.Name = tipo.Name + " (quebrado " + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ")";
                t.Commit();
            }
        }

        public static ImageInstance InserirImagemNoProjeto(Document doc, View vista, string caminho, XYZ centro)
        {
            using (var t = new Transaction(doc, "RaltaTix — Inserir imagem"))
            {
                t.Start();
                // A new image type is created from the file on each call, so inserting the same
                // file twice creates two types.
                var tipo = ImageType.Create(doc, new ImageTypeOptions(caminho, false, ImageTypeSource.Import));
                var img = ImageInstance.Create(doc, vista, tipo.Id, new ImagePlacementOptions(centro, BoxPlacement.Center));
                t.Commit();
                return img;
            }
        }

        // ======================================================================
        //  AUXILIARES
        // ======================================================================

        static int? _VersaoHost(Document doc)
        {
            int v = Artemis.FrontEnd.Shared.VersaoArquivoRevit.VersaoHost(doc);
            // A host version of 0 or below becomes null, so the metadata records no version
            // instead of 0.
            return v > 0 ? v : (int?)null;
        }

        static void _SalvarFamilia(Document doc, Family fam, string destino)
        {
            // The category folder is created if missing, since SaveAs does not create folders.
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            var famDoc = doc.EditFamily(fam);
            // The family document is closed without saving even when SaveAs throws, so it is not
            // left open.
            try { famDoc.SaveAs(destino, new SaveAsOptions { OverwriteExistingFile = true }); }
            finally { famDoc.Close(false); }
        }

        /// <summary>Copia os elementos para um projeto novo, salvo como .rvt na categoria, com o .info.</summary>
        static string _SalvarModelo(Document doc, ICollection<ElementId> ids, string nome, string categoria, string conteudo)
        {
            // An existing .rvt with the same sanitized name in the category is overwritten.
            var destino = Path.Combine(PastaBase, _NomeSeguro(categoria), _NomeSeguro(nome) + ".rvt");
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            // A new metric project is created for each save and receives only the copied elements.
            var novo = doc.Application.NewProjectDocument(UnitSystem.Metric);
            try
            {
                using (var t = new Transaction(novo, "RaltaTix — Salvar na Biblioteca"))
                {
                    t.Start();
                    ElementTransformUtils.CopyElements(doc, ids, novo, Transform.Identity, new CopyPasteOptions());
                    t.Commit();
                }
                novo.SaveAs(destino, new SaveAsOptions { OverwriteExistingFile = true });
            }
            finally { novo.Close(false); }
            // The metadata is built new here instead of being read first, with the element names
            // taken from the source document.
            MetaBiblioteca.Gravar(destino, new InfoFamilia
            {
                AdicionadaEm = DateTime.Now.ToString("dd/MM/yyyy HH:mm"), Origem = doc.Title, Conteudo = conteudo,
                VersaoRevit = _VersaoHost(doc),
                ItensSalvos = ids.Select(doc.GetElement).Where(e => e != null).Select(e => e.Name).ToList()
            });
            return destino;
        }

        static int _CopiarDoArquivo(Document doc, string caminho, Func<Element, bool> filtro, string nomeTransacao)
        {
            Document origem = doc.Application.OpenDocumentFile(caminho);
            try
            {
                // o que o projeto já tem com o mesmo nome fica como está
                var nomes = new HashSet<string>(doc.Elementos.Where(filtro).Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
                // Source elements that pass the filter but share a name with an existing project
                // element, ignoring case, are left out, so existing definitions are not replaced.
                var ids = origem.Elementos.Where(e => filtro(e) && !nomes.Contains(e.Name)).Select(e => e.Id).ToList();
                // When nothing is new, this returns 0 without opening a transaction; the source is
                // still closed by finally.
                if (ids.Count == 0) return 0;
                using (var t = new Transaction(doc, nomeTransacao))
                {
                    t.Start();
                    // The count returned is the number of ids CopyElements reports as copied into
                    // the project.
                    int n = ElementTransformUtils.CopyElements(origem, ids, doc, Transform.Identity, new CopyPasteOptions()).Count;
                    t.Commit();
                    return n;
                }
            }
            finally { origem.Close(false); }
        }

        static string _NomeSeguro(string nome)
        {
            var inv = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            // Characters that are not valid in file names, plus path and wildcard characters,
            // become '_', and spaces are trimmed before and after. Example: " Tubo: 50/75 "
            // becomes "Tubo_ 50_75". Null gives "".
            return new string((nome ?? "").Trim().Select(c => Array.IndexOf(inv, c) >= 0 ? '_' : c).ToArray()).Trim();
        }

        static string _CaminhoLivre(string dir, string nome, string ext)
        {
            var c = Path.Combine(dir, nome + ext);
            // Only the main file is checked. Example: if "Tee.rfa" and "Tee (2).rfa" exist, the
            // result is "Tee (3).rfa".
            for (int n = 2; File.Exists(c); n++) c = Path.Combine(dir, nome + " (" + n + ")" + ext);
            return c;
        }

        /// <summary>
        /// Example: "Tubos\Tee.rfa" maps to "Tubos\.spin\Tee", so the subcomponents live in the
        /// same category folder as the item.
        /// </summary>
        static string _PastaSpin(string arquivo)
            => Path.Combine(Path.GetDirectoryName(arquivo), ".spin", Path.GetFileNameWithoutExtension(arquivo));

        /// <summary>O arquivo, a miniatura (a imagem é a própria) e o .info.</summary>
        static IEnumerable<string> _Conjunto(string arquivo, TipoItem tipo)
        {
            // The order is fixed (file, thumbnail, metadata), so index i in a source list and in a
            // destination list always refers to the same piece. Images yield two entries and other
            // types yield three.
            yield return arquivo;
            if (tipo != TipoItem.Imagem) yield return Path.ChangeExtension(arquivo, ".png");
            yield return MetaBiblioteca.CaminhoInfo(arquivo);
        }

        static void _CopiarConjunto(string origem, string destino, TipoItem tipo)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            var de = _Conjunto(origem, tipo).ToList(); var para = _Conjunto(destino, tipo).ToList();
            // Missing pieces are skipped and existing targets are overwritten; the .spin folder is
            // not copied here.
            for (int i = 0; i < de.Count; i++) if (File.Exists(de[i])) File.Copy(de[i], para[i], true);
        }

        /// <summary>Move (ou copia) o conjunto do item, com os subcomponentes, para o caminho novo.</summary>
        static void _MoverConjunto(ItemBiblioteca it, string destino, bool copiar)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            var de = _Conjunto(it.CaminhoArquivo, it.Tipo).ToList(); var para = _Conjunto(destino, it.Tipo).ToList();
            for (int i = 0; i < de.Count; i++)
            {
                // A missing thumbnail or metadata file is simply skipped, so a partial set still
                // moves.
                if (!File.Exists(de[i])) continue;
                // When moving, a different file already at the target is deleted first so that
                // File.Move can succeed. On a case-only rename the target is the source itself and
                // is not deleted.
                if (copiar) File.Copy(de[i], para[i], true);
                else { if (File.Exists(para[i]) && !para[i].Equals(de[i], StringComparison.OrdinalIgnoreCase)) File.Delete(para[i]); File.Move(de[i], para[i]); }
            }
            string spinDe = _PastaSpin(it.CaminhoArquivo), spinPara = _PastaSpin(destino);
            // Items with no .spin folder are finished once their files have moved.
            if (!Directory.Exists(spinDe)) return;
            // This creates the .spin parent folder in the destination category before the copy or
            // move.
            Directory.CreateDirectory(Path.GetDirectoryName(spinPara));
            if (copiar) foreach (var f in Directory.GetFiles(spinDe, "*", SearchOption.AllDirectories))
                {
                    // Each file keeps its path relative to the source .spin folder, so nested
                    // subfolders are rebuilt under the new item name.
                    var alvo = Path.Combine(spinPara, Path.GetRelativePath(spinDe, f));
                    Directory.CreateDirectory(Path.GetDirectoryName(alvo));
                    File.Copy(f, alvo, true);
                }
            else Directory.Move(spinDe, spinPara);
        }
    }
}
