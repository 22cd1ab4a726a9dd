/*
 * Drives the care area on the emulated phone through its categories, the teacher list and a
 * teacher conversation, checking screen text, the phone log and the backend object escola. Backend
 * changes such as a teacher reading or sending are made on escola directly and show up only after
 * a timed wait. Phone.TakeLog drains the log, so each call sees only what happened since the
 * previous call.
 */
using System;
using Host;
using Xunit;

namespace App1.Tests
{
    public class CareTests : Tela
    {
        /// <summary>
        /// Logs in, opens the teacher list and taps the row labelled professor, returning the
        /// conversation screen.
        /// </summary>
        string AbrirConversa(string professor = "Matemática")
        {
            EntrarSemTutorial();
            Run("tap care", "tap Mensagens");
            return Run("tap " + professor);
        }

        /// <summary>
        /// Cuts the screen from the first ordinal match of texto, so asserts skip earlier rows;
        /// Depois("abcXdef", "X") gives "Xdef". A missing texto makes IndexOf return -1, and
        /// Substring then throws.
        /// </summary>
        static string Depois(string tela, string texto) => tela.Substring(tela.IndexOf(texto, StringComparison.Ordinal));

        [Fact]
        public void CategoriasComContagemAbremAtividadesEMensagens()
        {
            EntrarSemTutorial();
            var tela = Run("tap care");
            Assert.Contains("Label: Atividades\nImage: not2.png\nLabel: 2", tela);
            Assert.Contains("Label: Mensagens\nImage: not2.png\nLabel: 2", tela);

            Assert.Contains("WebView: http://atividades.schoolportal.example/atividades/atividades_pais.html?escola=PRIBETRO&etapa=2026&curso=Ensino Fundamental&mat=Ensino Fundamental&turma=5A&req=0&aluno=1001", Run("tap Atividades"));
            Run("back");
            Assert.StartsWith("== ConectPessoas", Run("tap Mensagens"));
            Assert.DoesNotContain("api http://", Phone.TakeLog());
        }

        [Fact]
        public void ProfessoresComNaoLidasESemProfessorMostraAviso()
        {
            EntrarSemTutorial();
            var tela = Run("tap care", "tap Mensagens");
            Assert.Contains("Label: Marta Lima\nLabel: Matemática\nImage: not2.png\nLabel: 2\n", tela);
            Assert.Contains("Label: Paulo Reis\nLabel: Português\nStackLayout Rodape", tela);
            Assert.DoesNotContain("StackLayout msg", tela);

            // Switches to the second student, who has no teachers.
            Run("back", "back", "menu", "select 2");
            Assert.Contains("StackLayout msg\nLabel: Nenhum professor encontrado", Run("tap care", "tap Mensagens"));
        }

        [Fact]
        public void ConversaMarcaAsRecebidasComoLidasESemRespostaEscondeOEnvio()
        {
            var tela = AbrirConversa();
            Assert.StartsWith("== Conect", tela);
            // Opening the conversation logs gravarLido once; scrolling afterwards must not log it
            // again.
            Assert.Contains("gravarLido", Phone.TakeLog());
            Run("down");
            Assert.DoesNotContain("gravarLido", Phone.TakeLog());
            Assert.Contains("Label: Obrigado, professora. Lista 4 conferida.\nLabel: Enviado em 04/09/2026 08:03\nLabel: Lido em 04/09/2026 12:00", tela);
            Assert.Contains("Label: Mensagens Não Lidas\nImage: m.png\nLabel: Marta Lima\nLabel: A prova será na próxima terça.", tela);
            Assert.Contains("Button Enviar", tela);

            // After leaving the conversation, the reopened list shows the teacher image instead of
            // the unread badge, so the read marking reached the list.
            Run("back");
            tela = Run("back", "tap Mensagens");
            Assert.Contains("Label: Marta Lima\nLabel: Matemática\nImage: M", tela);
            Assert.DoesNotContain("Image: not2.png", tela);

            tela = Run("tap Português");
            Assert.Contains("Label: A Ana foi muito bem na redação.", tela);
            Assert.DoesNotContain("Editor texto", tela);
            Assert.DoesNotContain("Button Enviar", tela);
        }

