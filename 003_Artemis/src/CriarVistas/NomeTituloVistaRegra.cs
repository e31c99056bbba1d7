using System;
using System.Collections.Generic;
using System.Text;

namespace CriarVistas
{
    /// <summary>NomeTituloVistaRegra: as contas da edição de nome e título de uma vista. Sem Revit: testável.</summary>
    public static class NomeTituloVistaRegra
    {
        /// <summary>Caracteres que o Revit não aceita no nome da vista.</summary>
        public const string CARACTERES_PROIBIDOS = "{}[]|;<>?`~:\\";

        /// <summary>Separador das pastas no texto do navegador.</summary>
        public const string SEPARADOR = " > ";

        /// <summary>Rótulo para uma pasta sem nome.</summary>
        public const string SEM_GRUPO = "???";

        /// <summary>Chave da marcação gerada no nome.</summary>
        public const string CHAVE_NOME0 = "cv_nome0";

        /// <summary>Chave da marcação gerada no título.</summary>
        public const string CHAVE_TIT0 = "cv_tit0";

        public const string TRANSACAO_NOME = "RaltaTix - Nome da vista";
        public const string TRANSACAO_TITULO = "RaltaTix - Titulo da vista";

        /// <summary>Etapa do aviso do nome.</summary>
        public const string ETAPA_NOME = "nome";

        /// <summary>Etapa do aviso do título.</summary>
        public const string ETAPA_TITULO = "titulo";

        /// <summary>Etapa do aviso do marcador.</summary>
        public const string ETAPA_MARCADOR = "marcador";

        /// <summary>Aviso de nome alterado à mão.</summary>
        public const string AVISO_RENOMEADA = "Nome alterado à mão. O RaltaTix reconhece esta vista pela marca dela, não pelo nome: prosseguir de novo na Criação não cria outra.";

        /// <summary>Traduz a falha do Revit numa frase de quem usa, a partir da etapa (nome, título, marcador) e de duas pistas: havia outro nome igual, e o título ia junto do nome.</summary>
        public static string MensagemFalha(string etapa, bool comNome, bool homonimo)
        {
            if (etapa == ETAPA_NOME)
                return homonimo ? "Há outra vista ou modelo de vista com este nome (ou só com maiúsculas diferentes)." : "O Revit não aceitou este nome.";
            if (etapa == ETAPA_TITULO)
                return comNome ? "O Revit não aceitou o título que acompanha o nome; nada foi gravado." : "O Revit não aceitou este título.";
            if (etapa == ETAPA_MARCADOR)
                return "Não foi possível gravar a marca do RaltaTix nesta vista; nada foi gravado.";
            return "O Revit desfez a alteração.";
        }

        /// <summary>null se o nome vale, frase do motivo se não vale.</summary>
        public static string ValidarNome(string nome)
        {
            // Whitespace-only names are rejected. The character check then covers the whole
            // string, including any spaces.
            if (nome == null || nome.Trim().Length == 0)
                return "O nome não pode ficar vazio.";
            foreach (char c in nome)
                if (CARACTERES_PROIBIDOS.IndexOf(c) >= 0)
                    return "O Revit não aceita \"" + c + "\" no nome da vista.";
            return null;
        }

        /// <summary>Pastas e nome unidos pelo separador; pasta sem nome vira o rótulo de sem grupo.</summary>
        public static string MontarBreadcrumb(IList<string> pastas, string nome)
        {
            StringBuilder sb = new StringBuilder();
            if (pastas != null)
                foreach (string p in pastas)
                    if (p != null)
                    {
                        // Null folders are skipped, and empty ones show as "???". For example,
                        // ["A", "", null] with "V" gives "A > ??? > V".
                        sb.Append(p.Length == 0 ? SEM_GRUPO : p);
                        sb.Append(SEPARADOR);
                    }

            sb.Append(nome ?? "");
            return sb.ToString();
        }

        /// <summary>O texto do navegador de uma vista: fora da organização, ou pastas, mãe e nome.</summary>
        public static string TextoNavegador(EstadoNomeTitulo e)
        {
            if (e == null) return "";
            // The outside-the-organization text is used only once the navigator has been read.
            if (e.NavegadorLido && e.ForaDoNavegador)
                return "Fora da organização \"" + e.Organizacao + "\"";

            List<string> p = new List<string>(e.Pastas ?? new List<string>());
            // The parent view, when present, is shown as the last level before the name.
            if (!string.IsNullOrEmpty(e.Mae)) p.Add(e.Mae);
            return MontarBreadcrumb(p, e.Nome);
        }

