/*
 * Covers partial grades, detailed grades and the report card. Both grade screens pick a phase
 * through the btPrincipal action sheet, or by tapping a phase name, and reload the subject rows
 * for it, with a dash where no grade exists. The tutorial overlay and the side menu, with its
 * privacy page and student list, are checked per screen.
 */
using Host;
using Xunit;

namespace App1.Tests
{
    public class NotasTests : Tela
    {
        [Fact]
        public void NotasParciaisListaAsDisciplinasETrocaDeFase()
        {
            EntrarSemTutorial();
            var tela = Run("tap Not");
            Assert.Contains("1. Matemática | 8,5", tela);
            Assert.Contains("3. Ciências | -", tela);

            Assert.Contains("SHEET Escolha a Fase: [1º Bimestre] [2º Bimestre] [3º Bimestre] [Cancelar]", Run("tap btPrincipal"));
            // Choosing the second phase relabels the button and lists only that phase's subjects.
            tela = Run("answer 2º Bimestre");
            Assert.Contains("Button btPrincipal [2º Bimestre]", tela);
            Assert.Contains("1. Matemática | 9,0", tela);
            Assert.DoesNotContain("Português", tela);

            tela = Run("tap 1º Bimestre");
            Assert.Contains("Button btPrincipal [1º Bimestre]", tela);
            Assert.Contains("2. Português | 7,0", tela);
        }

        [Fact]
        public void TutorialDasNotasApareceAteSerMarcado()
        {
            EntrarSemTutorial();
            Assert.Contains("StackLayout LaytutNot", Run("tap Not"));
            // tutOk alone hides the tutorial for this visit only; it returns on the next visit
            // until imgCheck is ticked first.
            Assert.DoesNotContain("LaytutNot", Run("tap tutOk"));

            Run("back");
            Assert.Contains("StackLayout LaytutNot", Run("tap Not"));
            Run("tap imgCheck", "tap tutOk", "back");
            Assert.DoesNotContain("LaytutNot", Run("tap Not"));
        }

        [Fact]
        public void NotasDetalhadasMostramGruposEAvaliacoesEOAvisoSoSemNotas()
        {
            EntrarSemTutorial();
            Run("tap Not");

            // The first row repeats the subject grade, followed by group rows with weighting and
            // then evaluation rows; the empty-grades text appears only for a subject without
            // grades.
            var tela = Run("select 1");
            Assert.StartsWith("== NotasDetalhadas: Notas Detalhadas - Matemática", tela);
            Assert.Contains("1. Matemática | Nota:8,5", tela);
            Assert.Contains("2. Provas | Média ponderada | 7 | 8,0 | 10", tela);
            Assert.Contains("3. Prova 1 | 1 | 7,5 | 10", tela);
            Assert.DoesNotContain("Não existem nostas", tela);

            Run("back");
            Assert.Contains("1. Não existem nostas para esta disciplina nesta fase", Run("select 3"));
            Assert.DoesNotContain("api http://", Phone.TakeLog());
        }

        [Fact]
        public void FaseSemDisciplinasAvisaENaoAbreNada()
        {
            EntrarSemTutorial();
            Run("tap Not", "tap btPrincipal", "answer 3º Bimestre");

            // With no subjects in this phase, selecting a row stays on the list and shows the
            // no-information alert.
            var tela = Run("select 1");

            Assert.StartsWith("== NotasParciais", tela);
            Assert.Contains("ALERT : Não existem informações para esta fase [OK]", tela);
        }

        [Fact]
        public void BoletimMostraComponentesENotasPorFase()
        {
            EntrarSemTutorial();
            var tela = Run("tap Bol");
            // Column headers are the subject, N1, N2, REC and MF, and each row fills them in that
            // order.
            Assert.Contains("Label: Disciplina\nLabel: N1\nLabel: N2\nLabel: REC\nLabel: MF\n", tela);
            Assert.Contains("1. Matemática | 8,5 | 7,0 | - | 7,8", tela);

            Run("tap btPrincipal");
            tela = Run("answer 2º Bimestre");
            Assert.Contains("Button btPrincipal [2º Bimestre]", tela);
            Assert.Contains("1. Matemática | 9,0 | - | - | -", tela);
            Assert.DoesNotContain("api http://", Phone.TakeLog());
        }

        [Theory]
        [InlineData("Not", "http://portal-escolar.example/politica-privacidade/", "1. Notas ainda não lançadas")]
        [InlineData("Bol", "http://www.portal-escolar.example/politica-privacidade/", "1. Física | 6,0 | - | - | -")]
        public void MenuAbreAPoliticaDePrivacidadeETrocaOAluno(string bloco, string politica, string doOutroAluno)
        {
            EntrarSemTutorial();
            Run("tap " + bloco);

            Assert.Contains("WebView: " + politica, Run("menu", "tap layPriv"));
            Run("back");
            // After returning from the privacy page, select 2 picks the second student and the
            // block reloads with that student's rows.
            Assert.Contains(doOutroAluno, Run("select 2"));
        }
    }
}
