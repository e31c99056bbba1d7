using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CriarPranchasEngine
{
    /// <summary>
    /// O rascunho salvo de cada projeto: <c>&lt;plano id&gt;.rascunho</c> na pasta do Criar Pranchas,
    /// com as linhas do rascunho (<see cref="EdicaoPranchas.LinhasDoRascunho"/>), uma por linha.
    /// </summary>
    public static class RascunhoDoPlano
    {
        public const string EXTENSAO = ".rascunho";

        public static string Pasta => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Artemis", "CriarPranchas", "Rascunhos");

        /// <summary>O id do plano de um caminho de projeto ("p" e 15 hex do caminho), ou nulo sem caminho.</summary>
        public static string PlanoIdDe(string caminhoChave)
        {
            if (string.IsNullOrWhiteSpace(caminhoChave)) return null;
            using (var sha = SHA1.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(caminhoChave.Trim().ToLowerInvariant()));
                return "p" + string.Concat(h.Select(b => b.ToString("x2"))).Substring(0, 15);
            }
        }

        static string _Arquivo(string planoId) => Path.Combine(Pasta, planoId + EXTENSAO);

        /// <summary>O plano com as linhas do rascunho salvo, ou nulo (sem arquivo, ou erro em <paramref name="erro"/>).</summary>
        public static PlanoPranchas Carregar(string planoId, out string erro)
        {
            erro = null;
            try
            {
                string arq = _Arquivo(planoId);
                if (!File.Exists(arq)) return null;
                return new PlanoPranchas { Id = planoId, LinhasEdicao = File.ReadAllLines(arq, Encoding.UTF8).Where(l => l.Length > 0).ToList() };
            }
            catch (Exception ex) { erro = ex.Message; return null; }
        }

        public static void Salvar(PlanoPranchas plano)
        {
            Directory.CreateDirectory(Pasta);
            File.WriteAllLines(_Arquivo(plano.Id), plano.LinhasEdicao ?? new System.Collections.Generic.List<string>(), Encoding.UTF8);
        }
    }
}