        /// <summary>Mudado à mão do que foi gerado? Comparação textual exata.</summary>
        public static bool EditadoAMao(string atual, string gerado)
        {
            // Without a generated value there is nothing to compare against, so the value never
            // counts as hand-edited.
            if (gerado == null) return false;
            // A null current value counts as "" in the comparison.
            return !string.Equals(atual ?? "", gerado, StringComparison.Ordinal);
        }

        /// <summary>O título com o nome velho do final trocado pelo novo. null se o título não termina com o nome.</summary>
        public static string TituloSegueNome(string titulo, string nomeVelho, string nomeNovo)
        {
            if (titulo == null || string.IsNullOrEmpty(nomeVelho) || nomeNovo == null)
                return null;
            // An unchanged name returns the title as it is, even when the title does not end with
            // that name.
            if (string.Equals(nomeVelho, nomeNovo, StringComparison.Ordinal))
                return titulo;
            string mae = " " + nomeVelho;
            // The title follows the name only when it ends with a space and then the old name,
            // with something before that space. For example, "Planta Térreo" with old "Térreo" and
            // new "1º Pav" becomes "Planta 1º Pav". A title that is just the name, or has no space
            // before it, returns null.
            if (titulo.Length > mae.Length && titulo.EndsWith(mae, StringComparison.Ordinal))
                return titulo.Substring(0, titulo.Length - nomeVelho.Length) + nomeNovo;
            return null;
        }

        /// <summary>Nome gerado guardado na marcação; null se não há.</summary>
        public static string NomeGerado(EstadoNomeTitulo e)
        {
            return e == null ? null : LerExtra(e.Extra, CHAVE_NOME0);
        }

        /// <summary>Título gerado guardado na marcação, acompanhando o nome atual; null se não há.</summary>
        public static string TituloGerado(EstadoNomeTitulo e)
        {
            if (e == null) return null;
            string gerado = LerExtra(e.Extra, CHAVE_TIT0);
            if (gerado == null) return null;
            // If no generated name is stored, the current name is treated as the generated one, so
            // the title is not moved.
            string nomeGerado = LerExtra(e.Extra, CHAVE_NOME0) ?? e.Nome;
            return TituloSegueNome(gerado, nomeGerado, e.Nome) ?? gerado;
        }

        /// <summary>Nome editado à mão?</summary>
        public static bool NomeEditado(EstadoNomeTitulo e)
        {
            return e != null && EditadoAMao(e.Nome, NomeGerado(e));
        }

        /// <summary>Título editado à mão?</summary>
        public static bool TituloEditado(EstadoNomeTitulo e)
        {
            return e != null && EditadoAMao(e.Titulo, TituloGerado(e));
        }

        /// <summary>Planeja a troca de nome, com o título que segue o nome e a marcação.</summary>
        public static PlanoNomeTitulo PlanejarNome(EstadoNomeTitulo e, string digitado)
        {
            // The transaction name is set before any early return, so error plans carry it too.
            PlanoNomeTitulo plano = new PlanoNomeTitulo { Transacao = TRANSACAO_NOME };
            if (e == null)
            {
                plano.Erro = "Nenhuma vista selecionada.";
                return plano;
            }

            // The view Id is recorded so Aplicado can reject the plan for any other view.
            plano.Id = e.Id;
            plano.ParamTitulo = e.ParamTitulo;
            // Names are trimmed before validation and comparison, so "  A " and "A" count as the
            // same name.
            string nome = (digitado ?? "").Trim();

            plano.Erro = ValidarNome(nome);
            if (plano.Erro != null) return plano;

            if (string.Equals(nome, e.Nome ?? "", StringComparison.Ordinal))
            {
                plano.NadaMudou = true;
                return plano;
            }
            plano.NomeNovo = nome;

            string extra = e.Extra ?? "";
            string nomeGerado = LerExtra(extra, CHAVE_NOME0) ?? e.Nome ?? "";
            // The generated name is kept only while the new name differs from it. Typing the
            // generated name back removes the cv_nome0 key.
            string extra2nd = ComExtra(extra, CHAVE_NOME0,
                string.Equals(nome, nomeGerado, StringComparison.Ordinal) ? null : nomeGerado);

            // The title follows the rename only when it still matches the generated one. A
            // hand-edited title is left alone.
            if (e.TituloEditavel && !TituloEditado(e))
            {
                string novo = TituloSegueNome(e.Titulo ?? "", e.Nome ?? "", nome);
                if (novo != null)
                {
                    if (!string.Equals(novo, e.Titulo ?? "", StringComparison.Ordinal))
                        plano.TituloNovo = novo;
                }
                // The title is being recomputed from the name here, so any stored cv_tit0 is
                // dropped.
                if (LerExtra(extra2nd, CHAVE_TIT0) != null)
                {
                    extra2nd = ComExtra(extra2nd, CHAVE_TIT0, null);
                }
            }

            // Marks that will equal what the view shows after the change are removed. This keeps
            // the record limited to real differences.
            extra2nd = Normalizar(extra2nd, nome, plano.TituloNovo ?? e.Titulo ?? "");
            // The record is written only on views that carry the mark, and only when it differs
            // from the current one in more than empty pairs.
            if (e.TemMarca && !ExtraIgual(extra2nd, extra))
                plano.ExtraNovo = extra2nd;

            return plano;
        }

