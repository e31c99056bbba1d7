/*
 * Option set with defaults: FolgaMin starts at 1000, and Progresso and Aviso start as no-op
 * delegates, so they can be called without null checks.
 */
using System;
using ACadSharp;

namespace Artemis.DwgUnico
{
    public sealed class OpcoesJuncao
    {
        public double FolgaMin = 1000.0;
        public PoliticaXref Xref;
        public ACadVersion? Versao;
        public string PastaOrigemImagens;             // pasta para resolver imagens raster referenciadas
        public Action<int, int, string> Progresso = (i, n, t) => { };
        public Action<string> Aviso = s => { };
        public bool TesteSemDeslocamento;             // teste
        public bool TesteSemConferirGeometria;        // teste
    }
}
