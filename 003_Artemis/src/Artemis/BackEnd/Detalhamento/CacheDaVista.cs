using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Caixa (BoundingBox) de cada elemento na vista, lida do Revit uma vez por vista: os motores
    /// de tag pedem a mesma caixa muitas vezes. Outra vista esvazia o cache.
    /// </summary>
    public static class CacheDaVista
    {
        private static readonly object _lk = new object();
        private static readonly Dictionary<long, BoundingBoxXYZ> _bb = new Dictionary<long, BoundingBoxXYZ>();
        private static long _vista = long.MinValue;

        public static bool Ligado => CfgLeitura.LerBoolCfg("cache_da_vista", true);
        public static int Acertos { get; private set; }
        public static int Erros { get; private set; }

        public static BoundingBoxXYZ Bb(Element el, View view)
        {
            if (el == null) return null;
            if (!Ligado) return el.get_BoundingBox(view);
            long vid = view == null ? -1 : ElementIdCompat.ValorId(view.Id), id = ElementIdCompat.ValorId(el.Id);
            BoundingBoxXYZ bb;
            lock (_lk)
            {
                if (vid != _vista) { _bb.Clear(); _vista = vid; }
                if (_bb.TryGetValue(id, out bb)) { Acertos++; return bb; }
                Erros++;
            }
            bb = el.get_BoundingBox(view);
            lock (_lk) if (vid == _vista) _bb[id] = bb;
            return bb;
        }
    }
}
