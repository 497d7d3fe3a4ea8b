/*
 * Validates an XML string against one XSD file by reading it to the end through a
 * schema-validating XmlReader; each validation message is collected in Erros, and Validar returns
 * true only when no message was raised.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace Garlavel
{
    /// <summary>
    /// Validação de um XML contra o seu schema (XSD).
    /// </summary>
    public class ValidaXML
    {
        public List<string> Erros { get; private set; }

        public bool Validar(string xml, string arquivoXsd)
        {
            // Replaced on every call, so Erros holds only the messages of the last document
            // validated.
            Erros = new List<string>();

            XmlReaderSettings config = new XmlReaderSettings();
            config.ValidationType = ValidationType.Schema;
            config.Schemas.Add(null, arquivoXsd);
            config.ValidationEventHandler += (sender, e) => Erros.Add(e.Message);

            using (XmlReader leitor = XmlReader.Create(new StringReader(xml), config))
            {
                while (leitor.Read())
                {
                }
            }

            return Erros.Count == 0;
        }
    }
}
