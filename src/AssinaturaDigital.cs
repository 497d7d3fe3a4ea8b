/*
 * Signs one element of an NF-e style XML string with an enveloped XML-DSig signature and reports
 * the outcome through two properties instead of exceptions. Assinar loads the text, requires
 * exactly one element with the given tag, builds an RSA-SHA1 signature whose reference points at
 * that element's Id attribute, and appends the Signature to the element's parent. On success
 * XMLStringAssinado holds the whole signed document; every failure, including any exception,
 * returns Erro with the reason in mensagemResultado.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Garlavel
{
    public enum Situacoes
    {
        OK,
        Erro
    }

    /// <summary>
    /// Assinatura XML-DSig envelopada de um elemento pelo seu Id, como a NF-e pede.
    /// </summary>
    public class AssinaturaDigital
    {
        /// <summary>
        /// Set only on success, so after an Erro it still holds the previous call's output (or
        /// null).
        /// </summary>
        public string XMLStringAssinado { get; private set; }

        public string mensagemResultado { get; private set; }

        public Situacoes Assinar(string xml, string elemento, X509Certificate2 certificado)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // Whitespace is kept so the text that is digested and signed is the document as
                // given and as written back out through OuterXml.
                doc.PreserveWhitespace = true;
                doc.LoadXml(xml);

                XmlNodeList nos = doc.GetElementsByTagName(elemento);
                // The tag is matched anywhere in the document; zero or repeated matches both fail,
                // e.g. two NFe elements give "tem 2".
                if (nos.Count != 1)
                {
                    mensagemResultado = string.Format("Erro: O XML deve ter um elemento [{0}], tem {1}", elemento, nos.Count);
                    return Situacoes.Erro;
                }
                XmlElement no = (XmlElement)nos[0];

                SignedXml assinatura = new SignedXml(doc);
                assinatura.SigningKey = certificado.PrivateKey;
                assinatura.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                // The tag name only picks the element; SignedXml locates what to digest through
                // this Id value.
                Reference referencia = new Reference("#" + no.GetAttribute("Id"));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                // Enveloped first, then C14N: a Signature inside the referenced element is
                // excluded from the digest, and the rest is canonicalized before hashing.
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);

                KeyInfo keyInfo = new KeyInfo();
                // Embeds the certificate so a receiver can verify without looking it up elsewhere.
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.KeyInfo = keyInfo;

                // Must come after the reference and KeyInfo are set; GetXml below reads the
                // computed result.
                assinatura.ComputeSignature();

                // The signature goes right after the signed element, inside its parent.
                no.ParentNode.AppendChild(doc.ImportNode(assinatura.GetXml(), true));

                XMLStringAssinado = doc.OuterXml;
                mensagemResultado = "Assinatura realizada com sucesso";
                return Situacoes.OK;
            }
            catch (Exception ex)
            {
                mensagemResultado = "Erro: Falha ao assinar o XML [" + ex.Message + "]";
                return Situacoes.Erro;
            }
        }
    }
}
