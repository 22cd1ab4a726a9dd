/*
 * Contract with a single parameterless method, conect, returning a string.
 */
namespace App1
{
    public interface Conexao{ 
        string conect();
    }
}
