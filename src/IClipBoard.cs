namespace App1
{
    public interface IClipBoard
    {
        void Cut(string selectedtext);

        /// <summary>
        /// Takes the student details as separate strings and returns one string.
        /// </summary>
        string dados(string escola, string nomeAluno, string codigo, string foto, string curso, string token, string etapa, string turma);
        //tamanho do dispositivo que esta executando
        string dispositivoSize();

    }
}