        /// <summary>Planeja a troca de título e a marcação.</summary>
        public static PlanoNomeTitulo PlanejarTitulo(EstadoNomeTitulo e, string digitado)
        {
            PlanoNomeTitulo plano = new PlanoNomeTitulo { Transacao = TRANSACAO_TITULO };
            if (e == null)
            {
                plano.Erro = "Nenhuma vista selecionada.";
                return plano;
            }

            plano.Id = e.Id;
            plano.ParamTitulo = e.ParamTitulo;
            // Without the title parameter nothing can be written, so the plan stops here.
            if (!e.TemParamTitulo)
            {
                plano.Erro = "Esta vista não tem o parâmetro \"" + e.ParamTitulo + "\".";
                return plano;
            }
            if (e.TituloSomenteLeitura)
            {
                plano.Erro = "O título está somente leitura nesta vista.";
                return plano;
            }

            // Titles keep their spaces. Only an all-whitespace title becomes empty, which is
            // allowed here, unlike an empty name.
            string titulo = digitado ?? "";
            if (titulo.Trim().Length == 0)
                titulo = "";

            string atual = e.Titulo ?? "";
            if (string.Equals(titulo, atual, StringComparison.Ordinal))
            {
                plano.NadaMudou = true;
                return plano;
            }
            plano.TituloNovo = titulo;

            string extra = e.Extra ?? "";
            string gerado = TituloGerado(e);
            string guardado = LerExtra(extra, CHAVE_TIT0);
            string extra2nd;
            if (gerado == null)
            {
                // sem marcação de título: guarda o atual, referido ao nome gerado.
                string nomeGerado = LerExtra(extra, CHAVE_NOME0) ?? e.Nome ?? "";
                // The current title is stored in terms of the generated name, not the current one.
                // TituloGerado can then move it onto whatever name the view has later.
                guardado = TituloSegueNome(atual, e.Nome ?? "", nomeGerado) ?? atual;
                gerado = atual;
            }
            extra2nd = ComExtra(extra, CHAVE_TIT0,
                string.Equals(titulo, gerado, StringComparison.Ordinal) ? null : guardado);
            extra2nd = Normalizar(extra2nd, e.Nome ?? "", titulo);
            if (e.TemMarca && !ExtraIgual(extra2nd, extra))
                plano.ExtraNovo = extra2nd;

            return plano;
        }

        /// <summary>Tira do extra a marcação gerada que já é igual ao que está na vista.</summary>
        static string Normalizar(string extra, string nome, string titulo)
        {
            string gerado = LerExtra(extra, CHAVE_NOME0);
            if (gerado != null && string.Equals(gerado, nome ?? "", StringComparison.Ordinal))
            {
                extra = ComExtra(extra, CHAVE_NOME0, null);
                gerado = null;
            }

            string gt = LerExtra(extra, CHAVE_TIT0);
            if (gt != null)
            {
                // The stored title is moved from the generated name onto the current name before
                // comparing. This matches how TituloGerado reads it.
                string segue = TituloSegueNome(gt, gerado ?? nome ?? "", nome ?? "") ?? gt;
                if (string.Equals(titulo ?? "", segue, StringComparison.Ordinal))
                    extra = ComExtra(extra, CHAVE_TIT0, null);
            }
            return extra;
        }

