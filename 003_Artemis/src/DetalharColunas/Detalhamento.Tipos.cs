/*
 * Declares plain value-type holders with public fields and no methods, for a solid count, UV
 * bounds and the layout of tag rows and columns.
 */
namespace DetalharColunas
{
    public partial class Detalhamento
    {
        // Estados que ContarSolidos/AcumularCaixaUv/AcumularSolidosVisiveisUv/AcumularCaixaVisivelUv/
        // AcumularGeometriaVisivelUv/DistribuirEmDuasColunas recebem por ref (contagem de solidos,
        // extensao UV e a geometria das colunas de tags).
        private struct ContagemSolidos
        {
            public int n;
        }

        private struct ExtensaoUv
        {
            public double uMin;
            public double uMax;
            public double vMin;
            public double vMax;
            /// <summary>
            /// Only this extent carries a found flag beside its bounds; as struct fields, all start
            /// at zero or false until set.
            /// </summary>
            public bool achou;
        }

        private struct ExtensaoUvVisivel
        {
            public double uMin;
            public double uMax;
            public double vMin;
            public double vMax;
        }

        /// <summary>
        /// Two x positions per side, first and second column, with upper and lower base y.
        /// </summary>
        private struct ParametrosColunas
        {
            public double xCol1Esq;
            public double xCol2Esq;
            public double xCol1Dir;
            public double xCol2Dir;
            public double yBaseSup;
            public double yBaseInf;
            /// <summary>
            /// One vertical step serves all four column positions.
            /// </summary>
            public double passoY;
        }

        // Geometria das duas linhas de DistribuirEmDuasLinhas.
        private struct ParametrosLinhas
        {
            public double xBaseEsq;
            public double xBaseDir;
            /// <summary>
            /// One horizontal step serves both rows.
            /// </summary>
            public double passoX;
            public double yLin1Sup;
            public double yLin1Inf;
            public double yLin2Sup;
            public double yLin2Inf;
        }
    }
}
