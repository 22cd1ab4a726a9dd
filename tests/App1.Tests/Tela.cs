using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App1.Tests
{
    /// <summary>A new start of the app on the phone's stand-in, with an empty app storage.</summary>
    public abstract class Tela
    {
        protected readonly Phone phone;

        protected Tela()
        {
            var propriedades = Path.GetTempFileName();
            File.Delete(propriedades);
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
    }
}
