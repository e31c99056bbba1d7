/*
 * Plain data types for comparing a view with the Preferences: a snapshot pairing each value read
 * from the view (model, scale, view range) with its preferred counterpart, one row per divergence,
 * and a result that tallies compared, missing-data, divergent and dismissed views. The only logic
 * is ToString, TemDivergencia and Resumo.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis;
using Artemis.Core;

using AC = Artemis.Core;

namespace CriarVistas
{
    /// <summary>Retrato de uma vista para comparacao com as Preferencias.</summary>
    public sealed class EstadoVistaComparavel
    {
        public long Id;
        public string NomeVista;
        public string Papel;
        public string Disciplina;
        public string SemDado;

        // Modelo
        public string ModeloNaVista;
        public string ModeloNasPref;

        // Escala
        public int EscalaNaVista;
        public int EscalaNasPref;
        public string MotivoSemEscala;
        public string NotaEscala;

        // Faixa do plano (ViewRange).
        public bool CompararFaixa;
        public string MotivoSemFaixa;
        public double PrefTopo, PrefBase, PrefCorte;
        public string PrefTopoRef, PrefBaseRef;

        /// <summary>
        /// These start as NaN rather than 0, so a value that was never read cannot be mistaken for
        /// a real elevation of zero; the Pref fields carry no such default.
        /// </summary>
        public double TopoNaVista = double.NaN;
        public double CorteNaVista = double.NaN;
        public double BaseNaVista = double.NaN;

        // Alternativas para a UI, como cotas (nao Levels do Revit).
        public double[] NiveisAcima = new double[0];
        /// <summary>
        /// Nullable, so null can stand for no choice, unlike the array above, which starts empty.
        /// </summary>
        public double? NivelAbaixo;
        public double? NivelTopoEscolhido;
    }

    /// <summary>Uma divergencia entre a vista e as Preferencias.</summary>
    public sealed class DivergenciaVista
    {
        public long Id;
        public string Vista;
        public string Item;
        public string NaVista;
        public string NasPreferencias;
        /// <summary>
        /// Joins the four texts with " | ", e.g. "V1 | Escala | 100 | 50"; a null field simply
        /// comes out empty.
        /// </summary>
        public override string ToString() => Vista + " | " + Item + " | " + NaVista + " | " + NasPreferencias;
    }

    public sealed class ResultadoDivergencia
    {
        public int Comparadas;
        public int SemDado;
        public int VistasDivergentes;
        public int Dispensadas;       // ja fechadas no X
        public List<DivergenciaVista> Itens = new List<DivergenciaVista>();
        public List<string> Pulos = new List<string>();
        /// <summary>
        /// Tests the item list, not VistasDivergentes, so it is true only once rows are actually
        /// added to Itens.
        /// </summary>
        public bool TemDivergencia => Itens.Count > 0;
        /// <summary>
        /// Item and skip counts come from the list sizes, not from stored counters; the dismissed
        /// suffix appears only when Dispensadas &gt; 0, e.g. 3 compared, 1 divergent, 2 items, 0
        /// without data and 0 skipped gives no trailing "ja fechada(s)" part.
        /// </summary>
        public string Resumo()
            => "Revisar/D-182: " + Comparadas + " vista(s) comparada(s) com as Preferencias, "
             + VistasDivergentes + " divergente(s), " + Itens.Count + " item(ns), "
             + SemDado + " sem dado, " + Pulos.Count + " item(ns) pulado(s)"
             + (Dispensadas > 0 ? ", " + Dispensadas + " ja fechada(s) no X" : "");
    }
}
