// Stand-in for the access (licence) server that 001_ArtemisAcesso/src/ApiClient.cs calls: a local HTTP server
// that answers every call the way a licence server that always refuses would. Not the real backend.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace AcessoServidor
{
    public sealed class Servidor : IDisposable
    {
        private readonly HttpListener _ouvinte = new HttpListener();

        /// <summary>Endereço a pôr em ARTEMIS_API_URL, por exemplo http://127.0.0.1:5080/api.</summary>
        public string Url { get; }

        public Servidor(int porta)
        {
            Url = "http://127.0.0.1:" + porta + "/api";
            _ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            _ouvinte.Start();
            Task.Run(_Atender);
        }

        private async Task _Atender()
        {
            while (_ouvinte.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _ouvinte.GetContextAsync(); } catch { return; }
                var (status, corpo) = Responder(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath);
                byte[] bytes = Encoding.UTF8.GetBytes(corpo);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                try { await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length); ctx.Response.Close(); } catch { }
            }
        }

        /// <summary>Login recusado, sessão inválida, sem plano, sem saldo e sem cota.</summary>
        public static (int, string) Responder(string metodo, string caminho)
        {
            switch (caminho.TrimEnd('/'))
            {
                case "/api/authenticate": return (401, "{\"message\":\"CREDENCIAIS_INVALIDAS\"}");
                case "/api/uso": return (200, "{\"aceito\":false,\"erro\":\"ASSINATURA_CANCELADA\",\"saldo_segundos\":0,\"gratis_restante_hoje_segundos\":0}");
                case "/api/cotas/consumir": return (200, "{\"aceito\":false,\"erro\":\"COTA_INSUFICIENTE\",\"restantes\":0}");
                case "/api/senha/esqueci":
                case "/api/senha/redefinir": return (404, "{\"error\":\"NAO_DISPONIVEL\"}");
                default: return (401, "{\"message\":\"TOKEN_INVALIDO\"}");
            }
        }

        public void Dispose() { try { _ouvinte.Stop(); _ouvinte.Close(); } catch { } }

        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 5080;
            using (var s = new Servidor(porta))
            {
                Console.WriteLine("Servidor de acesso (stand-in, sempre recusa) em " + s.Url + " — Enter encerra.");
                // Em segundo plano (entrada fechada, fim da entrada) segue atendendo até ser encerrado.
                if (Console.ReadLine() == null) System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
