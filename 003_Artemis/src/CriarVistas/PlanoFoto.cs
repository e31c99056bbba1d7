using System;
using System.Globalization;

namespace CriarVistas
{
    // ============================================================================
    //  PlanoFoto: escolhe o caminho de export da foto do editor
    // ============================================================================
    //
    // Tenta o caminho A; se ele não deu imagem (falhou no export ou saiu vazia), tenta o
    // caminho B uma vez. Se o B deu a imagem, entrega o B e pede para travar no B; se o B
    // também não deu, entrega o A com o motivo dos dois.
    public static class PlanoFoto
    {
        /// <summary>Prefixo do nome das vistas TEMPORÁRIAS de exportação do editor.</summary>
        public const string PREFIXO_TEMP = "artx_ed_";

        /// <summary>`caminhoA` e `caminhoB` são CALLBACKS: cada chamada é UMA tentativa de export.
        /// `soB` usa direto o caminho B.</summary>
        public static TiroFoto Escolher(bool soB, Func<TiroFoto> caminhoA, Func<TiroFoto> caminhoB, Action<string> log,
            out bool travarB)
        {
            travarB = false;
            if (soB)
            {
                TiroFoto qB = caminhoB();
                // A null result is replaced so callers always get an object with a Resumo.
                if (qB == null) { qB = new TiroFoto { Caminho = "B", Motivo = "o caminho B nao devolveu nada" }; }
                qB.Resumo = "B (o grupo aberto nao exporta nesta sessao)";
                return qB;
            }
            TiroFoto r = caminhoA();
            if (r == null) r = new TiroFoto { Caminho = "A", Motivo = "o caminho A nao devolveu nada" };
            r.Resumo = "A (grupo aberto)";
            string portA;
            // Only an empty image or an export failure moves on to B. Any other failure of A is
            // returned as it is.
            if (!TentarB(r, out portA)) return r;
            _Log(log, "caminho A sem imagem (" + portA + ") -> tento o caminho B uma vez");
            TiroFoto q = caminhoB();
            if (q == null) q = new TiroFoto { Caminho = "B", Motivo = "o caminho B nao devolveu nada" };
            string portB;
            if (Serve(q, out portB))
            {
                // B is locked in only when B produced a usable image where A did not.
                travarB = true;
                q.Resumo = "B (o A nao deu imagem: " + portA + ")";
                _Log(log, "HIPOTESE H1 REFUTADA: o caminho B deu a imagem que o A (grupo aberto) nao deu (" + portA
                    + ") -> caminho B ate fechar o Revit");
                return q;
            }
            _Log(log, "caminho B tambem sem imagem (" + portB + ") -> nao e o grupo aberto; o caminho A continua valendo");
            r.Resumo = "A (o B tambem nao deu imagem: " + portB + ")";
            // When A failed outright, the reason carries both routes' causes; A's own Motivo is
            // kept when present.
            if (!r.Ok) r.Motivo = (r.Motivo ?? portA) + " | caminho B: " + portB;
            return r;
        }

        /// <summary>Vale tentar o B depois deste tiro do A? Sim se a imagem saiu vazia ou se o
        /// export falhou; `porque` diz o motivo.</summary>
        public static bool TentarB(TiroFoto r, out string porque)
        {
            porque = null;
            if (r == null) { porque = "sem resultado"; return false; }
            if (r.Ok)
            {
                if (!DetectorReferencia.PareceBranca(r.Px, r.W, r.H, r.Stride)) return false;
                porque = string.Format(CultureInfo.InvariantCulture, "imagem vazia ({0}x{1})", r.W, r.H);
                return true;
            }
            porque = r.Motivo ?? "?";
            // A failure that was not thrown by the export does not trigger B.
            return r.FalhaNoExport;
        }

        /// <summary>O tiro deu uma imagem que não é vazia? `porque` diz o motivo quando não.</summary>
        public static bool Serve(TiroFoto r, out string porque)
        {
            porque = null;
            if (r == null) { porque = "sem resultado"; return false; }
            if (!r.Ok) { porque = r.Motivo ?? "?"; return false; }
            if (DetectorReferencia.PareceBranca(r.Px, r.W, r.H, r.Stride))
            {
                porque = string.Format(CultureInfo.InvariantCulture, "imagem vazia ({0}x{1})", r.W, r.H);
                return false;
            }
            return true;
        }

        /// <summary>O nome é de uma TEMPORÁRIA do editor? Prefixo próprio + 6 hex minúsculos.</summary>
        public static bool EhNomeDeTemporaria(string nome)
        {
            if (nome == null) return false;
            // The name must be exactly the prefix plus 6 lowercase hex characters.
            // NovoNomeDeTemporaria produces that shape, since Guid "N" format is lowercase.
            if (nome.Length != PREFIXO_TEMP.Length + 6) return false;
            if (!nome.StartsWith(PREFIXO_TEMP, StringComparison.Ordinal)) return false;
            for (int i = PREFIXO_TEMP.Length; i < nome.Length; i++)
            {
                char c = nome[i];
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!hex) return false;
            }
            return true;
        }

        /// <summary>NOME NOVO para a temporária do editor: o prefixo + 6 hex.</summary>
        public static string NovoNomeDeTemporaria()
        {
            return PREFIXO_TEMP + System.Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        private static void _Log(Action<string> log, string msg)
        {
            try { if (log != null) log.Invoke(msg); } catch { }   // log é observador: falha dele não interrompe
        }
    }
}
