/*
 * Holds the static look and keyword data for the connection-tag tab, a rule-row grid that fits its
 * first column to the space it gets, and the section restore. The brush palette, the discipline
 * keyword tables and the preview caches are static, so every instance of the page shares them.
 * Restoring the section resets the rules, the remainder, the tag density, the tag family and the
 * factory exceptions in memory. It then renders the rules again, and nothing is written until the
 * user saves.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.TagConexao;

/// <summary>Aba <b>Tag de Conexões</b>.</summary>
public partial class TagConexaoPage : ITagPage, IPaginaReaproveitavel, IParteRestauravel
{
    #region ---------- paleta (brochas SOLID) ----------

    private static readonly Brush BR_TEXTO = _Br("#242B3A");
    private static readonly Brush BR_SUAVE = _Br("#6B748C");
    private static readonly Brush BR_ACC = _Br("#1464BE");
    private static readonly Brush BR_BORDA = _Br("#DEE3EF");
    private static readonly Brush BR_NAVY = _Br("#0D1B3E");
    private static readonly Brush BR_CIANO = _Br("#00D9FF");
    private static readonly Brush BR_CARD = _Br("#FFFFFF");
    private static readonly Brush BR_FUNDO = _Br("#F7F9FC");
    private static readonly Brush BR_GRUPO = _Br("#EEF3FB");
    private static readonly Brush BR_VERM = _Br("#C0392B");
    private static readonly FontFamily FONTE_COMBO = new("Segoe UI Variable Text, Segoe UI, Arial");

    #endregion

    #region ---------- classificação por disciplina ----------

    private static readonly string[] DISCIPLINAS = { "Ventilacao", "Pluvial", "Esgoto", "Agua Quente", "Agua Fria" };

    /// <summary>
    /// The table is an ordered array of tuples rather than a dictionary, so its entries keep this
    /// order when scanned. Broad keys such as "agua" sit in the last entry.
    /// </summary>
    private static readonly (string Disc, string[] Keys)[] _classificadorItem =
    {
        ("Agua Quente", new[] { "quente", "recirc", "aq" }),
        ("Gordura", new[] { "gordura" }),
        ("Espuma", new[] { "espuma" }),
        ("Esgoto", new[] { "esgoto", "sanit" }),
        ("Pluvial", new[] { "pluvial", "agp", "chuva" }),
        ("Ventilacao", new[] { "ventila", "ventilac" }),
        ("Incendio", new[] { "incend", "hidrante", "sprinkler" }),
        ("Irrigacao", new[] { "irriga" }),
        ("Gas", new[] { "gas", "glp" }),
        ("Generica", new[] { "bypass", "by-pass", "by pass", "misto", "geral", "generic" }),
        ("Agua Fria", new[] { "fria", "agua", "af" }),
    };

    private static readonly Dictionary<string, string[]> _keywordsNoTipo = new()
    {
        { "Agua Fria", new[] { "agua fria", "fria", "af" } },
        { "Agua Quente", new[] { "agua quente", "quente", "aq" } },
        { "Esgoto", new[] { "esgoto", "sanit", "eg" } },
        { "Pluvial", new[] { "pluvial", "pl", "agp", "chuva" } },
        { "Ventilacao", new[] { "ventila", "cv", "vent" } },
        { "Gordura", new[] { "gordura", "ge" } },
        { "Espuma", new[] { "espuma" } },
        { "Incendio", new[] { "incend", "hidrante", "sprinkler", "ic" } },
        { "Irrigacao", new[] { "irriga", "ir" } },
        { "Gas", new[] { "gas", "glp" } },
        { "Generica", new[] { "generic", "geral", "misto" } },
    };

    /// <summary>
    /// The " af " key is padded with spaces, so a plain substring test on it would not match "af"
    /// inside a longer word.
    /// </summary>
    private static readonly (string Prefixo, string[] Keys)[] _sugestaoNomenclatura =
    {
        ("AQ", new[] { "quente", "recirc" }),
        ("AF", new[] { "fria", "agua fria", " af " }),
        ("E", new[] { "esgoto", "sanit" }),
        ("P", new[] { "pluvial", "agp", "chuva" }),
        ("V", new[] { "ventila", "ventilac" }),
        ("I", new[] { "incend", "hidrante", "sprinkler" }),
        ("R", new[] { "irriga" }),
        ("GO", new[] { "gordura" }),
        ("ES", new[] { "espuma" }),
        ("GS", new[] { "gas", "glp" }),
    };

    #endregion

    #region ---------- prévias ----------

    /// <summary>
    /// Keys are compared ordinally, so keys that differ only in case are cached as separate
    /// previews.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> _previasTagCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Sixteen percentage steps from 0 to 100, with uneven gaps between them.
    /// </summary>
    private static readonly int[] DEGRAUS_PREVIA = { 0, 10, 20, 25, 30, 35, 40, 45, 50, 55, 60, 70, 75, 85, 90, 100 };
    private static readonly Dictionary<int, BitmapImage> _cachePrevia = new();

    #endregion

    internal static readonly bool RESTAURAR_NA_PAGINA = false;

    private sealed class CampoOpcao
    {
        public string Rotulo;
        public ListaMateriaisCore.CondicoesAvancadas.CampoRegra Campo;
        public string Parametro;
        public string Dica;
    }

    // Linha de regra que ajusta a largura da primeira coluna ao espaço disponível.
    private sealed class LinhaRegra : Grid
    {
        /// <summary>
        /// Invoked only when the measure pass actually changes the first column's width.
        /// </summary>
        internal Action AoMudarColuna;
        internal double LarguraNatural = 156;

        /// <summary>
        /// The first column gets its natural width, capped at the available width minus the row
        /// reserve and floored to whole pixels, but never less than the minimum field width. With
        /// an unbounded width, for example, the cap is skipped and the column stays at 156.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            if (ColumnDefinitions.Count > 0)
            {
                double largura = LarguraNatural;
                if (!double.IsInfinity(constraint.Width))
                    largura = Math.Min(largura, Math.Floor(constraint.Width - TagConexaoPage.RESERVA_LINHA));
                largura = Math.Max(TagConexaoPage.LARGURA_CAMPO_MIN, largura);
                var coluna = ColumnDefinitions[0];
                // Only absolute-width columns are adjusted. The 0.5 tolerance stops sub-pixel
                // differences from resetting the width and firing the callback on every measure
                // pass.
                if (coluna.Width.IsAbsolute && Math.Abs(coluna.Width.Value - largura) > 0.5)
                {
                    coluna.Width = new GridLength(largura);
                    AoMudarColuna?.Invoke();
                }
            }
            // The base measure runs after the width is set, so the children are measured against
            // the new column.
            return base.MeasureOverride(constraint);
        }
    }

    #region ---------- estado por aba ----------

    public List<string> LinhasRegrasParaSalvar()
    {
        // Rule lines come first and the remainder lines are appended after them, all in one list.
        var lista = RegrasEnumeracao.LinhasParaSalvar(_regras);
        lista.AddRange(RegrasEnumeracao.LinhasResto(_resto));
        return lista;
    }

    #endregion

    #region ---------- Restaurar tudo por seção (IParteRestauravel) ----------

    public string NomeParteRestaurar => "Tag de Conexões";
    /// <summary>
    /// Restoring is offered only once the rule set exists.
    /// </summary>
    public bool PodeRestaurarParte => _regras != null;
    public string TextoRestaurarParte => TextoRestaurarSecao();

    public void RestaurarParte()
    {
        RestaurarSecaoNaMemoria();
    }

    /// <summary>
    /// The 50 in this text matches the density that the in-memory restore applies.
    /// </summary>
    internal static string TextoRestaurarSecao() =>
        "Regras de enumeração de fábrica (Hidráulica → H, Esgoto → E), a exceção Gerais → G, " +
        "a densidade das tags (" + 50 + "%) e a família da tag (" +
        TagConexaoPadrao.NomeFamiliaPadrao(CategoriaTagRaltaTix.Tubulacao) + "), e a exceção Luva " +
        "(lançar só no joelho). A troca só é gravada quando você salvar.";

    internal void RestaurarSecaoNaMemoria()
    {
        // Rules and remainder are replaced with their defaults first, then the density, family and
        // exceptions are reset. The restore counter goes up before the rules are rendered, so the
        // redraw shows every reset value.
        _regras = RegrasEnumeracao.Padrao();
        _resto = RestoEnumeracao.Padrao();
        _AplicarPoluicao(50);
        _RestaurarFamiliaPadrao();
        _RestaurarExcecoesFabrica();
        _restauracoesSecao++;
        _RenderRegras();
    }

    #endregion
}
