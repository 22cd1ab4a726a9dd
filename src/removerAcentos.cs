/*
 * Removes accents: FormD splits each accented letter into its base letter and combining marks, the
 * marks are dropped, and FormC recomposes the rest, so "ação" becomes "acao".
 */
using System.Globalization;
using System.Text;

namespace App1
{
    public static class removerAcentos
    {
        //devolve o texto sem os acentos
        public static string remover(string texto)
        {
            var semAcentos = new StringBuilder();
            foreach (var letra in texto.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(letra) != UnicodeCategory.NonSpacingMark)
                {
                    semAcentos.Append(letra);
                }
            }
            return semAcentos.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
