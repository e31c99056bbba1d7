/*
 * Declares the private value types and the obstacle-category enum nested in the partial
 * Detalhamento external command; the file holds only data shapes and no logic.
 */
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// As a struct, each CaixaTexto is copied on assignment, so changing a copy taken from a
        /// list or array leaves the stored element unchanged.
        /// </summary>
        private struct CaixaTexto { public bool Ok; public double OffU; public double OffV; public double MeiaU; public double MeiaV; public bool MeiaExata; }

        private struct CorteQuartil
        {
            public string rotulo;
            /// <summary>
            /// Copying a CorteQuartil copies only this reference, so every copy shares one list.
            /// </summary>
            public List<double> distintos;
            public double q;
            public int antes;
            public int depois;
            public string fmt;
            public string unid;
        }

        private struct LinhaDaNota
        {
            public int peso;
            public string tipo;
            public long id;
            public bool doLeader;
        }

        private struct PontoDensidade
        {
            public double u;
            public double v;
            public double w;
            public long id;
        }

        /// <summary>
        /// Each member's integer value is fixed explicitly, so reordering or inserting members does
        /// not change existing values.
        /// </summary>
        private enum TipoObstaculo
        {
            ElementoFisico = 0,
            HeadTag = 1,
            LinhaChamada = 2,
            TextoAnotacao = 3,
            Acessorio = 4,
            PecaHidro = 5,
            OutroFisico = 6,
            MarcadorDetalheCabeca = 7,
            MarcadorDetalheLinha = 8,
            ConectorPecaHidro = 9,
        }
    }
}
