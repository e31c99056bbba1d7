/*
 * Adapts one Revit view to the editor. The constructor stores the document, the view, a
 * fallback-image callback, the view id, the far-clip offset read at entry and, for 3D views, the
 * crop box axes. It also keeps the one mode AplicadorLimites.Suporta reports, or none. Fotografar
 * and Aplicar send Caixa3D to the 3D photo and write paths and every other mode to the plane
 * paths. Invalidar clears this view's entry in the shared 3D cache.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using System.Windows.Media.Imaging;

namespace CriarVistas
{

    // ============================================================================
    //  MotorEditorRevit  --  a ponte entre o editor e o documento do Revit
    // ============================================================================
    //
    //   foto: FotoContexto.Tirar / Tirar3D.
    //   gravar: AplicadorLimites.Aplicar / Aplicar3D.
    public sealed class MotorEditorRevit : IMotorEditor, IMotorEditorCache
    {
        private readonly Document _doc;
        private readonly View _vista;
        private readonly Func<BitmapSource> _reserva;
        private readonly long _id;
        private readonly double? _offsetEntrada;
        private readonly Caixa3D _eixos3D;   // só 3D: os eixos da caixa
        private readonly CacheFoto3D _cache3D;   // fotos recentes da 3D
        public MotorEditorRevit(Document doc, View vista, Func<BitmapSource> reserva)
            : this(doc, vista, reserva, null) { }

        private readonly List<ModoEditor> _modos = new List<ModoEditor>();

        public MotorEditorRevit(Document doc, View vista, Func<BitmapSource> reserva, CacheFoto3D cache3D)
        {
            _cache3D = cache3D;
            // The box axes are read once here, so every later Fotografar and Aplicar3D call works
            // in the axes the box had when the motor was built.
            if (vista is View3D) _eixos3D = AplicadorLimites.EixosDaCaixa((View3D)vista);
            _doc = doc;
            _vista = vista;
            _reserva = reserva;
            // If reading the id throws, _id stays 0: Invalidar then does nothing and
            // VistasAfetadas comes back empty.
            try { _id = (vista != null) ? vista.Id.ValorId() : 0; } catch { }
            // This offset is captured before any edit and handed to every plane Aplicar call, not
            // reread later.
            _offsetEntrada = AplicadorLimites.OffsetDistante(vista);
            ModoEditor mEd;
            string porquê;
            // For an unsupported view Modos stays empty and the reason only reaches the log, whose
            // own failures are swallowed.
            if (AplicadorLimites.Suporta(vista, out mEd, out porquê)) _modos.Add(mEd);
            else { try { DiagVistas.Log("[editor] motor: vista sem editor -> " + porquê); } catch { } }
        }

        public string NomeVista
        {
            get { try { return _vista != null ? _vista.Name : "?"; } catch { return "?"; } }
        }
        public long VistaId { get { return _id; } }
        public IList<ModoEditor> Modos { get { return _modos; } }

        public FotoEditor Fotografar(ModoEditor modo, int versao, out string motivo)
        {
            if (modo == ModoEditor.Caixa3D)
                return FotoContexto.Tirar3D(_doc, _vista as View3D, versao, _eixos3D, _cache3D, out motivo);
            return FotoContexto.Tirar(_doc, _vista, modo, versao, out motivo);
        }

        public string Aplicar(ModoEditor modo,
                              IDictionary<string, double> valores, string nomeTransacao,
                              out IDictionary<string, double> relidos)
        {
            if (modo == ModoEditor.Caixa3D)
                return AplicadorLimites.Aplicar3D(_doc, _vista as View3D, _eixos3D,
                    valores, nomeTransacao, out relidos);
            return AplicadorLimites.Aplicar(_doc, _vista, modo, valores, nomeTransacao, out relidos, _offsetEntrada);
        }

        public void Invalidar()
        {
            if (_cache3D != null && _id != 0) _cache3D.Invalidar(_id);
        }

        public IList<long> VistasAfetadas { get { return _id != 0 ? new List<long> { _id } : new List<long>(); } }

        public BitmapSource ImagemReserva
        {
            // An exception from the fallback callback becomes null rather than reaching the
            // caller.
            get { try { return _reserva != null ? _reserva() : null; } catch { return null; } }
        }
    }
}
