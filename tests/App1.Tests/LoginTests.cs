/*
 * Covers login, student switching and logout. A successful login shows the first student's home
 * screen with counters and only the access icons that student has, and the menu switches student
 * while logging the chosen school, name and id. Failure cases check the alerts for a wrong
 * password, no connection and tokens the backend has forgotten.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Host;
using Xunit;

namespace App1.Tests
{
    public class LoginTests : Tela
    {
        [Fact]
        public void EntrarAbreInicialDoAlunoComAcessosEContagens()
        {
            var tela = Entrar();

            Assert.StartsWith("== Inicial", tela);
            Assert.Contains("Label: Ana Pereira", tela);
            Assert.Contains("Label: Ensino Fundamental", tela);
            Assert.Contains("Label: 5º Ano A", tela);
            Assert.Contains("Label: 1001", tela);
            Assert.Contains("Label txtnot: 3", tela);
            Assert.Contains("Label txtnotCare: 4", tela);
            Assert.Contains("Image Aul: aulas.png", tela);
            Assert.DoesNotContain("Aul1", tela);
            Assert.DoesNotContain("api http://", Phone.TakeLog());
        }

        [Fact]
        public void SenhaErradaAvisaEFicaNoLogin()
        {
            var tela = Entrar(senha: "9999");

            Assert.StartsWith("== Login", tela);
            Assert.Contains("ALERT Erro: Senha ou Login Incorretos", tela);
        }

        [Fact]
        public void SemConexaoAvisa()
        {
            Run("offline");
            var tela = Entrar();

            Assert.StartsWith("== Login", tela);
            Assert.Contains("ALERT Erro: Verifique sua Conexão com a internet", tela);
        }

        [Fact]
        public void TutorialApareceNaPrimeiraEntradaEDepoisNaoMais()
        {
            Assert.Contains("StackLayout LaytutIni", Entrar());
            Run("tap imgCheck");
            Assert.DoesNotContain("LaytutIni", Run("tap OK"));

            // A new Phone built on the same propriedades sees what the first session stored, so
            // ticking imgCheck keeps the tutorial hidden.
            phone = new Phone(propriedades);
            Assert.DoesNotContain("LaytutIni", Entrar());
        }

        [Fact]
        public void MenuTrocaOAluno()
        {
            EntrarSemTutorial();

            var tela = Run("menu", "select 2");

            // The second student has no finance or care tiles and shows the alternative classes
            // icon; switching back restores the care counter.
            Assert.Contains("dados: PRIBETRO;Bruno Pereira;1002", Phone.TakeLog());
            Assert.Contains("Label: Bruno Pereira", tela);
            Assert.Contains("Label: 1002", tela);
            Assert.Contains("Label txtnot: 0", tela);
            Assert.Contains("Image Aul1: salavirtual.png", tela);
            Assert.DoesNotContain("Image Fin", tela);
            Assert.DoesNotContain("txtnotCare", tela);

            Assert.Contains("StackLayout btCare\nLabel txtnotCare: 4", Run("menu", "select 1"));
        }

        [Fact]
        public void TrocaSemConexaoCarregaQuandoAConexaoVolta()
        {
            EntrarSemTutorial();
            // The first switch happens offline; selecting again once online must load the second
            // student.
            Run("offline", "menu", "select 2", "online");

            var tela = Run("menu", "select 2");

            Assert.Contains("Image Aul1: salavirtual.png", tela);
            Assert.DoesNotContain("Image Fin", tela);
        }

        [Fact]
        public void SairVoltaAoLoginSozinho()
        {
            EntrarSemTutorial();

            var tela = Run("menu", "tap sair");

            Assert.StartsWith("== Login", tela);
            // Logout leaves only the login page on the navigation stack.
            Assert.Single(phone.App.MainPage.Navigation.NavigationStack);
        }

        [Fact]
        public void SairSoltaAPaginaInicial()
        {
            EntrarSemTutorial();
            var inicial = PaginaDeCima();

            // The waits let pending delayed work finish before collecting; two collections around
            // WaitForPendingFinalizers also free objects that were kept alive only for
            // finalization.
            Run("wait 9", "menu", "tap sair", "wait 6");
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            Assert.False(inicial.IsAlive);
        }

        /// <summary>
        /// NoInlining keeps the page reference inside this frame, so no local in the test method
        /// roots the page and only the WeakReference points at it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        WeakReference PaginaDeCima() => new WeakReference(phone.App.MainPage.Navigation.NavigationStack.Last());

        [Fact]
        public void TokenExpiradoVoltaAoLogin()
        {
            EntrarSemTutorial();
            // Dropping the backend tokens makes the next call, a student switch, fail with the
            // token alert; answering OK returns to login.
            escola.EsquecerTokens();

            var tela = Run("menu", "select 2");
            Assert.Contains("ALERT O Token é inválido: Reiniciar Sessão [OK]", tela);

            Assert.StartsWith("== Login", Run("answer OK"));
        }
    }
}
