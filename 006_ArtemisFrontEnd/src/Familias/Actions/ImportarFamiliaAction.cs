/*
 * Imports one .rfa chosen by the user into the project. Files from a newer Revit are refused
 * before any transaction is started. The family is loaded inside a transaction, and cached
 * previews under both the family name and the file name are forgotten. A family that is not a
 * factory family is also saved as the user's copy for its year. The list is then refilled with the
 * families that fit the category tab, and the new family is selected. AtualizarListaFamilias and
 * SelecionarNaLista are public helpers for that refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    public static class ImportarFamiliaAction
    {
        /// <summary>
        /// The same title is used by MensagemVersaoMaisNova when the file's Revit year is above the
        /// host's.
        /// </summary>
        public const string TITULO_VERSAO_MAIS_NOVA = "Família de versão mais nova";

        /// <summary>
        /// For example, (2025, 2023) gives "Salva no Revit 2025; este é o 2023. Importe uma cópia
        /// dela salva no Revit 2023 ou anterior."
        /// </summary>
        public static string MensagemVersaoMaisNova(int versaoArquivo, int versaoHost)
        {
            return "Salva no Revit " + versaoArquivo + "; este é o " + versaoHost + ". Importe uma cópia dela salva no Revit " + versaoHost + " ou anterior.";
        }

        /// <summary>
        /// This overload drops the returned name and always shows the success message.
        /// </summary>
        public static void Execute(Document doc, Window window, ref List<FamiliaInfo> familias, ListBox lstFamilias, BuiltInCategory categoriaFiltro)
        {
            ExecuteDevolvendoNome(doc, window, ref familias, lstFamilias, categoriaFiltro, true);
        }

        /// <summary>Mesmo importar, mas devolve o nome da família carregada (para o atalho de linha selecionar a recém-importada) e torna os avisos opcionais.</summary>
        public static string ExecuteDevolvendoNome(Document doc, Window window, ref List<FamiliaInfo> familias, ListBox lstFamilias, BuiltInCategory categoriaFiltro, bool avisarSucesso = true)
        {
            // The tag preview cache is cleared before the dialog, so it is cleared even when the
            // user cancels.
            CachePreviaTag.Limpar(doc);
            try
            {
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Title = "Selecionar Família do Revit";
                dialog.Filter = "Arquivos de Família do Revit (*.rfa)|*.rfa";
                dialog.Multiselect = false;
                // ShowDialog returns a nullable bool; anything other than true, such as a cancel,
                // returns null.
                if (dialog.ShowDialog() != true)
                {
                    return null;
                }
                string caminho = dialog.FileName;
                PreviaMotor.SoltarDocumentos("Importar familia");
                // Antes da transação: família de versão mais nova é recusada pelo LoadFamily; avisa e sai.
                int vArqImp = 0;
                int vHostImp = 0;
                bool ehMaisNova = false;
                // A failing version check counts as "not newer"; LoadFamily then decides, and
                // vArqImp stays 0.
                try { ehMaisNova = VersaoArquivoRevit.EhDeVersaoPosterior(caminho, doc, out vArqImp, out vHostImp); } catch { }
                if (ehMaisNova)
                {
                    window.WindowState = WindowState.Normal;
                    DialogoAviso.Erro(window, MensagemVersaoMaisNova(vArqImp, vHostImp), TITULO_VERSAO_MAIS_NOVA);
                    return null;
                }
                using (Transaction tx = new Transaction(doc, "Importar Família"))
                {
                    tx.Start();
                    Family family;
                    // A false result or a null family rolls back, so the document is unchanged.
                    if (!doc.LoadFamily(caminho, new FamilyLoadOptions(), out family) || family == null)
                    {
                        tx.RollBack();
                        window.WindowState = WindowState.Normal;
                        DialogoAviso.Erro(window, "Confira se o arquivo é uma família do Revit (.rfa) salva nesta versão ou numa anterior e tente de novo.", "Não foi possível carregar a família");
                        return null;
                    }
                    tx.Commit();
                    // A miniatura salva pode representar a família substituída: esquece as dela.
                    CachePreviaDisco.EsquecerFamilia(family.Name, "Importar familia");
                    CachePreviaDisco.EsquecerFamilia(Path.GetFileNameWithoutExtension(caminho), "Importar familia (nome do arquivo)");
                    try
                    {
                        // Família que não é de fábrica vira cópia guardada do usuário no ano do arquivo.
                        int ano = PreparoFamiliasRegra.AnoDaPastaParaArquivo(vArqImp > 0 ? (int?)vArqImp : VersaoArquivoRevit.LerVersaoArquivo(caminho), VersaoArquivoRevit.VersaoHost(doc));
                        if (ano > 0 && !PreparoFamiliasRegra.EhFamiliaDeFabrica(family.Name))
                        {
                            string pastaConfigurada = PreparoFamilias.PastaFamilias;
                            string destinoUsuario = FamiliasProprias.CaminhoGuardado(pastaConfigurada, ano, family.Name);
                            PreparoFamiliasRegra.GravarCopiaGuardada(caminho, destinoUsuario, DateTime.Now);
                            PreparoFamiliasRegra.AfastarCopiasPosteriores(pastaConfigurada, Path.GetFileName(destinoUsuario), ano, DateTime.Now);
                            PreparoFamilias.CopiasGuardadasMudaram();
                            // The copy is registered in the project only after it has been written
                            // and the change announced.
                            PreparoFamilias.RegistrarCopiaNoProjeto(doc, family.Name, destinoUsuario);
                        }
                    }
                    catch (Exception)
                    {
                        // Sem pasta gravável: o importado fica só na sessão.
                    }
                    // The families are collected again so that the list reflects the newly loaded
                    // family before it is selected.
                    familias = ColetarFamiliasAction.Execute(doc);
                    AtualizarListaFamilias(doc, familias, lstFamilias, categoriaFiltro);
                    string nomeFamilia = family.Name;
                    SelecionarNaLista(lstFamilias, nomeFamilia);
                    window.WindowState = WindowState.Normal;
                    window.Activate();
                    if (avisarSucesso)
                        DialogoAviso.Info(window, "Ela já está selecionada na lista.", "Família \"" + nomeFamilia + "\" importada");
                    return nomeFamilia;
                }
            }
            catch (Exception ex)
            {
                window.WindowState = WindowState.Normal;
                // The exception message goes into the dialog's details, so the user can copy it.
                DialogoAviso.Erro(window, "Tente de novo. Se o erro continuar, copie os detalhes abaixo e envie ao suporte do RaltaTix.", "Não foi possível importar a família", new OpcoesAviso { Detalhes = ex.Message });
            }
            return null;
        }

        /// <summary>Avisa que as famílias do projeto mudaram e repovoa a lista com as famílias que servem na aba da categoria.</summary>
        public static void AtualizarListaFamilias(Document doc, List<FamiliaInfo> familias, ListBox lstFamilias, BuiltInCategory categoriaFiltro)
        {
            // The notification fires even when there is no list to refill.
            AtualizarFamiliasDoPadraoAction.AvisarFamiliasDoProjetoMudaram(doc, "familias do projeto mudaram");
            if (lstFamilias == null) return;
            lstFamilias.Items.Clear();
            foreach (FamiliaInfo f in familias)
            {
                if (f.PrimeiroSimboloId == null) continue; // família sem símbolo não tem o que aplicar
                // The symbol's category decides whether the family appears in this tab's list.
                if (TagMulticategoriaRevit.ServeNaAba(doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol, categoriaFiltro))
                    lstFamilias.Items.Add(f.Nome);
            }
        }

        public static void SelecionarNaLista(ListBox lstFamilias, string nome)
        {
            if (lstFamilias == null) return;
            // Matching is exact on ToString, and the first match wins; with no match, the
            // selection is left unchanged.
            for (int k = 0; k < lstFamilias.Items.Count; k++)
            {
                if (lstFamilias.Items[k].ToString() == nome)
                {
                    lstFamilias.SelectedIndex = k;
                    return;
                }
            }
        }

        /// <summary>Nome da família como nome de arquivo: '_' no lugar de cada caractere inválido.</summary>
        private static string _NomeArquivoSeguro(string nome)
        {
            // An empty name becomes "familia"; otherwise each invalid character is replaced, so
            // "Porta/A" becomes "Porta_A".
            if (string.IsNullOrEmpty(nome)) return "familia";
            char[] inválidos = Path.GetInvalidFileNameChars();
            char[] cs = nome.ToCharArray();
            for (int i = 0; i < cs.Length; i++)
                if (Array.IndexOf(inválidos, cs[i]) >= 0) cs[i] = '_';
            return new string(cs);
        }
    }
}
