using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Negociacao global (P6) da vista: os motores de tag registram os seus nos (NoGlobal) durante
    /// as etapas; a etapa "Negociacao Global" os planeja juntos (PlanejadorGlobal) e aplica
    /// (AplicadorGlobal). Aqui, o registro da vista.
    /// </summary>
    public static partial class NegociacaoGlobal
    {
        private static readonly List<NoGlobal> _nos = new List<NoGlobal>();
        private static UIDocument _uidocVista;

        /// <summary>Vista nova: os nos da vista anterior saem.</summary>
        public static void IniciarVista(UIDocument uidoc)
        {
            lock (_nos) { _nos.Clear(); _sondas.Clear(); _semPosicao.Clear(); _exportadores = 0; }
            _uidocVista = uidoc;
            _vistaDaEtapa = null;
            Autodesk.Revit.DB.View v = uidoc == null ? null : uidoc.ActiveView;
            _tagsAntes = v == null ? null : TagsDaRodadaJ0(uidoc.Document, v);
        }

        public static void FimDaVista()
        {
            lock (_nos) { _nos.Clear(); _sondas.Clear(); _semPosicao.Clear(); }
            _uidocVista = null;
            _tagsAntes = null;
        }

        public static void Registrar(NoGlobal no)
        {
            if (no == null) return;
            lock (_nos) _nos.Add(no);
        }

        /// <summary>Ha ao menos um no movel registrado na vista.</summary>
        public static bool TemTrabalhoParaAplicar
        {
            get { lock (_nos) return _uidocVista != null && _nos.Exists(n => n.Movel); }
        }
    }
}
