using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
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

        /// <summary>The school's server can't be reached (the connection is refused) until the returned action puts it back.
        /// Inicial takes any failed request of its own back to Login, so a test opens the page once before.</summary>
        protected static Action SemServidor()
        {
            var proxy = HttpClient.DefaultProxy;
            var fechada = new TcpListener(IPAddress.Loopback, 0);
            fechada.Start();
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)fechada.LocalEndpoint).Port);
            fechada.Stop();
            return () => HttpClient.DefaultProxy = proxy;
        }

        protected const string Erro = "ALERT Erro: Opps aconteceu um erro inesperado, tente novamente ! [OK]";

        /// <summary>Logs in and leaves the tutorial overlay behind.</summary>
        protected string EntrarSemTutorial(string codigo = "1001", string senha = "1234")
        {
            Entrar(codigo, senha);
            return Run("tap OK");
        }
    }
}
