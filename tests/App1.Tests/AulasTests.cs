/*
 * Drives the app through the Tela base class with text commands such as tap, select, menu, back
 * and wait, then checks the screen text that Run returns, which starts with the page's name after
 * "==". The tests cover the Aulas page, its SalaVirtual and pgConteudo lists, opening a post or a
 * lesson, and switching the student from the menu.
 */
using Host;
using Xunit;

namespace App1.Tests
{
    public class AulasTests : Tela
    {
        [Fact]
        public void AulasAbreSalaVirtualEConteudo()
        {
            EntrarSemTutorial();

            Assert.StartsWith("== Aulas", Run("tap Aul"));
            Assert.StartsWith("== SalaVirtual", Run("tap salaVirtualbt"));
            Run("back");
            Assert.StartsWith("== pgConteudo", Run("tap conteudobt"));
            Assert.DoesNotContain("api http://", Phone.TakeLog());
        }

        [Fact]
        public void AlunosQueNaoChegamAvisam()
        {
            EntrarSemTutorial();
            Run("tap Aul", "back");
            // Aulas is opened once while the server still answers, so the tap after SemServidor
            // checks that a page visited before still shows Erro.
            SemServidor();

            Assert.Contains(Erro, Run("tap Aul"));
        }

        [Fact]
        public void SalaVirtualListaOsPostsEAbreOEnderecoSemAcentos()
        {
            EntrarSemTutorial();
            var tela = Run("tap Aul", "tap salaVirtualbt");

            Assert.Contains("1. 10/11 - Matemática | Vídeo: frações no dia a dia | Prazo: 17/11/2026", tela);
            // The second post's address is expected without accents in its disciplina value.
            Assert.Contains("WebView: http://salavirtual.escola.example/posts/2?disciplina=Portugues", Run("select 2"));
        }

        [Fact]
        public void ConteudoCortadoAbreAAulaComQuebrasDeLinha()
        {
            EntrarSemTutorial();
            var tela = Run("tap Aul", "tap conteudobt");

            // The list cuts the lesson text with "...", while the opened page shows the full text
            // with its line breaks as CRLF.
            Assert.Contains("2. 13/10 - Matemática | Frações equivalentes e simplificação Exe...", tela);
            tela = Run("select 2");
            Assert.StartsWith("== ConteudoPage", tela);
            Assert.Contains("Label conteudop: Frações equivalentes e simplificação\r\nExercícios da página 42", tela);
            Assert.Contains("Label tarefap: Lista de frações\r\nEntregar na sexta", tela);
        }

        [Fact]
        public void AulaSemConteudoAbreComATarefa()
        {
            // A second student's login, whose lesson has a task but no content.
            EntrarSemTutorial("2001", "abcd");

            Assert.Contains("1. 19/11 - Educação Física", Run("tap Aul", "tap conteudobt"));
            Assert.Contains("Label tarefap: Trazer tênis", Run("select 1"));
        }

        [Fact]
        public void DepoisDeTrocarOAlunoCadaToqueAbreUmaPagina()
        {
            EntrarSemTutorial();
            // After the student is switched twice, select 1 runs twice, and a single back must
            // return to the list, so each selection opened only one page.
            Run("tap Aul", "tap conteudobt", "menu", "select 2", "menu", "select 1", "select 1");
            Assert.StartsWith("== pgConteudo", Run("back"));

            Run("back", "tap salaVirtualbt", "menu", "select 2", "menu", "select 1", "select 1");
            Assert.StartsWith("== SalaVirtual", Run("back"));
        }

        [Fact]
        public void MenusTrocamOAlunoERecarregam()
        {
            EntrarSemTutorial();
            Assert.Contains("Label txtRodape: Bruno Pereira", Run("tap Aul", "menu", "select 2", "menu"));

            // wait 1.5 lets the reload after the switch finish before the page is left.
            Run("select 1", "wait 1.5", "back");
            Assert.Contains("1. 12/11 - Física | Leis de Newton", Run("tap Aul", "tap conteudobt", "menu", "select 2"));

            Run("back");
            Assert.Contains("Nenhum conteúdo encontrado", Run("tap salaVirtualbt", "menu", "select 1", "menu", "select 2"));
        }
    }
}
