using System;
using System.Globalization;
using System.Linq;

/*
 * Elos entre folhas: uma folha (o filho) encosta num alvo. Cada ponta
 * marca um ponto da grade 3×3 (0..8: cantos, bordas e centro), com
 * espaço e reserva em mm.
 *
 * Aqui só há os dados e a serialização; nada grava no Revit.
 */
namespace CriarPranchasEngine
{
    /* Retângulo da prancha (mm, origem embaixo-esquerda) e o NOME da
     * prancha para o letreiro. PX/PY dão as coordenadas de um ponto da
     * grade 3×3. */
    public sealed class CaixaDeElo
    {
        public double X0, Y0, X1, Y1;   // mm, origem embaixo-esquerda
        public string Nome = "";

        public CaixaDeElo() { }
        public CaixaDeElo(double x0, double y0, double x1, double y1, string nome = "")
        { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; Nome = nome ?? ""; }

        public CaixaDeElo Copia() { return (CaixaDeElo)MemberwiseClone(); }

        /// <summary>
        /// Column is ponto % 3 and row is ponto / 3, with row 0 at the top. For example, ponto 5 on
        /// box 0,0–100,50 gives x 100 and y 25.
        /// </summary>
        public double PX(int ponto) { return X0 + (X1 - X0) * (ponto % 3) / 2.0; }
        public double PY(int ponto) { return Y1 - (Y1 - Y0) * (ponto / 3) / 2.0; }
    }

    public sealed class EloDeFolha
    {
        public const string T_LINHA = "l";
        public const string T_FOLHA = "p";

        public string Filho = "";       // número da folha de baixo
        public int PontoFilho;          // de onde SAI a ponte (0..8)
        /// <summary>
        /// Combined as "tipo:id", such as "p:A101"; it is never serialized itself.
        /// </summary>
        public string Alvo { get { return AlvoTipo + ":" + AlvoId; } }
        public string AlvoTipo = "";
        public string AlvoId = "";
        public int PontoAlvo;           // onde ENCOSTA no alvo (0..8)

        // Espaço de cada lado do encosto (mm).
        public double EspacoX; public double EspacoY;

        // Reserva de crescimento (mm).
        public double ReservaX; public double ReservaY;

        /// <summary>Eixos que o encosto pode usar: X e Y.</summary>
        public const string XY = "XY";
        /// <summary>Só o eixo X do encosto.</summary>
        public const string X = "X";
        /// <summary>Só o eixo Y do encosto.</summary>
        public const string Y = "Y";

        /// <summary>Os eixos que VALEM no encosto: XY (2D), só X ou só Y.</summary>
        public string Eixos = XY;

        /// <summary>O encosto vale no eixo X.</summary>
        public bool TemX { get { return Eixos != Y; } }
        /// <summary>O encosto vale no eixo Y.</summary>
        public bool TemY { get { return Eixos != X; } }

        public EloDeFolha Copia() { return (EloDeFolha)MemberwiseClone(); }

        private static string E(string s) { return Uri.EscapeDataString(s ?? ""); }
        private static string U(string s) { try { return Uri.UnescapeDataString(s ?? ""); } catch { return s ?? ""; } }
        /// <summary>
        /// The "R" format round-trips the exact double when written with the invariant culture.
        /// </summary>
        private static string D(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }
        private static double L(string s)
        { double d; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0; }

        /* Um elo vira UMA linha de campos separados por ","; a lista separa
         * os elos por "/". Os textos vão escapados para não colidir com os
         * separadores. */
        public string Serializar()
        {
            return string.Join(",", new string[] {
                E(Filho), PontoFilho.ToString(CultureInfo.InvariantCulture),
                Eixos,
                E(AlvoTipo), E(AlvoId), PontoAlvo.ToString(CultureInfo.InvariantCulture),
                D(EspacoX), D(EspacoY), D(ReservaX), D(ReservaY),
            });
        }

        public static EloDeFolha Ler(string t)
        {
            string[] c = (t ?? "").Split(',');
            if (c.Length < 10) return null;
            // Points are parsed with the current culture; unparsable text becomes 0, and the 0..8
            // range is not checked.
            int f; int.TryParse(c[1], out f);
            int p; int.TryParse(c[5], out p);
            return new EloDeFolha
            {
                Filho = U(c[0]), PontoFilho = f, Eixos = c[2],
                AlvoTipo = U(c[3]), AlvoId = U(c[4]), PontoAlvo = p,
                EspacoX = L(c[6]), EspacoY = L(c[7]), ReservaX = L(c[8]), ReservaY = L(c[9]),
            };
        }

        public static string SerializarLista(System.Collections.Generic.IEnumerable<EloDeFolha> l)
        {
            return string.Join("/", (l ?? Enumerable.Empty<EloDeFolha>()).Select(x => x.Serializar()));
        }

        public static System.Collections.Generic.List<EloDeFolha> LerLista(string s)
        {
            System.Collections.Generic.List<EloDeFolha> lista = new System.Collections.Generic.List<EloDeFolha>();
            foreach (string item in (s ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                EloDeFolha e = Ler(item);
                if (e != null) lista.Add(e);
            }
            return lista;
        }
    }
}
