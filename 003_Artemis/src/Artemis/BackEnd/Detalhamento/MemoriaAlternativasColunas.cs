using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    // Alternativas (uTag, vTag, leaderVertical) válidas por elementId e por
    // vista, para poder levar a tag depois a outra alternativa.
    //
    // Também carrega, por vista, o "frame" rígido medido de UMA tag — (ponto,
    // right, up) — para converter um par (u,v) do plano num ponto da vista.
    public class AlternativaDeTagColuna
    {
        public double uTag, vTag;
        public bool leaderVertical;
        public int score;
        public string nomeLayout;
    }

    public class RegistroTagColuna
    {
        public long elementId;
        public ElementId tagId;
        // Posição aplicada por último, em coords (u,v) do plano.
        public double uAplicado, vAplicado;
        public bool lvAplicado;
        // Ponto do tubo no mesmo plano; serve para reencaixar o cotovelo do leader.
        public double uPipe, vPipe;
        public int groupId = -1;
        public List<AlternativaDeTagColuna> alternativas = new List<AlternativaDeTagColuna>();
    }

    public static class MemoriaAlternativasColunas
    {
        static readonly object _lock = new object();
        static readonly Dictionary<long, VistaMem> _vistas = new Dictionary<long, VistaMem>();

        class VistaMem
        {
            public XYZ refPt;
            public XYZ right;
            public XYZ up;
            public double refU, refV;
            public bool temBase;
            public Dictionary<long, RegistroTagColuna> porElemento =
                new Dictionary<long, RegistroTagColuna>();
        }

        public static void Reset()
        {
            lock (_lock) _vistas.Clear();
        }

        public static void LimparVista(long viewId)
        {
            lock (_lock) _vistas.Remove(viewId);
        }

        /// <summary>
        /// Creates the view entry on first access; callers must already hold _lock.
        /// </summary>
        static VistaMem Vista(long viewId)
        {
            VistaMem vm;
            if (!_vistas.TryGetValue(viewId, out vm))
            {
                vm = new VistaMem();
                _vistas[viewId] = vm;
            }
            return vm;
        }

        // Guarda só as alternativas válidas para um elementId desta vista.
        public static void Registrar(long viewId, long elementId, int groupId,
            List<AlternativaDeTagColuna> alternativas)
        {
            lock (_lock)
            {
                // Replaces any earlier record for the element, which drops its tagId and applied
                // position until ConfirmarAplicada runs again.
                Vista(viewId).porElemento[elementId] = new RegistroTagColuna
                {
                    elementId = elementId, groupId = groupId,
                    alternativas = alternativas ?? new List<AlternativaDeTagColuna>(),
                };
            }
        }

        // Após cada aplicação que MANTÉM a tag: grava posição + pipe da tag e,
        // na primeira vez, o frame rígido da vista.
        public static void ConfirmarAplicada(long viewId, long elementId, ElementId tagId,
            double uFinal, double vFinal, bool lvFinal, double uPipe, double vPipe,
            XYZ headReal, XYZ rightDir, XYZ upDir)
        {
            lock (_lock)
            {
                var vm = Vista(viewId);
                RegistroTagColuna reg;
                // A confirmation without a prior Registrar still creates a record, with no
                // alternatives.
                if (!vm.porElemento.TryGetValue(elementId, out reg))
                {
                    reg = new RegistroTagColuna { elementId = elementId };
                    vm.porElemento[elementId] = reg;
                }
                reg.tagId = tagId;
                reg.uAplicado = uFinal;
                reg.vAplicado = vFinal;
                reg.lvAplicado = lvFinal;
                reg.uPipe = uPipe;
                reg.vPipe = vPipe;
                // Only the first confirmation with all three vectors sets the frame; later tags
                // never replace it, so every (u,v) in the view maps through that one tag.
                if (!vm.temBase && headReal != null && rightDir != null && upDir != null)
                {
                    vm.refPt = headReal;
                    vm.refU = uFinal;
                    vm.refV = vFinal;
                    vm.right = rightDir;
                    vm.up = upDir;
                    vm.temBase = true;
                }
            }
        }

        public static List<RegistroTagColuna> Consultar(long viewId)
        {
            lock (_lock)
            {
                VistaMem vm;
                return _vistas.TryGetValue(viewId, out vm)
                    ? vm.porElemento.Values.ToList()
                    : new List<RegistroTagColuna>();
            }
        }

        public static RegistroTagColuna Consultar(long viewId, long elementId)
        {
            lock (_lock)
            {
                VistaMem vm;
                RegistroTagColuna reg;
                return _vistas.TryGetValue(viewId, out vm)
                    && vm.porElemento.TryGetValue(elementId, out reg)
                    ? reg : null;
            }
        }

        // Move a tag para a alternativa de índice dado: posiciona a cabeça e
        // reencaixa os cotovelos de TODOS os leaders dela (leader vertical: u
        // da tag e v do tubo; senão u do tubo e v da tag).
        public static bool TentarMover(Document doc, long viewId, long elementId, int idxAlternativa)
        {
            try
            {
                RegistroTagColuna reg;
                lock (_lock)
                {
                    VistaMem vmL;
                    if (!_vistas.TryGetValue(viewId, out vmL)) return false;
                    if (!vmL.porElemento.TryGetValue(elementId, out reg)) return false;
                }
                if (reg.tagId == null) return false;
                // A tag can only be moved once the view has a reference frame; without one PontoUv
                // would have no origin.
                lock (_lock) { if (!_vistas.TryGetValue(viewId, out var _vm) || !_vm.temBase) return false; }
                // An index outside the stored list returns false, with nothing moved.
                if (idxAlternativa < 0 || idxAlternativa >= reg.alternativas.Count) return false;
                var tag = doc.GetElement(reg.tagId) as IndependentTag;
                if (tag == null || !tag.IsValidObject) return false;

                VistaMem vm = null;
                lock (_lock) { if (!_vistas.TryGetValue(viewId, out var _v)) return false; vm = _v; }
                // Maps a plane (u,v) to a model point through the frame taken from the first
                // confirmed tag: refPt plus right*(u-refU) plus up*(v-refV). Example: u = refU+2,
                // v = refV gives refPt + 2*right.
                XYZ PontoUv(double u, double v) =>
                    vm.refPt + vm.right * (u - vm.refU) + vm.up * (v - vm.refV);

                var alt = reg.alternativas[idxAlternativa];
                tag.TagHeadPosition = PontoUv(alt.uTag, alt.vTag);
                try
                {
                    // The elbow mixes coordinates: a vertical leader takes the tag's u with the
                    // pipe's v, otherwise the pipe's u with the tag's v.
                    XYZ elbow = alt.leaderVertical
                        ? PontoUv(alt.uTag, reg.vPipe)
                        : PontoUv(reg.uPipe, alt.vTag);
                    foreach (var r in tag.GetTaggedReferences())
                    {
                        // Each reference is tried on its own, so one leader that rejects its elbow
                        // does not stop the others or the move.
                        try { tag.SetLeaderElbow(r, elbow); } catch { }
                    }
                }
                catch { }
                // The applied position is updated after the head has moved, even if elbow
                // placement failed.
                lock (_lock)
                {
                    reg.uAplicado = alt.uTag;
                    reg.vAplicado = alt.vTag;
                    reg.lvAplicado = alt.leaderVertical;
                }
                return true;
            }
            catch (Exception ex)
            {
                try { BatchLog.LogErro("MemoriaAlternativas.TentarMover", ex); } catch { }
                return false;
            }
        }
    }
}
