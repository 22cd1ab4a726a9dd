using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App1.Tests
{
    /// <summary>A new start of the app on the phone's stand-in, with an empty app storage and a new school API stand-in.</summary>
    public abstract class Tela
    {
        protected readonly string propriedades = Path.GetTempFileName();
        protected readonly Api.Escola escola;
        protected Phone phone;

        protected Tela()
        {
            File.Delete(propriedades);
            escola = new Api.Escola { Log = Phone.Print }.Start();
            Phone.PendingRequests = () => escola.Pending;
            phone = new Phone(propriedades);
            Phone.TakeLog();
        }

        protected string Run(params string[] comandos)
        {
            string tela = null;
            foreach (var comando in comandos)
                tela = phone.Run(comando);
            return tela;
        }

        protected string Entrar(string codigo = "1001", string senha = "1234") =>
            Run("type txtLogin " + codigo, "type txtSenha " + senha, "tap entrar");

        /// <summary>Logs in and leaves the tutorial overlay behind.</summary>
        protected string EntrarSemTutorial(string codigo = "1001", string senha = "1234")
        {
            Entrar(codigo, senha);
            return Run("tap OK");
        }
    }
}
