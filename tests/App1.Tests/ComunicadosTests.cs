/*
 * Checks the notices screen and its three tabs of absences, occurrences and notices, each listed
 * as numbered rows for the current student. Tests scroll with down to reach further pages, open
 * occurrences to mark them read and switch student through the menu, reading the screen text after
 * each step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace App1.Tests
{
    public class ComunicadosTests : Tela
    {
        string AbrirComunicados()
        {
            EntrarSemTutorial();
            return Run("tap Com");
        }

        [Fact]
        public void AbasListamAsLinhasDoAluno()
        {
            var tela = AbrirComunicados();
            Assert.StartsWith("== Comunicados", tela);
            Assert.Contains("1. 13/10 - Português", tela);

            Assert.Contains("1. 16/09 - Atraso na entrada 33 | mail1.png", Run("tap btOcorrencias"));
            Assert.Contains("1. 21/10 - Reunião de pais 103", Run("down", "tap btComunicados"));
            Assert.DoesNotContain("api http://", Phone.TakeLog());
        }

        [Theory]
        [InlineData("btFaltas", 12, "104. ")]
        [InlineData("btOcorrencias", 3, "(33 rows")]
        public void UltimaLinhaVistaPedeAProximaPagina(string aba, int telas, string depois)
        {
            AbrirComunicados();
            Run("tap " + aba);
            for (int i = 0; i < telas; i++)
                Run("down");

            // depois appears only after the given number of scrolls, which shows that reaching the
            // last visible row loaded more rows.
            Assert.Contains(depois, phone.Screen());
        }

        [Fact]
        public void ComunicadosPaginamCadaAvisoUmaVez()
        {
            AbrirComunicados();
            var avisos = new SortedDictionary<int, int>();
            var tela = Run("tap btComunicados");
            // Scans 14 screens, running a down after each; rows repeated between screens overwrite
            // the same key, so the dictionary ends with one entry per row number, sorted by it.
            for (int i = 0; i < 14; i++, tela = Run("down"))
                foreach (Match linha in Regex.Matches(tela, @"^  (\d+)\. .* (\d+)$", RegexOptions.Multiline))
                    avisos[int.Parse(linha.Groups[1].Value)] = int.Parse(linha.Groups[2].Value);

            // Row 1 must carry 103 and row 103 carry 1, with no gaps or repeats across pages.
            Assert.Equal(Enumerable.Range(1, 103).Reverse(), avisos.Values);
        }

        [Fact]
        public void AbrirOcorrenciaNaoLidaMarcaLidaEDescontaOAviso()
        {
            AbrirComunicados();
            Run("tap btOcorrencias");

            Assert.Contains("WebView: http://portal.escola.example/ocorrencias/33", Run("select 1"));
            // After returning, the wait lets the list refresh: the first occurrence shows
            // mail0.png and the counter reads 2.
            var tela = Run("back", "wait 1.5");
            Assert.Contains("1. 16/09 - Atraso na entrada 33 | mail0.png", tela);
            Assert.Contains("Label notific: 2", tela);

            // Once all three occurrences have been opened, the counter and its image vanish
            // instead of showing 0.
            tela = Run("select 2", "back", "select 3", "back", "wait 1.5");
            Assert.DoesNotContain("notific", tela);
            Assert.DoesNotContain("imgNotif", tela);
        }

        [Fact]
        public void MenuTrocaOAlunoERecarregaAsFaltas()
        {
            AbrirComunicados();

            var tela = Run("menu", "select 2");

            Assert.Contains("1. 12/11 - Física", tela);
            Assert.DoesNotContain("Português", tela);
            Assert.Contains("Ocorrências", tela);
            Assert.Contains("Nenhuma Informação encontrada", Run("tap btOcorrencias"));
        }
    }
}
