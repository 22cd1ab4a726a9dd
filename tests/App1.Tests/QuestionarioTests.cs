/*
 * Covers the development report, whose questionnaire screen lists blocks that either split into
 * divisions or lead straight to answers. Selecting a block asks for confirmation, answered OK, and
 * the phase chosen on btPrincipal is carried into the division and answer screens. Failure cases
 * check that each screen shows the error and removes its loading indicator.
 */
using Host;
using Xunit;

namespace App1.Tests
{
    public class QuestionarioTests : Tela
    {
        /// <summary>
        /// Logs in and opens the questionnaire, returning its first screen.
        /// </summary>
        string AbrirQuestionario()
        {
            EntrarSemTutorial();
            return Run("tap Rel");
        }

        [Fact]
        public void MostraOQuestionarioEAFaseEscolhidaValeNasRespostas()
        {
            var tela = AbrirQuestionario();
            Assert.Contains("Label tituloQuest: Relatório de Desenvolvimento", tela);
            Assert.Contains("Label descricaoTitulo: Acompanhamento semestral do aluno", tela);
            Assert.Contains("Button btPrincipal [1º Semestre]", tela);
            Assert.Contains("1. Socialização e convivência\n  2. Aprendizagem por área\n  3. Registros em imagem", tela);

            Run("tap btPrincipal", "answer 2º Semestre");
            // Selecting a block brings up a prompt; answering OK opens the answers for the chosen
            // phase, which here has none, so the empty layout shows instead of a list.
            tela = Run("select 1", "answer OK");

            Assert.StartsWith("== QuestionarioResposta", tela);
            Assert.Contains("Label txtDescriFase: 2º Semestre", tela);
            Assert.Contains("StackLayout semDados", tela);
            Assert.DoesNotContain("ListView", tela);
        }

        [Fact]
        public void BlocoDivididoAbreAsDivisoesEOutroBlocoAsRespostas()
        {
            AbrirQuestionario();

            var tela = Run("select 2");
            Assert.StartsWith("== QuestionarioDivisao: Relatório de Desenvolvimento", tela);
            Assert.Contains("Label NomeAluno: Nome: Ana Pereira", tela);
            Assert.Contains("Label TurmaAluno: Turma: 5A", tela);
            Assert.Contains("Label tituloQuest: Aprendizagem por área", tela);
            Assert.Contains("Label txtDescriFase: 1º Semestre", tela);
            Assert.Contains("1. Linguagens\n  2. Matemática", tela);

            // Inside the divisions screen the same select-then-OK step opens that division's
            // answers.
            tela = Run("select 2", "answer OK");
            Assert.StartsWith("== QuestionarioResposta", tela);
            Assert.Contains("1. Resolve problemas com as quatro operações? | Resposta: Sim, com autonomia", tela);

            tela = Run("back", "back", "select 1", "answer OK");
            Assert.StartsWith("== QuestionarioResposta", tela);
            Assert.Contains("1. Relaciona-se bem com os colegas? | Resposta: Sim, com todos", tela);
            Assert.DoesNotContain("api http://", Phone.TakeLog());
        }

        [Fact]
        public void CadaTelaQueNaoCarregaAvisaETiraOIndicador()
        {
            AbrirQuestionario();
            // The server stays away for the rest of the test, so every screen opened afterwards
            // must fail.
            SemServidor();

            var tela = Run("select 2");
            Assert.StartsWith("== QuestionarioDivisao", tela);
            Assert.Contains(Erro, tela);
            Assert.DoesNotContain("ActivityIndicatorLayout", tela);

            tela = Run("answer OK", "back", "select 1");
            Assert.StartsWith("== QuestionarioResposta", tela);
            Assert.Contains(Erro, tela);
            Assert.DoesNotContain("ActivityIndicatorLayout", tela);

            // Reopening Rel from the home screen checks the questionnaire screen itself.
            tela = Run("answer OK", "back", "back", "tap Rel");
            Assert.StartsWith("== QuestionarioDados", tela);
            Assert.Contains(Erro, tela);
            Assert.DoesNotContain("ActivityIndicatorLayout", tela);
        }

        [Fact]
        public void RespostaEmImagemMostraOEnderecoDaImagem()
        {
            AbrirQuestionario();

            // Image answers show the image address next to the question.
            var tela = Run("select 3", "answer OK");

            Assert.Contains("1. Desenho do semestre | http://docs.schoolportal.example/colegios/PRIBETRO/desenho-1001.png", tela);
        }
    }
}
