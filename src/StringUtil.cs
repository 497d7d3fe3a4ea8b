using System.Linq;

namespace Garlavel
{
    /// <summary>
    /// Funções de texto.
    /// </summary>
    public static class StringUtil
    {
        /// <summary>
        /// Só os dígitos 0-9 do texto; null dá texto vazio.
        /// </summary>
        public static string SomenteNumeros(string texto)
        {
            if (texto == null)
            {
                return string.Empty;
            }

            return new string(texto.Where(c => c >= '0' && c <= '9').ToArray());
        }
    }
}
