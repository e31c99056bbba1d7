using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    /// <summary>
    /// Renderizador do texto de dica dos tutoriais.
    /// Suporta marcacao inline leve (limitada as tags do editor):
    ///   &lt;b&gt;/&lt;strong&gt; negrito, &lt;i&gt;/&lt;em&gt; italico,
    ///   &lt;br&gt; quebra de linha. Qualquer outra tag e descartada.
    /// </summary>
    public static class ViewerTexto
    {
        /// <summary>
        /// Matches an optional slash and a letters-only name, ignoring attributes, so "&lt;br/&gt;"
        /// and "&lt;b class=x&gt;" count as tags but "a &lt; 3" does not.
        /// </summary>
        private static readonly Regex _marca = new Regex("<(/?)([a-zA-Z]+)[^>]*>", RegexOptions.CultureInvariant);

        /// <summary>
        /// Renderiza um texto usando a mesma marcacao inline do editor da aba Editor.
        /// </summary>
        public static void Preencher(TextBlock tb, string marcado)
        {
            // With a null TextBlock there is nothing to fill, so the call does nothing.
            if (tb == null) return;

            tb.Inlines.Clear();

            if (string.IsNullOrEmpty(marcado))
            {
                return;
            }

            try
            {
                int atual = 0;
                int negritoDepth = 0;
                int italicoDepth = 0;

                foreach (Match m in _marca.Matches(marcado))
                {
                    // Texto antes desta tag
                    if (m.Index > atual)
                    {
                        // Entities are decoded only after splitting on tags, so "&lt;b&gt;" shows
                        // as literal text instead of turning on bold.
                        _Run(tb, marcado.Substring(atual, m.Index - atual), negritoDepth > 0, italicoDepth > 0);
                    }

                    bool fechamento = m.Groups[1].Value == "/";
                    string nome = m.Groups[2].Value.ToLowerInvariant();

                    if (nome == "b" || nome == "strong")
                    {
                        // The clamp stops a stray closing tag from driving the depth negative.
                        // Nesting works by counting: "<b><b>x</b>y</b>" still renders y in bold.
                        negritoDepth = Math.Max(0, negritoDepth + (fechamento ? -1 : 1));
                    }
                    else if (nome == "i" || nome == "em")
                    {
                        italicoDepth = Math.Max(0, italicoDepth + (fechamento ? -1 : 1));
                    }
                    else if (nome == "br" && !fechamento)
                    {
                        // A closing "</br>" adds nothing. "<br/>" counts as an opening tag because
                        // its slash comes after the name.
                        tb.Inlines.Add(new LineBreak());
                    }

                    // Moving the cursor past every match, known or not, is what drops unrecognised
                    // tags from the output.
                    atual = m.Index + m.Length;
                }

                // Texto restante depois da ultima tag
                if (atual < marcado.Length)
                {
                    _Run(tb, marcado.Substring(atual), negritoDepth > 0, italicoDepth > 0);
                }
            }
            catch
            {
                // Fallback seguro: texto puro sem marcacao
                tb.Inlines.Clear();
                // If anything above throws, the partial inlines are cleared and the plain text is
                // shown instead.
                tb.Text = SemMarcas(marcado);
            }
        }

        /// <summary>
        /// Versao sem marcacao (texto puro) para cortar texto imposto por limite.
        /// </summary>
        public static string SemMarcas(string marcado)
        {
            if (string.IsNullOrEmpty(marcado))
            {
                return "";
            }

            try
            {
                // Tags are stripped before decoding; the reverse order would turn "&lt;b&gt;" into
                // a tag and remove it.
                return WebUtility.HtmlDecode(_marca.Replace(marcado, ""));
            }
            catch
            {
                return marcado;
            }
        }

        private static void _Run(TextBlock tb, string s, bool negrito, bool italico)
        {
            if (string.IsNullOrEmpty(s)) return;

            Run run = new Run(WebUtility.HtmlDecode(s));
            if (negrito) run.FontWeight = System.Windows.FontWeights.Bold;
            if (italico) run.FontStyle = System.Windows.FontStyles.Italic;

            tb.Inlines.Add(run);
        }
    }
}
