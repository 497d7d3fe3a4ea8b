// Stand-in for SEFAZ's national web services (RecepcaoEvento 4.00 and NFeDistribuicaoDFe), not the real service.
using System;
using System.Threading;

namespace Garlavel.Sefaz
{
    /// <summary>
    /// Console entry point: mono Sefaz.exe &lt;porta&gt; &lt;pasta&gt;.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int porta;
            if (args.Length != 2 || !int.TryParse(args[0], out porta) || porta < 1 || porta > 65535)
            {
                Console.Error.WriteLine("Uso: mono Sefaz.exe <porta> <pasta com os XML das NF-e>");
                return 2;
            }

            using (Servidor servidor = new Servidor(porta, args[1]))
            {
                try
                {
                    servidor.Iniciar();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Erro ao iniciar: " + e.Message);
                    return 1;
                }
                Console.WriteLine("SEFAZ (stand-in) escutando em {0} com {1} NF-e de {2}",
                    servidor.Endereco, servidor.QuantidadeNotas, args[1]);

                // Interactive: stop on Enter (or end of input). Otherwise run until killed.
                if (Console.IsInputRedirected)
                    new ManualResetEvent(false).WaitOne();
                else
                    Console.ReadLine();
            }
            return 0;
        }
    }
}
