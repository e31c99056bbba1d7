/*
 * Computes the warnings shown under each rule row of the sigla panel and under the exception, and
 * builds the per-row widgets: the sigla badge, the active checkbox, the move/remove buttons, the
 * condition row and the column exception note. _AtualizarAvisos walks Tabela.Regras by index
 * alongside the parallel lists _avisos and _selos. For each row it collects messages and one
 * foreground color. Row edits made through these widgets either call _AtualizarAvisos and
 * _AtualizarHerdados in place or rebuild everything through _Render. Missing tag families are
 * checked against a saved-copy lookup, which is either the injected CopiaGuardada function or a
 * search on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ListaMateriaisCore.CondicoesAvancadas;
using Artemis.FrontEnd.Familias.TagConexao;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using Document = Autodesk.Revit.DB.Document;

namespace Artemis.FrontEnd.Familias.Siglas
{
    /// <summary>
    /// Painel das siglas nas Preferências: selos, linhas de condição e avisos das regras.
    /// </summary>
    public sealed partial class PainelSiglas : IParteRestauravel
    {
        /// <summary>
        /// Onde está a cópia salva (*.rfa) de uma família, ou null. Sem esta função, a cópia
        /// é procurada no disco (OndeCopiaSalva).
        /// </summary>
        public Func<string, string> CopiaGuardada { get; set; }

        /// <summary>
        /// Resolves where the saved copy of a family is, trimming the name first. The injected
        /// CopiaGuardada function wins over the disk search. A blank name, or any exception from
        /// either lookup, gives null, so callers treat a failed lookup the same as "no saved copy".
        /// </summary>
        private string _CopiaGuardadaDe(string familia)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(familia)) return null;
                if (CopiaGuardada != null) return CopiaGuardada(familia.Trim());
                return OndeCopiaSalva(_doc, familia);
            }
            catch { return null; }
        }

        /// <summary>A mensagem do aviso, com a pista de onde a cópia já está (o ano do Revit).</summary>
        public static string TextoSeraImportada(string familia, string onde)
        {
            // A null or empty location drops the parenthesis, so an empty string (copy found, year
            // unknown) gives just "“X” será importada ao detalhar, da cópia salva nas
            // Preferências.".
            return "“" + familia + "” será importada ao detalhar, da cópia salva nas Preferências"
                 + (string.IsNullOrEmpty(onde) ? "" : " (" + onde + ")") + ".";
        }

        /// <summary>
        /// Returns the suffix for the "not in this project" messages. Factory families get an empty
        /// suffix because they never have a user copy. If the factory check throws, the suffix is
        /// still added.
        /// </summary>
        private static string _SemCopiaSalva(string familia)
        {
            try { if (PreparoFamiliasRegra.EhFamiliaDeFabrica((familia ?? "").Trim())) return ""; }
            catch { }
            return " e não há cópia salva";
        }

        /// <summary>
        /// Onde está a cópia salva (*.rfa) de uma família, lida do disco agora, ou null.
        /// Famílias de fábrica não têm cópia do usuário.
        /// </summary>
        public static string OndeCopiaSalva(Document doc, string familia)
        {
            // There are three outcomes: null means no copy (or an error, a null document or a
            // factory family), "Revit N" means a copy was found for year N, and "" means a copy
            // was found without a positive year. Callers test for null, so "" still counts as
            // found.
            try
            {
                string nome = (familia ?? "").Trim();
                if (doc == null || nome.Length == 0) return null;
                if (PreparoFamiliasRegra.EhFamiliaDeFabrica(nome)) return null;
                // A version number that does not parse as an integer becomes 0, and the search
                // still runs with that value.
                if (!int.TryParse(doc.Application.VersionNumber, out int ano)) ano = 0;
                if (string.IsNullOrEmpty(PreparoFamilias.AcharRfaDoUsuario(nome, ano, out int anoAchado, out _))) return null;
                return anoAchado > 0 ? "Revit " + anoAchado.ToString() : "";
            }
            catch { return null; }
        }

        /// <summary>
        /// Picks the default tag family name. For columns it uses the provider's trimmed name, or
        /// the fixed column tag name when that is blank. For other categories, once the provider
        /// has run without throwing, its value is returned as is, even null or blank. Only when
        /// there is no provider, or it threw, does it fall back to the category default (TA for
        /// accessories, TC otherwise).
        /// </summary>
        private string _FamiliaDasPreferencias()
        {
            string nome = null;
            bool carregada = false;
            try
            {
                if (_familiaDasPreferencias != null)
                {
                    nome = _familiaDasPreferencias();
                    carregada = true;
                }
            }
            catch { }
            if (_cat == CategoriaSigla.Coluna)
            {
                if (!string.IsNullOrWhiteSpace(nome))
                    return nome.Trim();

                // Sem família informada: o nome padrão da tag de coluna.
                return "RaltaTix - Tag Coluna";
            }
            if (carregada) return nome;
            if (_cat == CategoriaSigla.Acessorio)
                return TagConexaoPadrao.NomeFamiliaPadrao(CategoriaTagRaltaTix.TA);
            return TagConexaoPadrao.NomeFamiliaPadrao(CategoriaTagRaltaTix.TC);
        }

        /// <summary>
        /// Rebuilds every row warning and the exception warning from the current table. A red color
        /// is assigned unconditionally. Amber, accent and muted are assigned only while no color is
        /// set yet, so the first of those to apply wins.
        /// </summary>
        internal void _AtualizarAvisos()
        {
            List<RegraSigla> regras = Tabela.Regras;
            // Comparison ignores case, so "ab" and "AB" count as the same repeated sigla.
            var repetidas = new HashSet<string>(RegrasSigla.SiglasRepetidas(Tabela),
                                               StringComparer.OrdinalIgnoreCase);
            // A sigla da exceção é a das colunas que não batem com nenhuma regra: se uma linha
            // ativa também a tem, as duas numeram juntas na prancha.
            var aRepetida = RegrasSigla.RegrasComSiglaDaExcecao(Tabela);
            // "G" is the sigla assumed when the table has no exception object. The same fallback
            // is used in the exception block below.
            string siglaEx = Tabela.Excecao != null ? Tabela.Excecao.SiglaEfetiva : "G";

            // Sem lista de famílias do projeto (doc nulo, erro) não há aviso de família ausente.
            HashSet<string> nomes = null;
            // When the family list is null, nomes stays null, and every missing-family check in
            // this method (rows and exception) is skipped.
            IList<FamiliaDeTagOpcao> opcoes = _Familias();
            if (opcoes != null)
            {
                nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (FamiliaDeTagOpcao o in opcoes)
                    if (o != null && !string.IsNullOrWhiteSpace(o.Nome)) nomes.Add(o.Nome.Trim());
            }

            // Only indexes that have both a rule and a warning block are processed. Extra rules or
            // extra blocks are left untouched.
            int n = Math.Min(regras.Count, _avisos.Count);
            for (int i = 0; i < n; i++)
            {
                RegraSigla r = regras[i];
                TextBlock av = _avisos[i];
                Border selo = _selos[i];
                if (r == null || av == null) continue;

                var msgs = new List<string>();
                Brush cor = null;

                // Only active rows that have a sigla can be flagged as repeated. Inactive rows
                // neither receive nor cause this warning.
                bool rep = r.Ativa && r.TemSigla && repetidas.Contains(r.Sigla.Trim());
                if (rep)
                {
                    string outra = _OutraComMesmaSigla(i);
                    msgs.Add("Sigla repetida em “" + outra + "”: duas " + _NomeItens +
                             " diferentes com a mesma sigla na prancha.");
                    cor = BR_VERM;
                }

                // aRepetida holds row indexes, not siglas, so it is tested with the loop index.
                bool siglaDaExc = aRepetida.Contains(i);
                if (siglaDaExc)
                {
                    msgs.Add("Mesma sigla da exceção (“" + siglaEx + "”): estas colunas e as que não " +
                             "casam com nenhuma regra numeram juntas (" + siglaEx + "01, " + siglaEx +
                             "02...) na prancha.");
                    cor = BR_VERM;
                }

                // Each row can name up to three tag families (main, up, down). Blank names, names
                // present in the project and names already reported for this row (ignoring case)
                // are skipped, so each missing family yields one message.
                if (r.TemTag && nomes != null)
                {
                    var ausentes = new List<string>();
                    int siglaBaixadas = 0, importadas = 0;
                    foreach (string nome in new[] { r.TagFamilia, r.TagFamiliaSobe, r.TagFamiliaDesce })
                    {
                        string fam = (nome ?? "").Trim();
                        if (fam.Length == 0 || nomes.Contains(fam) || ausentes.Contains(fam, StringComparer.OrdinalIgnoreCase)) continue;
                        ausentes.Add(fam);
                        // For columns, extra factory families go through the saved-copy path like
                        // any other family. For other categories they get only this message, which
                        // changes neither counter and so sets no color by itself.
                        if (_cat != CategoriaSigla.Coluna && TagConexaoPadrao.EhFamiliaExtraDeFabrica(fam))
                        {
                            // Família extra de fábrica sem o arquivo: o detalhamento pula esta linha.
                            msgs.Add("“" + fam + "” não está neste projeto: o arquivo dela não foi " +
                                     "achado no computador (reinstale o RaltaTix). Até lá, o " +
                                     "detalhamento pula esta linha.");
                        }
                        else
                        {
                            // Sem cópia salva: na coluna o detalhamento segue com a família geral;
                            // nos demais ele para e avisa.
                            string onde = _CopiaGuardadaDe(fam);
                            // An empty location still means a copy exists, so it counts as
                            // importable.
                            if (onde != null)
                            {
                                msgs.Add(TextoSeraImportada(fam, onde));
                                importadas++;
                            }
                            else
                            {
                                // The message depends on the category: columns continue with the
                                // general family, while other categories stop the detailing.
                                siglaBaixadas++;
                                msgs.Add(_cat == CategoriaSigla.Coluna
                                    ? "“" + fam + "” não está neste projeto" + _SemCopiaSalva(fam)
                                      + ": nessas colunas o detalhamento segue sem ela, pelo caminho de sempre "
                                         + "(a família geral), e anota no diário."
                                    : "“" + fam + "” não está neste projeto: o detalhamento para e avisa "
                                      + "(não troca de tag sozinho, D-008).");
                            }
                        }
                    }
                    // Amber takes precedence over accent. For example, one family to import plus
                    // one with no copy gives amber. Accent appears only when every missing family
                    // will be imported and no earlier warning set a color.
                    if (siglaBaixadas > 0 && cor == null) cor = BR_AMBAR;
                    // Só famílias que serão importadas: cor de destaque, não de alerta.
                    if (importadas > 0 && cor == null) cor = BR_ACC;
                }

                if (r.Ativa && r.TemTag)
                {
                    // A non-negative result is the index of an earlier row that also picks the tag
                    // for these items. The label falls back to "linha N", where N is the 1-based
                    // position.
                    int o = RegrasSigla.EncobertaPorTag(Tabela, i);
                    if (o >= 0)
                    {
                        string nomeO = !string.IsNullOrWhiteSpace(regras[o].Rotulo)
                            ? regras[o].Rotulo.Trim() : ("linha " + (o + 1));
                        // O detalhamento avalia de cima para baixo: a linha de cima que também
                        // escolhe a tag destes itens vence.
                        msgs.Add("Pode não valer: “" + nomeO + "” (linha " + (o + 1) +
                                 ") vem antes, também escolhe a tag destas " + _NomeItens +
                                 " e a de cima vence. Suba esta linha ou desligue a de cima.");
                        if (cor == null) cor = BR_AMBAR;
                    }

                    // Uma condição cadastrada que vale antes das regras também pode encobrir esta linha.
                    CondicaoAnteriorResumo anterior = _AnteriorQueEncobre(r);
                    // A registered condition that applies before the rules can also shadow this
                    // row. Its name and tag are shown trimmed, with null treated as empty.
                    if (anterior != null)
                    {
                        msgs.Add("Pode não valer: a condição “" + (anterior.Nome ?? "").Trim() +
                                 "” (em Condições, tag “" + (anterior.TagFamilia ?? "").Trim() +
                                 "”) vale antes das regras e também pega estas " + _NomeItens +
                                 ". Para esta linha valer, exclua ou ajuste aquela condição.");
                        if (cor == null) cor = BR_AMBAR;
                    }
                }

                // Linha ativa sem sigla e sem tag não faz nada.
                if (r.Ativa && !r.TemSigla && !r.TemTag)
                {
                    // The muted color is also the default foreground, so this message alone never
                    // looks like an alert.
                    msgs.Add("Esta linha não faz nada: dê uma sigla ou escolha uma tag.");
                    if (cor == null) cor = BR_SUAVE;
                }

                // Messages are joined one per line, and the block collapses when there is none.
                av.Text = string.Join("\n", msgs);
                av.Foreground = cor ?? BR_SUAVE;
                av.Visibility = msgs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

                if (selo != null)
                {
                    // Só o selo (Tag "selo") volta à borda do grupo; os demais ficam sem borda.
                    bool selotag = (selo.Tag as string) == "selo";
                    selo.BorderBrush = (rep || siglaDaExc) ? BR_VERM
                        : (selotag ? BR_GRUPO : Brushes.Transparent);
                }
            }

            // Aviso da exceção: a sigla das colunas que não casam com nenhuma regra ativa.
            if (_avisoExcecao != null)
            {
                var msgs = new List<string>();
                // The exception warning starts muted. Red replaces it unconditionally, while amber
                // is applied only in the cases guarded below.
                Brush cor = BR_SUAVE;
                // With no active rule, every item falls into the exception, which is reported in
                // red.
                bool temAtiva = regras.Any(x => x != null && x.Ativa);
                if (!temAtiva)
                {
                    // Sem regra ativa, tudo cai na exceção.
                    string sigE = Tabela.Excecao != null ? Tabela.Excecao.SiglaEfetiva : "G";
                    msgs.Add(_cat == CategoriaSigla.Coluna
                        ? "Nenhuma regra ativa: todas as colunas saem " + sigE + "01, " +
                          sigE + "02... com a tag da exceção (menos as de sistema com sigla " +
                          "própria no mapeamento antigo)."
                        : "Nenhuma regra ativa: tudo recebe a sigla da exceção (" + sigE + ").");
                    cor = BR_VERM;
                }
                if (aRepetida.Count > 0)
                {
                    // Each conflicting rule is named by its label, or by its trimmed sigla when
                    // the label is blank.
                    string[] nomes2 = aRepetida.Select(ix => string.IsNullOrWhiteSpace(regras[ix].Rotulo)
                        ? regras[ix].Sigla.Trim() : regras[ix].Rotulo.Trim()).ToArray();
                    msgs.Add("A sigla “" + siglaEx + "” também é da regra “" + string.Join("”, “", nomes2) +
                             "”: as colunas dela e as que não casam com nenhuma regra numeram juntas (" +
                             siglaEx + "01, " + siglaEx + "02...). Troque uma das duas siglas.");
                    cor = BR_VERM;
                }
                // A tag da exceção vale para todo item que não casa com nenhuma regra ativa.
                int exImp = 0;
                ExcecaoSigla exc = Tabela.Excecao;
                // Columns check the exception's three column tag slots, with the same
                // deduplication as the rows. Other categories check only the single TagFamilia,
                // and only when it is not in the project.
                if (_cat == CategoriaSigla.Coluna && exc != null && nomes != null)
                {
                    var cx = new List<string>();
                    foreach (string nome in new[] { exc.ColunaTagFamilia, exc.ColunaTagFamiliaSobe, exc.ColunaTagFamiliaDesce })
                    {
                        string fam = (nome ?? "").Trim();
                        if (fam.Length == 0 || nomes.Contains(fam) || cx.Contains(fam, StringComparer.OrdinalIgnoreCase)) continue;
                        cx.Add(fam);
                        string onde = _CopiaGuardadaDe(fam);
                        if (onde != null) { msgs.Add(TextoSeraImportada(fam, onde)); exImp++; }
                        else
                        {
                            msgs.Add("“" + fam + "” não está neste projeto" + _SemCopiaSalva(fam)
                                 + ": nessas colunas o detalhamento segue sem ela, pelo caminho de sempre "
                                 + "(a família geral), e anota no diário.");
                            // Amber is applied only when some rule is active, so the red "no
                            // active rule" color is not replaced in that case.
                            if (temAtiva) cor = BR_AMBAR;
                        }
                    }
                }
                else if (exc != null && !string.IsNullOrWhiteSpace(exc.TagFamilia) && nomes != null && !nomes.Contains(exc.TagFamilia.Trim()))
                {
                    string onde = _CopiaGuardadaDe(exc.TagFamilia.Trim());
                    if (onde != null) { msgs.Add(TextoSeraImportada(exc.TagFamilia.Trim(), onde)); exImp++; }
                    else
                    {
                        msgs.Add("“" + exc.TagFamilia.Trim() + "” não está neste projeto" + _SemCopiaSalva(exc.TagFamilia.Trim()) +
                                 ": o detalhamento para e avisa (não troca de tag sozinho, D-008).");
                        // Same rule as for the column slots: with no active rule the red color
                        // stays.
                        if (temAtiva) cor = BR_AMBAR;
                    }
                }

                // Sistemas sem regra com família própria no mapeamento antigo: a condição em
                // branco usa essa família, não a geral.
                List<string> legs = _LegadasDiferentes();
                // Each listed system uses its own legacy family instead of the general one when
                // its condition is blank.
                if (legs.Count > 0)
                {
                    msgs.Add("(geral*): " + legs.Count + " sistema(s) têm família própria no mapeamento antigo " +
                             "(o arquivo de preferências ainda o tem; a tela não o mostra desde 23/09) " +
                             "e neles a condição em branco usa essa família, não a " +
                             "geral: " + _ListaLegadas(legs) + ".");
                    // Amber only upgrades the neutral color and never replaces red.
                    if (cor == BR_SUAVE) cor = BR_AMBAR;
                }
                // Se só há avisos de famílias que serão importadas: cor de destaque.
                if (exImp > 0 && msgs.Count == exImp) cor = BR_ACC;
                _avisoExcecao.Text = string.Join("\n", msgs);
                _avisoExcecao.Foreground = cor;
                _avisoExcecao.Visibility = msgs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Shows at most three entries. For example, five entries give "a; b; c (e mais 2)".
        /// </summary>
        private static string _ListaLegadas(List<string> leg)
        {
            string txt = string.Join("; ", leg.Take(3).ToArray());
            if (leg.Count > 3) txt += " (e mais " + (leg.Count - 3) + ")";
            return txt;
        }

        /// <summary>
        /// Finds the first other active row with the same trimmed sigla, ignoring case, and returns
        /// its label, or the sigla itself when the label is blank. If no other row matches, the
        /// row's own sigla is returned.
        /// </summary>
        private string _OutraComMesmaSigla(int idx)
        {
            List<RegraSigla> regras = Tabela.Regras;
            string sigla = (regras[idx].Sigla ?? "").Trim();
            for (int i = 0; i < regras.Count; i++)
            {
                RegraSigla outra = regras[i];
                if (i == idx || outra == null || !outra.Ativa || !outra.TemSigla) continue;
                if (!string.Equals(outra.Sigla.Trim(), sigla, StringComparison.OrdinalIgnoreCase)) continue;
                return string.IsNullOrWhiteSpace(outra.Rotulo) ? sigla : outra.Rotulo.Trim();
            }
            return sigla;
        }

        /// <summary>
        /// The "selo" tag marks this border so _AtualizarAvisos can tell badges apart and restore
        /// their group border. A row without a sigla shows a dash in the muted empty color.
        /// </summary>
        private Border _Selo(RegraSigla r)
        {
            bool temSigla = r.TemSigla;
            return new Border
            {
                Background = BR_GRUPO,
                BorderBrush = BR_GRUPO,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(7, 2, 7, 3),
                MinWidth = 44,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "selo",
                ToolTip = temSigla ? "Sigla que vai na tag" : "Sem sigla: esta linha só escolhe a tag",
                Child = new TextBlock
                {
                    Text = temSigla ? r.Sigla.Trim() : "—",
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = temSigla ? BR_ACC : BR_SELO_VAZIO,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
        }

        /// <summary>
        /// Toggling the box edits the rule in place and dims the card to 0.55 opacity when the row
        /// is inactive. It then refreshes the warnings and the inherited notes without a full
        /// re-render, because repeated siglas, shadowing and the exception text all depend on
        /// Ativa.
        /// </summary>
        private CheckBox _Ativa(RegraSigla r, Border card)
        {
            var caixa = new CheckBox
            {
                IsChecked = r.Ativa,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Cursor = Cursors.Hand,
                ToolTip = "Linha ativa (desmarcada: não vale; o que ela pegaria cai na próxima ou na exceção)"
            };
            caixa.Checked += (s, e) =>
            {
                r.Ativa = true;
                card.Opacity = 1;
                _AtualizarAvisos();
                _AtualizarHerdados();
            };
            caixa.Unchecked += (s, e) =>
            {
                r.Ativa = false;
                card.Opacity = 0.55;
                _AtualizarAvisos();
                _AtualizarHerdados();
            };
            return caixa;
        }

        /// <summary>
        /// idx is captured when the buttons are built. _Render runs after every move or removal, so
        /// the buttons are rebuilt with current indexes.
        /// </summary>
        private StackPanel _Acoes(int idx, bool comRecolher, double lado = 28)
        {
            var painel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            painel.Children.Add(_BotaoIcone(SETA_CIMA, "Subir  (é avaliada antes)", "subir", () =>
            {
                // _Trocar reports whether a swap happened. Re-rendering only on true skips
                // needless rebuilds, for example when moving the first row up.
                if (_Trocar(idx, idx - 1)) _Render();
            }, false, lado));
            painel.Children.Add(_BotaoIcone(SETA_BAIXO, "Descer", "descer", () =>
            {
                if (_Trocar(idx, idx + 1)) _Render();
            }, false, lado));
            painel.Children.Add(_BotaoIcone(CRUZ, "Remover a linha", "remover", () =>
            {
                _Remover(idx);
                _Render();
            }, true, lado));
            if (comRecolher)
            {
                painel.Children.Add(_BotaoIcone(CHEVRON_BAIXO, "Recolher", "recolher", () =>
                {
                    // -1 leaves no row expanded on the next render.
                    _expandida = -1;
                    _Render();
                }, false, lado));
            }
            return painel;
        }

        /// <summary>
        /// Builds the clickable summary of a row's condition tree. Its text, hover colors and the
        /// builder dialog all act on r.Raiz.
        /// </summary>
        private Border _LinhaCondicao(RegraSigla r)
        {
            var linha = new Border
            {
                Background = BR_FUNDO,
                BorderBrush = BR_BORDA,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 9, 11, 9),
                Margin = new Thickness(0, 11, 0, 0),
                Cursor = Cursors.Hand,
                Tag = "condicao",
                ToolTip = "Abrir o construtor de condições (o mesmo das Conexões)"
            };
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha.Child = grade;

            Path ico = _Icone(FILTRO, BR_SUAVE, 1.6, new Thickness(0, 0, 10, 0));
            grade.Children.Add(ico);

            // The count picks the text: 0 gives "Sem condição" and the "Montar" action, 1 gives
            // the singular, and anything larger gives "N condições" with "Ver".
            int qtd = TagConexaoPage._ContarCondicoes(r.Raiz);
            var resumo = new TextBlock
            {
                Text = qtd == 0 ? "Sem condição" : qtd == 1 ? "1 condição" : qtd + " condições",
                FontSize = 12.5,
                Foreground = qtd == 0 ? BR_SUAVE : BR_TEXTO,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(resumo, 1);
            grade.Children.Add(resumo);

            var abrir = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            abrir.Children.Add(new TextBlock
            {
                Text = qtd == 0 ? "Montar" : "Ver",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = BR_ACC,
                VerticalAlignment = VerticalAlignment.Center
            });
            abrir.Children.Add(_Icone(CHEVRON, BR_ACC, 1.8, new Thickness(7, 0, 1, 0)));
            Grid.SetColumn(abrir, 2);
            grade.Children.Add(abrir);

            // The hover handlers swap border, background and icon stroke, and the leave handler
            // restores the exact starting brushes.
            linha.MouseEnter += (s, e) =>
            {
                linha.BorderBrush = BR_ACC;
                linha.Background = BR_GRUPO;
                ico.Stroke = BR_ACC;
            };
            linha.MouseLeave += (s, e) =>
            {
                linha.BorderBrush = BR_BORDA;
                linha.Background = BR_FUNDO;
                ico.Stroke = BR_SUAVE;
            };
            linha.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the event handled keeps the click from also being handled by the
                // elements that contain this row.
                e.Handled = true;
                No nova;
                // The tree is replaced, and the panel re-rendered, only when the builder returns
                // true with a new tree.
                if (_AbrirConstrutor(r.Raiz, r.Rotulo, out nova))
                {
                    r.Raiz = nova;
                    _Render();
                }
            };
            return linha;
        }

        /// <summary>
        /// The note text depends on the exception's sigla and column tag fields. The delegate runs
        /// once to fill the note and is then kept in _herdados for later refreshes.
        /// </summary>
        private TextBlock _NotaExcecaoColuna(ExcecaoSigla exc)
        {
            var nota = new TextBlock
            {
                FontSize = 11.5,
                Foreground = BR_SUAVE,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
                Tag = "nota-excecao"
            };
            Action atualizar = () =>
            {
                string sigla = exc.SiglaEfetiva;
                bool temPassa = !string.IsNullOrWhiteSpace(exc.ColunaTagFamilia);
                bool sentidoEmBranco = string.IsNullOrWhiteSpace(exc.ColunaTagFamiliaSobe)
                                    || string.IsNullOrWhiteSpace(exc.ColunaTagFamiliaDesce);
                // The suffix is used only when the exception has a tag. With a main family and
                // either direction blank, it says blank directions use the main one. With no main
                // family, it says blank directions use the general family.
                string sufixo = temPassa
                    ? (sentidoEmBranco ? " (Sobe/Desce em branco = a do Passa)." : ".")
                    : " (sentido em branco = a família geral).";
                nota.Text = "Coluna que não casa com nenhuma regra ativa sai " + sigla + "01, " + sigla + "02... "
                    + (exc.ColunaTemTag
                        ? "com a tag escolhida abaixo" + sufixo
                        : "com a família geral (as linhas abaixo em branco); escolha uma tag abaixo para usar outra.")
                    + _NotaSiglaDoItemExcecao();
            };
            atualizar();
            _herdados.Add(atualizar);
            return nota;
        }

        /// <summary>
        /// Returns an empty string when there is no mapping provider, when the provider returns
        /// null or throws, when the computation throws, or when no system without a rule has its
        /// own legacy sigla.
        /// </summary>
        private string _NotaSiglaDoItemExcecao()
        {
            EstadoMapeamentoColuna estado = null;
            try
            {
                if (MapeamentoColuna != null) estado = MapeamentoColuna();
            }
            catch { }
            if (estado == null) return "";

            int total;
            List<KeyValuePair<string, string>> proprias;
            try { proprias = MapeamentoColunaLegado.SiglasDoItemNaExcecao(Tabela, estado, out total); }
            catch { return ""; }
            if (proprias == null || proprias.Count == 0) return "";

            // Up to four distinct siglas are listed, with "..." if there are more. For example, 6
            // of 9 systems using 5 distinct siglas give "Exceto 6 de 9 ... (s1, s2, s3, s4...)".
            List<string> distintas = proprias.Select(kv => kv.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> siglas = distintas.Take(4).ToList();
            return " Exceto " + proprias.Count + " de " + total +
                   " sistema(s) sem regra que têm sigla própria no mapeamento antigo (" +
                   string.Join(", ", siglas) + (distintas.Count > siglas.Count ? "..." : "") +
                   "): eles continuam com ela (o “C” automático da tela antiga não conta).";
        }
    }
}
