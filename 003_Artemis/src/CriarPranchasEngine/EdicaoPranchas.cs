/*
 * Keeps an editable draft of a project's sheets on top of a read-only snapshot (RetratoDoProjeto):
 * groups, sheets, placed views, shapes, images, links and per-view and per-element edits.
 * Recomecar rebuilds the draft from the snapshot. The editing methods change only the draft and
 * return false, null or an error message when a key is not found or a rule blocks the change.
 * Alteracoes compares draft and snapshot into one Alteracao per difference, which
 * AlteracoesParaLista and Resumo condense for display. LinhasDoRascunho writes only what differs
 * as pipe-separated lines tagged by a prefix, and Restaurar replays those lines against the
 * current snapshot, counting what came back, what the project already had and what has
 * disappeared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CriarPranchasEngine
{
    /// <summary>
    /// O rascunho das pranchas.
    ///
    /// O que vem do projeto fica no retrato. Aqui ficam as mudan\u00e7as por gravar:
    /// grupos a criar, renomear ou eliminar; pranchas a criar, renomear, renumerar,
    /// mudar de grupo ou apagar; vistas a colocar, tirar ou mover; formas, imagens,
    /// campos e par\u00e2metros editados.
    ///
    /// A lista de altera\u00e7\u00f5es compara este quadro com o retrato do projeto e
    /// mostra s\u00f3 o que mudou.
    /// </summary>
    public sealed class EdicaoPranchas
    {
        /// <summary>
        /// The empty string means "no group". Group comparisons go through Eq, which trims and
        /// treats null as empty, so a null or blank Grupo also matches it.
        /// </summary>
        public const string SEM_GRUPO = "";
        /// <summary>Acima disto, mover na tela \u00e9 mover de verdade.</summary>
        public const double TOL_MM = 0.05;

        /// <summary>
        /// Only Recomecar sets this, and it falls back to an empty snapshot, so after construction
        /// it is never null.
        /// </summary>
        public RetratoDoProjeto Retrato { get; private set; }

        /// <summary>
        /// Nome is the current name and Original the name in the project, or null for a group
        /// created in the draft. Alteracoes and LinhasDoRascunho treat a null Original as "create"
        /// and a differing one as "rename".
        /// </summary>
        public List<GrupoTela> Grupos = new List<GrupoTela>();

        /// <summary>Todas as pranchas: as do projeto, as novas e as que se pediu para apagar.</summary>
        public List<PranchaTela> Pranchas = new List<PranchaTela>();

        /// <summary>
        /// Holds the Original names of project groups removed from the draft, without repeats.
        /// NovoGrupo takes a name back out of here when a group of that name is created again.
        /// </summary>
        public List<string> GruposEliminados = new List<string>();

        /// <summary>
        /// Edited text fields of views, keyed by VistaId and Campo. EditarCampoDaVista keeps an
        /// entry only while its value differs from the project's.
        /// </summary>
        public List<CampoDeVista> CamposDeVista = new List<CampoDeVista>();

        /// <summary>
        /// Crops are keyed by VistaId alone, not by sheet, so lookups return the first match for
        /// that view.
        /// </summary>
        public List<RecorteDeVista> Recortes = new List<RecorteDeVista>();

        /// <summary>
        /// Column widths of table views, keyed by VistaId. DefinirColunas drops the entry once no
        /// column differs from the original by more than TOL_MM.
        /// </summary>
        public List<ColunasDeTabela> LargurasDeColuna = new List<ColunasDeTabela>();

        /// <summary>
        /// Detail scales keyed by VistaId. DefinirEscala removes the entry when the factor is back
        /// to 1.
        /// </summary>
        public List<EscalaDeDetalhe> Escalas = new List<EscalaDeDetalhe>();
        /// <summary>
        /// Accumulated offsets of elements inside a view, keyed by VistaId and ElementoId.
        /// MoverInterno removes an entry once the net offset returns to almost zero.
        /// </summary>
        public List<MovimentoDeElementoInterno> MovimentosInternos = new List<MovimentoDeElementoInterno>();
        /// <summary>
        /// Parameter edits keyed by ElementoId and ChaveParametro. ChaveFolha ties each one to a
        /// sheet so ConciliarParametros can check them against one sheet's read.
        /// </summary>
        public List<CampoDeElemento> CamposDeElemento = new List<CampoDeElemento>();
        /// <summary>
        /// Lock overrides for elements, looked up by ElementoId only. Each keeps the project value
        /// in Original next to the wanted Valor.
        /// </summary>
        public List<PinoDeElemento> PinosDeElemento = new List<PinoDeElemento>();

        /// <summary>Ligado enquanto a aplica\u00e7\u00e3o est\u00e1 em curso; AplicandoEm diz a etapa.</summary>
        public bool Aplicando;
        /// <summary>
        /// Text of the stage reached. LinhasDoRascunho writes it in an EDA line while Aplicando is
        /// on, and Restaurar reads it back to flag an interrupted apply.
        /// </summary>
        public string AplicandoEm;

        /// <summary>Quando ligada, as formas de hachura podem ser desenhadas e restauradas.</summary>
        public static bool HachuraLigada;

        /// <summary>
        /// Recomecar does not reset these two fields, so they survive Descartar and a new snapshot.
        /// </summary>
        public string ModoDetalhe = "revit";
        public int InicioDetalhe = 1;

        /// <summary>
        /// The constructor and Descartar both go through Recomecar, so a fresh draft and a
        /// discarded one start from the same state.
        /// </summary>
        public EdicaoPranchas(RetratoDoProjeto r) { Recomecar(r); }

        /// <summary>
        /// Throws away every pending edit and rebuilds groups and sheets from the snapshot. Only
        /// the collapsed flag of groups and the LayoutId of sheets survive, matched by name and by
        /// key.
        /// </summary>
        public void Recomecar(RetratoDoProjeto r)
        {
            // A null snapshot becomes an empty one, so later calls to Retrato.Folha, Folhas and
            // TiposViewport need no null checks.
            Retrato = r ?? new RetratoDoProjeto();
            // Collapsed state is captured by group name before Grupos is replaced. A group renamed
            // in the draft but not yet in the project therefore loses its collapsed flag.
            var recolhidos = new HashSet<string>(Grupos.Where(g => g.Recolhido).Select(g => g.Nome));
            // Layout ids are carried over by sheet key. ToDictionary throws if two sheets in the
            // draft share a Chave, so keys must be unique.
            var lay = Pranchas.Where(p => !string.IsNullOrEmpty(p.LayoutId))
                .ToDictionary(p => p.Chave, p => p.LayoutId);
            // Every group rebuilt here has Original equal to Nome, so none of them counts as
            // created or renamed.
            Grupos = Retrato.Grupos().Select(n => new GrupoTela
            { Nome = n, Original = n, Recolhido = recolhidos.Contains(n) }).ToList();
            // Sheets come only from the snapshot. New sheets created in the draft and deletion
            // marks are dropped here.
            Pranchas = Retrato.Folhas.Select(_DaFolha).ToList();
            // Sheets that are not in the new snapshot lose their layout id, because only keys
            // still present are matched.
            foreach (var p in Pranchas) if (lay.TryGetValue(p.Chave, out var lid)) p.LayoutId = lid;
            // The edit lists are replaced with new empty lists rather than cleared.
            GruposEliminados = new List<string>();
            CamposDeVista = new List<CampoDeVista>();
            Recortes = new List<RecorteDeVista>();
            LargurasDeColuna = new List<ColunasDeTabela>();
            Escalas = new List<EscalaDeDetalhe>();
            MovimentosInternos = new List<MovimentoDeElementoInterno>();
            CamposDeElemento = new List<CampoDeElemento>();
            PinosDeElemento = new List<PinoDeElemento>();
            // Recomecar also clears the apply state, so a reset draft never writes an EDA line.
            Aplicando = false; AplicandoEm = null;
        }

        /// <summary>
        /// Builds a draft sheet from a project sheet. Views, shapes, images and links are taken
        /// through each item's Copia, and a null Grupo becomes the empty string so Eq and Length
        /// checks on Grupo are safe.
        /// </summary>
        static PranchaTela _DaFolha(FolhaDoProjeto f) => new PranchaTela
        {
            Chave = f.UniqueId, Numero = f.Numero, Nome = f.Nome, Grupo = f.Grupo ?? "",
            CarimboTipoId = f.CarimboTipoId, CarimboNome = f.CarimboNome,
            FolhaWMm = f.FolhaWMm, FolhaHMm = f.FolhaHMm, FolhaEstimada = f.FolhaEstimada,
            Vistas = f.Vistas.Select(v => v.Copia()).ToList(),
            Formas = f.Formas.Select(x => x.Copia()).ToList(),
            Imagens = f.Imagens.Select(x => x.Copia()).ToList(),
            Elos = f.Elos.Select(x => x.Copia()).ToList(),
        };

        /// <summary>
        /// Completa uma prancha com o que o projeto guarda e a tela mostra.
        ///
        /// As vistas que o projeto e o rascunho t\u00eam entram na vers\u00e3o do projeto,
        /// com o que a tela mudou por cima (quando <paramref name="porFora"/> diz o que
        /// a tela tinha antes); as que s\u00f3 o rascunho tem ficam como est\u00e3o.
        /// </summary>
        public void CompletarFolha(FolhaDoProjeto f, IList<VistaNaFolha> porFora = null)
        {
            // Nothing happens for a null sheet or one whose UniqueId is not in the draft.
            var p = f == null ? null : Prancha(f.UniqueId);
            if (p == null) return;
            // Paper size, the estimated flag and the title block name are always taken from the
            // project, replacing whatever the draft held.
            p.FolhaWMm = f.FolhaWMm;
            p.FolhaHMm = f.FolhaHMm;
            p.FolhaEstimada = f.FolhaEstimada;
            p.CarimboNome = f.CarimboNome;
            var vistas = new List<VistaNaFolha>();
            // Only project views that the draft still holds are kept. A view removed on screen has
            // no match, is skipped, and so stays removed.
            foreach (var v in f.Vistas)
            {
                var rev = _MesmaVista(p.Vistas, v);
                if (rev == null) continue;
                // The project's copy is the base. When porFora holds what the screen showed
                // earlier, any field the screen has changed since then is written over it. For
                // example, screen X 120 and porFora X 100 keep 120, while both at 100 keep the
                // project's X.
                var nova = v.Copia();
                var rap = porFora == null ? null : _MesmaVista(porFora, v);
                if (rap != null) _GuardarOQueATelaMudou(nova, rev, rap);
                vistas.Add(nova);
            }
            // A vista que s\u00f3 o rascunho tem entra como est\u00e1.
            foreach (var v in p.Vistas)
                if (f.Vistas.All(o => o.VistaId != v.VistaId)) vistas.Add(v);
            // The new view list replaces the draft's list, with project-backed views first and
            // draft-only views after them.
            p.Vistas = vistas;
            // Shapes are rebuilt as project shapes plus draft shapes whose ElementoId is negative,
            // meaning not yet in the project. Draft edits to project shapes are replaced by the
            // project's version.
            p.Formas = f.Formas.Select(x => x.Copia()).Concat(p.Formas.Where(x => x.ElementoId < 0))
                .ToList();
            // Images come only from the project, so any unsaved image move, resize or lock on this
            // sheet is discarded.
            p.Imagens = f.Imagens.Select(x => x.Copia()).ToList();
        }

        /// <summary>A vista da lista com o mesmo VistaId; se houver mais de uma, a de
        /// mesmo ElementoId ganha.</summary>
        static VistaNaFolha _MesmaVista(IEnumerable<VistaNaFolha> lista, VistaNaFolha o)
        {
            // Returns the first view with the same VistaId, unless a later one also matches a
            // positive ElementoId. For example, entries (VistaId 7, Elemento 30) and (7, 31)
            // looked up with Elemento 31 return the second; looked up with Elemento 0, they return
            // the first.
            VistaNaFolha por_id = null;
            foreach (var v in lista)
            {
                if (v.VistaId != o.VistaId) continue;
                if (o.ElementoId > 0 && v.ElementoId == o.ElementoId) return v;
                if (por_id == null) por_id = v;
            }
            return por_id;
        }

        /// <summary>Mant\u00e9m na c\u00f3pia o que a TELA mexeu, preservando o resto do projeto.</summary>
        static void _GuardarOQueATelaMudou(VistaNaFolha n, VistaNaFolha tela, VistaNaFolha rapida)
        {
            // Each field is compared with exact equality and no tolerance. X and Y are taken
            // together, so a change in either copies both.
            if (tela.XMm != rapida.XMm || tela.YMm != rapida.YMm) { n.XMm = tela.XMm; n.YMm = tela.YMm; }
            if (tela.TituloRelXMm != rapida.TituloRelXMm || tela.TituloRelYMm != rapida.TituloRelYMm)
            { n.TituloRelXMm = tela.TituloRelXMm; n.TituloRelYMm = tela.TituloRelYMm; }
            // Null and empty detail numbers count as the same.
            if (!string.Equals(tela.NumeroDetalhe ?? "", rapida.NumeroDetalhe ?? "", StringComparison.Ordinal)) n.NumeroDetalhe = tela.NumeroDetalhe;
            // The type id and type name travel together so the name shown matches the id.
            if (tela.TipoViewportId != rapida.TipoViewportId)
            { n.TipoViewportId = tela.TipoViewportId; n.TipoViewportNome = tela.TipoViewportNome; }
            // A pending new type on screen is always kept, whether or not it differs from the
            // earlier screen copy.
            if (tela.NovoTipo != null) n.NovoTipo = tela.NovoTipo;
            if (tela.VistaTravada != rapida.VistaTravada) n.VistaTravada = tela.VistaTravada;
            if (tela.TituloTravado != rapida.TituloTravado) n.TituloTravado = tela.TituloTravado;
        }

        // \u2500\u2500 Leitura \u2500\u2500

        public PranchaTela Prancha(string chave) => Pranchas.FirstOrDefault(p => p.Chave == chave);
        /// <summary>
        /// Group lookup trims and ignores case, so " Fachadas" finds a group stored as "fachadas".
        /// </summary>
        public GrupoTela Grupo(string nome) => Grupos.FirstOrDefault(g => Eq(g.Nome, nome));
        /// <summary>
        /// Trims both sides and treats null as empty before a case-insensitive ordinal comparison.
        /// It is used for every group-name match in the class.
        /// </summary>
        static bool Eq(string a, string b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a new list on each call, so callers may change it without touching Pranchas.
        /// </summary>
        public List<PranchaTela> Visiveis() => Pranchas.Where(p => !p.Apagada).ToList();
        /// <summary>
        /// Sheets of one group, deleted ones excluded, sorted with ComparadorDeNumero rather than
        /// plain string order.
        /// </summary>
        public List<PranchaTela> DoGrupo(string nome) => Visiveis()
            .Where(p => Eq(p.Grupo, nome)).OrderBy(p => p.Numero, ComparadorDeNumero.Instancia).ToList();

        // \u2500\u2500 Grupos \u2500\u2500

        public bool NovoGrupo(string nome, out string erro)
        {
            // Returns false with a message in erro when the name is blank or already taken.
            // Otherwise it adds the group and returns true.
            erro = null;
            // The name is trimmed before both checks and is stored trimmed.
            nome = (nome ?? "").Trim();
            if (nome.Length == 0) { erro = "Digite o nome do grupo."; return false; }
            // The duplicate check uses Eq, so "Estrutura" and "ESTRUTURA " clash.
            if (Grupo(nome) != null) { erro = "J\u00e1 existe um grupo com este nome."; return false; }
            // If this name matches a project group removed earlier, it leaves GruposEliminados and
            // the group comes back with Original set, so Alteracoes shows neither an elimination
            // nor a creation. Otherwise the group is new, with a null Original.
            var i = GruposEliminados.FindIndex(g => Eq(g, nome));
            if (i >= 0) { GruposEliminados.RemoveAt(i); Grupos.Add(new GrupoTela { Nome = nome, Original = nome }); }
            else Grupos.Add(new GrupoTela { Nome = nome });
            return true;
        }

        /// <summary>
        /// Renames a group and moves every sheet that was in it. It fails when the current group is
        /// not found, the new name is blank, or another group already uses it.
        /// </summary>
        public bool RenomearGrupo(string atual, string novo, out string erro)
        {
            erro = null;
            novo = (novo ?? "").Trim();
            var g = Grupo(atual);
            if (g == null) { erro = "Grupo n\u00e3o encontrado."; return false; }
            if (novo.Length == 0) { erro = "Digite o nome do grupo."; return false; }
            // When the new name differs from the current one only in case or spacing, the
            // duplicate check is skipped, so a case-only rename is allowed.
            if (!Eq(atual, novo) && Grupo(novo) != null) { erro = "J\u00e1 existe um grupo com este nome."; return false; }
            // Every sheet follows the new name, including sheets marked for deletion.
            foreach (var p in Pranchas) if (Eq(p.Grupo, atual)) p.Grupo = novo;
            // Original is left untouched, so Alteracoes can report the rename from the project
            // name.
            g.Nome = novo;
            return true;
        }

        /// <summary>Elimina o grupo e deixa as pranchas SEM grupo. As pranchas ficam.</summary>
        public bool EliminarGrupoManter(string nome)
        {
            // Returns false only when the group does not exist.
            var g = Grupo(nome);
            if (g == null) return false;
            // Every sheet of the group, deleted ones included, moves to SEM_GRUPO.
            foreach (var p in Pranchas) if (Eq(p.Grupo, nome)) p.Grupo = SEM_GRUPO;
            _TirarGrupo(g);
            return true;
        }

        /// <summary>Elimina o grupo e as pranchas que ficam dentro dele.
        /// Devolve quantas pranchas foram para o lixo.</summary>
        public int EliminarGrupoApagar(string nome)
        {
            // Unknown group returns 0 and changes nothing.
            var g = Grupo(nome);
            if (g == null) return 0;
            int n = 0;
            // The sheets are copied with ToList first because ApagarPrancha removes new sheets
            // from Pranchas during the loop. Sheets already deleted are skipped and not counted;
            // new sheets removed outright are counted.
            foreach (var p in Pranchas.Where(x => Eq(x.Grupo, nome) && !x.Apagada).ToList())
                if (ApagarPrancha(p.Chave)) n++;
            _TirarGrupo(g);
            return n;
        }

        /// <summary>
        /// Removes the group from the screen list. For a group that exists in the project, it also
        /// records the Original name once as eliminated; a group created only in the draft leaves
        /// no trace.
        /// </summary>
        void _TirarGrupo(GrupoTela g)
        {
            Grupos.Remove(g);
            // The Original name is recorded, not the current one. A project group renamed from "A"
            // to "B" and then eliminated is reported as "Eliminar grupo A".
            if (g.Original != null && !GruposEliminados.Any(x => Eq(x, g.Original)))
                GruposEliminados.Add(g.Original);
        }

        // \u2500\u2500 Pranchas \u2500\u2500

        public bool ApagarPrancha(string chave)
        {
            // Returns false for an unknown key or for a sheet already marked as deleted.
            var p = Prancha(chave);
            if (p == null || p.Apagada) return false;
            // Prancha que nunca foi para o projeto, n\u00e3o h\u00e1 o que apagar: some da lista.
            if (p.Nova) Pranchas.Remove(p);
            else p.Apagada = true;
            // Project sheets stay in Pranchas with Apagada set, so Alteracoes and LinhasDoRascunho
            // can report the deletion.
            return true;
        }

        /// <summary>
        /// Moves a sheet to another group, or out of every group when the name is blank. Deleted
        /// sheets can be moved too.
        /// </summary>
        public bool MoverPrancha(string chave, string grupo)
        {
            var p = Prancha(chave);
            if (p == null) return false;
            // A non-blank target must be an existing group, and the sheet takes that group's
            // stored spelling, so "fachadas" becomes "Fachadas" when that is the group's name.
            grupo = (grupo ?? "").Trim();
            if (grupo.Length > 0)
            {
                var g = Grupo(grupo);
                if (g == null) return false;
                grupo = g.Nome;
            }
            // Moving to the group the sheet is already in returns false and changes nothing.
            if (Eq(p.Grupo, grupo)) return false;
            p.Grupo = grupo;
            return true;
        }

        /// <summary>
        /// Creates a sheet that exists only in the draft. The number is not checked for uniqueness
        /// here; callers use DonoDoNumero for that.
        /// </summary>
        public PranchaTela NovaPrancha(string numero, string nome, string grupo, long carimboId, string carimboNome, double wMm, double hMm)
        {
            // The key is "nova:" followed by the first 16 hex digits of a new Guid. Restaurar
            // compares this key with a project sheet's LinhaId to tell whether the sheet has since
            // been created. A size of zero or less falls back to 841 x 594 mm.
            var p = new PranchaTela
            {
                Chave = "nova:" + Guid.NewGuid().ToString("N").Substring(0, 16), Nova = true,
                Numero = (numero ?? "").Trim(), Nome = (nome ?? "").Trim(), Grupo = (grupo ?? "").Trim(),
                CarimboTipoId = carimboId, CarimboNome = carimboNome ?? "",
                FolhaWMm = wMm > 0 ? wMm : 841.0, FolhaHMm = hMm > 0 ? hMm : 594.0,
            };
            // A group name that does not exist yet is created on the spot with a null Original, so
            // it will also be listed as a group to create.
            if (p.Grupo.Length > 0 && Grupo(p.Grupo) == null) Grupos.Add(new GrupoTela { Nome = p.Grupo });
            Pranchas.Add(p);
            return p;
        }

        /// <summary>A prancha que j\u00e1 usa este n\u00famero ("n\u00famero - nome"), ou nulo.</summary>
        public string DonoDoNumero(string numero, string exceto = null)
        {
            // Compares through ChaveNum, so "A 101" and "a101" count as the same number. A blank
            // number returns null.
            var k = ChaveNum(numero);
            if (k.Length == 0) return null;
            foreach (var p in Pranchas)
                if (!p.Apagada && p.Chave != exceto && ChaveNum(p.Numero) == k) return p.Numero + " - " + p.Nome;
            return null;
        }

        /// <summary>O n\u00famero sem espa\u00e7os e em mai\u00fasculas, para comparar.</summary>
        public static string ChaveNum(string numero)
            => new string((numero ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

        // \u2500\u2500 Vistas \u2500\u2500

        public static bool ForaDaFolha(PranchaTela p, VistaNaFolha v)
            => p != null && v != null && (v.XMm < 0 || v.XMm > p.FolhaWMm || v.YMm < 0 || v.YMm > p.FolhaHMm);

        /// <summary>
        /// Moves a view on the sheet. It returns false for a missing view or a locked one.
        /// </summary>
        public bool MoverVista(string chave, long vistaId, double xMm, double yMm)
        {
            var v = Prancha(chave)?.Vista(vistaId);
            if (v == null || v.VistaTravada) return false;
            // T\u00edtulo travado fica onde est\u00e1 na folha: a posi\u00e7\u00e3o relativa compensa.
            if (v.TituloTravado)
            {
                // The relative title offset absorbs the view's move. For example, a view moving
                // from X 100 to 130 with TituloRelXMm 10 ends with -20, so the title stays at 110
                // on the paper.
                v.TituloRelXMm -= xMm - v.XMm;
                v.TituloRelYMm -= yMm - v.YMm;
            }
            v.XMm = xMm; v.YMm = yMm;
            return true;
        }

        /// <summary>
        /// Only a sheet that is not deleted and has a layout waiting to be placed accepts item
        /// positions. A later call for the same item overwrites the earlier position.
        /// </summary>
        public bool MoverItemDoLayout(string chave, string item, double xMm, double yMm)
        {
            var p = Prancha(chave);
            if (p == null || p.Apagada || string.IsNullOrEmpty(p.LayoutALancar) || string.IsNullOrEmpty(item)) return false;
            p.LayoutPosicoes[item] = new[] { xMm, yMm };
            return true;
        }

        /// <summary>
        /// Places a view on a sheet and returns it, or returns null for a missing or deleted sheet
        /// or a view already on that sheet. Other sheets are not checked; OndeEsta answers that.
        /// </summary>
        public VistaNaFolha ColocarVista(string chave, long vistaId, string nome, double xMm, double yMm,
            double wMm, double hMm, bool ehTabela)
        {
            var p = Prancha(chave);
            // The duplicate check is per sheet only, by VistaId.
            if (p == null || p.Apagada || p.Vista(vistaId) != null) return null;
            var v = new VistaNaFolha
            {
                VistaId = vistaId, Nome = nome ?? "", XMm = xMm, YMm = yMm, WMm = wMm, HMm = hMm, EhTabela = ehTabela,
            };
            // A vista que j\u00e1 estava nesta folha no projeto volta com o que o projeto sabe dela.
            var antes = Retrato.Folha(chave)?.Vistas.FirstOrDefault(o => o.VistaId == vistaId);
            // When the project already had this view on this sheet, the element id, viewport type,
            // detail number, title geometry and both locks come back from the snapshot. A view
            // never placed there keeps the defaults of a new VistaNaFolha.
            if (antes != null)
            {
                v.ElementoId = antes.ElementoId;
                v.TipoViewportId = antes.TipoViewportId;
                v.TipoViewportNome = antes.TipoViewportNome;
                v.NumeroDetalhe = antes.NumeroDetalhe;
                v.TituloXMm = antes.TituloXMm;
                v.TituloYMm = antes.TituloYMm;
                v.TituloWMm = antes.TituloWMm;
                v.TituloHMm = antes.TituloHMm;
                v.BaseXMm = antes.BaseXMm;
                v.BaseYMm = antes.BaseYMm;
                v.TituloRelXMm = antes.TituloRelXMm;
                v.TituloRelYMm = antes.TituloRelYMm;
                v.TituloTravado = antes.TituloTravado;
                v.VistaTravada = antes.VistaTravada;
            }
            // The view is appended at the end, so Alteracoes lists it after the views already on
            // the sheet.
            p.Vistas.Add(v);
            return v;
        }

        /// <summary>
        /// Removes the first entry with that VistaId. Returns false when the view is not on the
        /// sheet.
        /// </summary>
        public bool TirarVista(string chave, long vistaId)
        {
            var p = Prancha(chave);
            var v = p?.Vista(vistaId);
            if (v == null || !p.Vistas.Remove(v)) return false;
            // Links keyed "v:" plus the invariant id, such as "v:42", are dropped only when no
            // other entry with the same VistaId remains on the sheet.
            if (p.Vista(vistaId) == null) _TirarElosDe(p, "v:" + vistaId.ToString(Inv));
            return true;
        }

        /// <summary>
        /// Shifts the title relative to its view by dx and dy. It refuses a locked title and a
        /// title 0.1 mm wide or less.
        /// </summary>
        public bool MoverTitulo(string chave, long vistaId, double dx, double dy)
        {
            var v = Prancha(chave)?.Vista(vistaId);
            if (v == null || v.TituloTravado || v.TituloWMm <= 0.1) return false;
            v.TituloRelXMm += dx; v.TituloRelYMm += dy;
            return true;
        }

        /// <summary>
        /// Sets the flag whatever it was before. Whether this is a change is decided later by
        /// comparing with the project in Alteracoes.
        /// </summary>
        public bool TravarTitulo(string chave, long vistaId, bool travado)
        {
            var v = Prancha(chave)?.Vista(vistaId);
            if (v == null) return false;
            v.TituloTravado = travado;
            return true;
        }

        /// <summary>
        /// Same pattern as TravarTitulo. A locked view is then refused by MoverVista,
        /// DefinirColunas and DefinirRecorte.
        /// </summary>
        public bool TravarVista(string chave, long vistaId, bool travada)
        {
            var v = Prancha(chave)?.Vista(vistaId);
            if (v == null) return false;
            v.VistaTravada = travada;
            return true;
        }

        /// <summary>Define a sigla de uma vista. Devolve o erro, ou nulo.</summary>
        public string DefinirNumeroDetalhe(string chave, long vistaId, string texto)
        {
            // Returns an error message or null. The detail number is trimmed, and a blank one is
            // rejected.
            var p = Prancha(chave);
            var v = p?.Vista(vistaId);
            if (v == null) return "Vista n\u00e3o encontrada.";
            texto = (texto ?? "").Trim();
            if (texto.Length == 0) return "Digite a sigla.";
            // Uniqueness is checked against the other non-table views of the same sheet, trimmed
            // and ignoring case, so "A1" clashes with " a1".
            var outra = p.Vistas.FirstOrDefault(x => x.VistaId != vistaId && !x.EhTabela
                && string.Equals((x.NumeroDetalhe ?? "").Trim(), texto, StringComparison.OrdinalIgnoreCase));
            if (outra != null) return "A sigla " + texto + " j\u00e1 \u00e9 de " + _NomeV(outra) + " nesta folha.";
            v.NumeroDetalhe = texto;
            return null;
        }

        /// <summary>Define v\u00e1rias siglas de uma vez, s\u00f3 se nenhuma se repetir na folha.</summary>
        public string DefinirSiglasEmLote(string chave, IDictionary<long, string> siglas)
        {
            // Sets several detail numbers at once, or none at all if any would repeat on the
            // sheet.
            var p = Prancha(chave);
            if (p == null) return "Prancha n\u00e3o encontrada.";
            // The first pass builds the final set: each non-table view's new number if one is
            // given, otherwise its current one. Blank numbers are ignored. For example, if view A
            // already has "1" and the request gives "1" to view B, the call fails even though A is
            // not in the request.
            var usadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in p.Vistas)
            {
                if (v.EhTabela) continue;
                var s = siglas.TryGetValue(v.VistaId, out var nova) ? (nova ?? "").Trim() : (v.NumeroDetalhe ?? "").Trim();
                if (s.Length > 0 && !usadas.Add(s)) return "A sigla " + s + " repetiria em " + p.Numero + ".";
            }
            // The second pass writes only after validation passes. Ids not on the sheet and tables
            // are skipped, and a blank value clears the number.
            foreach (var kv in siglas)
            {
                var v = p.Vista(kv.Key);
                if (v != null && !v.EhTabela) v.NumeroDetalhe = (kv.Value ?? "").Trim();
            }
            return null;
        }

        /// <summary>
        /// First column edit for the view, or null.
        /// </summary>
        public ColunasDeTabela Colunas(long vistaId)
            => LargurasDeColuna.FirstOrDefault(x => x.VistaId == vistaId);

        /// <summary>Escala de detalhe de uma vista, ou nulo.</summary>
        public EscalaDeDetalhe Escala(long vistaId)
            => Escalas.FirstOrDefault(x => x.VistaId == vistaId);

        /// <summary>A vista est\u00e1 travada no rascunho e tamb\u00e9m no projeto.</summary>
        bool _PresaNoProjeto(long vistaId, VistaNaFolha alvo) =>
            alvo.VistaTravada
            && Pranchas.FirstOrDefault(p => !p.Apagada && p.Vista(vistaId) == alvo) is PranchaTela dona
            && Retrato.Folha(dona.Chave) is FolhaDoProjeto f
            && f.Vistas.Any(v => v.VistaId == vistaId && v.VistaTravada);

        /// <summary>Fator 1 tira a escala da vista.</summary>
        public void DefinirEscala(long vistaId, string nome, double fator, bool soCaixa)
        {
            // Removes the scale when the factor is within 0.0005 of 1; for example, 1.0004 counts
            // as 1. Otherwise it creates or updates the entry. The view is not checked to exist.
            var ex = Escala(vistaId);
            if (Math.Abs(fator - 1.0) < 0.0005) { if (ex != null) Escalas.Remove(ex); return; }
            if (ex == null) { ex = new EscalaDeDetalhe { VistaId = vistaId }; Escalas.Add(ex); }
            // Name, factor and box-only flag are all overwritten on each call.
            ex.Nome = nome ?? ""; ex.Fator = fator; ex.SoCaixa = soCaixa;
        }

        /// <summary>
        /// Lookup by both view and element.
        /// </summary>
        public MovimentoDeElementoInterno MovimentoInterno(long vistaId, long elementoId)
            => MovimentosInternos.FirstOrDefault(x => x.VistaId == vistaId && x.ElementoId == elementoId);

        /// <summary>
        /// Offsets add up across calls for the same element. The name is set only when the entry is
        /// created.
        /// </summary>
        public void MoverInterno(long vistaId, long elementoId, string nome, double dxMm, double dyMm)
        {
            var ex = MovimentoInterno(vistaId, elementoId);
            if (ex == null)
            { ex = new MovimentoDeElementoInterno { VistaId = vistaId, ElementoId = elementoId, Nome = nome ?? "" }; MovimentosInternos.Add(ex); }
            ex.DxMm += dxMm; ex.DyMm += dyMm;
            // When the net offset falls below 0.001 mm on both axes, the entry disappears. For
            // example, +2 mm and then -2 mm leaves nothing to apply.
            if (Math.Abs(ex.DxMm) < 0.001 && Math.Abs(ex.DyMm) < 0.001) MovimentosInternos.Remove(ex);
        }

        /// <summary>Textos juntos, e no m\u00ednimo s\u00f3 quando juntos; vale s\u00f3 com a escala definida.</summary>
        public void DefinirTextos(long vistaId, bool juntos, bool minimo = false)
        {
            // Does nothing when the view has no scale. TextoMinimo can only be on while
            // TextosJuntos is on.
            var ex = Escala(vistaId);
            if (ex != null) { ex.TextosJuntos = juntos; ex.TextoMinimo = juntos && minimo; }
        }

        /// <summary>
        /// Records new column widths for a table view. It accepts only an unlocked table and two
        /// arrays of the same length.
        /// </summary>
        public bool DefinirColunas(string chave, long vistaId, string nome, double[] originais,
            double[] novas)
        {
            var v = Prancha(chave)?.Vista(vistaId);
            if (v == null || v.VistaTravada || !v.EhTabela || originais == null || novas == null
                || originais.Length != novas.Length) return false;
            var ex = Colunas(vistaId);
            // When no column differs by more than TOL_MM, any record is removed. The return value
            // is then true only if something was removed.
            if (!originais.Where((o, i) => Math.Abs(o - novas[i]) > TOL_MM).Any())
            { if (ex != null) LargurasDeColuna.Remove(ex); return ex != null; }
            // Originais is fixed at the first edit, and later calls only replace Novas. Both
            // arrays are kept as passed, not copied.
            if (ex == null) { ex = new ColunasDeTabela { VistaId = vistaId, Originais = originais }; LargurasDeColuna.Add(ex); }
            ex.Nome = nome ?? ""; ex.Novas = novas; return true;
        }

        /// <summary>
        /// First crop of the view, or null.
        /// </summary>
        public RecorteDeVista Recorte(long vistaId)
            => Recortes.FirstOrDefault(x => x.VistaId == vistaId);

        /// <summary>Recorta as bordas da vista. Nunca mexe em tabela nem em vista travada;
        /// recorte nulo nos quatro lados tira o recorte.</summary>
        public bool DefinirRecorte(string chave, long vistaId, string nome, double l, double r, double t, double b,
            double baseW, double baseH)
        {
            // Locked views and tables are refused.
            var v = Prancha(chave)?.Vista(vistaId);
            if (v == null || v.VistaTravada || v.EhTabela) return false;
            var ex = Recorte(vistaId);
            // All four margins within TOL_MM means no crop, so the record is removed. The return
            // value is true only if one existed.
            if (Math.Abs(l) <= TOL_MM && Math.Abs(r) <= TOL_MM && Math.Abs(t) <= TOL_MM && Math.Abs(b) <= TOL_MM)
            { if (ex != null) Recortes.Remove(ex); return ex != null; }
            if (ex == null)
            {
                // The view's base size is stored only when the crop is first created. Restaurar
                // compares it with the view's current size to tell whether the project already
                // applied the crop.
                ex = new RecorteDeVista { VistaId = vistaId, BaseW = baseW, BaseH = baseH };
                Recortes.Add(ex);
            }
            // Later calls overwrite the margins and the name but keep the first base size.
            ex.Nome = nome ?? ""; ex.L = l; ex.R = r; ex.T = t; ex.B = b; return true;
        }

        /// <summary>Posi\u00e7\u00e3o da imagem no papel. Imagem travada n\u00e3o se move.</summary>
        public bool MoverImagem(string chave, long id, double xMm, double yMm)
        {
            // The image is found by ElementoId on that sheet. A locked image does not move.
            var im = Prancha(chave)?.Imagens.FirstOrDefault(x => x.ElementoId == id);
            if (im == null || im.Travada) return false;
            im.XMm = xMm; im.YMm = yMm; return true;
        }

        /// <summary>Posi\u00e7\u00e3o, largura e altura da imagem no papel.</summary>
        public bool RedimensionarImagem(string chave, long id, double xMm, double yMm,
            double wMm, double hMm)
        {
            // A locked image, or a width or height of zero or less, is refused.
            var im = Prancha(chave)?.Imagens.FirstOrDefault(x => x.ElementoId == id);
            if (im == null || im.Travada || wMm <= 0 || hMm <= 0) return false;
            im.XMm = xMm; im.YMm = yMm; im.WMm = wMm; im.HMm = hMm; return true;
        }

        /// <summary>Trava ou destrava uma imagem da folha.</summary>
        public bool TravarImagem(string chave, long id, bool travada)
        {
            // Sets the lock on the draft copy. Alteracoes reports it when it differs from the
            // project.
            var im = Prancha(chave)?.Imagens.FirstOrDefault(x => x.ElementoId == id);
            if (im == null) return false;
            im.Travada = travada;
            return true;
        }

        /// <summary>Trava ou destrava uma forma da folha.</summary>
        public bool TravarForma(string chave, string id, bool travada)
        {
            // Shapes are found by their string Id. New and project shapes can both be locked.
            var f = Prancha(chave)?.Formas.FirstOrDefault(x => x.Id == id);
            if (f == null) return false;
            f.Travada = travada;
            return true;
        }

        /// <summary>Trava ou destrava um elemento. O pino s\u00f3 fica onde o valor difere do
        /// que o projeto tem.</summary>
        public void TravarElemento(string chaveFolha, ElementoNaFolha el, bool travado)
        {
            // Keeps a pin only while the wanted lock differs from the project's value.
            if (el == null) return;
            // Pins are found by ElementoId only, so one element has at most one pin whatever sheet
            // it is on.
            var pino = PinosDeElemento.FirstOrDefault(x => x.ElementoId == el.Id);
            // el.Travado is the project's value. Asking for that value again removes the pin,
            // because nothing is left to change.
            if (travado == el.Travado)
            { if (pino != null) PinosDeElemento.Remove(pino); return; }
            // The project value and the label are stored when the pin is created, and
            // ConciliarParametros refreshes Original later.
            if (pino == null)
            { pino = new PinoDeElemento { ChaveFolha = chaveFolha ?? "", ElementoId = el.Id, Original = el.Travado, Rotulo = el.Nome ?? "" };
                PinosDeElemento.Add(pino); }
            pino.Valor = travado;
        }

        /// <summary>
        /// A pin overrides the project value; without a pin, the element's own lock is returned.
        /// </summary>
        public bool ElementoTravado(ElementoNaFolha el)
        {
            var pino = PinosDeElemento.FirstOrDefault(x => x.ElementoId == el.Id);
            return pino == null ? el.Travado : pino.Valor;
        }

        /// <summary>Desenha uma forma nova na prancha.</summary>
        public bool DesenharForma(string chave, FormaNaFolha f)
        {
            // Adds the shape as given. Alteracoes lists it as drawn only if its Nova flag is set.
            var p = Prancha(chave);
            if (p == null || p.Apagada || f == null) return false;
            // Hatch shapes are refused while HachuraLigada is off.
            if (f.Tipo == TipoForma.Hachura && !HachuraLigada) return false;
            p.Formas.Add(f);
            return true;
        }

        /// <summary>Apaga a forma da prancha. Forma travada fica.</summary>
        public bool ApagarForma(string chave, string id)
        {
            // Returns false for a locked shape, a missing sheet or an unknown id.
            var p = Prancha(chave);
            var f = p == null ? null : p.Formas.FirstOrDefault(x => x.Id == id);
            if (f != null && f.Travada) return false;
            // A project shape removed here still exists in the snapshot, so Alteracoes reports it
            // as a shape to delete.
            if (f == null || !p.Formas.Remove(f)) return false;
            // As associa\u00e7\u00f5es que apontavam para a forma somem junto.
            _TirarElosDe(p, "f:" + id);
            return true;
        }

        /// <summary>
        /// Drops every link whose child or target key equals the given key, for example "f:12" for
        /// shape 12.
        /// </summary>
        static void _TirarElosDe(PranchaTela p, string chave)
            => p.Elos.RemoveAll(e => e.Filho == chave || e.Alvo == chave);

        /// <summary>Move a forma inteira.</summary>
        public bool MoverForma(string chave, string id, double dx, double dy)
        {
            // Moves every point through GeometriaDeForma.Mover. Locked shapes are refused; hatch
            // shapes are not gated here.
            var f = Prancha(chave)?.Formas.FirstOrDefault(x => x.Id == id);
            if (f == null || f.Travada) return false;
            GeometriaDeForma.Mover(f, dx, dy);
            return true;
        }

        /// <summary>A forma mudou de desenho, e n\u00e3o s\u00f3 de lugar: pontos a mais ou a menos,
        /// ou um ponto que andou diferente do primeiro.</summary>
        public static bool MudouGeometria(FormaNaFolha o, FormaNaFolha a)
        {
            // A different number of points always counts as a change of drawing.
            if (o.Pontos.Count != a.Pontos.Count) return true;
            // Two shapes with no points have the same drawing.
            if (a.Pontos.Count == 0) return false;
            // The first point's shift is the reference, and every other point must shift the same
            // way within TOL_MM. For example, (0,0),(10,0) becoming (5,5),(15,5) is a pure move,
            // so the result is false. If the second point went to (15,6), it is off by 1 mm and
            // the result is true.
            var dx = a.Pontos[0][0] - o.Pontos[0][0];
            var dy = a.Pontos[0][1] - o.Pontos[0][1];
            for (int i = 1; i < a.Pontos.Count; i++)
                if (Math.Abs(a.Pontos[i][0] - o.Pontos[i][0] - dx) > TOL_MM
                    || Math.Abs(a.Pontos[i][1] - o.Pontos[i][1] - dy) > TOL_MM) return true;
            return false;
        }

        /// <summary>
        /// Colour, weight and pattern are compared exactly, with a null pattern equal to an empty
        /// one.
        /// </summary>
        public static bool MudouEstilo(FormaNaFolha o, FormaNaFolha a)
            => o.R != a.R || o.G != a.G || o.B != a.B || o.Peso != a.Peso
            || !string.Equals(o.Padrao ?? "", a.Padrao ?? "", StringComparison.Ordinal);

        /// <summary>A forma do projeto foi editada na tela: desenho, estilo, texto ou tipos.</summary>
        public static bool FormaEditada(FormaNaFolha o, FormaNaFolha a)
            => MudouGeometria(o, a) || MudouEstilo(o, a)
            || !string.Equals(o.Texto ?? "", a.Texto ?? "", StringComparison.Ordinal)
            || o.TipoTextoId != a.TipoTextoId || o.TipoRegiaoId != a.TipoRegiaoId;

        /// <summary>Move UM ponto da forma.</summary>
        public bool MoverPontoDaForma(string chave, string id, int indice, double x, double y)
        {
            // The index must lie inside the point list. The point's array is changed in place.
            var f = Prancha(chave)?.Formas.FirstOrDefault(q => q.Id == id);
            if (f == null || f.Travada || indice < 0 || indice >= f.Pontos.Count) return false;
            // Hatch points can only be edited while HachuraLigada is on.
            if (f.Tipo == TipoForma.Hachura && !HachuraLigada) return false;
            f.Pontos[indice][0] = x; f.Pontos[indice][1] = y; return true;
        }

        /// <summary>
        /// Only the first point is compared. A shape with no points never counts as moved.
        /// Alteracoes and LinhasDoRascunho check this only after FormaEditada is false, so an
        /// edited shape is never also listed as moved.
        /// </summary>
        static bool _FormaAndou(FormaNaFolha a, FormaNaFolha b)
            => a.Pontos.Count > 0 && b.Pontos.Count > 0
            && (Math.Abs(a.Pontos[0][0] - b.Pontos[0][0]) > TOL_MM
                || Math.Abs(a.Pontos[0][1] - b.Pontos[0][1]) > TOL_MM);

        /// <summary>Um campo textual de vista editado. Valor igual ao do projeto tira a edi\u00e7\u00e3o.</summary>
        public void EditarCampoDaVista(long vistaId, string campo, string valor,
            string original, string rotulo)
        {
            // The value is trimmed before storing and before comparing.
            valor = (valor ?? "").Trim();
            var ex = CamposDeVista.FirstOrDefault(x => x.VistaId == vistaId && x.Campo == campo);
            // Equality with the trimmed project value, case-sensitive, removes the edit, so typing
            // the original text back clears it.
            if (string.Equals(valor, (original ?? "").Trim(), StringComparison.Ordinal)) { if (ex != null) CamposDeVista.Remove(ex); return; }
            // Original and Rotulo are recorded only when the edit is first created.
            if (ex == null) { ex = new CampoDeVista { VistaId = vistaId, Campo = campo, Original = original ?? "", Rotulo = rotulo ?? "" }; CamposDeVista.Add(ex); }
            ex.Valor = valor;
        }

        /// <summary>O valor atual de um campo textual da vista: o editado, ou o do projeto.</summary>
        public string ValorDoCampo(long vistaId, string campo, string doProjeto)
        {
            // An edited field returns the draft value, even an empty one; without an edit, the
            // project value is returned, with null turned into empty.
            var ex = CamposDeVista.FirstOrDefault(x => x.VistaId == vistaId && x.Campo == campo);
            return ex == null ? doProjeto ?? "" : ex.Valor;
        }

        /// <summary>
        /// Fails with a message for a missing or deleted sheet, a blank number or a number owned by
        /// another sheet.
        /// </summary>
        public bool RenumerarPrancha(string chave, string numero, out string erro)
        {
            erro = null;
            numero = (numero ?? "").Trim();
            var p = Prancha(chave);
            if (p == null || p.Apagada) { erro = "Prancha n\u00e3o encontrada."; return false; }
            if (numero.Length == 0) { erro = "Digite o n\u00famero da prancha."; return false; }
            // The sheet's own key is excluded, so renumbering "A-101" to "a-101" is allowed, but
            // "A-102" clashes if another sheet already holds "a 102".
            var dono = DonoDoNumero(numero, chave);
            if (dono != null) { erro = "O n\u00famero " + numero + " j\u00e1 \u00e9 da prancha " + dono + "."; return false; }
            p.Numero = numero;
            return true;
        }

        /// <summary>
        /// Names may be empty and need not be unique; only a missing or deleted sheet is refused.
        /// </summary>
        public bool RenomearPrancha(string chave, string nome, out string erro)
        {
            erro = null;
            var p = Prancha(chave);
            if (p == null || p.Apagada) { erro = "Prancha n\u00e3o encontrada."; return false; }
            p.Nome = (nome ?? "").Trim();
            return true;
        }

        /// <summary>Aplica a numera\u00e7\u00e3o exibida. N\u00e3o faz nada se alguma linha continuou com erro.</summary>
        public int AplicarNumeracao(IEnumerable<LinhaDeNumeracao> linhas)
        {
            // A null input counts as empty. Any line with a conflict stops the whole batch, and 0
            // is returned.
            var lista = (linhas ?? Array.Empty<LinhaDeNumeracao>()).ToList();
            if (lista.Any(x => x.Conflito != null)) return 0;
            int n = 0;
            foreach (var l in lista)
            {
                var p = Prancha(l.Chave);
                // Only lines marked Muda are applied. Prancha also finds deleted sheets, and
                // numbers are not checked for uniqueness here.
                if (p != null && l.Muda) { p.Numero = l.Depois; n++; }
            }
            return n;
        }

        /// <summary>Um par\u00e2metro de elemento editado. Valor igual ao do projeto tira a edi\u00e7\u00e3o.</summary>
        public void EditarParametro(string chaveFolha, ElementoNaFolha el, ParametroDeElemento pr, string valor, string exibido = null)
        {
            // Read-only parameters and null arguments are ignored.
            if (el == null || pr == null || pr.SomenteLeitura) return;
            valor = valor ?? "";
            var ex = CamposDeElemento.FirstOrDefault(x => x.ElementoId == el.Id && x.ChaveParametro == pr.Chave);
            // The value is compared raw, without trimming, with the project value. An equal value
            // removes the edit.
            if (string.Equals(valor, pr.Valor ?? "", StringComparison.Ordinal)) { if (ex != null) CamposDeElemento.Remove(ex); return; }
            // The project value, labels and parameter type are stored only when the edit is first
            // created.
            if (ex == null) { ex = new CampoDeElemento { ChaveFolha = chaveFolha ?? "", ElementoId = el.Id, ChaveParametro = pr.Chave,
                Original = pr.Valor ?? "", RotuloElemento = el.Nome ?? "", NomeParametro = pr.Nome ?? "", Tipo = pr.Tipo };
                CamposDeElemento.Add(ex); }
            // The display text defaults to the raw value.
            ex.Valor = valor; ex.ValorExibido = exibido ?? valor;
        }

        /// <summary>O valor atual de um par\u00e2metro: o editado, ou o do projeto.</summary>
        public string ValorDoParametro(long elementoId, ParametroDeElemento pr)
        {
            // Same rule as ValorDoCampo: an edit wins even when it is empty.
            var ex = CamposDeElemento.FirstOrDefault(x => x.ElementoId == elementoId && x.ChaveParametro == pr.Chave);
            return ex == null ? pr.Valor ?? "" : ex.Valor;
        }

        // \u2500\u2500 Conciliar \u2500\u2500

        /// <summary>
        /// Tira do rascunho o que o projeto j\u00e1 tem. Devolve quantas edi\u00e7\u00f5es j\u00e1 estavam
        /// no projeto.
        /// </summary>
        public int ConciliarParametros(ElementosDaFolha lidos, List<string> sumiram = null)
        {
            // Works only on pins and parameter edits of the sheet that was read, and returns how
            // many were dropped because the project already matched.
            if (lidos == null) return 0;
            int noRevit = 0;
            // Copied with ToList because pins are removed during the loop.
            foreach (var x in PinosDeElemento.Where(x => x.ChaveFolha == lidos.ChaveFolha).ToList())
            {
                var el = lidos.Elemento(x.ElementoId);
                // A missing element is dropped only when the read omitted nothing. If elements
                // were left out of the read, absence proves nothing, and the pin is kept.
                if (el == null)
                { if (lidos.Omitidos == 0) PinosDeElemento.Remove(x); continue; }   // pode ser filtro, n\u00e3o veredito
                // A project value equal to the pin means the lock has been applied, so the pin
                // goes and is counted. Otherwise Original is refreshed to the current project
                // value.
                if (el.Travado == x.Valor) { PinosDeElemento.Remove(x); noRevit++; }
                else x.Original = el.Travado;
            }
            // par\u00e2metro: s\u00f3 some o que o projeto tem com exatamente o mesmo valor
            foreach (var x in CamposDeElemento.Where(x => x.ChaveFolha == lidos.ChaveFolha).ToList())
            {
                var el = lidos.Elemento(x.ElementoId);
                var pr = el?.Parametro(x.ChaveParametro);
                // A parameter that cannot be found is removed and reported in sumiram only when
                // nothing was omitted. Otherwise the edit is kept.
                if (pr == null)
                { if (lidos.Omitidos <= 0) { CamposDeElemento.Remove(x); sumiram?.Add(x.NomeParametro + " de " + x.RotuloElemento + " n\u00e3o existe mais no projeto"); } continue; }
                // Only an exact, case-sensitive match counts as already in the project; otherwise
                // Original is refreshed.
                if (string.Equals(pr.Valor ?? "", x.Valor ?? "", StringComparison.Ordinal)) { CamposDeElemento.Remove(x); noRevit++; }
                else x.Original = pr.Valor ?? "";
            }
            return noRevit;
        }

        // \u2500\u2500 Tipos de viewport \u2500\u2500

        public bool TrocarTipoViewport(string chave, long vistaId, TipoDeViewport tipo)
        {
            // Switches a non-table view to an existing project type and drops any pending new
            // type.
            var v = Prancha(chave)?.Vista(vistaId);
            if (v == null || v.EhTabela || tipo == null) return false;
            v.TipoViewportId = tipo.Id;
            v.TipoViewportNome = tipo.Nome ?? "";
            v.NovoTipo = null;
            return true;
        }

        /// <summary>Combina o tipo da vista com uma fam\u00edlia de t\u00edtulo. Devolve o tipo novo a
        /// criar - ou nulo quando a combina\u00e7\u00e3o j\u00e1 existe no projeto e foi usada direto.</summary>
        public NovoTipoDeViewport CombinarViewport(string chave, long vistaId, long familiaId, string familiaNome, int mostrar)
        {
            // Returns null in three cases: a missing view or a table, an existing combination used
            // directly, or a project with no viewport types.
            var v = Prancha(chave)?.Vista(vistaId);
            if (v == null || v.EhTabela) return null;
            // A view with a pending new type is combined from that type's base, so repeated
            // combinations build on the same base.
            var atual = v.NovoTipo?.BaseId ?? v.TipoViewportId;
            // When the project already has a type for this base, title family and show mode, the
            // view switches to it and no new type is requested.
            var jahExiste = CombinacaoDeViewport.Achar(Retrato.TiposViewport, atual, familiaId, mostrar);
            if (jahExiste != null) { TrocarTipoViewport(chave, vistaId, jahExiste); return null; }
            // If the base id is not a project type, the first project type is used as the base.
            var nucleo = Retrato.TiposViewport.FirstOrDefault(t => t.Id == atual)
                ?? Retrato.TiposViewport.FirstOrDefault();
            if (nucleo == null) return null;
            // A mesma combina\u00e7\u00e3o j\u00e1 pedida em outra vista usa o mesmo nome.
            var novo = Pranchas.SelectMany(p => p.Vistas).Select(x => x.NovoTipo)
                .FirstOrDefault(n => n != null && n.BaseId == nucleo.Id && n.FamiliaTituloId == familiaId
                    && n.MostrarTitulo == mostrar);
            // The requested type is only stored on the view; it does not exist in the project yet.
            // Its name is reused from an equal request elsewhere, so two views asking for the same
            // combination ask for one type.
            var tipo = new NovoTipoDeViewport
            {
                BaseId = nucleo.Id, FamiliaTituloId = familiaId, FamiliaTituloNome = familiaNome ?? "", MostrarTitulo = mostrar,
                Nome = novo != null ? novo.Nome
                    : CombinacaoDeViewport.NomeNovo(Retrato.TiposViewport, nucleo.Nome, familiaNome, mostrar),
            };
            v.NovoTipo = tipo;
            return tipo;
        }

        /// <summary>
        /// Gives the view a type that shows no title. It returns null when an existing type was
        /// used directly or when no type can be made.
        /// </summary>
        public NovoTipoDeViewport UsarSemTitulo(string chave, long vistaId)
        {
            var v = Prancha(chave)?.Vista(vistaId);
            if (v == null || v.EhTabela) return null;
            // Um tipo do projeto que j\u00e1 n\u00e3o mostra t\u00edtulo \u00e9 usado direto.
            var pronto = Retrato.TiposViewport.FirstOrDefault(t => t.MostrarTitulo == 0);
            if (pronto != null) { TrocarTipoViewport(chave, vistaId, pronto); return null; }
            // With no ready type, a new one is derived from the view's base, or from the first
            // project type, keeping that base's title family.
            var atual = v.NovoTipo?.BaseId ?? v.TipoViewportId;
            var nuc = Retrato.TiposViewport.FirstOrDefault(t => t.Id == atual)
                ?? Retrato.TiposViewport.FirstOrDefault();
            if (nuc == null) return null;
            // Reusa o nome de um pedido anterior igual; sen\u00e3o, um nome que o projeto n\u00e3o usa.
            var jah = Pranchas.SelectMany(p => p.Vistas).Select(x => x.NovoTipo)
                .FirstOrDefault(n => n != null && n.BaseId == nuc.Id && n.MostrarTitulo == 0);
            // The name starts at "Sem título" and, while a project type already uses it (ignoring
            // case), tries "Sem título 2", "Sem título 3" and so on, stopping at 499. For example,
            // with "Sem título" and "Sem título 2" taken, the result is "Sem título 3". The search
            // is skipped when an earlier request's name is reused.
            var nome = "Sem título";
            var usados = new HashSet<string>(Retrato.TiposViewport.Select(t => t.Nome ?? ""), StringComparer.OrdinalIgnoreCase);
            for (int n = 2; jah == null && usados.Contains(nome) && n < 500; n++) nome = "Sem título " + n.ToString(CultureInfo.InvariantCulture);
            v.NovoTipo = new NovoTipoDeViewport
            {
                BaseId = nuc.Id, FamiliaTituloId = nuc.FamiliaTituloId, FamiliaTituloNome = nuc.FamiliaTituloNome,
                MostrarTitulo = 0,
                Nome = jah != null ? jah.Nome : nome,
            };
            return v.NovoTipo;
        }

        /// <summary>Quantas vistas de todas as folhas do projeto usam este tipo.</summary>
        public int UsosDoTipo(long tipoId) =>
            Retrato.Folhas.SelectMany(f => f.Vistas).Count(v => v.TipoViewportId == tipoId);

        /// <summary>A prancha onde a vista est\u00e1.</summary>
        public PranchaTela OndeEsta(long vistaId, string exceto = null)
            => Pranchas.FirstOrDefault(p => !p.Apagada && p.Chave != exceto && p.Vista(vistaId) != null);

        // \u2500\u2500 Altera\u00e7\u00f5es \u2500\u2500

        public void Descartar() { Recomecar(Retrato); }

        /// <summary>
        /// Records a batch placement under a name. AlteracoesParaLista uses it to show one line per
        /// batch, and LinhasDoRascunho saves it as EDGL.
        /// </summary>
        public void RegistrarLancamento(string chave, string nome, IEnumerable<long> ids)
        {
            var p = Prancha(chave);
            if (p != null) p.Lancamentos.Add(new LancamentoDeGrupo { Nome = nome ?? "", Ids = ids.ToList() });
        }

        /// <summary>As altera\u00e7\u00f5es como a lista mostra: travas da mesma prancha juntas e
        /// vistas lan\u00e7adas em grupo numa linha s\u00f3 por lan\u00e7amento.</summary>
        public List<Alteracao> AlteracoesParaLista()
        {
            // Builds the display list from Alteracoes and only regroups and hides entries; it
            // never adds a difference of its own.
            var lista = Alteracoes();
            // Moves of views that have a detail scale are hidden from the list.
            lista.RemoveAll(a => a.Tipo == TipoAlteracao.MoverVista && Escala(a.VistaId) != null);
            // Lock entries with a sheet key are grouped by sheet and by whether the text starts
            // with "Destravar". This depends on the TipoAlteracao names that begin with "Travar"
            // and on the text prefixes written in Alteracoes.
            var travas = lista.Where(a => a.Tipo.ToString().StartsWith("Travar", StringComparison.Ordinal) && !string.IsNullOrEmpty(a.Chave))
                .GroupBy(a => a.Chave + "|" + (a.Texto.StartsWith("Destravar", StringComparison.Ordinal) ? "D" : "T")).ToList();
            foreach (var grupo in travas)
            {
                var itens = grupo.ToList();
                // A single lock stays as it is; two or more become one line.
                if (itens.Count < 2) continue;
                // The combined line goes where the first of the group was. For example, three
                // "Travar" entries on sheet A-101 become "Travar 3 elementos em A-101". Math.Min
                // guards the index because the removal shortened the list.
                int pos = lista.IndexOf(itens[0]);
                var numero = Prancha(itens[0].Chave)?.Numero ?? "";
                lista.RemoveAll(a => itens.Contains(a));
                lista.Insert(Math.Min(pos, lista.Count), new Alteracao
                {
                    Tipo = itens[0].Tipo, Chave = itens[0].Chave,
                    Texto = (grupo.Key.EndsWith("D", StringComparison.Ordinal) ? "Destravar " : "Travar ") + itens.Count + " elementos em " + numero,
                });
            }
            // For each sheet, launch batches are filtered to the views still placed, and batches
            // with none left are ignored.
            foreach (var p in Pranchas)
            {
                var lancs = p.Lancamentos.Select(l => new { l.Nome, Ids = l.Ids.Where(i => p.Vista(i) != null).ToList() })
                    .Where(l => l.Ids.Count > 0).ToList();
                if (lancs.Count == 0) continue;
                var doGrupo = new HashSet<long>(lancs.SelectMany(l => l.Ids));
                var chaves = new HashSet<string>(doGrupo.Select(i => "v:" + i.ToString(CultureInfo.InvariantCulture)), StringComparer.Ordinal);
                // The batch lines go where the first individual ColocarVista entry of those views
                // was. If none is listed, because the views are already in the project, the sheet
                // is skipped.
                int pos = lista.FindIndex(a => a.Chave == p.Chave && a.Tipo == TipoAlteracao.ColocarVista && doGrupo.Contains(a.VistaId));
                if (pos < 0) continue;
                // The individual placements of launched views are removed and replaced by the
                // batch lines below.
                lista.RemoveAll(a => a.Chave == p.Chave && a.Tipo == TipoAlteracao.ColocarVista && doGrupo.Contains(a.VistaId));
                var folha = Retrato.Folha(p.Chave);
                var elosAntes = folha?.Elos ?? new List<EloDeFolha>();
                // Project links are compared by their serialized form.
                var antes = new HashSet<string>(elosAntes.Select(e => e.Serializar()), StringComparer.Ordinal);
                // Associa\u00e7\u00f5es que s\u00f3 vieram com o lan\u00e7amento n\u00e3o contam \u00e0 parte.
                if (!p.Elos.Any(e => !antes.Contains(e.Serializar()) && !chaves.Contains(e.Filho))
                    && folha != null && folha.Elos.All(e => p.Elos.Any(x => x.Serializar() == e.Serializar())))
                    lista.RemoveAll(a => a.Chave == p.Chave && a.Tipo == TipoAlteracao.Associacoes);
                var rotulo = string.IsNullOrEmpty(p.Numero) ? "a prancha" : p.Numero;
                // Batches are inserted in their recorded order from that position onward.
                pos = Math.Min(pos, lista.Count);
                foreach (var l in lancs)
                    lista.Insert(pos++, new Alteracao
                    {
                        Tipo = TipoAlteracao.ColocarVista, Chave = p.Chave,
                        Texto = "Lançar " + l.Nome + " (" + l.Ids.Count + " itens) em " + rotulo,
                    });
            }
            return lista;
        }

        /// <summary>Tudo o que o rascunho tem de diferente do projeto, uma linha por mudan\u00e7a.</summary>
        public List<Alteracao> Alteracoes()
        {
            // Produces every pending difference between draft and snapshot, one line each, with
            // the sheet key and view id where they apply. Group changes come first, then each
            // sheet in Pranchas order, then the edits kept in the side lists.
            var lista = new List<Alteracao>();
            var renomeados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in Grupos)
            {
                // A null Original means a group created in the draft. A different name, compared
                // case-sensitively, means a rename, so a change of case alone is listed.
                if (g.Original == null)
                    lista.Add(new Alteracao { Tipo = TipoAlteracao.CriarGrupo, Texto = "Criar grupo " + g.Nome });
                else if (!string.Equals(g.Original, g.Nome, StringComparison.Ordinal))
                {
                    // The map from original name to new name lets the sheet loop below ignore
                    // sheets that only followed their group's rename.
                    renomeados[g.Original] = g.Nome;
                    lista.Add(new Alteracao { Tipo = TipoAlteracao.RenomearGrupo, Texto = "Renomear grupo " + g.Original + " para " + g.Nome });
                }
            }
            foreach (var g in GruposEliminados)
                lista.Add(new Alteracao { Tipo = TipoAlteracao.EliminarGrupo, Texto = "Eliminar grupo " + g });

            foreach (var p in Pranchas)
            {
                // Sheets without a number are labelled by name.
                var rotulo = string.IsNullOrEmpty(p.Numero) ? p.Nome : p.Numero;
                // New shapes are listed for every sheet not deleted, including new sheets.
                if (!p.Apagada)
                    foreach (var x in p.Formas.Where(x => x.Nova))
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.DesenharForma, Chave = p.Chave,
                            Texto = "Desenhar " + GeometriaDeForma.NomeDoTipo(x.Tipo) + " em " + rotulo });
                // A new sheet gets one line with its view count and nothing else.
                if (p.Nova)
                {
                    lista.Add(new Alteracao { Tipo = TipoAlteracao.CriarPrancha, Chave = p.Chave,
                        Texto = "Criar " + rotulo + (p.Vistas.Count <= 0 ? ""
                            : " com " + p.Vistas.Count + (p.Vistas.Count == 1 ? " vista" : " vistas")) });
                    continue;
                }
                // A sheet that is neither new nor in the snapshot has no baseline and is skipped.
                var f = Retrato.Folha(p.Chave);
                if (f == null) continue;
                // A deleted project sheet gets one line, and none of its other changes are listed.
                if (p.Apagada)
                {
                    lista.Add(new Alteracao { Tipo = TipoAlteracao.ApagarPrancha, Chave = p.Chave, Texto = "Apagar " + rotulo });
                    continue;
                }
                // Number and name are compared case-sensitively, with null equal to empty.
                if (!string.Equals(f.Numero ?? "", p.Numero ?? "", StringComparison.Ordinal))
                    lista.Add(new Alteracao { Tipo = TipoAlteracao.RenumerarPrancha, Chave = p.Chave, Texto = "Numerar " + f.Numero + " para " + p.Numero });
                if (!string.Equals(f.Nome ?? "", p.Nome ?? "", StringComparison.Ordinal))
                    lista.Add(new Alteracao { Tipo = TipoAlteracao.RenomearPrancha, Chave = p.Chave,
                        Texto = "Nome de " + rotulo + " para " + (string.IsNullOrEmpty(p.Nome) ? "(vazio)" : p.Nome) });
                // Links are compared as whole serialized lists, so any difference gives a single
                // line for the sheet.
                if (!string.Equals(EloDeFolha.SerializarLista(f.Elos), EloDeFolha.SerializarLista(p.Elos), StringComparison.Ordinal))
                    lista.Add(new Alteracao { Tipo = TipoAlteracao.Associacoes, Chave = p.Chave, Texto = "Associações em " + rotulo });

                // Only images present in both project and draft are compared. A size change wins
                // over a move; the text shows widths rounded to whole millimetres, for example
                // "(100 > 150 mm)", and says Ampliar when the new width is not smaller.
                foreach (var o in f.Imagens)
                {
                    var im = p.Imagens.FirstOrDefault(x => x.ElementoId == o.ElementoId);
                    if (im == null) continue;
                    if (Math.Abs(o.WMm - im.WMm) > TOL_MM || Math.Abs(o.HMm - im.HMm) > TOL_MM)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.MoverImagem, Chave = p.Chave,
                            Texto = (im.WMm >= o.WMm ? "Ampliar" : "Reduzir") + " a imagem " + o.Nome + " em " + rotulo
                                + " (" + o.WMm.ToString("0", Inv) + " > " + im.WMm.ToString("0", Inv) + " mm)" });
                    else if (Math.Abs(o.XMm - im.XMm) > TOL_MM || Math.Abs(o.YMm - im.YMm) > TOL_MM)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.MoverImagem, Chave = p.Chave, Texto = "Mover a imagem " + o.Nome + " em " + rotulo });
                    // The lock is reported on its own, next to any size or position line.
                    if (o.Travada != im.Travada)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.TravarImagem, Chave = p.Chave,
                            Texto = (im.Travada ? "Travar" : "Destravar") + " a imagem " + o.Nome + " em " + rotulo });
                }

                // For each project shape: a missing shape is deleted; otherwise an edit wins over
                // a move. A lock change is listed independently.
                foreach (var o in f.Formas)
                {
                    var u = p.Formas.FirstOrDefault(x => x.Id == o.Id);
                    var tipo = GeometriaDeForma.NomeDoTipo(o.Tipo);
                    if (u != null && u.Travada != o.Travada)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.TravarForma, Chave = p.Chave,
                            Texto = (u.Travada ? "Travar " : "Destravar ") + tipo + " em " + rotulo });
                    if (u == null)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.ApagarForma, Chave = p.Chave, Texto = "Apagar " + tipo + " de " + rotulo });
                    else if (FormaEditada(o, u))
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.EditarForma, Chave = p.Chave, Texto = "Editar " + tipo + " em " + rotulo });
                    else if (_FormaAndou(o, u))
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.MoverForma, Chave = p.Chave, Texto = "Mover " + tipo + " em " + rotulo });
                }

                // The sheet's project group is compared with Eq, ignoring case and spacing.
                var de = f.Grupo ?? "";
                if (!Eq(de, p.Grupo))
                {
                    // Quem s\u00f3 acompanhou o grupo renomeado ou eliminado n\u00e3o conta \u00e0 parte.
                    bool renomeou = renomeados.TryGetValue(de, out var para) && Eq(para, p.Grupo);
                    bool eliminou = p.Grupo.Length == 0 && GruposEliminados.Any(x => Eq(x, de));
                    if (!renomeou && !eliminou)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.MudarGrupo, Chave = p.Chave,
                            Texto = "Mover " + rotulo + (p.Grupo.Length == 0 ? " para Sem grupo" : " para o grupo " + p.Grupo) });
                }

                // Each view in the draft: absent from the project means placed, otherwise a move
                // beyond TOL_MM is listed.
                foreach (var v in p.Vistas)
                {
                    var o = f.Vistas.FirstOrDefault(x => x.VistaId == v.VistaId);
                    if (o == null)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.ColocarVista, Chave = p.Chave, VistaId = v.VistaId,
                            Texto = "Colocar " + _NomeV(v) + " em " + rotulo });
                    else if (Math.Abs(o.XMm - v.XMm) > TOL_MM || Math.Abs(o.YMm - v.YMm) > TOL_MM)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.MoverVista, Chave = p.Chave, VistaId = v.VistaId,
                            Texto = "Mover " + _NomeV(v) + " em " + rotulo });
                    // Table locks are listed here. Tables, and views placed in the draft, stop at
                    // the next check, so non-table locks are listed only once further down.
                    if (o != null && v.EhTabela && o.VistaTravada != v.VistaTravada)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.TravarVista, Chave = p.Chave, VistaId = v.VistaId,
                            Texto = (v.VistaTravada ? "Travar " : "Destravar ") + _NomeV(v) });
                    if (o == null || v.EhTabela) continue;
                    // A pending new type wins over a plain type switch. A switch is listed only
                    // for a type id of zero or more that differs from the project's.
                    if (v.NovoTipo != null)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.TrocarViewport, Chave = p.Chave, VistaId = v.VistaId,
                            Texto = "Criar o tipo de viewport " + v.NovoTipo.Nome + " para " + _NomeV(v) });
                    else if (v.TipoViewportId >= 0 && v.TipoViewportId != o.TipoViewportId)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.TrocarViewport, Chave = p.Chave, VistaId = v.VistaId,
                            Texto = "Viewport de " + _NomeV(v) + " para " + v.TipoViewportNome });
                    // The title's offset from its view is compared, not its absolute position.
                    if (Math.Abs(o.TituloRelXMm - v.TituloRelXMm) > TOL_MM || Math.Abs(o.TituloRelYMm - v.TituloRelYMm) > TOL_MM)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.MoverTitulo, Chave = p.Chave, VistaId = v.VistaId,
                            Texto = "Mover o título de " + _NomeV(v) });
                    if (o.TituloTravado != v.TituloTravado)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.TravarTitulo, Chave = p.Chave, VistaId = v.VistaId,
                            Texto = (v.TituloTravado ? "Travar" : "Destravar") + " o título de " + _NomeV(v) });
                    if (o.VistaTravada != v.VistaTravada)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.TravarVista, Chave = p.Chave, VistaId = v.VistaId,
                            Texto = (v.VistaTravada ? "Travar " : "Destravar ") + _NomeV(v) });
                    // Detail numbers are compared trimmed and case-sensitively.
                    if (!string.Equals((o.NumeroDetalhe ?? "").Trim(), (v.NumeroDetalhe ?? "").Trim(), StringComparison.Ordinal))
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.SiglaDaVista, Chave = p.Chave, VistaId = v.VistaId,
                            Texto = "Sigla de " + _NomeV(v) + " para " + v.NumeroDetalhe });
                }
                // Project views no longer in the draft are listed as removed.
                foreach (var o in f.Vistas)
                    if (p.Vista(o.VistaId) == null)
                        lista.Add(new Alteracao { Tipo = TipoAlteracao.TirarVista, Chave = p.Chave, VistaId = o.VistaId,
                            Texto = "Tirar " + _NomeV(o) + " de " + rotulo });
            }

            // Internal adjustments give one line per view, with the count and the name of the
            // first entry.
            foreach (var g in MovimentosInternos.GroupBy(m => m.VistaId))
            {
                int n = g.Count();
                lista.Add(new Alteracao { Tipo = TipoAlteracao.AjusteInterno, VistaId = g.Key,
                    Texto = "Ajustar " + n + (n == 1 ? " elemento de " : " elementos de ") + g.First().Nome });
            }
            // Only scales that are not box-only are listed. The factor appears as a rounded
            // percentage, for example 1.5 giving "150%", with the text option added.
            foreach (var e in Escalas.Where(x => !x.SoCaixa))
                lista.Add(new Alteracao { Tipo = TipoAlteracao.EscalaDeDetalhe, VistaId = e.VistaId,
                    Texto = (e.Fator >= 1.0 ? "Ampliar " : "Reduzir ") + e.Nome + " (" + (e.Fator * 100.0).ToString("0", Inv) + "%"
                        + (e.SoCaixa ? "" : e.TextoMinimo ? ", textos no mínimo de " + 1.0.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")) + " mm"
                            : e.TextosJuntos ? ", textos juntos" : "") + ")" });
            // Column, crop, field, pin and parameter edits give one line per stored entry. They
            // need no comparison because each list only holds differences.
            foreach (var c in LargurasDeColuna)
                lista.Add(new Alteracao { Tipo = TipoAlteracao.LarguraDeColuna, VistaId = c.VistaId, Texto = "Largura das colunas de " + c.Nome });
            foreach (var r in Recortes)
                lista.Add(new Alteracao { Tipo = TipoAlteracao.RecortarVista, VistaId = r.VistaId, Texto = "Recortar a vista " + r.Nome });
            foreach (var c in CamposDeVista)
                lista.Add(new Alteracao { Tipo = TipoAlteracao.EditarVista, VistaId = c.VistaId,
                    Texto = (c.Campo == "escala" ? "Escala de " : c.Campo == "nome" ? "Nome de " : "Título de ") + c.Rotulo
                        + " para " + (c.Valor.Length == 0 ? "(vazio)" : c.Valor) });
            // Element pins carry the sheet key, so AlteracoesParaLista can merge several lock
            // lines of one sheet.
            foreach (var x in PinosDeElemento)
                lista.Add(new Alteracao { Tipo = TipoAlteracao.TravarElemento, Chave = x.ChaveFolha,
                    Texto = (x.Valor ? "Travar " : "Destravar ") + x.Rotulo });
            foreach (var x in CamposDeElemento)
                lista.Add(new Alteracao { Tipo = TipoAlteracao.EditarParametro, Chave = x.ChaveFolha,
                    Texto = x.NomeParametro + " de " + x.RotuloElemento + " para " + (string.IsNullOrEmpty(x.ValorExibido) ? "(vazio)" : x.ValorExibido) });
            // A sheet that is not deleted and has a pending layout gets one line.
            foreach (var p in Pranchas.Where(x => !x.Apagada && !string.IsNullOrEmpty(x.LayoutALancar)))
                lista.Add(new Alteracao { Tipo = TipoAlteracao.LancarLayout, Chave = p.Chave, Texto = "Lançar o layout na prancha " + p.Numero });
            return lista;
        }

        /// <summary>
        /// Views without a name are labelled "vista" plus their id.
        /// </summary>
        static string _NomeV(VistaNaFolha v) => string.IsNullOrEmpty(v.Nome) ? "vista " + v.VistaId : v.Nome;

        /// <summary>Contagem das altera\u00e7\u00f5es por tipo, em frases curtas.</summary>
        public static List<string> Resumo(IList<Alteracao> alteracoes)
        {
            // Returns an empty list for null input.
            var s = new List<string>();
            if (alteracoes == null) return s;
            // Each call counts the whole input, for one type.
            int Conta(TipoAlteracao t) => alteracoes.Count(x => x.Tipo == t);
            // Zero counts produce no line, and the singular form is used for exactly one.
            void Linha(int q, string um, string varios) { if (q > 0) s.Add(q + " " + (q == 1 ? um : varios)); }
            Linha(Conta(TipoAlteracao.CriarPrancha), "prancha a criar", "pranchas a criar");
            Linha(Conta(TipoAlteracao.ApagarPrancha), "prancha a apagar", "pranchas a apagar");
            Linha(Conta(TipoAlteracao.MoverVista), "vista a mover", "vistas a mover");
            Linha(Conta(TipoAlteracao.ColocarVista), "vista a colocar", "vistas a colocar");
            Linha(Conta(TipoAlteracao.TirarVista), "vista a tirar", "vistas a tirar");
            Linha(Conta(TipoAlteracao.MudarGrupo), "prancha a mudar de grupo", "pranchas a mudar de grupo");
            Linha(Conta(TipoAlteracao.RenomearGrupo), "grupo a renomear", "grupos a renomear");
            Linha(Conta(TipoAlteracao.EliminarGrupo), "grupo a eliminar", "grupos a eliminar");
            Linha(Conta(TipoAlteracao.CriarGrupo), "grupo a criar", "grupos a criar");
            Linha(Conta(TipoAlteracao.EditarVista), "campo de vista a alterar", "campos de vista a alterar");
            Linha(Conta(TipoAlteracao.DesenharForma), "forma a desenhar", "formas a desenhar");
            Linha(Conta(TipoAlteracao.MoverForma), "forma a mover", "formas a mover");
            Linha(Conta(TipoAlteracao.ApagarForma), "forma a apagar", "formas a apagar");
            Linha(Conta(TipoAlteracao.EditarForma), "forma a editar", "formas a editar");
            Linha(Conta(TipoAlteracao.EscalaDeDetalhe), "detalhe a ampliar ou reduzir", "detalhes a ampliar ou reduzir");
            Linha(Conta(TipoAlteracao.AjusteInterno), "detalhe com ajustes por dentro", "detalhes com ajustes por dentro");
            Linha(Conta(TipoAlteracao.RenumerarPrancha), "prancha a numerar", "pranchas a numerar");
            Linha(Conta(TipoAlteracao.RenomearPrancha), "prancha a renomear", "pranchas a renomear");
            Linha(Conta(TipoAlteracao.EditarParametro), "parâmetro a alterar", "parâmetros a alterar");
            Linha(Conta(TipoAlteracao.TrocarViewport), "viewport a trocar de tipo", "viewports a trocar de tipo");
            Linha(Conta(TipoAlteracao.MoverTitulo), "título a mover", "títulos a mover");
            Linha(Conta(TipoAlteracao.TravarTitulo), "cadeado de título a gravar", "cadeados de título a gravar");
            Linha(Conta(TipoAlteracao.TravarVista), "pino de vista a gravar", "pinos de vista a gravar");
            Linha(Conta(TipoAlteracao.SiglaDaVista), "sigla a alterar", "siglas a alterar");
            // Locks of shapes, elements and images add up into a single pins line. Types missing
            // from this sequence, such as LancarLayout, produce no line at all.
            Linha(Conta(TipoAlteracao.TravarForma) + Conta(TipoAlteracao.TravarElemento) + Conta(TipoAlteracao.TravarImagem), "pino a gravar", "pinos a gravar");
            Linha(Conta(TipoAlteracao.MoverImagem), "imagem a mover", "imagens a mover");
            Linha(Conta(TipoAlteracao.RecortarVista), "recorte de vista a gravar", "recortes de vista a gravar");
            Linha(Conta(TipoAlteracao.LarguraDeColuna), "tabela com colunas a gravar", "tabelas com colunas a gravar");
            Linha(Conta(TipoAlteracao.Associacoes), "prancha com associações a gravar", "pranchas com associações a gravar");
            return s;
        }

        // \u2500\u2500 Rascunho em linhas \u2500\u2500

        /// <summary>As linhas do rascunho sem o que n\u00e3o \u00e9 edi\u00e7\u00e3o (estado de aplica\u00e7\u00e3o,
        /// grupo s\u00f3 recolhido, dados de folha de prancha que n\u00e3o mudou).</summary>
        public string AssinaturaDaEdicao()
        {
            // Compares two drafts by what they edit, leaving out apply state, collapse-only groups
            // and the layout data on sheet lines. Two calls giving the same text mean no edit
            // changed.
            var linhas = new List<string>();
            foreach (var l in LinhasDoRascunho())
            {
                // The apply stage is not an edit.
                if (l.StartsWith("EDA|", StringComparison.Ordinal)) continue;
                var c = l.Split('|');
                if (c[0] == "EDG")
                {
                    // Group lines keep only the tag, the name and the original, so collapsing
                    // alone changes nothing. A line whose encoded name equals its encoded original
                    // (a collapse-only line) is dropped.
                    if (c.Length <= 2 || c[1] != c[2]) linhas.Add(string.Join("|", c.Take(3)));
                }
                else if (c[0] == "EDP" && c.Length > 12)
                {
                    // Ts strips the "=" marker to get the sheet key back.
                    var p = Prancha(Ts(c, 1) ?? "");
                    var f = p == null || p.Nova ? null : Retrato.Folha(p.Chave);
                    // A sheet line counts only when the sheet is new, deleted, missing from the
                    // draft or snapshot, or differs in group, number or name.
                    bool mudou = !(p != null && !p.Nova && !p.Apagada && f != null && Eq(f.Grupo, p.Grupo)
                        && string.Equals(f.Numero ?? "", p.Numero ?? "", StringComparison.Ordinal)
                        && string.Equals(f.Nome ?? "", p.Nome ?? "", StringComparison.Ordinal));
                    // Only the first twelve fields are kept, which leaves out LayoutId and the
                    // three change flags.
                    if (mudou) linhas.Add(string.Join("|", c.Take(12)));
                }
                else linhas.Add(l);
            }
            // Line order comes from LinhasDoRascunho, so equal drafts give equal text.
            return string.Join("\n", linhas);
        }

        /// <summary>O rascunho inteiro em linhas de texto, para gravar e restaurar depois.</summary>
        public List<string> LinhasDoRascunho()
        {
            // Each line is a tag and pipe-separated fields. Text goes through T, numbers through D
            // and invariant integers, and flags through B as "1" or "0". Only what differs from
            // the snapshot is written, so an untouched draft gives few or no lines.
            var linhas = new List<string>();
            // The apply stage comes first, when an apply is running.
            if (Aplicando) linhas.Add("EDA|1|" + T(AplicandoEm));
            // A group is written when it is new, renamed or collapsed.
            foreach (var g in Grupos)
                if (g.Original == null || g.Original != g.Nome || g.Recolhido)
                    linhas.Add("EDG|" + T(g.Nome) + "|" + T(g.Original) + "|" + B(g.Recolhido));
            foreach (var g in GruposEliminados) linhas.Add("EDE|" + T(g));

            foreach (var p in Pranchas)
            {
                // New sheets and sheets missing from the snapshot have no baseline, so every view
                // and shape of theirs is written.
                var f = p.Nova ? null : Retrato.Folha(p.Chave);
                bool gMud = f != null && !Eq(f.Grupo, p.Grupo);
                bool nMud = f != null && !string.Equals(f.Numero ?? "", p.Numero ?? "", StringComparison.Ordinal);
                bool oMud = f != null && !string.Equals(f.Nome ?? "", p.Nome ?? "", StringComparison.Ordinal);
                // A sheet's own lines are gathered first so its EDP line can be written in front
                // of them, and only when needed.
                var dela = new List<string>();
                var ch = T(p.Chave);

                foreach (var v in p.Vistas)
                {
                    var o = f == null ? null : f.Vistas.FirstOrDefault(x => x.VistaId == v.VistaId);
                    var vid = v.VistaId.ToString(Inv);
                    // A view is written when it is placed or moved, with size, table flag and
                    // name, so Restaurar can recreate it.
                    if (o == null || Math.Abs(o.XMm - v.XMm) > TOL_MM || Math.Abs(o.YMm - v.YMm) > TOL_MM)
                        dela.Add("EDV|" + ch + "|" + vid + "|" + D(v.XMm) + "|" + D(v.YMm) + "|" + D(v.WMm) + "|" + D(v.HMm)
                            + "|" + B(v.EhTabela) + "|" + T(v.Nome));
                    // For a table, only a lock change matters; the EDL line carries zero offsets
                    // and the lock.
                    if (v.EhTabela)
                    {
                        if (o == null ? v.VistaTravada : o.VistaTravada != v.VistaTravada)
                            dela.Add("EDL|" + ch + "|" + vid + "|0|0|0|" + B(v.VistaTravada) + "|=");
                        continue;
                    }
                    // A view without a project copy counts as moved.
                    bool tituloAndou = o == null || Math.Abs(o.TituloRelXMm - v.TituloRelXMm) > TOL_MM
                        || Math.Abs(o.TituloRelYMm - v.TituloRelYMm) > TOL_MM;
                    // A new view writes EDL only if it has a lock or a detail number. A project
                    // view writes it when the title moved, a lock changed or the trimmed number
                    // changed.
                    bool titulo = o == null
                        ? v.TituloTravado || v.VistaTravada || !string.IsNullOrWhiteSpace(v.NumeroDetalhe)
                        : tituloAndou || o.TituloTravado != v.TituloTravado || o.VistaTravada != v.VistaTravada
                            || !string.Equals((o.NumeroDetalhe ?? "").Trim(), (v.NumeroDetalhe ?? "").Trim(), StringComparison.Ordinal);
                    // Offsets stay empty when the title did not move. Restaurar's Ds then falls
                    // back to the view's current offset, so a lock-only line cannot move the
                    // title.
                    if (titulo)
                        dela.Add("EDL|" + ch + "|" + vid + "|" + (tituloAndou ? D(v.TituloRelXMm) : "") + "|"
                            + (tituloAndou ? D(v.TituloRelYMm) : "") + "|" + B(v.TituloTravado) + "|" + B(v.VistaTravada) + "|" + T(v.NumeroDetalhe));
                    // Written when a new type is pending, or when a non-negative type id differs
                    // from the project or the view is new. The -1 values and MostrarTitulo 1 stand
                    // in for "no new type".
                    if (v.NovoTipo != null || v.TipoViewportId >= 0 && (o == null || v.TipoViewportId != o.TipoViewportId))
                        dela.Add("EDW|" + ch + "|" + vid + "|" + v.TipoViewportId.ToString(Inv) + "|" + T(v.TipoViewportNome)
                            + "|" + (v.NovoTipo?.BaseId ?? -1L).ToString(Inv)
                            + "|" + (v.NovoTipo?.FamiliaTituloId ?? -1L).ToString(Inv)
                            + "|" + T(v.NovoTipo?.FamiliaTituloNome)
                            + "|" + (v.NovoTipo?.MostrarTitulo ?? 1).ToString(Inv)
                            + "|" + T(v.NovoTipo?.Nome));
                }
                // Project views missing from the draft are written as removals.
                if (f != null)
                    foreach (var o in f.Vistas)
                        if (p.Vista(o.VistaId) == null) dela.Add("EDT|" + ch + "|" + o.VistaId.ToString(Inv));
                // The whole link list is written when it differs from the project's.
                if (f != null && !p.Apagada
                    && !string.Equals(EloDeFolha.SerializarLista(f.Elos), EloDeFolha.SerializarLista(p.Elos), StringComparison.Ordinal))
                    dela.Add("EDEL|" + ch + "|" + T(EloDeFolha.SerializarLista(p.Elos)));
                // Every launch batch is written, whether or not its views remain.
                foreach (var l in p.Lancamentos)
                    dela.Add("EDGL|" + ch + "|" + T(l.Nome) + "|" + string.Join(",", l.Ids.Select(i => i.ToString(Inv))));
                // Images are written with their full state when position, size or lock differs.
                if (f != null && !p.Apagada)
                    foreach (var o in f.Imagens)
                    {
                        var im = p.Imagens.FirstOrDefault(x => x.ElementoId == o.ElementoId);
                        if (im == null) continue;
                        if (Math.Abs(o.XMm - im.XMm) > TOL_MM || Math.Abs(o.YMm - im.YMm) > TOL_MM
                            || Math.Abs(o.WMm - im.WMm) > TOL_MM || Math.Abs(o.HMm - im.HMm) > TOL_MM || o.Travada != im.Travada)
                            dela.Add("EDIM|" + ch + "|" + o.ElementoId.ToString(Inv) + "|" + D(im.XMm) + "|" + D(im.YMm)
                                + "|" + B(im.Travada) + "|" + D(im.WMm) + "|" + D(im.HMm));
                    }
                if (!p.Apagada)
                {
                    // New shapes are written in full. Newlines in text become U+2028 first,
                    // because T would otherwise turn them into spaces; Restaurar turns them back.
                    foreach (var x in p.Formas.Where(x => x.Nova))
                        dela.Add("EDF|" + ch + "|" + T(x.Id) + "|" + ((int)x.Tipo).ToString(Inv) + "|" + _PtsTexto(x.Pontos)
                            + "|" + x.R.ToString(Inv) + "|" + x.G.ToString(Inv) + "|" + x.B.ToString(Inv) + "|" + x.Peso.ToString(Inv)
                            + "|" + T(x.Padrao) + "|" + T((x.Texto ?? "").Replace("\n", "\u2028")) + "|" + D(x.AlturaMm)
                            + "|" + x.TipoTextoId.ToString(Inv) + "|" + T(x.NomeTipoTexto)
                            + "|" + x.TipoRegiaoId.ToString(Inv) + "|" + T(x.NomeTipoRegiao) + "|" + B(x.Travada));
                    // Project shapes follow the same order of rules as Alteracoes: lock
                    // separately, then deleted, else edited in full, else moved by its first
                    // point.
                    if (f != null)
                        foreach (var o in f.Formas)
                        {
                            var a = p.Formas.FirstOrDefault(x => x.Id == o.Id);
                            if (a != null && a.Travada != o.Travada)
                                dela.Add("EDFL|" + ch + "|" + T(o.Id) + "|" + B(a.Travada));
                            if (a == null)
                                dela.Add("EDFA|" + ch + "|" + T(o.Id));
                            else if (FormaEditada(o, a))
                                dela.Add("EDFE|" + ch + "|" + T(o.Id) + "|" + ((int)a.Tipo).ToString(Inv) + "|" + _PtsTexto(a.Pontos)
                                    + "|" + a.R.ToString(Inv) + "|" + a.G.ToString(Inv) + "|" + a.B.ToString(Inv) + "|" + a.Peso.ToString(Inv)
                                    + "|" + T(a.Padrao) + "|" + T((a.Texto ?? "").Replace("\n", "\u2028")) + "|" + D(a.AlturaMm)
                                    + "|" + a.TipoTextoId.ToString(Inv) + "|" + T(a.NomeTipoTexto)
                                    + "|" + a.TipoRegiaoId.ToString(Inv) + "|" + T(a.NomeTipoRegiao));
                            else if (_FormaAndou(o, a))
                                dela.Add("EDFM|" + ch + "|" + T(o.Id) + "|" + D(a.Pontos[0][0]) + "|" + D(a.Pontos[0][1]));
                        }
                }
                // The sheet line is written when anything about the sheet changed, or when it
                // carries a layout id, and is followed by the sheet's own lines.
                if (p.Nova || p.Apagada || gMud || nMud || oMud || dela.Count > 0 || !string.IsNullOrEmpty(p.LayoutId))
                    linhas.Add("EDP|" + ch + "|" + B(p.Nova) + "|" + B(p.Apagada) + "|" + T(p.Numero) + "|" + T(p.Nome) + "|" + T(p.Grupo)
                        + "|" + p.CarimboTipoId.ToString(Inv) + "|" + T(p.CarimboNome) + "|" + D(p.FolhaWMm) + "|" + D(p.FolhaHMm)
                        + "|" + B(p.FolhaEstimada) + "|" + T(p.LayoutId) + "|" + B(gMud) + "|" + B(nMud) + "|" + B(oMud));
                linhas.AddRange(dela);
            }

            // Column widths are written as semicolon-separated lists of originals and new widths.
            foreach (var c in LargurasDeColuna)
                linhas.Add("EDCO|" + c.VistaId.ToString(Inv) + "|" + T(c.Nome) + "|" + string.Join(";", c.Originais.Select(D))
                    + "|" + string.Join(";", c.Novas.Select(D)));
            foreach (var m in MovimentosInternos)
                linhas.Add("EDMI|" + m.VistaId.ToString(Inv) + "|" + m.ElementoId.ToString(Inv) + "|" + T(m.Nome) + "|" + D(m.DxMm) + "|" + D(m.DyMm));
            foreach (var e in Escalas)
                linhas.Add("EDES|" + e.VistaId.ToString(Inv) + "|" + T(e.Nome) + "|" + D(e.Fator) + "|" + B(e.TextosJuntos)
                    + "|" + B(e.SoCaixa) + "|" + B(e.TextoMinimo));
            foreach (var r in Recortes)
                linhas.Add("EDRC|" + r.VistaId.ToString(Inv) + "|" + T(r.Nome) + "|" + D(r.L) + "|" + D(r.R) + "|" + D(r.T) + "|" + D(r.B)
                    + "|" + D(r.BaseW) + "|" + D(r.BaseH));
            foreach (var c in CamposDeVista)
                linhas.Add("EDQ|" + c.VistaId.ToString(Inv) + "|" + T(c.Campo) + "|" + T(c.Valor) + "|" + T(c.Original) + "|" + T(c.Rotulo));
            foreach (var x in PinosDeElemento)
                linhas.Add("EDN|" + T(x.ChaveFolha) + "|" + x.ElementoId.ToString(Inv) + "|" + B(x.Valor) + "|" + B(x.Original) + "|" + T(x.Rotulo));
            // The pending layout comes before its item positions.
            foreach (var p in Pranchas.Where(x => !x.Apagada && !string.IsNullOrEmpty(x.LayoutALancar)))
            {
                linhas.Add("EDLY|" + T(p.Chave) + "|" + T(p.LayoutALancar));
                foreach (var kv in p.LayoutPosicoes)
                    linhas.Add("EDLP|" + T(p.Chave) + "|" + T(kv.Key) + "|" + D(kv.Value[0]) + "|" + D(kv.Value[1]));
            }
            // Parameter edits keep the type as its integer value.
            foreach (var x in CamposDeElemento)
                linhas.Add("EDC|" + T(x.ChaveFolha) + "|" + x.ElementoId.ToString(Inv) + "|" + T(x.ChaveParametro) + "|" + T(x.Valor)
                    + "|" + T(x.Original) + "|" + T(x.RotuloElemento) + "|" + T(x.NomeParametro) + "|" + T(x.ValorExibido)
                    + "|" + ((int)x.Tipo).ToString(Inv));
            return linhas;
        }

        /// <summary>Reconstr\u00f3i o rascunho a partir das linhas gravadas, conferindo cada
        /// mudan\u00e7a com o projeto atual.</summary>
        public ResultadoRestauracao Restaurar(IEnumerable<string> linhas, Func<long, bool> vistaExiste = null,
            Func<long, string, string> valorNoProjeto = null)
        {
            // Rebuilds edits on top of the current draft, which is normally freshly rebuilt from
            // the snapshot. Each change is checked against the project: equal counts as
            // JaNoProjeto, applied counts as Voltaram, and impossible goes to Sumiram.
            var ret = new ResultadoRestauracao();
            if (linhas == null) return ret;
            // Every line is split once. A blank line still gives one field, so the tag checks
            // below are safe.
            var lista = linhas.Select(l => l.Split('|')).ToList();

            // Interrompido no meio: o que j\u00e1 foi pode ter entrado ou n\u00e3o no projeto.
            foreach (var c in lista.Where(c => c[0] == "EDA"))
            { ret.AplicarInterrompido = true; AplicandoEm = Ts(c, 2); }

            // Project sheets by normalized number, where the first sheet with a number wins. This
            // lets a new sheet be recognised once the project has it.
            var porNum = new Dictionary<string, FolhaDoProjeto>();
            foreach (var f in Retrato.Folhas)
            {
                var k = ChaveNum(f.Numero);
                if (k.Length > 0 && !porNum.ContainsKey(k)) porNum[k] = f;
            }

            // Grupos
            foreach (var c in lista.Where(c => c[0] == "EDG"))
            {
                // A null original means the group was created in the draft. The fourth field is
                // the collapsed flag.
                var chave = Ts(c, 1) ?? ""; var orig = Ts(c, 2); bool re = c.Length > 3 && c[3] == "1";
                if (orig != null)
                {
                    // When the original group is gone but a group with the saved name exists, the
                    // rename already reached the project; the collapsed flag is still reapplied.
                    var g = Grupo(orig);
                    if (g == null)
                    {
                        if (Grupo(chave) != null) { if (!Eq(orig, chave)) ret.JaNoProjeto++; if (re) Grupo(chave).Recolhido = true; }
                        else if (!Eq(orig, chave)) ret.Sumiram.Add("o grupo " + orig + " n\u00e3o existe mais");
                    }
                    else
                    {
                        // The original group still exists, so its collapsed flag is restored
                        // before any rename.
                        g.Recolhido = re;
                        if (!Eq(orig, chave))
                        {
                            // If the target name already exists, the sheets move into it and the
                            // original is eliminated instead of renamed.
                            var destino = Grupo(chave);
                            if (destino != null)
                            {
                                foreach (var p in Pranchas) if (Eq(p.Grupo, orig)) p.Grupo = destino.Nome;
                                _TirarGrupo(g);
                                ret.Voltaram++;
                            }
                            else if (RenomearGrupo(orig, chave, out _)) ret.Voltaram++;
                            else ret.Sumiram.Add("o grupo " + orig + " n\u00e3o p\u00f4de virar " + chave);
                        }
                    }
                }
                else if (Grupo(chave) == null) { Grupos.Add(new GrupoTela { Nome = chave, Recolhido = re }); ret.Voltaram++; }
                else ret.JaNoProjeto++;
            }
            // Grupo eliminado: volta eliminado mantendo as pranchas.
            foreach (var c in lista.Where(c => c[0] == "EDE"))
            { var ch = Ts(c, 1) ?? ""; if (Grupo(ch) != null) { EliminarGrupoManter(ch); ret.Voltaram++; } else ret.JaNoProjeto++; }

            // Keys of new sheets already created in the project. Their view, viewport, title,
            // image and shape lines are skipped.
            var mortas = new HashSet<string>();

            // Pranchas
            foreach (var c in lista.Where(c => c[0] == "EDP"))
            {
                // Missing fields read as false or empty.
                var chave = Ts(c, 1) ?? ""; bool ehNova = c.Length > 2 && c[2] == "1"; bool apagada = c.Length > 3 && c[3] == "1";
                var num = Ts(c, 4) ?? ""; var nome = Ts(c, 5) ?? ""; var grupo = Ts(c, 6) ?? "";
                bool gMud = c.Length > 13 && c[13] == "1";
                bool nMud = c.Length > 14 && c[14] == "1"; bool oMud = c.Length > 15 && c[15] == "1";
                var layId = Ts(c, 12);

                if (ehNova)
                {
                    // A prancha nova que j\u00e1 entrou no projeto n\u00e3o volta como nova.
                    FolhaDoProjeto ja = null;
                    // A new sheet is matched by the LinhaId the project sheet carries, and failing
                    // that by number through ChaveNum, so a saved "a 101" matches a project
                    // "A101".
                    if (!string.IsNullOrEmpty(chave))
                        ja = Retrato.Folhas.FirstOrDefault(f => !string.IsNullOrEmpty(f.LinhaId) && f.LinhaId == chave);
                    if (ja == null)
                    {
                        var k = ChaveNum(num);
                        if (k.Length > 0) porNum.TryGetValue(k, out ja);
                    }
                    if (ja != null) { mortas.Add(chave); ret.JaNoProjeto++; }
                    else
                    {
                        // It is recreated with its saved data; a missing size falls back to 841 x
                        // 594 mm and a missing title block to -1.
                        var p = new PranchaTela { Chave = chave, Nova = true, Numero = num, Nome = nome, Grupo = grupo,
                            CarimboTipoId = Lg(c, 7, -1), CarimboNome = Ts(c, 8) ?? "", FolhaWMm = Ds(c, 9, 841), FolhaHMm = Ds(c, 10, 594),
                            FolhaEstimada = c.Length > 11 && c[11] == "1", LayoutId = layId };
                        if (grupo.Length > 0 && Grupo(grupo) == null) Grupos.Add(new GrupoTela { Nome = grupo });
                        Pranchas.Add(p); ret.Voltaram++;
                    }
                    continue;
                }

                var prancha = Prancha(chave);
                // A sheet that no longer exists counts as already done when it was to be deleted,
                // and as gone otherwise.
                if (prancha == null) { if (apagada) ret.JaNoProjeto++; else ret.Sumiram.Add("a prancha " + (num.Length > 0 ? num : nome) + " n\u00e3o existe mais no projeto"); continue; }
                // The layout id is overwritten even when the field is absent, which leaves null.
                prancha.LayoutId = layId;

                // A deletion skips the number, name and group fields.
                if (apagada) { prancha.Apagada = true; ret.Voltaram++; continue; }

                // Only fields flagged as changed are restored. A value the project already has
                // counts as done.
                if (nMud) { if (string.Equals(prancha.Numero ?? "", num, StringComparison.Ordinal)) ret.JaNoProjeto++; else { prancha.Numero = num; ret.Voltaram++; } }
                if (oMud) { if (string.Equals(prancha.Nome ?? "", nome, StringComparison.Ordinal)) ret.JaNoProjeto++; else { prancha.Nome = nome; ret.Voltaram++; } }
                if (gMud)
                {
                    if (Eq(prancha.Grupo, grupo)) ret.JaNoProjeto++;
                    else { if (grupo.Length > 0 && Grupo(grupo) == null) Grupos.Add(new GrupoTela { Nome = grupo }); prancha.Grupo = grupo; ret.Voltaram++; }
                }
            }

            // Layout a lan\u00e7ar e as posi\u00e7\u00f5es dos itens dele
            foreach (var c in lista.Where(c => c[0] == "EDLY"))
            {
                // Pending layouts are restored before their positions, because the EDLP loop needs
                // LayoutALancar to be set.
                var p = Prancha(Ts(c, 1) ?? "");
                if (p != null && !p.Apagada) { p.LayoutALancar = Ts(c, 2); ret.Voltaram++; }
            }
            foreach (var c in lista.Where(c => c[0] == "EDLP"))
            {
                var p = Prancha(Ts(c, 1) ?? "");
                if (p != null && !p.Apagada && !string.IsNullOrEmpty(p.LayoutALancar))
                    p.LayoutPosicoes[Ts(c, 2) ?? ""] = new[] { Ds(c, 3, 0), Ds(c, 4, 0) };
            }

            // Vistas (posi\u00e7\u00e3o e retirada)
            foreach (var c in lista.Where(c => c[0] == "EDV" || c[0] == "EDT"))
            {
                var chave = Ts(c, 1) ?? "";
                // Sheets already created in the project are left alone.
                if (mortas.Contains(chave)) continue;
                var p = Prancha(chave); if (p == null) continue;
                long vid = Lg(c, 2, -1);

                // A removal counts as done when the view is already gone.
                if (c[0] == "EDT")
                {
                    var v = p.Vista(vid);
                    if (v == null) ret.JaNoProjeto++; else { p.Vistas.Remove(v); ret.Voltaram++; }
                    continue;
                }

                // Se o projeto j\u00e1 n\u00e3o tem a vista, n\u00e3o adianta restaurar.
                if (vistaExiste != null && !vistaExiste(vid)) { ret.Sumiram.Add("a vista " + (Ts(c, 8) is { Length: > 0 } n ? n : vid.ToString(Inv)) + " n\u00e3o existe mais no projeto"); continue; }

                double bx = Ds(c, 3, 0), by = Ds(c, 4, 0);
                var v2 = p.Vista(vid);
                // A view already on the sheet is moved back unless it is within TOL_MM of the
                // saved point.
                if (v2 != null)
                {
                    if (Math.Abs(v2.XMm - bx) <= TOL_MM && Math.Abs(v2.YMm - by) <= TOL_MM) ret.JaNoProjeto++;
                    else { v2.XMm = bx; v2.YMm = by; ret.Voltaram++; }
                }
                else
                {
                    // A missing view is recreated with the saved position, size, table flag and
                    // name only; other fields keep their defaults.
                    p.Vistas.Add(new VistaNaFolha
                    {
                        VistaId = vid, XMm = bx, YMm = by,
                        WMm = Ds(c, 5, 0), HMm = Ds(c, 6, 0), EhTabela = c.Length > 7 && c[7] == "1",
                        Nome = Ts(c, 8) ?? "",
                    });
                    ret.Voltaram++;
                }
            }

            // Troca de tipo de viewport
            foreach (var c in lista.Where(c => c[0] == "EDW"))
            {
                var chave = Ts(c, 1) ?? "";
                if (mortas.Contains(chave)) continue;
                var v = Prancha(chave)?.Vista(Lg(c, 2, -1)); if (v == null) continue;
                var tipoId = Lg(c, 3, -1); var novoId = Lg(c, 5, -1); var novoNome = Ts(c, 9) ?? "";
                // A pending new type counts as done when a project type with that name, ignoring
                // case, exists and the view already uses it.
                if (novoId >= 0)
                {
                    var jah = Retrato.TiposViewport.FirstOrDefault(t => string.Equals(t.Nome, novoNome, StringComparison.OrdinalIgnoreCase));
                    if (jah != null && v.TipoViewportId == jah.Id) { ret.JaNoProjeto++; continue; }
                    v.NovoTipo = new NovoTipoDeViewport
                    {
                        BaseId = novoId, FamiliaTituloId = Lg(c, 6, -1), FamiliaTituloNome = Ts(c, 7) ?? "",
                        MostrarTitulo = (int)Lg(c, 8, 1), Nome = novoNome,
                    };
                    ret.Voltaram++;
                    continue;
                }
                // A plain switch counts as done when the view already has that id. It is dropped
                // when the project has types but not this one.
                if (v.TipoViewportId == tipoId) { ret.JaNoProjeto++; continue; }
                if (tipoId >= 0 && Retrato.TiposViewport.Count > 0 && !Retrato.TiposViewport.Any(t => t.Id == tipoId))
                { ret.Sumiram.Add("o tipo de viewport " + Ts(c, 4) + " n\u00e3o existe mais no projeto"); continue; }
                v.TipoViewportId = tipoId; v.TipoViewportNome = Ts(c, 4) ?? ""; ret.Voltaram++;
            }

            // T\u00edtulo, travas e sigla da vista
            foreach (var c in lista.Where(c => c[0] == "EDL"))
            {
                var chave = Ts(c, 1) ?? "";
                if (mortas.Contains(chave)) continue;
                var v = Prancha(chave)?.Vista(Lg(c, 2, -1)); if (v == null) continue;
                // Empty offsets fall back to the current values, so only locks and the detail
                // number are compared.
                var rx = Ds(c, 3, v.TituloRelXMm); var ry = Ds(c, 4, v.TituloRelYMm);
                bool tt = c.Length > 5 && c[5] == "1"; bool vt = c.Length > 6 && c[6] == "1";
                var ns = Ts(c, 7) ?? "";
                if (Math.Abs(v.TituloRelXMm - rx) <= TOL_MM && Math.Abs(v.TituloRelYMm - ry) <= TOL_MM
                    && v.TituloTravado == tt && v.VistaTravada == vt
                    && string.Equals((v.NumeroDetalhe ?? "").Trim(), ns.Trim(), StringComparison.Ordinal)) { ret.JaNoProjeto++; continue; }
                // All five values are overwritten together.
                v.TituloRelXMm = rx; v.TituloRelYMm = ry; v.TituloTravado = tt; v.VistaTravada = vt; v.NumeroDetalhe = ns; ret.Voltaram++;
            }

            // Par\u00e2metros de elemento editados
            foreach (var c in lista.Where(c => c[0] == "EDC"))
            {
                var chave = Ts(c, 1) ?? "";
                // Parameter edits are appended as saved, without checking the project's values;
                // ConciliarParametros is what drops edits the project already holds.
                if (Prancha(chave) == null) { ret.Sumiram.Add(Ts(c, 7) + " de " + Ts(c, 6) + ": a prancha n\u00e3o existe mais"); continue; }
                CamposDeElemento.Add(new CampoDeElemento { ChaveFolha = chave, ElementoId = Lg(c, 2, -1), ChaveParametro = Ts(c, 3) ?? "",
                    Valor = Ts(c, 4) ?? "", Original = Ts(c, 5) ?? "", RotuloElemento = Ts(c, 6) ?? "", NomeParametro = Ts(c, 7) ?? "", ValorExibido = Ts(c, 8) ?? "",
                    Tipo = (TipoDeParametro)(int)Lg(c, 9, 0) });
                ret.Voltaram++;
            }

            // Lan\u00e7amentos de grupo: s\u00f3 as vistas que o projeto ainda n\u00e3o tem nesta folha
            foreach (var c in lista.Where(c => c[0] == "EDGL"))
            {
                // A launch needs at least four fields and a sheet that exists and is not deleted.
                var p = Prancha(Ts(c, 1) ?? ""); if (p == null || p.Apagada || c.Length < 4) continue;
                if (mortas.Contains(p.Chave)) continue;
                var ids = new List<long>();
                foreach (var t in c[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (long.TryParse(t, NumberStyles.Integer, Inv, out var i)) ids.Add(i);
                // Ids the project sheet already holds are removed, and the launch is kept only if
                // some remain.
                var fonte = Retrato.Folha(p.Chave); if (fonte != null) ids.RemoveAll(i => fonte.Vistas.Any(v => v.VistaId == i));
                if (ids.Count > 0) p.Lancamentos.Add(new LancamentoDeGrupo { Nome = Ts(c, 2) ?? "", Ids = ids });
            }

            // Associa\u00e7\u00f5es
            foreach (var c in lista.Where(c => c[0] == "EDEL"))
            {
                // Links are restored only for a sheet that exists and is not deleted.
                var p = Prancha(Ts(c, 1) ?? ""); if (p == null || p.Apagada) { ret.Sumiram.Add("Associa\u00e7\u00f5es de uma prancha"); continue; }
                var val = Ts(c, 2) ?? "";
                if (string.Equals(EloDeFolha.SerializarLista(p.Elos), val, StringComparison.Ordinal)) { ret.JaNoProjeto++; continue; }
                p.Elos = EloDeFolha.LerLista(val); ret.Voltaram++;
            }

            // Ajustes por dentro
            foreach (var c in lista.Where(c => c[0] == "EDMI"))
            {
                // Internal adjustments need six fields and a view on some sheet that is not
                // deleted.
                if (c.Length < 6) continue;
                var vid = Lg(c, 1, -1);
                if (!Pranchas.Any(p => !p.Apagada && p.Vista(vid) != null)) { ret.Sumiram.Add("Ajuste por dentro de " + Ts(c, 3)); continue; }
                MovimentosInternos.Add(new MovimentoDeElementoInterno { VistaId = vid, ElementoId = Lg(c, 2, -1),
                    Nome = Ts(c, 3) ?? "", DxMm = Ds(c, 4, 0), DyMm = Ds(c, 5, 0) });
                ret.Voltaram++;
            }
            // Escala de detalhe
            foreach (var c in lista.Where(c => c[0] == "EDES"))
            {
                // Scale lines need six fields. TextoMinimo is an optional seventh field.
                var vid = Lg(c, 1, -1);
                if (c.Length < 6) continue;
                if (!Pranchas.Any(p => !p.Apagada && p.Vista(vid) != null)) { ret.Sumiram.Add("Ampliar " + Ts(c, 2)); continue; }
                Escalas.Add(new EscalaDeDetalhe { VistaId = vid, Nome = Ts(c, 2) ?? "", Fator = Ds(c, 3, 1.0),
                    TextosJuntos = c[4] == "1", SoCaixa = c[5] == "1", TextoMinimo = c.Length > 6 && c[6] == "1" });
                ret.Voltaram++;
            }

            // Larguras de coluna: s\u00f3 nas tabelas que est\u00e3o na folha e n\u00e3o est\u00e3o presas no projeto.
            foreach (var c in lista.Where(c => c[0] == "EDCO"))
            {
                var vid = Lg(c, 1, -1);
                // The first sheet not deleted that holds the view supplies its current state.
                var op = Pranchas.Where(p => !p.Apagada).Select(p => p.Vista(vid)).FirstOrDefault(x => x != null);
                // Views locked in both the draft and the project do not take column edits back.
                if (op == null || _PresaNoProjeto(vid, op) || c.Length < 5) { ret.Sumiram.Add("Colunas de " + Ts(c, 2)); continue; }
                double[] LM(string t) => t.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => double.Parse(x, Inv)).ToArray();
                var novas = LM(c[4]);
                // When the view's widths already match the saved new widths within TOL_MM, the
                // edit counts as done.
                if (op.LargurasColunaMm != null && op.LargurasColunaMm.Length == novas.Length
                    && !op.LargurasColunaMm.Where((o, i) => Math.Abs(o - novas[i]) > TOL_MM).Any())
                { ret.JaNoProjeto++; continue; }
                LargurasDeColuna.Add(new ColunasDeTabela { VistaId = vid, Nome = Ts(c, 2) ?? "",
                    Originais = LM(c[3]), Novas = novas });
                ret.Voltaram++;
            }

            // Recorte de vista: s\u00f3 nas vistas que est\u00e3o na folha e n\u00e3o est\u00e3o presas no projeto.
            foreach (var c in lista.Where(c => c[0] == "EDRC"))
            {
                // Crops need a placed view that is not locked on both sides.
                var vid = Lg(c, 1, -1);
                var op = Pranchas.Where(p => !p.Apagada).Select(p => p.Vista(vid)).FirstOrDefault(x => x != null);
                if (op == null || _PresaNoProjeto(vid, op)) { ret.Sumiram.Add("Recorte de " + Ts(c, 2)); continue; }
                // If a base size was saved and the view now differs from it by more than 0.5 mm,
                // the crop counts as done. For example, a base of 200 x 100 and a current 180 x
                // 100 gives JaNoProjeto.
                var bw = Ds(c, 7, 0); var bh = Ds(c, 8, 0);
                // A vista j\u00e1 tem outro tamanho: o recorte j\u00e1 foi feito no projeto.
                if (bw > 0 && op.WMm > 0.5 && (Math.Abs(op.WMm - bw) > 0.5 || Math.Abs(op.HMm - bh) > 0.5))
                { ret.JaNoProjeto++; continue; }
                Recortes.Add(new RecorteDeVista { VistaId = vid, Nome = Ts(c, 2) ?? "",
                    L = Ds(c, 3, 0), R = Ds(c, 4, 0), T = Ds(c, 5, 0), B = Ds(c, 6, 0), BaseW = bw, BaseH = bh });
                ret.Voltaram++;
            }

            // Imagens da folha: posi\u00e7\u00e3o, tamanho e trava.
            foreach (var c in lista.Where(c => c[0] == "EDIM"))
            {
                // Images are restored only on sheets not already created in the project.
                var chave = Ts(c, 1) ?? "";
                if (mortas.Contains(chave)) continue;
                var im = Prancha(chave)?.Imagens.FirstOrDefault(x => x.ElementoId == Lg(c, 2, -1));
                if (im == null) continue;
                var x = Ds(c, 3, im.XMm); var y = Ds(c, 4, im.YMm); var tr = c.Length > 5 && c[5] == "1";
                // Width and height are read only from lines with at least eight fields; shorter
                // lines keep the current size.
                var w = c.Length > 7 ? Ds(c, 6, im.WMm) : im.WMm;
                var h = c.Length > 7 ? Ds(c, 7, im.HMm) : im.HMm;
                if (Math.Abs(im.XMm - x) <= TOL_MM && Math.Abs(im.YMm - y) <= TOL_MM
                    && Math.Abs(im.WMm - w) <= TOL_MM && Math.Abs(im.HMm - h) <= TOL_MM
                    && im.Travada == tr) { ret.JaNoProjeto++; continue; }
                im.XMm = x; im.YMm = y; im.WMm = w; im.HMm = h; im.Travada = tr; ret.Voltaram++;
            }
            // Trava de forma da folha
            foreach (var c in lista.Where(c => c[0] == "EDFL"))
            {
                // Shape locks are compared with the draft shape's current lock.
                var chave = Ts(c, 1) ?? "";
                if (mortas.Contains(chave)) continue;
                var f = Prancha(chave)?.Formas.FirstOrDefault(x => x.Id == (Ts(c, 2) ?? ""));
                if (f == null) continue;
                bool tr = c.Length > 3 && c[3] == "1";
                if (f.Travada == tr) { ret.JaNoProjeto++; continue; }
                f.Travada = tr; ret.Voltaram++;
            }
            // Pinos de elemento
            foreach (var c in lista.Where(c => c[0] == "EDN"))
            {
                // Pins are appended for any existing sheet, with no check against the project
                // here.
                var chave = Ts(c, 1) ?? "";
                if (Prancha(chave) == null) continue;
                PinosDeElemento.Add(new PinoDeElemento { ChaveFolha = chave, ElementoId = Lg(c, 2, -1),
                    Valor = c.Length > 3 && c[3] == "1", Original = c.Length > 4 && c[4] == "1", Rotulo = Ts(c, 5) ?? "" });
                ret.Voltaram++;
            }

            // Forma do projeto editada: a forma inteira volta como estava na tela.
            foreach (var c in lista.Where(c => c[0] == "EDFE"))
            {
                // The whole shape comes back as it was on screen: the draft copy is taken, then
                // every drawing and style field is overwritten.
                var chave = Ts(c, 1) ?? ""; var id = Ts(c, 2) ?? ""; var p = Prancha(chave);
                var o = p == null ? null : p.Formas.FirstOrDefault(x => x.Id == id);
                if (o == null) { ret.Sumiram.Add("uma forma da prancha " + p?.Numero + " n\u00e3o existe mais no projeto"); continue; }
                // Missing fields default to weight 3, pattern "continua", height 2.5 mm and type
                // ids -1.
                var f = o.Copia(); f.Pontos = _PtsLer(c.Length > 4 ? c[4] : "");
                f.R = (int)Lg(c, 5, 0); f.G = (int)Lg(c, 6, 0); f.B = (int)Lg(c, 7, 0); f.Peso = (int)Lg(c, 8, 3);
                f.Padrao = Ts(c, 9) ?? "continua"; f.Texto = (Ts(c, 10) ?? "").Replace("\u2028", "\n");
                f.AlturaMm = Ds(c, 11, 2.5); f.TipoTextoId = Lg(c, 12, -1); f.NomeTipoTexto = Ts(c, 13) ?? "";
                f.TipoRegiaoId = Lg(c, 14, -1); f.NomeTipoRegiao = Ts(c, 15) ?? "";
                // A shape with no difference in drawing, style, text, types or first point counts
                // as done.
                if (!FormaEditada(o, f) && !_FormaAndou(o, f)) { ret.JaNoProjeto++; continue; }
                // The copy takes the same index, so shape order is kept.
                p.Formas[p.Formas.IndexOf(o)] = f; ret.Voltaram++;
            }
            // Formas desenhadas, apagadas e movidas
            foreach (var c in lista.Where(c => c[0] == "EDF" || c[0] == "EDFA" || c[0] == "EDFM"))
            {
                var chave = Ts(c, 1) ?? ""; var id = Ts(c, 2) ?? "";
                if (mortas.Contains(chave)) continue;
                var p = Prancha(chave); if (p == null) continue;
                if (c[0] == "EDF")
                {
                    // A shape whose FormaTelaId equals the saved id means the project already
                    // created it.
                    if (p.Formas.Any(x => x.FormaTelaId == id)) { ret.JaNoProjeto++; continue; }
                    // A shape with this Id still in the draft is skipped without being counted.
                    if (p.Formas.Any(x => x.Id == id)) continue;   // a mesma forma ainda est\u00e1 aqui
                    // Hatch shapes are not restored while HachuraLigada is off; they are counted
                    // separately.
                    if ((int)Lg(c, 3, 0) == (int)TipoForma.Hachura && !HachuraLigada)
                    { ret.HachurasRetiradas++; continue; }
                    p.Formas.Add(new FormaNaFolha { Id = id, Tipo = (TipoForma)(int)Lg(c, 3, 0), Pontos = _PtsLer(c.Length > 4 ? c[4] : ""),
                        R = (int)Lg(c, 5, 0), G = (int)Lg(c, 6, 0), B = (int)Lg(c, 7, 0), Peso = (int)Lg(c, 8, 3), Padrao = Ts(c, 9) ?? "continua",
                        Texto = (Ts(c, 10) ?? "").Replace("\u2028", "\n"), AlturaMm = Ds(c, 11, 2.5),
                        TipoTextoId = Lg(c, 12, -1), NomeTipoTexto = Ts(c, 13) ?? "",
                        TipoRegiaoId = Lg(c, 14, -1), NomeTipoRegiao = Ts(c, 15) ?? "",
                        Travada = c.Length > 16 && c[16] == "1" });
                    ret.Voltaram++; continue;
                }
                var f = p.Formas.FirstOrDefault(x => x.Id == id);
                if (c[0] == "EDFA")
                {
                    // A shape already gone counts as done.
                    if (f == null) { ret.JaNoProjeto++; continue; }
                    p.Formas.Remove(f); ret.Voltaram++; continue;
                }
                if (f == null) { ret.Sumiram.Add("uma forma da prancha " + p.Numero + " n\u00e3o existe mais no projeto"); continue; }
                var x0 = Ds(c, 3, 0); var y0 = Ds(c, 4, 0);
                // A move counts as done when the shape has no points or its first point is within
                // TOL_MM of the saved one.
                if (f.Pontos.Count == 0 || (Math.Abs(f.Pontos[0][0] - x0) <= TOL_MM && Math.Abs(f.Pontos[0][1] - y0) <= TOL_MM))
                { ret.JaNoProjeto++; continue; }
                // The shape moves by the gap to the saved first point. For example, saved (50, 20)
                // and current (40, 20) move it by dx 10, dy 0.
                GeometriaDeForma.Mover(f, x0 - f.Pontos[0][0], y0 - f.Pontos[0][1]); ret.Voltaram++;
            }

            // Campos textuais da vista, conferidos com o que o projeto tem agora.
            foreach (var c in lista.Where(c => c[0] == "EDQ"))
            {
                var vid = Lg(c, 1, -1); var campo = Ts(c, 2) ?? ""; var val = Ts(c, 3) ?? "";
                var orig = Ts(c, 4) ?? ""; var rotulo = Ts(c, 5) ?? "";
                if (vistaExiste != null && !vistaExiste(vid))
                { ret.Sumiram.Add("a vista " + (rotulo.Length > 0 ? rotulo : vid.ToString(Inv)) + " n\u00e3o existe mais no projeto"); continue; }
                // The current project value comes from the callback; without one, the saved
                // original is used.
                var atual = valorNoProjeto != null ? valorNoProjeto(vid, campo) : orig;
                // The current value is trimmed and compared case-sensitively with the saved value,
                // which EditarCampoDaVista had already trimmed.
                if (string.Equals((atual ?? "").Trim(), val, StringComparison.Ordinal)) { ret.JaNoProjeto++; continue; }
                // Original becomes the current project value, not the one saved with the draft.
                CamposDeVista.Add(new CampoDeVista { VistaId = vid, Campo = campo, Valor = val, Original = atual ?? "", Rotulo = rotulo });
                ret.Voltaram++;
            }
            return ret;
        }

        /// <summary>
        /// Points are written as "x,y" pairs separated by semicolons, in round-trip invariant form,
        /// for example "10,5;20.25,5".
        /// </summary>
        static string _PtsTexto(List<double[]> pts)
            => string.Join(";", pts.Select(p => D(p[0]) + "," + D(p[1])));
        /// <summary>
        /// Any pair that is not exactly two invariant numbers is skipped, so bad input gives fewer
        /// points rather than an exception.
        /// </summary>
        static List<double[]> _PtsLer(string s)
        {
            var l = new List<double[]>();
            foreach (var ch in (s ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var ab = ch.Split(',');
                if (ab.Length == 2 && double.TryParse(ab[0], NumberStyles.Float, Inv, out var x)
                    && double.TryParse(ab[1], NumberStyles.Float, Inv, out var y)) l.Add(new[] { x, y });
            }
            return l;
        }

        // \u2500\u2500 Campos das linhas \u2500\u2500

        /// <summary>Texto com marca "=" (nulo vira vazio, sem marca); sem separador nem quebra.</summary>
        static string T(string s)
            => s == null ? "" : "=" + s.Replace('|', '¦').Replace("\r", " ").Replace("\n", " ");

        /// <summary>
        /// Flags are "1" or "0". Readers treat only "1" as true.
        /// </summary>
        static string B(bool b) => b ? "1" : "0";

        /// <summary>
        /// The "R" format with the invariant culture writes a double that parses back to the same
        /// value.
        /// </summary>
        static string D(double d) => d.ToString("R", Inv);

        /// <summary>
        /// Reverses T. A missing field, or one without the leading "=", gives null; "=" alone gives
        /// "". So T(null) written as "" reads back as null, and T("") written as "=" reads back as
        /// "". A '|' that T turned into '¦' stays '¦'.
        /// </summary>
        static string Ts(string[] c, int i)
        {
            if (i >= c.Length) return null;
            var s = c[i];
            return s.Length > 0 && s[0] == '=' ? s.Substring(1) : null;
        }

        /// <summary>
        /// Returns the default d when the field is missing or is not an invariant integer.
        /// </summary>
        static long Lg(string[] c, int i, long d)
            => i < c.Length && long.TryParse(c[i], NumberStyles.Integer, Inv, out var v) ? v : d;

        /// <summary>
        /// Returns the default d when the field is missing, empty or not an invariant number. This
        /// is how empty title offsets fall back to current values.
        /// </summary>
        static double Ds(string[] c, int i, double d)
            => i < c.Length && double.TryParse(c[i], NumberStyles.Float, Inv, out var v) ? v : d;

        /// <summary>
        /// All numbers are written and read with the invariant culture, so saved drafts parse the
        /// same under any regional setting.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