        /// <summary>Extras iguais, ignorando pares vazios?</summary>
        public static bool ExtraIgual(string a, string b)
        {
            // Passing a null key to ComExtra rewrites every non-empty pair unchanged with a
            // trailing ";". Both sides then compare in the same form, so "a=1" equals "a=1;;".
            return string.Equals(ComExtra(a, null, null), ComExtra(b, null, null), StringComparison.Ordinal);
        }

        /// <summary>Planeja a volta ao nome gerado. Null se não há nome gerado.</summary>
        public static PlanoNomeTitulo PlanejarVoltarNome(EstadoNomeTitulo e)
        {
            string gerado = NomeGerado(e);
            // Going back to the generated name goes through the normal planning, so validation and
            // title following still apply.
            return gerado == null ? null : PlanejarNome(e, gerado);
        }

        /// <summary>Planeja a volta ao título gerado. Null se não há título gerado.</summary>
        public static PlanoNomeTitulo PlanejarVoltarTitulo(EstadoNomeTitulo e)
        {
            string gerado = TituloGerado(e);
            // Going back to the generated title goes through the same checks as a typed title,
            // including the read-only check.
            return gerado == null ? null : PlanejarTitulo(e, gerado);
        }

        /// <summary>Cópia do estado com o plano aplicado; sem mudança se o plano tem erro, nada mudou ou é de outra vista.</summary>
        public static EstadoNomeTitulo Aplicado(EstadoNomeTitulo e, PlanoNomeTitulo p)
        {
            if (e == null) return null;
            EstadoNomeTitulo novo = e.Copia();
            // A plan with an error, with no change, or built for another view yields an unchanged
            // copy. The state passed in is never altered.
            if (p == null || p.Erro != null || p.NadaMudou || p.Id != e.Id) return novo;

            if (p.NomeNovo != null) novo.Nome = p.NomeNovo;
            if (p.TituloNovo != null) novo.Titulo = p.TituloNovo;
            if (p.ExtraNovo != null) novo.Extra = p.ExtraNovo;
            return novo;
        }

        // --- Extra: pares chave=valor separados por ";", valores escapados.

        /// <summary>Lê o valor de uma chave; null se não há.</summary>
        public static string LerExtra(string extra, string chave)
        {
            if (string.IsNullOrEmpty(extra) || string.IsNullOrEmpty(chave)) return null;
            foreach (string par in extra.Split(';'))
            {
                int i = par.IndexOf('=');
                // Pieces with no "=" or an empty key are skipped.
                if (i <= 0) continue;
                if (!string.Equals(par.Substring(0, i), chave, StringComparison.Ordinal)) continue;
                // If unescaping throws, the raw text after "=" is returned.
                try { return Uri.UnescapeDataString(par.Substring(i + 1)); }
                catch { return par.Substring(i + 1); }
            }
            return null;
        }

        /// <summary>Grava o valor da chave, ou a remove se o valor é null. Outras chaves ficam.</summary>
        public static string ComExtra(string extra, string chave, string valor)
        {
            StringBuilder sb = new StringBuilder();
            bool gravado = false;
            if (!string.IsNullOrEmpty(extra))
            {
                foreach (string par in extra.Split(';'))
                {
                    if (par.Length == 0) continue;
                    int i = par.IndexOf('=');
                    bool igual = i > 0 && string.Equals(par.Substring(0, i), chave, StringComparison.Ordinal);
                    if (!igual) { sb.Append(par).Append(';'); continue; }
                    // When a key appears more than once, only its first position is rewritten and
                    // the other copies are dropped. A null value drops all of them.
                    if (valor != null && !gravado)
                    {
                        // EscapeDataString encodes ";" and "=", so a value cannot split a pair or
                        // start a new key.
                        sb.Append(chave).Append('=').Append(Uri.EscapeDataString(valor)).Append(';');
                        gravado = true;
                    }
                }
            }
            // A key that is not yet present is appended at the end. A null or empty key is never
            // added.
            if (valor != null && !gravado && !string.IsNullOrEmpty(chave))
                sb.Append(chave).Append('=').Append(Uri.EscapeDataString(valor)).Append(';');
            return sb.ToString();
        }
    }
}
