/*
 * Covers the arrival-sharing toggles and the financial list. Switching a student on sends each GPS
 * fix the test injects to the backend, whose Chegando(id) returns latitude, longitude and whether
 * sharing is on, or null when nothing was sent; switching off sends a final record with the flag
 * off and stops listening.
 */
using System.Collections.Generic;
using Xunit;

namespace App1.Tests
{
    public class EstouChegandoTests : Tela
    {
        string LigarAna()
        {
            EntrarSemTutorial();
            Run("tap Est");
            return Run("tap Ana Pereira");
        }

        [Fact]
        public void LigarEnviaCadaPosicaoDoAlunoEOIndicadorPisca()
        {
            Assert.Contains("Ana Pereira | Switch on", LigarAna());
            var telas = new List<string>();
            for (int i = 0; i < 5; i++)
                telas.Add(Run("wait 0.5"));
            // Over five half-second waits the indicator alternates between the Lig and Lig1 images
            // and never shows Des.
            Assert.Contains(telas, t => t.Contains("Image Lig:"));
            Assert.Contains(telas, t => t.Contains("Image Lig1:"));
            Assert.DoesNotContain(telas, t => t.Contains("Image Des:"));

            Run("gps -23.5 -46.6");

            Assert.Equal(("-23.5", "-46.6", true), escola.Chegando("1001"));
            // The second student was not switched on, so nothing was sent for it.
            Assert.Null(escola.Chegando("1002"));
        }

        [Fact]
        public void DesligarParaDeOuvirEAvisaOFim()
        {
            LigarAna();
            Run("gps -23.5 -46.6");

            // Switching off keeps the last position and flags it off; a later fix no longer
            // changes the stored record.
            Assert.Contains("Ana Pereira | Switch off", Run("tap Ana Pereira", "wait 4"));
            Assert.Equal(("-23.5", "-46.6", false), escola.Chegando("1001"));

            Run("gps -23.6 -46.7");
            Assert.Equal(("-23.5", "-46.6", false), escola.Chegando("1001"));
        }

        [Fact]
        public void DoisAlunosLigadosRecebemCadaPosicaoEDesligamUmDeCadaVez()
        {
            LigarAna();
            Run("tap Bruno Pereira", "gps -23.5 -46.6");
            Assert.Equal(("-23.5", "-46.6", true), escola.Chegando("1001"));
            Assert.Equal(("-23.5", "-46.6", true), escola.Chegando("1002"));

            // Turning the first student off leaves the second on, so the next fix updates only the
            // second.
            Assert.Contains("Bruno Pereira | Switch on", Run("tap Ana Pereira", "wait 4"));
            Run("gps -23.7 -46.8");
            Assert.Equal(("-23.5", "-46.6", true), escola.Chegando("1001"));
            Assert.Equal(("-23.7", "-46.8", true), escola.Chegando("1002"));

            Run("tap Bruno Pereira", "wait 4", "gps -23.8 -46.9");
            Assert.Equal(("-23.7", "-46.8", false), escola.Chegando("1002"));
        }

        [Fact]
        public void ListaQueNaoChegaAvisa()
        {
            EntrarSemTutorial();
            Run("tap Est", "back");
            SemServidor();

            Assert.Contains(Erro, Run("tap Est"));
        }

        [Fact]
        public void FinanceiroListaOsBoletosAbertosEACopiaALinhaDigitavel()
        {
            EntrarSemTutorial();

            var tela = Run("tap Fin");
            Assert.Contains("1. Mensalidade 12/2026 | Vencimento: 10/12/2026 | Valor: 850,00 | 23790.50400 41991.234567 89012.345678 2 91540000085000", tela);
            Assert.Contains("2. Material didático", tela);
            Assert.DoesNotContain("Mensalidade 11/2026", tela);

            // Selecting the second slip copies its payment line to the clipboard.
            Run("select 2");
            Assert.Equal("23790.50400 41991.234567 89012.345678 3 91640000032000", phone.ClipBoard.Text);
        }
    }
}
