/*
 * Handles the TagTubo page's model list and its sessions (user tabs). It covers drop position,
 * reordering, selection, on/off toggle, duplicate, delete, create and edit through a modal editor,
 * and adding, renaming, removing and reordering sessions. State is shared through _Lista() (the
 * current group's list), _Sel, the _sessoes list, and the _listas and _selecao dictionaries keyed
 * by session id, with _grupo naming the current tab. After a change, the UI is rebuilt with
 * _RenderTudo, or with _AposMudarSessoes when the tab set changed. The editor works on a clone,
 * and only a confirmed result replaces the entry in the list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagTubo
{
    public partial class TagTuboPage : ITagPage, IParteRestauravel
    {
        /// <summary>Posição da lista em que cai um modelo solto na altura <paramref name="y"/>.</summary>
        internal int _IndiceAlvo(double y)
        {
            // Walks only rows tagged "linha-modelo", adding height plus vertical margins. A y in
            // the upper half of a row returns that row's index. With 40-unit rows and y = 50, row
            // 0 covers 0–40 and 50 is not below 20, then row 1 gives 50 < 60, so the result is 1.
            // DesiredSize stands in before layout.
            int total = _Lista().Count;
            // Without the list panel, the drop goes to the end.
            if (_lista == null) return total;

            double topo = 0d;
            int indice = 0;
            foreach (object filho in _lista.Children)
            {
                var linha = filho as FrameworkElement;
                if (linha != null && "linha-modelo".Equals(linha.Tag))
                {
                    double altura = (linha.ActualHeight > 0d ? linha.ActualHeight : linha.DesiredSize.Height)
                                    + linha.Margin.Top + linha.Margin.Bottom;
                    if (y < topo + altura / 2d) return Math.Min(indice, total);
                    topo += altura;
                    indice++;
                }
            }
            return total;
        }

        /// <summary>Move um modelo de <paramref name="de"/> para antes de <paramref name="para"/>, mantendo a seleção.</summary>
        internal bool _MoverModelo(int de, int para)
        {
            List<ModeloTagTubo> lista = _Lista();
            // para is a position in the list before removal, from 0 to Count. Values de and de + 1
            // would leave the item in place, so they return false.
            if (de < 0 || de >= lista.Count) return false;
            if (para < 0 || para > lista.Count) return false;
            if (para == de || para == de + 1) return false;

            ModeloTagTubo selecionado = _ModeloSelecionado();
            ModeloTagTubo movido = lista[de];
            lista.RemoveAt(de);
            // Removal shifts later items down. In a list of 4 with de = 0 and para = 3, para
            // becomes 2 and the item lands just before the original item 3.
            if (para > de) para--;
            lista.Insert(para, movido);
            // The selection follows the selected object, not its old index.
            if (selecionado != null) _Sel = lista.IndexOf(selecionado);
            return true;
        }

        internal void _Selecionar(int idx)
        {
            List<ModeloTagTubo> lista = _Lista();
            if (idx < 0 || idx >= lista.Count) return;

            // Rows are always repainted, but the preview is rebuilt only when the index really
            // changed.
            bool mudou = idx != _Sel;
            _Sel = idx;
            _PintarSelecao();
            if (mudou) _AtualizarPrevia();
        }

        internal void _AlternarAtivo(int idx)
        {
            List<ModeloTagTubo> lista = _Lista();
            if (idx < 0 || idx >= lista.Count) return;

            // The preview is refreshed only when the toggled model is the selected one.
            lista[idx].Ativo = !lista[idx].Ativo;
            _PintarLinha(idx);
            if (idx == _Sel) _AtualizarPrevia();
        }

        internal void _Duplicar(int idx)
        {
            List<ModeloTagTubo> lista = _Lista();
            if (idx < 0 || idx >= lista.Count) return;

            // The copy goes right after the source, with " (cópia)" appended and Origem cleared,
            // and becomes the selection.
            ModeloTagTubo copia = _Clonar(lista[idx]);
            copia.Nome = (lista[idx].Nome ?? "").Trim() + " (cópia)";
            copia.Origem = null;
            lista.Insert(idx + 1, copia);
            _Sel = lista.IndexOf(copia);
            _RenderTudo();
        }

        internal void _Excluir(int idx)
        {
            List<ModeloTagTubo> lista = _Lista();
            if (idx < 0 || idx >= lista.Count) return;

            // An empty list gives -1. A selection after the removed row moves down one, and a
            // selection left past the end moves back, so in a list of 3 with sel 2, removing 1
            // gives 1, and removing 2 also gives 1. sel 0 with row 0 removed stays 0, and a
            // selection of -1 stays -1.
            int sel = _Sel;
            lista.RemoveAt(idx);
            if (lista.Count == 0)
                sel = -1;
            else if (sel > idx || sel >= lista.Count)
                sel = Math.Max(0, sel - 1);
            _Sel = sel;
            _RenderTudo();
        }

        internal void _TrocarGrupo(string grupo)
        {
            // Comparison ignores case. The segment selector, the session bar and tab scrolling are
            // updated before the rows are rebuilt.
            string normalizado = ModelosTagTubo.NormalizarGrupo(grupo);
            if (string.Equals(normalizado, _Grupo, StringComparison.OrdinalIgnoreCase)) return;

            _grupo = normalizado;
            PainelSiglas.PintarSeletorVistas(_segsGrupo, _IndiceGrupo);
            _AtualizarBarraSessao();
            _TrazerAbaAtivaAVista();
            _RenderTudo();
        }

        internal void _NovaSessao()
        {
            // Collections are created on demand. NovoId advances _ultimoIdSessao through ref, and
            // the counter is written back so later ids keep growing.
            if (_sessoes == null) _sessoes = new List<SessaoTagTubo>();

            string nome, usar;
            if (!_PedirSessao(true, _NomeSugeridoSessao(), "ambos", null, out nome, out usar)) return;

            int ultimoId = _ultimoIdSessao;
            string id = SessoesTagTubo.NovoId(_sessoes, ref ultimoId);
            _ultimoIdSessao = ultimoId;
            _sessoes.Add(new SessaoTagTubo { Id = id, Nome = nome, Usar = usar });

            if (_listas == null) _listas = new Dictionary<string, List<ModeloTagTubo>>();
            if (_selecao == null) _selecao = new Dictionary<string, int>();
            // The new session starts empty with no selection and becomes the current tab.
            _listas[id] = new List<ModeloTagTubo>();
            _selecao[id] = -1;
            _grupo = id;
            _AposMudarSessoes();
        }

        internal void _RenomearSessao()
        {
            SessaoTagTubo sessao = _SessaoAtual();
            if (sessao == null) return;

            string nome, usar;
            // Only the name from the dialog is applied here; usage changes go through _MudarUsar.
            if (!_PedirSessao(false, sessao.Nome, sessao.Usar, sessao.Id, out nome, out usar)) return;
            sessao.Nome = nome;
            _AposMudarSessoes();
        }

        internal void _RemoverSessao()
        {
            SessaoTagTubo sessao = _SessaoAtual();
            if (sessao == null || _sessoes == null) return;

            List<ModeloTagTubo> modelos = _ListaDo(sessao.Id, false);
            int quantos = modelos != null ? modelos.Count : 0;
            string mensagem;
            if (quantos == 1)
                mensagem = "O modelo dela sai junto.";
            else if (quantos == 0)
                mensagem = "A sessão não tem modelos.";
            else
                mensagem = "Os " + quantos.ToString() + " modelos dela saem junto.";

            // Nothing is removed unless the user confirms the dialog.
            if (!_ConfirmarRemocao(mensagem, "Remover a sessão “" + _RotuloGrupo(sessao.Id) + "”?")) return;

            int posicao = _sessoes.IndexOf(sessao);
            _sessoes.Remove(sessao);
            if (_listas != null) _listas.Remove(sessao.Id);
            if (_selecao != null) _selecao.Remove(sessao.Id);
            // Moves to the session that came before the removed one, or to "seminc" when the
            // removed one was first.
            _grupo = posicao > 0 && posicao - 1 < _sessoes.Count ? _sessoes[posicao - 1].Id : "seminc";
            _AposMudarSessoes();
        }

        internal void _MudarUsar(string usar)
        {
            SessaoTagTubo sessao = _SessaoAtual();
            if (sessao == null) return;

            // Usage is normalized. Only the selector and the bar are rebuilt; the model rows are
            // not.
            sessao.Usar = SessoesTagTubo.NormalizarUsar(usar);
            _MontarSeletor();
            _AtualizarBarraSessao();
        }

        internal void _MoverSessao(int delta)
        {
            SessaoTagTubo sessao = _SessaoAtual();
            if (sessao == null || _sessoes == null) return;

            int de = _sessoes.IndexOf(sessao);
            int para = de + delta;
            // The session is swapped with the one at de + delta, and moves past either end are
            // ignored. With delta 2, the two sessions trade places and the one between them stays
            // put.
            if (de < 0 || para < 0 || para >= _sessoes.Count) return;

            _sessoes[de] = _sessoes[para];
            _sessoes[para] = sessao;
            _MontarSeletor();
            _AtualizarBarraSessao();
        }

        private void _AposMudarSessoes()
        {
            _MontarSeletor();
            _AtualizarBarraSessao();
            _RenderTudo();
        }

        /// <summary>Devolve a mensagem de erro do nome, ou null se ele serve.</summary>
        internal string _ValidarNomeSessao(string nome, string idIgnorar)
        {
            // A name is rejected when empty after normalization, when equal to one of the two
            // fixed tabs, or when it repeats another session's name, all ignoring case. idIgnorar
            // lets a rename keep its own name.
            string normalizado = SessoesTagTubo.NormalizarNome(nome);
            if (normalizado.Length == 0) return "Digite um nome para a sessão.";
            if (string.Equals(normalizado, "Com inclinação", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalizado, "Sem inclinação", StringComparison.OrdinalIgnoreCase))
                return "Já existe uma aba com este nome.";

            if (_sessoes != null)
            {
                foreach (SessaoTagTubo sessao in _sessoes)
                {
                    if (sessao != null
                        && !string.Equals(sessao.Id, idIgnorar, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(SessoesTagTubo.NormalizarNome(sessao.Nome), normalizado, StringComparison.OrdinalIgnoreCase))
                        return "Já existe uma aba com este nome.";
                }
            }
            return null;
        }

        private string _NomeSugeridoSessao()
        {
            // Tries "Sessão N" from session count + 1, up to 1000 candidates, then falls back to
            // plain "Sessão" without validating it.
            int inicio = (_sessoes != null ? _sessoes.Count : 0) + 1;
            for (int n = inicio; n < inicio + 1000; n++)
            {
                string nome = "Sessão " + n.ToString();
                if (_ValidarNomeSessao(nome, null) == null) return nome;
            }
            return "Sessão";
        }

        private bool _PedirSessao(bool nova, string nome, string usar, string idIgnorar,
            out string nomeFinal, out string usarFinal)
        {
            nomeFinal = null;
            usarFinal = null;
            // The dialog validates names as they are typed. The result is false on cancel or on a
            // name that normalizes to empty.
            var dialogo = new DialogoSessaoTagTubo(_window, nova, nome, usar,
                n => _ValidarNomeSessao(n, idIgnorar));
            if (!dialogo.Mostrar()) return false;

            nomeFinal = SessoesTagTubo.NormalizarNome(dialogo.Nome);
            usarFinal = SessoesTagTubo.NormalizarUsar(dialogo.Usar);
            return nomeFinal.Length > 0;
        }

        private bool _ConfirmarRemocao(string mensagem, string titulo)
        {
            return DialogoAviso.Confirmar(_window, mensagem, titulo, TipoAviso.Pergunta,
                new OpcoesAviso { RotuloOk = "Remover", RotuloCancelar = "Cancelar", Perigo = true });
        }

        /// <summary>Cópia das sessões como estão na tela.</summary>
        public List<SessaoTagTubo> SessoesNaTela()
        {
            // Returns null when sessions were never loaded, as opposed to an empty list. Null
            // entries are dropped and every other entry is cloned.
            if (_sessoes == null) return null;

            var copia = new List<SessaoTagTubo>();
            foreach (SessaoTagTubo sessao in _sessoes)
            {
                if (sessao != null) copia.Add(sessao.Clonar());
            }
            return copia;
        }

        internal static ModeloTagTubo _Clonar(ModeloTagTubo m)
        {
            if (m == null) return null;

            // Cloning is a serialize/deserialize round trip. The field-by-field fallback copies
            // TiposLegados into a new list but keeps the same Condicoes reference.
            ModeloTagTubo copia = ModelosTagTubo.Desserializar(ModelosTagTubo.Serializar(m));
            if (copia != null) return copia;

            return new ModeloTagTubo
            {
                Ativo            = m.Ativo,
                Nome             = m.Nome,
                Familia          = m.Familia,
                TipoPositivo     = m.TipoPositivo,
                TipoNegativo     = m.TipoNegativo,
                Posicao          = m.Posicao,
                Condicoes        = m.Condicoes,
                TiposLegados     = m.TiposLegados != null ? new List<string>(m.TiposLegados) : null,
                Origem           = m.Origem,
                Flecha           = m.Flecha,
                OffsetMm         = m.OffsetMm,
                OffsetPositivoMm = m.OffsetPositivoMm,
                OffsetNegativoMm = m.OffsetNegativoMm,
            };
        }

        internal void _NovoModelo()
        {
            List<ModeloTagTubo> lista = _Lista();
            List<FamiliaInfo> familias = _FamiliasDeTubo();
            ModeloTagTubo selecionado = _ModeloSelecionado();
            // The family comes from the selected model, else the first pipe family, else empty.
            // Types for each direction are picked by name only when that family is found.
            string familia = selecionado != null && !string.IsNullOrWhiteSpace(selecionado.Familia)
                ? selecionado.Familia.Trim()
                : familias.Count > 0 ? familias[0].Nome : "";
            FamiliaInfo info = _AcharFamilia(familia);

            var novo = new ModeloTagTubo
            {
                Ativo   = true,
                Nome    = "Modelo " + (lista.Count + 1).ToString(),
                Familia = familia,
                Posicao = "acima",
            };
            if (info != null)
            {
                novo.TipoPositivo = ModelosTagTubo.EscolherTipoPorNome(info.Tipos, 1, novo.Posicao);
                novo.TipoNegativo = ModelosTagTubo.EscolherTipoPorNome(info.Tipos, -1, novo.Posicao);
            }

            ModeloTagTubo resultado;
            // The model is added only if the editor confirms, and then it is selected and scrolled
            // into view.
            if (!_Editar(novo, true, out resultado)) return;

            lista.Add(resultado);
            int idx = lista.IndexOf(resultado);
            _Sel = idx;
            _RenderTudo();
            _MostrarLinha(idx);
        }

        internal void _AbrirEditor(int idx)
        {
            List<ModeloTagTubo> lista = _Lista();
            if (idx < 0 || idx >= lista.Count) return;

            if (idx != _Sel)
            {
                _Sel = idx;
                _PintarSelecao();
            }

            ModeloTagTubo resultado;
            // The editor gets a clone, so cancelling leaves the list entry untouched. The rows are
            // rebuilt in both cases, since the selection may have changed.
            if (!_Editar(_Clonar(lista[idx]), false, out resultado))
            {
                _RenderTudo();
                return;
            }
            lista[idx] = resultado;
            _Sel = lista.IndexOf(resultado);
            _RenderTudo();
        }

        private bool _Editar(ModeloTagTubo copia, bool novo, out ModeloTagTubo resultado)
        {
            resultado = null;
            // The group is captured now, so previews inside the editor keep using the tab that was
            // open when the editor opened.
            string grupo = _Grupo;
            var editor = new EditorModeloTagTubo(_window, _doc, _RotuloGrupo(_Grupo), novo, copia,
                new Func<List<FamiliaInfo>>(_FamiliasDeTubo),
                new Func<string, string, ImageSource>(_Previa),
                new Func<string, string, Window, string>(_AcaoFamilia),
                !_EhSessao(_Grupo),
                (f, t, p, o) => _PreviaNoTuboComOffset(grupo, f, t, p, o));
            // _janelaEditor is what _PortaDaPreviaNoEditor checks, and it is set only while the
            // editor is open and cleared in finally.
            _janelaEditor = editor.Janela;
            _editorAberto = editor;

            int geracao = PreviaTagNoTuboAction.Geracao;
            try
            {
                if (!editor.Mostrar()) return false;
            }
            finally
            {
                _janelaEditor = null;
                _editorAberto = null;
                // If the preview generation counter moved while the editor was open, the page
                // previews are requested again, even on cancel.
                if (PreviaTagNoTuboAction.Geracao != geracao) _PedirPreviasDoSelecionado();
            }

            resultado = editor.Resultado;
            if (resultado != null) AjusteTagTuboUi.AvisarAlteracao(_root);
            return resultado != null;
        }

        private void _MostrarLinha(int idx)
        {
            if (_linhasUi == null || idx < 0 || idx >= _linhasUi.Count) return;
            try
            {
                // UpdateLayout gives the new row a real position before BringIntoView; any failure
                // just skips the scroll.
                _root.UpdateLayout();
                _linhasUi[idx].Raiz.BringIntoView();
            }
            catch { }
        }
    }
}
