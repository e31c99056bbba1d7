using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace ProdutividadeArtemis.ModoProtecao
{
    /// <summary>Auto-save: com o modo ligado, cada documento alterado é salvo e copiado, com data e hora no nome,
    /// para a pasta _Artemis_Backups ao lado do projeto, no primeiro momento ocioso depois de INTERVALO.</summary>
    public static class ModoProtecaoAction
    {
        public const string NOME_PASTA = "_Artemis_Backups";
        public static readonly TimeSpan INTERVALO = TimeSpan.FromMinutes(5);
        static readonly Dictionary<Document, DateTime> _alterados = new Dictionary<Document, DateTime>();
        static UIApplication _app;

        public static bool Ativo => _app != null;

        public static void Ligar(UIApplication app)
        {
            if (Ativo) return;
            _app = app;
            app.Application.DocumentChanged += _AoMudar;
            app.Idling += _AoOcioso;
        }

        public static void Desligar()
        {
            if (!Ativo) return;
            _app.Application.DocumentChanged -= _AoMudar;
            _app.Idling -= _AoOcioso;
            _app = null;
            _alterados.Clear();
        }

        static void _AoMudar(object s, DocumentChangedEventArgs e)
        {
            var doc = e.GetDocument();
            if (doc != null && !_alterados.ContainsKey(doc)) _alterados[doc] = DateTime.Now;
        }

        static void _AoOcioso(object s, IdlingEventArgs e)
        {
            foreach (var doc in _alterados.Where(kv => DateTime.Now - kv.Value >= INTERVALO).Select(kv => kv.Key).ToList())
            {
                _alterados.Remove(doc);
                try { SalvarBackup(doc); } catch { /* o próximo ocioso tenta de novo quando houver mudança */ }
            }
        }

        /// <summary>Salva o documento e devolve o caminho da cópia; null para documento nunca salvo em disco.</summary>
        public static string SalvarBackup(Document doc)
        {
            if (doc == null || doc.IsFamilyDocument || string.IsNullOrEmpty(doc.PathName)) return null;
            doc.Save();
            string pasta = Path.Combine(Path.GetDirectoryName(doc.PathName), NOME_PASTA);
            Directory.CreateDirectory(pasta);
            string destino = Path.Combine(pasta, Path.GetFileNameWithoutExtension(doc.PathName) + "_"
                + DateTime.Now.ToString("yyyyMMdd_HHmmss") + Path.GetExtension(doc.PathName));
            File.Copy(doc.PathName, destino, true);
            return destino;
        }
    }
}
