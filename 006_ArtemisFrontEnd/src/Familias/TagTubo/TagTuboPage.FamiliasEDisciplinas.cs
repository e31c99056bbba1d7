/*
 * Manages the pipe-tag families and the per-discipline model lists for this tag page. Families in
 * the Revit document are filtered to the pipe-tag category, previews are looked up or generated,
 * and import, copy, rename and delete actions run against them. Model lists for the fixed groups
 * and for user sessions are loaded from and written back to a key=value config file; unrelated
 * lines are kept and old pipe keys are backed up before they are dropped. The open family document
 * (_famDocAberto, _viewPrevAberta, _famDocNome), _familias, _listas, _selecao and _sessoes are
 * shared across these methods. CarregarDisciplinas must run before SalvarDisciplinas, which writes
 * nothing while any fixed group list is still missing. Small static WPF helpers for cached
 * brushes, icons and cards close the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagTubo
{
    public partial class TagTuboPage : ITagPage, IParteRestauravel
    {
        /// <summary>A prévia guardada da família/tipo, ou só o motivo de não haver prévia.</summary>
        private PreviaNoTubo _GuardadaOuMotivo(string familia, string tipo, string pos, bool? inclinado, string motivo, double offsetMm)
        {
            // Both names are needed for a lookup, so a missing one returns just the reason.
            if (string.IsNullOrEmpty(familia) || string.IsNullOrEmpty(tipo))
                return PreviaNoTubo.ComMotivo(motivo, false);

            // The Revit version is read inside a try; with no document or a throwing call it stays
            // null and the lookups still run with a null version.
            string versao = null;
            try
            {
                if (_doc != null) versao = _doc.Application.VersionNumber;
            }
            catch { versao = null; }

            CamadasTubo camadas = null;
            // The layered stored preview is tried first; a throwing lookup counts as not found.
            try { camadas = PreviaTagNoTuboAction.CamadasGuardadasPorNome(familia, tipo, pos, inclinado, versao); }
            catch { camadas = null; }
            if (camadas != null)
                return PreviaNoTubo.DeCamadas(camadas, offsetMm, "guardada (" + motivo + ")");

            System.Windows.Media.ImageSource img = null;
            // The flat stored image is the fallback; only when both lookups come back empty is the
            // reason-only preview returned.
            try { img = PreviaTagNoTuboAction.GuardadaPorNome(familia, tipo, pos, inclinado, versao, offsetMm); }
            catch { img = null; }
            if (img == null)
                return PreviaNoTubo.ComMotivo(motivo, false);

            // On this path the offset is clamped through LimitarOffsetMm before it is stored on
            // the preview.
            return new PreviaNoTubo
            {
                Imagem = img,
                Tubo = "guardada (" + motivo + ")",
                OffsetMm = PosicaoTagTubo.LimitarOffsetMm(offsetMm)
            };
        }

        /// <summary>
        /// Gives trimmed text, or an em dash for null, empty or whitespace; e.g. "  DN50 " gives
        /// "DN50" and "   " gives "—".
        /// </summary>
        private static string _OuTraco(string s)
        {
            if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            return "—";
        }

        /// <summary>
        /// Either control may be null and is then skipped; a null source shows the semPrevia
        /// placeholder, a non-null one hides it.
        /// </summary>
        internal static void _MostrarImagem(Image img, TextBlock semPrevia, System.Windows.Media.ImageSource src)
        {
            if (img != null) img.Source = src;
            if (semPrevia != null)
                semPrevia.Visibility = src == null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Resolution order: a blank family gives null; the test dictionary answers when set; no
        /// document gives null; a family outside the pipe-tag list gives null; otherwise the
        /// preview is generated in Revit, and any exception gives null.
        /// </summary>
        internal System.Windows.Media.ImageSource _Previa(string familia, string tipo)
        {
            string nome = (familia ?? "").Trim();
            string tipoNome = (tipo ?? "").Trim();
            if (nome.Length == 0) return null;

            // When _previasTeste is set the document is never consulted; keys are "familia|tipo"
            // with both parts trimmed, e.g. "Tag A|Tipo 1", and a missing key gives null.
            if (_previasTeste != null)
            {
                System.Windows.Media.ImageSource guardada;
                if (!_previasTeste.TryGetValue(nome + "|" + tipoNome, out guardada)) return null;
                return guardada;
            }

            if (_doc == null) return null;
            var fi = _AcharFamilia(nome);
            if (fi == null) return null;

            try
            {
                // The open family document is reused while the name stays the same (ordinal,
                // case-sensitive); on a new name the old one is closed first and the new name
                // recorded before generation.
                if (!string.Equals(_famDocNome, nome, StringComparison.Ordinal))
                {
                    EditarFamiliaAction.FecharFamiliaAberta(ref _famDocAberto, ref _viewPrevAberta);
                    _famDocNome = nome;
                }
                // A type that matches no symbol of the family ends the attempt with null.
                var simbolo = _SimboloDoTipo(fi, tipoNome);
                if (simbolo == null) return null;
                // Generation runs inside the disposable scope from _PortaDaPreviaNoEditor,
                // released both on return and on exception.
                using (_PortaDaPreviaNoEditor())
                {
                    // The fields go by ref so the action can open or replace the family document
                    // and preview view that later calls reuse.
                    return GerarPreviewAction.Execute(_doc, fi, ref _famDocAberto, ref _viewPrevAberta, simbolo, true);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A blank type selects the first symbol; otherwise every symbol of that symbol's family is
        /// checked and the first whose trimmed name equals the trimmed type ordinally
        /// (case-sensitive) wins. No match or any exception gives null.
        /// </summary>
        private Autodesk.Revit.DB.ElementId _SimboloDoTipo(FamiliaInfo fi, string tipo)
        {
            if (fi == null || fi.PrimeiroSimboloId == null) return null;
            if (string.IsNullOrWhiteSpace(tipo)) return fi.PrimeiroSimboloId;
            try
            {
                var primeiro = _doc.GetElement(fi.PrimeiroSimboloId) as Autodesk.Revit.DB.FamilySymbol;
                if (primeiro == null || primeiro.Family == null) return null;
                foreach (Autodesk.Revit.DB.ElementId id in primeiro.Family.GetFamilySymbolIds())
                {
                    var sim = _doc.GetElement(id) as Autodesk.Revit.DB.FamilySymbol;
                    if (sim == null) continue;
                    // The built-in symbol name parameter is preferred; when it is missing or has
                    // no string, the element Name is used, and a null Name becomes "".
                    string nome = sim.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
                    if (nome == null) nome = sim.Name ?? "";
                    if (string.Equals(nome.Trim(), tipo.Trim(), StringComparison.Ordinal))
                        return id;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns a new list, skipping null and blank-named entries; without a document the
        /// category cannot be checked, so every named family passes.
        /// </summary>
        internal List<FamiliaInfo> _FamiliasDeTubo()
        {
            var r = new List<FamiliaInfo>();
            if (_familias == null) return r;
            foreach (var f in _familias)
            {
                if (f == null || string.IsNullOrWhiteSpace(f.Nome)) continue;
                if (_doc == null || _EhTagDeTubo(f)) r.Add(f);
            }
            return r;
        }

        /// <summary>
        /// Compares the numeric value of the first symbol's category id with OST_PipeTags; a
        /// missing symbol or any exception gives false, and a missing category is treated as 0.
        /// </summary>
        private bool _EhTagDeTubo(FamiliaInfo f)
        {
            try
            {
                if (f.PrimeiroSimboloId == null) return false;
                var sim = _doc.GetElement(f.PrimeiroSimboloId) as Autodesk.Revit.DB.FamilySymbol;
                if (sim == null) return false;
                var idCategoria = sim.Category?.Id;
                long? valor = idCategoria == null
                    ? (long?)null
                    : Autodesk.Revit.DB.ElementIdCompat.ValorId(idCategoria);
                return valor.GetValueOrDefault() == (long)Autodesk.Revit.DB.BuiltInCategory.OST_PipeTags;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Trimmed, case-insensitive match over pipe-tag families only, first match wins; e.g. "
        /// tag tubo " finds "Tag Tubo".
        /// </summary>
        private FamiliaInfo _AcharFamilia(string nome)
        {
            string alvo = (nome ?? "").Trim();
            if (alvo.Length == 0) return null;
            foreach (var f in _FamiliasDeTubo())
                if (string.Equals((f.Nome ?? "").Trim(), alvo, StringComparison.OrdinalIgnoreCase))
                    return f;
            return null;
        }

        /// <summary>Importa, copia, renomeia ou exclui a família de tag. Devolve o nome a
        /// selecionar, "" quando a família foi excluída, ou null quando nada mudou.</summary>
        internal string _AcaoFamilia(string acao, string familiaAtual, Window dono)
        {
            // Without a document nothing can change, so null is returned.
            if (_doc == null) return null;
            // Refused while a preview on the pipe is running in Revit; the refusal is logged and
            // nothing, including the open family document, is touched.
            if (PreviaTagNoTuboAction.EmVoo > 0)
            {
                DiagAba.Linha("   TagTubo: acao de familia '" + acao + "' recusada - previa no tubo no Revit");
                return null;
            }

            // Throwaway list handed to the import and copy helpers; its SelectedItem is read back
            // as the name to select, giving null when they leave it unset.
            var caixa = new ListBox();
            // The family is resolved before the open family document is closed, and that document
            // is closed before any action so the next _Previa reopens it.
            var fi = _AcharFamilia(familiaAtual);
            EditarFamiliaAction.FecharFamiliaAberta(ref _famDocAberto, ref _viewPrevAberta);
            _famDocNome = null;

            try
            {
                switch (acao)
                {
                    case "importar":
                        ImportarFamiliaAction.Execute(_doc, dono, ref _familias, caixa, Autodesk.Revit.DB.BuiltInCategory.OST_PipeTags);
                        return caixa.SelectedItem as string;

                    case "copiar":
                        if (fi == null) { _AvisoSemFamilia(dono); return null; }
                        CopiarFamiliaAction.Execute(_doc, dono, fi, ref _familias, caixa, Autodesk.Revit.DB.BuiltInCategory.OST_PipeTags);
                        return caixa.SelectedItem as string;

                    case "renomear":
                        {
                            if (fi == null) { _AvisoSemFamilia(dono); return null; }
                            // The rename helper gets no list to update, so the outcome is read
                            // back from the family name in Revit afterwards.
                            string antes = fi.Nome;
                            RenomearFamiliaAction.Execute(_doc, dono, fi, ref _familias, null, Autodesk.Revit.DB.BuiltInCategory.OST_PipeTags);
                            string depois = antes;
                            try
                            {
                                var sim = _doc.GetElement(fi.PrimeiroSimboloId) as Autodesk.Revit.DB.FamilySymbol;
                                if (sim?.Family != null) depois = sim.Family.Name;
                            }
                            catch { }
                            // Same name (a cancelled dialog or a failed read) means nothing
                            // changed; e.g. "Tag A" renamed to "Tag B" updates the model lists and
                            // returns "Tag B".
                            if (string.Equals(depois, antes, StringComparison.Ordinal)) return null;
                            _RenomearNasListas(antes, depois);
                            return depois;
                        }

                    case "excluir":
                        {
                            if (fi == null) { _AvisoSemFamilia(dono); return null; }
                            string nome = fi.Nome;
                            ExcluirFamiliaAction.Execute(_doc, fi, ref _familias, null, Autodesk.Revit.DB.BuiltInCategory.OST_PipeTags);
                            // The family is looked up again by its saved name: gone gives ""
                            // (deleted), still present gives null.
                            return _AcharFamilia(nome) == null ? "" : null;
                        }

                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception from an action is shown as an error dialog carrying its message as
                // details, and null is returned.
                DialogoAviso.Erro(dono,
                    "Tente de novo. Se o erro continuar, copie os detalhes abaixo e envie ao suporte do RaltaTix.",
                    "Não foi possível mexer na família",
                    new OpcoesAviso { Detalhes = ex.Message });
                return null;
            }
        }

        private static void _AvisoSemFamilia(Window dono)
        {
            DialogoAviso.Alerta(dono, "Escolha uma família do projeto e tente de novo.", "Família fora do projeto");
        }

        internal void _RenomearNasListas(string antigo, string novo)
        {
            // Every model in every list whose trimmed family equals the old name
            // case-insensitively takes the new name; null lists and models are skipped.
            if (_listas == null) return;
            foreach (var l in _listas.Values)
            {
                if (l == null) continue;
                foreach (var m in l)
                {
                    if (m == null) continue;
                    if (string.Equals((m.Familia ?? "").Trim(), antigo, StringComparison.OrdinalIgnoreCase))
                        m.Familia = novo;
                }
            }
        }

        /// <summary>
        /// Loads the fixed groups, then sessions, drops orphan session lists, loads each session
        /// list, records the highest id number, factory-default state and flow inversion, and
        /// finally refreshes the UI or only the selected family.
        /// </summary>
        public void CarregarDisciplinas()
        {
            if (_listas == null) _listas = new Dictionary<string, List<ModeloTagTubo>>();
            if (_selecao == null) _selecao = new Dictionary<string, int>();
            foreach (var g in ModelosTagTubo.GRUPOS)
            {
                List<ModeloTagTubo> l;
                // A failed or null load becomes an empty list; selection is 0 for a non-empty list
                // and -1 for an empty one.
                try { l = ModelosTagTubo.Carregar(g); }
                catch { l = null; }
                _listas[g] = l ?? new List<ModeloTagTubo>();
                _selecao[g] = _listas[g].Count > 0 ? 0 : -1;
            }

            List<SessaoTagTubo> sessoes;
            try { sessoes = SessoesTagTubo.Carregar(); }
            catch { sessoes = null; }
            // Sessions that fail to load fall back to the Semente seed.
            _sessoes = sessoes ?? SessoesTagTubo.Semente();

            // Mata a lista órfã de uma sessão excluída.
            foreach (var g in new List<string>(_listas.Keys))
            {
                if (SessoesTagTubo.EhIdDeSessao(g) && _SessaoDe(g) == null)
                {
                    _listas.Remove(g);
                    _selecao.Remove(g);
                }
            }

            // O maior número já usado — no arquivo e pelas sessões — para o id de sessão nova
            // não voltar.
            int maior = 0;
            try { maior = SessoesTagTubo.MaiorNumeroUsadoNoCfg(); }
            catch { maior = 0; }
            // Example: the file reports 7 and sessions carry numbers 3 and 9, so _ultimoIdSessao
            // becomes 9.
            foreach (var s in _sessoes)
            {
                if (s == null) continue;
                List<ModeloTagTubo> l;
                try { l = ModelosTagTubo.Carregar(s.Id); }
                catch { l = null; }
                _listas[s.Id] = l ?? new List<ModeloTagTubo>();
                _selecao[s.Id] = _listas[s.Id].Count > 0 ? 0 : -1;
                maior = Math.Max(maior, SessoesTagTubo.NumeroDoId(s.Id));
            }
            _ultimoIdSessao = maior;

            // Captured now so SalvarDisciplinas can decide whether to rewrite the density lines.
            _padraoD284NaCarga = PadraoFabricaTagTubo.UltimaCargaAplicouDensidade;
            _avisoPadraoD284 = PadraoFabricaTagTubo.TextoAviso(PadraoFabricaTagTubo.UltimoEstado);
            _CarregarInversaoFluxo();
            // A negative group index falls back to the "cominc" group.
            if (_IndiceGrupo < 0) _grupo = "cominc";

            // With _lista present the UI is rebuilt; otherwise only FamiliaSelecionada is set from
            // the first model of the current group.
            if (_lista != null)
            {
                _MontarSeletor();
                _AtualizarBarraSessao();
                _RenderTudo();
            }
            else FamiliaSelecionada = _FamiliaDoPrimeiro();
        }

        /// <summary>
        /// Null when the list is missing or empty or its first family is blank; otherwise the
        /// trimmed name.
        /// </summary>
        private string _FamiliaDoPrimeiro()
        {
            var l = _ListaDo(_Grupo, false);
            if (l == null || l.Count == 0 || string.IsNullOrWhiteSpace(l[0].Familia)) return null;
            return l[0].Familia.Trim();
        }

        /// <summary>
        /// Rebuilds the file: unrelated lines are kept in order, keys this page owns are dropped,
        /// and fresh lines are appended in a fixed order.
        /// </summary>
        public void SalvarDisciplinas()
        {
            foreach (var g in ModelosTagTubo.GRUPOS)
                if (_ListaDo(g, false) == null) return; // ainda não carregou

            // Each session list is requested with the true flag before anything is written, the
            // same call used when its lines are appended.
            if (_sessoes != null)
                foreach (var s in _sessoes)
                    if (s != null) _ListaDo(s.Id, true);

            string cfg = _CfgArquivo;
            var novo = new List<string>();
            Dictionary<string, string> valoresAntigos = null;

            if (File.Exists(cfg))
            {
                var linhas = CfgTexto.LerLinhas(cfg);

                // Maps key to the trimmed text after the first '=', keys case-insensitive,
                // skipping keys starting with '#'; a repeated key keeps its last value. It stays
                // null when no file exists.
                valoresAntigos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var l in linhas)
                {
                    string c = _ChaveDaLinha(l);
                    if (c != null && !c.StartsWith("#"))
                        valoresAntigos[c] = l.Substring(l.IndexOf('=') + 1).Trim();
                }

                // Chaves antigas do tubo só saem do arquivo se houver cópia dele antes.
                bool temAntigas = false;
                // Old keys are pipe keys that are not current model keys of the fixed groups, i.e.
                // legacy variants and _chavesLegadas.
                foreach (var l in linhas)
                {
                    string c = _ChaveDaLinha(l);
                    if (c != null && _EhChaveDoTubo(c) && !_EhModeloDoTubo(c))
                    {
                        temAntigas = true;
                        break;
                    }
                }
                // When old keys exist and the backup fails, only current model keys are dropped so
                // legacy lines survive; with no old keys or a good backup, all pipe keys are
                // dropped.
                bool tirarAntigas = !temAntigas || _CopiarAntesDeTirarAsAntigas(cfg) != null;

                foreach (var l in linhas)
                {
                    string c = _ChaveDaLinha(l);
                    if (c != null)
                    {
                        // Session keys, session model keys, the factory marker and inversion keys
                        // are also skipped because each is re-added below; lines with no key are
                        // always kept.
                        if (tirarAntigas ? _EhChaveDoTubo(c) : _EhModeloDoTubo(c)) continue;
                        if (_sessoes != null && (SessoesTagTubo.EhChaveDeSessao(c) || _EhModeloDeSessaoDaTela(c))) continue;
                        if (string.Equals(c, "tag_tubo_padrao_fabrica", StringComparison.OrdinalIgnoreCase)) continue;
                        if (_inversaoFluxo != null && InversaoFluxoTubo.EhChave(c)) continue;
                    }
                    novo.Add(l);
                }
            }

            // Only when the load applied factory density: density and poluicao_tubo_ lines are
            // removed except keys of tabs the user changed, then factory lines are added for the
            // keys that were not changed.
            if (_padraoD284NaCarga)
            {
                var mexidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (_densidadeAbasMexidas != null)
                    foreach (var aba in _densidadeAbasMexidas)
                        mexidas.Add(SessoesTagTubo.ChaveDensidade(aba));

                novo.RemoveAll(l =>
                {
                    string c = _ChaveDaLinha(l);
                    if (c == null || mexidas.Contains(c)) return false;
                    return string.Equals(c, CHAVE_DENSIDADE_TUBO, StringComparison.OrdinalIgnoreCase)
                        || c.StartsWith("poluicao_tubo_", StringComparison.OrdinalIgnoreCase);
                });
                foreach (var kv in PadraoFabricaTagTubo.LinhasDeDensidade())
                    if (!mexidas.Contains(kv.Key))
                        novo.Add(kv.Key + "=" + kv.Value);
            }

            if (_sessoes != null)
            {
                var ids = new List<string>();
                foreach (var s in _sessoes)
                    if (s != null) ids.Add(s.Id);
                foreach (var kv in PadraoFabricaTagTubo.DetSessoesParaGravar(valoresAntigos, ids))
                    novo.Add(kv.Key + "=" + kv.Value);
            }

            // The factory marker is always written, followed by group models, the session list,
            // session models and inversion lines.
            novo.Add("tag_tubo_padrao_fabrica=D366");
            foreach (var g in ModelosTagTubo.GRUPOS)
                novo.AddRange(ModelosTagTubo.LinhasParaSalvar(g, _ListaDo(g, false)));

            if (_sessoes != null)
            {
                novo.AddRange(SessoesTagTubo.LinhasParaSalvar(_sessoes, _ultimoIdSessao));
                foreach (var s in _sessoes)
                    if (s != null)
                        novo.AddRange(ModelosTagTubo.LinhasParaSalvar(s.Id, _ListaDo(s.Id, true)));
            }

            novo.AddRange(_LinhasInversaoParaSalvar(valoresAntigos));
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            CfgTexto.GravarLinhas(cfg, novo);
            // Cleared after writing so a later save does not reapply factory density.
            _avisoPadraoD284 = null;
            _padraoD284NaCarga = false;
        }

        /// <summary>
        /// The key is the trimmed text before the first '='; e.g. " tag_tubo_x = 1" gives
        /// "tag_tubo_x", while "=1" or a line with no '=' gives null.
        /// </summary>
        internal static string _ChaveDaLinha(string linha)
        {
            if (string.IsNullOrEmpty(linha)) return null;
            int i = linha.IndexOf('=');
            if (i < 1) return null;
            return linha.Substring(0, i).Trim();
        }

        /// <summary>
        /// True for a model key of any fixed group, for "tag_tubo_" plus a legacy variant, or for a
        /// legacy key, each matched exactly or with a "_" suffix, case-insensitively.
        /// </summary>
        internal static bool _EhChaveDoTubo(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return false;
            string c = chave.Trim();
            foreach (var g in ModelosTagTubo.GRUPOS)
                if (ModelosTagTubo.EhChaveDeModelo(c, g)) return true;
            foreach (var v in ModelosTagTubo.VARIANTES_LEGADAS)
            {
                string prefixo = "tag_tubo_" + v;
                if (string.Equals(c, prefixo, StringComparison.OrdinalIgnoreCase)
                    || c.StartsWith(prefixo + "_", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            foreach (var legada in _chavesLegadas)
            {
                if (string.Equals(c, legada, StringComparison.OrdinalIgnoreCase)
                    || c.StartsWith(legada + "_", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True only for model keys of sessions currently loaded on the page.
        /// </summary>
        private bool _EhModeloDeSessaoDaTela(string chave)
        {
            if (_sessoes == null || string.IsNullOrEmpty(chave)) return false;
            foreach (var s in _sessoes)
                if (s != null && ModelosTagTubo.EhChaveDeModelo(chave, s.Id)) return true;
            return false;
        }

        /// <summary>
        /// Narrower than _EhChaveDoTubo: fixed-group model keys only, without the legacy forms.
        /// </summary>
        internal static bool _EhModeloDoTubo(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return false;
            string c = chave.Trim();
            foreach (var g in ModelosTagTubo.GRUPOS)
                if (ModelosTagTubo.EhChaveDeModelo(c, g)) return true;
            return false;
        }

        /// <summary>Copia o arquivo intacto antes de tirar as chaves antigas. Devolve o caminho
        /// da cópia (ou de uma igual que já existia), ou null se não deu para copiar.</summary>
        internal static string _CopiarAntesDeTirarAsAntigas(string cfg)
        {
            string destino = null;
            try
            {
                // An identical earlier backup is reused, so repeated saves do not pile up copies.
                string igual = _CopiaIgualJaExistente(cfg);
                if (igual != null) return igual;

                // Name is the config path plus PREFIXO_COPIA_ANTIGAS plus a yyyyMMdd-HHmmss
                // timestamp; a taken name gets -2 up to -99, and if that is still taken the result
                // is null.
                string baseNome = cfg + PREFIXO_COPIA_ANTIGAS
                    + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                destino = baseNome;
                for (int n = 2; File.Exists(destino) && n < 100; n++)
                    destino = baseNome + "-" + n.ToString(CultureInfo.InvariantCulture);
                if (File.Exists(destino)) return null;

                // Success needs both CopiarIntacto returning true and the destination existing.
                return CfgTexto.CopiarIntacto(cfg, destino) && File.Exists(destino) ? destino : null;
            }
            catch
            {
                try
                {
                    // On failure a leftover file named destino plus ".tmp" is removed, ignoring
                    // errors there.
                    if (destino != null && File.Exists(destino + ".tmp"))
                        File.Delete(destino + ".tmp");
                }
                catch { }
                return null;
            }
        }

        private static string _CopiaIgualJaExistente(string cfg)
        {
            try
            {
                if (!File.Exists(cfg)) return null;
                string pasta = Path.GetDirectoryName(cfg);
                if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta)) return null;

                byte[] atual = null;
                // Scans the config folder for files named like its backups, skipping ".tmp"; the
                // config bytes are read once, on first need.
                foreach (var arq in Directory.GetFiles(pasta, Path.GetFileName(cfg) + PREFIXO_COPIA_ANTIGAS + "*"))
                {
                    if (arq.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                    if (atual == null) atual = File.ReadAllBytes(cfg);
                    // A different length rules a file out before its bytes are compared; the first
                    // byte-identical file is returned, and any error gives null.
                    if (new FileInfo(arq).Length != atual.Length) continue;

                    byte[] copia = File.ReadAllBytes(arq);
                    bool igual = true;
                    for (int i = 0; i < copia.Length; i++)
                    {
                        if (copia[i] != atual[i])
                        {
                            igual = false;
                            break;
                        }
                    }
                    if (igual) return arq;
                }
            }
            catch { }
            return null;
        }

        internal static System.Windows.Media.Brush _Br(string hex)
        {
            // Cached by the hex string under a lock; the brush is frozen so the cached instance
            // can be shared across threads. An invalid string throws and nothing is cached.
            lock (_cacheBr)
            {
                System.Windows.Media.Brush br;
                if (!_cacheBr.TryGetValue(hex, out br))
                {
                    br = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
                    br.Freeze();
                    _cacheBr[hex] = br;
                }
                return br;
            }
        }

        internal static string _Par(string claro, string escuro)
        {
            // The theme is read at each call, and brushes are cached by hex, so a theme switch
            // yields the other cached brush.
            if (!ArtemisTheme.IsEscuro) return claro;
            return escuro;
        }

        internal static System.Windows.Media.Brush _BrAzulTexto
            => _Br(_Par(ArtemisTheme.BotaoPrimarioHex, ArtemisTheme.AccentHex));

        internal static System.Windows.Media.Brush _BrTonalFundo
            => _Br(_Par("#EEF3FB", ArtemisTheme.NavAtivoFundoHex));

        internal static System.Windows.Media.Brush _BrTonalBorda
            => _Br(_Par("#C9D8EE", ArtemisTheme.InputBordaHex));

        internal static System.Windows.Media.Brush _BrTonalTexto
            => _Br(_Par("#1464BE", ArtemisTheme.AccentHex));

        internal static System.Windows.Media.Brush _BrTonalFundoHover
            => _Br(_Par("#DCE7F7", ArtemisTheme.InputBordaHex));

        internal static System.Windows.Media.Brush _BrPapel => _Br("#F4F6FA");

        /// <summary>
        /// Builds a stroke-only icon of size lado with round caps and joins and no stretching.
        /// </summary>
        internal static System.Windows.Shapes.Path _Icone(string dados, System.Windows.Media.Brush cor, double traco, double lado)
        {
            return new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(dados),
                Stroke = cor,
                StrokeThickness = traco,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                Stretch = System.Windows.Media.Stretch.None,
                Width = lado,
                Height = lado,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Wraps a 16-unit icon with stroke 1.7 in the primary text blue, on a rounded square of
        /// side lado.
        /// </summary>
        internal static Border _CaixaIcone(string icone, double lado)
        {
            return new Border
            {
                Width = lado,
                Height = lado,
                CornerRadius = new CornerRadius(8),
                Background = ArtemisTheme.NavAtivoFundoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Child = _Icone(icone, _BrAzulTexto, 1.7, 16)
            };
        }

        internal static Border _Cartao()
        {
            var b = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10)
            };
            // Shadow depth 0 gives an even glow all round; opacity is 0.25 in the dark theme and
            // 0.06 in the light one, and a new effect is made for each card.
            b.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#202A3A"),
                ShadowDepth = 0,
                BlurRadius = 12,
                Opacity = ArtemisTheme.IsEscuro ? 0.25 : 0.06
            };
            return b;
        }
    }
}