        [Fact]
        public void EnviarGuardaAMensagemEMostraQuandoOProfessorLe()
        {
            Assert.Contains("Label txtNomeProf: Marta Lima\n", AbrirConversa());
            Assert.Contains("ALERT ERRO: O campo texto não pode ser vazio [OK]", Run("tap Enviar"));
            // The empty-text check stops the send before anything is logged as gravarMensagem.
            Assert.DoesNotContain("gravarMensagem", Phone.TakeLog());
            Run("tap OK");

            var tela = Run("type texto Ola professora", "tap Enviar");
            // The new bubble uses an unpadded day/month stamp built from DateTime.Now, unlike the
            // zero-padded dd/MM/yyyy read stamp checked below.
            Assert.Contains("Label: Ola professora\nLabel: Enviado em " + DateTime.Now.Day + "/" + DateTime.Now.Month + " às ", tela);
            Assert.DoesNotContain("Lido em", Depois(tela, "Ola professora"));

            // Marks the sent message as read on the backend; the read stamp appears only after the
            // 6.5 second wait.
            escola.ProfessorLe("1001", "MAT");
            Assert.Contains("Lido em " + DateTime.Now.ToString("dd/MM/yyyy"), Depois(Run("wait 6.5"), "Ola professora"));

            Assert.Contains("ALERT ERRO: O campo texto não pode ser vazio [OK]", Run("type texto", "tap Enviar"));
        }

        [Fact]
        public void ConversaFechadaParaDeConsultar()
        {
            AbrirConversa();
            // The first wait lets any already scheduled work run and TakeLog drains it, so the
            // next window shows only calls made after the screen closed.
            Run("back", "wait 4");
            Phone.TakeLog();

            Run("wait 4");

            Assert.DoesNotContain("listarMensagens", Phone.TakeLog());
        }

        [Fact]
        public void CadaTelaQueNaoCarregaAvisa()
        {
            EntrarSemTutorial();
            Run("tap care", "back");
            // SemServidor takes the server away and returns volta; each step calls volta and
            // answers the alert before reaching the next screen, so only the screen under test
            // fails to load.
            var volta = SemServidor();
            Assert.Contains(Erro, Run("tap care"));

            volta();
            Run("answer OK", "back", "tap care");
            volta = SemServidor();
            Assert.Contains(Erro, Run("tap Mensagens"));

            volta();
            Run("answer OK", "back", "tap Mensagens");
            SemServidor();
            var tela = Run("tap Matemática");
            Assert.Contains(Erro, tela);
            Assert.DoesNotContain("Não existem mensagens", tela);
        }

        [Fact]
        public void CarregarAnterioresPoeAPaginaDeCimaEEscondeOBotao()
        {
            var tela = AbrirConversa();
            Assert.Contains("Label txtAnt: Carregar mensagens anteriores", tela);
            Assert.DoesNotContain("lista 3", tela);

            tela = Run("tap CarregarAnt");
            Assert.DoesNotContain("Carregar mensagens anteriores", tela);
            // Takes the text between the MsgAnterior and LayChat layouts, so the older page must
            // land in its own block above the current chat.
            Assert.Contains("lista 1.", Depois(tela, "StackLayout MsgAnterior").Substring(0, Depois(tela, "StackLayout MsgAnterior").IndexOf("StackLayout LayChat")));
            Assert.True(tela.IndexOf("lista 3.") < tela.IndexOf("Lista 4 conferida"));
        }

        [Fact]
        public void MensagemNovaDoProfessorChegaNaConsultaSeguinte()
        {
            AbrirConversa();
            escola.ProfessorEnvia("1001", "MAT", "Amanhã não haverá aula.");

            // After 3.5 seconds the screen has picked up the backend message, shown with its
            // sender and an unread count of 1.
            var tela = Run("wait 3.5");

            Assert.Contains("Label: Marta Lima\nLabel: Amanhã não haverá aula.", tela);
            Assert.Contains("Image imgNot: not2.png\nLabel txtnotMenssagem: 1", tela);
        }
    }
}
