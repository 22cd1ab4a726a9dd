/*
 * Checks that a fresh app starts on the login page with login and password entries and an enter
 * button.
 */
using Xunit;

namespace App1.Tests
{
    public class InicioTests : Tela
    {
        [Fact]
        public void AppAbreNoLogin()
        {
            var tela = phone.Screen();

            Assert.StartsWith("== Login", tela);
            Assert.Contains("Entry txtLogin=", tela);
            Assert.Contains("Entry txtSenha=", tela);
            Assert.Contains("Button entrar", tela);
        }
    }
}
