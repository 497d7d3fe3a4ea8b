using System;

namespace Garlavel.Exemplo
{
    /// <summary>
    /// Exemplo de hospedeiro: faz a parte do ERP, que cria o controle Manifesto e lhe passa os
    /// comandos. Cada argumento vai para Executar, e cada resultado sai numa linha.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            using (Manifesto manifesto = new Manifesto())
            {
                foreach (string comando in args)
                {
                    Console.WriteLine(manifesto.Executar(comando));
                }
            }
        }
    }
}
