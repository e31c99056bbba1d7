using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace DetalharComprimentoDeTubo
{
    /// <summary>
    /// Etapa "Comprimento de Tubo" dos detalhadores por vista: uma tag afastada do tubo,
    /// com o comprimento, no meio de cada tubo reto da vista que ainda nao a tem.
    /// Familia e tipos: comprimento_familia / comprimento_tipos das preferencias.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Detalhamento : IExternalCommand
    {
        private const double MIN_LEN_TELA_MM = 10.0;   // tubo mais curto que isto no papel fica sem tag
        private const double AFASTAMENTO_MM = 3.0;     // do eixo do tubo ate a cabeca da tag, no papel
        private const string ROTULO_COMPRIMENTO = "tipo de tag de comprimento de tubo";

        private Document _doc;
        private View _view;
        private int _escala;
        private XYZ _right;
        private XYZ _up;

        /// <summary>Tags criadas na ultima execucao.</summary>
        public int TagsInseridas { get; private set; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            _doc = uidoc.Document;
            try { ArtemisConfig.Recarregar(); } catch { }

            View vista = VistaDoLote.Resolver(uidoc);
            if (vista == null || vista.IsTemplate)
            {
                _Alerta("Abra uma planta, corte, elevação ou vista 3D do projeto e tente de novo.", "Esta vista não pode ser detalhada");
                return Result.Failed;
            }
            _view = vista;
            _escala = vista.Scale;
            _right = vista.RightDirection;
            _up = vista.UpDirection;

            // Sem familia configurada a etapa nao tem o que fazer.
            string fam = ArtemisConfig.TagComprimentoFamilia;
            if (string.IsNullOrWhiteSpace(fam)) return Result.Succeeded;
            List<string> tipos = ArtemisConfig.TagComprimentoTipos;
            FamilySymbol sym = _ResolverSymbol(fam.Trim(), tipos);
            if (sym == null)
            {
                string pedido = tipos.Count > 0 ? fam + " - " + string.Join(", ", tipos) : fam;
                EscolhaConfigurada.LogarAusencia(pedido, ROTULO_COMPRIMENTO, "neste projeto");
                _Alerta(EscolhaConfigurada.MensagemAusente(pedido, ROTULO_COMPRIMENTO, "neste projeto"),
                    "Tag de comprimento de tubo não encontrada");
                return Result.Failed;
            }

            var jaTagueados = _TubosJaTagueados(sym.Family);
            var tubos = _ColetarTubos().Where(t => !jaTagueados.Contains(ElementIdCompat.ValorId(t.Item1.Id))).ToList();
            if (tubos.Count == 0) return Result.Succeeded;

            using (var tx = new Transaction(_doc, "RaltaTix - Comprimento de Tubo"))
            {
                tx.Start();
                try { if (!sym.IsActive) sym.Activate(); } catch { }
                foreach (var t in tubos)
                {
                    try
                    {
                        var tag = IndependentTag.Create(_doc, sym.Id, _view.Id, new Reference(t.Item1),
                            false, TagOrientation.AnyModelDirection, t.Item2);
                        if (tag == null) continue;
                        try { tag.HasLeader = false; } catch { }
                        try { tag.TagHeadPosition = t.Item2; } catch { }
                        TagsInseridas++;
                    }
                    catch { }
                }
                tx.Commit();
            }
            // Tags novas: a foto da vista deixa de valer.
            if (TagsInseridas > 0) FotoDaVista.Limpar();
            try { BatchLog.Log("  [COMPRIMENTO] vista '" + _view.Name + "': " + TagsInseridas + " de " + tubos.Count + " tubo(s) com tag"); } catch { }
            return Result.Succeeded;
        }

        /// <summary>O tipo pedido da familia de tags de tubo; sem tipos pedidos, o primeiro da familia.</summary>
        private FamilySymbol _ResolverSymbol(string fam, List<string> tipos)
        {
            var daFamilia = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_PipeTags).Cast<FamilySymbol>()
                .Where(fs => string.Equals(fs.Family?.Name, fam, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (tipos == null || tipos.Count == 0) return daFamilia.FirstOrDefault();
            foreach (string tipo in tipos)
            {
                var achado = daFamilia.FirstOrDefault(fs => string.Equals(fs.Name, tipo, StringComparison.OrdinalIgnoreCase));
                if (achado != null) return achado;
            }
            return null;
        }

        /// <summary>Tubos da vista ja marcados por qualquer tipo da familia de comprimento.</summary>
        private HashSet<long> _TubosJaTagueados(Family familia)
        {
            var ids = new HashSet<long>();
            foreach (IndependentTag tag in OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view))
            {
                try
                {
                    var tipo = _doc.GetElement(tag.GetTypeId()) as FamilySymbol;
                    if (tipo?.Family == null || ElementIdCompat.ValorId(tipo.Family.Id) != ElementIdCompat.ValorId(familia.Id)) continue;
                    foreach (ElementId elId in tag.GetTaggedLocalElementIds())
                        ids.Add(ElementIdCompat.ValorId(elId));
                }
                catch { }
            }
            return ids;
        }

        /// <summary>Tubos retos da vista, com a posicao da cabeca da tag: meio do tubo, afastado
        /// para cima (ou para a direita, no tubo vertical da tela) da normal no papel.</summary>
        private List<Tuple<Element, XYZ>> _ColetarTubos()
        {
            var resultado = new List<Tuple<Element, XYZ>>();
            foreach (Element el in new FilteredElementCollector(_doc, _view.Id)
                         .OfCategory(BuiltInCategory.OST_PipeCurves)
                         .WhereElementIsNotElementType()
                         .ToElements())
            {
                try
                {
                    var line = (el.Location as LocationCurve)?.Curve as Line;
                    if (line == null) continue;
                    XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
                    double du = (b - a).DotProduct(_right), dv = (b - a).DotProduct(_up);
                    double lenTela = Math.Sqrt(du * du + dv * dv);
                    if (lenTela < MmP(MIN_LEN_TELA_MM)) continue;

                    double nu = -dv / lenTela, nv = du / lenTela;
                    if (nv < 0 || (nv == 0 && nu < 0)) { nu = -nu; nv = -nv; }
                    XYZ meio = (a + b) * 0.5;
                    resultado.Add(Tuple.Create(el, meio + (_right * nu + _up * nv) * MmP(AFASTAMENTO_MM)));
                }
                catch { }
            }
            return resultado;
        }

        // O aviso (WPF) fica num metodo a parte: a etapa roda sem carregar a tela quando nao avisa.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void _Alerta(string msg, string titulo)
        {
            DialogoAviso.Alerta(null, msg, titulo);
        }

        private double MmP(double mmPapel)
            => UnitUtils.ConvertToInternalUnits(mmPapel * _escala, UnitTypeId.Millimeters);
    }
}
