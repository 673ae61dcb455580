/*
 * Produces an enveloped XAdES-BES signature over an XML document. FirmarXml loads the XML with
 * whitespace preserved, opens the PKCS#12 file, calls Firmar and writes out the signed text.
 * Firmar builds ids that share a random suffix, a KeyInfo with the certificate and public key, and
 * a separate document holding the signed qualifying properties. It then signs three references
 * (the properties, the KeyInfo and the element with Id comprobante) and appends the resulting
 * ds:Signature to the root. FirmaXades lets the signer resolve the ids of nodes that sit outside
 * the document during ComputeSignature.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace WebApiRest.Services.PassStoreKS
{
    // Firma XAdES-BES (enveloped, RSA-SHA1) de un comprobante electrónico con el certificado PKCS#12 del emisor.
    public class Signer
    {
        /// <summary>
        /// XAdES 1.3.2 namespace for the qualifying properties; DsNs is the XML-DSig namespace used
        /// for the ds elements.
        /// </summary>
        private const string XadesNs = "http://uri.etsi.org/01903/v1.3.2#";
        private const string DsNs = SignedXml.XmlDsigNamespaceUrl;

        public void FirmarXml(string rutaXml, string rutaCertificado, string claveCertificado, string rutaFirmado)
        {
            // A wrong password or an unreadable file throws here, before the XML is loaded; the
            // certificate is disposed after the signed file is written.
            using (var certificado = new X509Certificate2(rutaCertificado, claveCertificado, X509KeyStorageFlags.Exportable))
            {
                // PreserveWhitespace keeps the text exactly as loaded, since the digest over
                // #comprobante depends on every character, whitespace included.
                var documento = new XmlDocument { PreserveWhitespace = true };
                documento.Load(rutaXml);
                Firmar(documento, certificado);
                // File.WriteAllText writes UTF-8 without a byte-order mark and overwrites
                // rutaFirmado if it exists.
                File.WriteAllText(rutaFirmado, documento.OuterXml);
            }
        }

        public void Firmar(XmlDocument documento, X509Certificate2 certificado)
        {
            // One six-digit number from 100000 to 999998 (Next's upper bound is exclusive)
            // suffixes every id. For example, 123456 gives Signature123456,
            // Signature123456-SignedProperties123456 and Certificate123456, none of which may
            // clash with Ids already in the document.
            string numero = new Random().Next(100000, 999999).ToString();
            string idFirma = "Signature" + numero;
            string idPropiedades = idFirma + "-SignedProperties" + numero;
            string idCertificado = "Certificate" + numero;

            // The KeyInfo gets an Id so it can itself be a signed reference; it carries the X.509
            // certificate and the RSA public key value.
            var keyInfo = new KeyInfo { Id = idCertificado };
            keyInfo.AddClause(new KeyInfoX509Data(certificado));
            keyInfo.AddClause(new RSAKeyValue(certificado.GetRSAPublicKey()));

            string idReferencia = "Reference-ID-" + numero;
            // The properties are built before the SignedXml, so their Target and ObjectReference
            // can name idFirma and idReferencia ahead of time.
            var propiedades = PropiedadesFirmadas(certificado, idFirma, idPropiedades, idReferencia);
            // SigningKey is the certificate's RSA private key; a certificate without one leaves it
            // null, and ComputeSignature then fails.
            var firma = new FirmaXades(documento, propiedades.OwnerDocument, keyInfo.GetXml())
            {
                SigningKey = certificado.GetRSAPrivateKey(),
                KeyInfo = keyInfo
            };
            // The signature Id must equal idFirma, because the QualifyingProperties Target points
            // to it.
            firma.Signature.Id = idFirma;
            // SignedInfo uses inclusive C14N without comments and RSA-SHA1, both set explicitly.
            firma.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            firma.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

            // Three references, in this order: the SignedProperties (typed as XAdES signed
            // properties), the KeyInfo, and the element whose Id is comprobante. A document
            // without that Id makes ComputeSignature fail.
            var refPropiedades = new Reference("#" + idPropiedades) { DigestMethod = SignedXml.XmlDsigSHA1Url, Type = "http://uri.etsi.org/01903#SignedProperties" };
            var refCertificado = new Reference("#" + idCertificado) { DigestMethod = SignedXml.XmlDsigSHA1Url };
            var refComprobante = new Reference("#comprobante") { DigestMethod = SignedXml.XmlDsigSHA1Url, Id = idReferencia };
            // The enveloped transform excludes the signature from the digested content; this is
            // needed when the referenced element is the root that later receives the Signature.
            refComprobante.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            firma.AddReference(refPropiedades);
            firma.AddReference(refCertificado);
            firma.AddReference(refComprobante);

            // The properties travel inside a ds:Object whose Data is the owner document's child
            // nodes, that is, the QualifyingProperties element.
            var objeto = new DataObject();
            objeto.Data = propiedades.OwnerDocument.ChildNodes;
            firma.AddObject(objeto);

            // Digests every reference and signs SignedInfo; any change to the referenced content
            // after this point breaks verification.
            firma.ComputeSignature();
            // GetXml belongs to another XmlDocument, so it is imported first and then appended as
            // the last child of the root element.
            documento.DocumentElement.AppendChild(documento.ImportNode(firma.GetXml(), true));
        }

        // xades:QualifyingProperties con la hora de firma y el certificado firmante; declara los espacios de nombres que tendrá
        // dentro de la firma para que su forma canónica sea la misma al firmar y al verificar.
        private static XmlElement PropiedadesFirmadas(X509Certificate2 certificado, string idFirma, string idPropiedades, string idReferencia)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            var calificadas = doc.CreateElement("xades", "QualifyingProperties", XadesNs);
            // Writing xmlns as an attribute puts the default ds namespace declaration into the
            // serialized form without changing the namespace of the elements created in code.
            calificadas.SetAttribute("xmlns", DsNs);
            calificadas.SetAttribute("Target", "#" + idFirma);
            doc.AppendChild(calificadas);
            var firmadas = Elemento(calificadas, "xades", "SignedProperties", XadesNs);
            // Declares ds, xades and the default namespace on SignedProperties too, since that
            // element alone is the target of its digest.
            firmadas.SetAttribute("xmlns", DsNs);
            firmadas.SetAttribute("xmlns:xades", XadesNs);
            firmadas.SetAttribute("xmlns:ds", DsNs);
            firmadas.SetAttribute("Id", idPropiedades);
            var propiedadesFirma = Elemento(firmadas, "xades", "SignedSignatureProperties", XadesNs);
            // Local time with its offset, in the format yyyy-MM-ddTHH:mm:sszzz, where zzz gives an
            // offset such as -05:00.
            Elemento(propiedadesFirma, "xades", "SigningTime", XadesNs).InnerText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            var cert = Elemento(Elemento(propiedadesFirma, "xades", "SigningCertificate", XadesNs), "xades", "Cert", XadesNs);
            var digest = Elemento(cert, "xades", "CertDigest", XadesNs);
            Elemento(digest, "ds", "DigestMethod", DsNs).SetAttribute("Algorithm", SignedXml.XmlDsigSHA1Url);
            // CertDigest is the SHA-1 of the certificate's DER bytes, base64-encoded.
            using (var sha1 = SHA1.Create())
                Elemento(digest, "ds", "DigestValue", DsNs).InnerText = Convert.ToBase64String(sha1.ComputeHash(certificado.RawData));
            var emisor = Elemento(cert, "xades", "IssuerSerial", XadesNs);
            // Issuer is the .NET distinguished-name string of the issuing authority.
            Elemento(emisor, "ds", "X509IssuerName", DsNs).InnerText = certificado.Issuer;
            // GetSerialNumber returns the serial least-significant byte first, and BigInteger
            // reads bytes as little-endian two's complement, so SinSigno adds a zero high byte to
            // keep the value positive. Example: the single byte 0x80 alone reads as -128, but with
            // the extra 0x00 it reads as 128.
            Elemento(emisor, "ds", "X509SerialNumber", DsNs).InnerText = new System.Numerics.BigInteger(SinSigno(certificado.GetSerialNumber())).ToString();
            // DataObjectFormat points at the comprobante reference through idReferencia and
            // describes it as text/xml.
            var formato = Elemento(Elemento(firmadas, "xades", "SignedDataObjectProperties", XadesNs), "xades", "DataObjectFormat", XadesNs);
            formato.SetAttribute("ObjectReference", "#" + idReferencia);
            Elemento(formato, "xades", "Description", XadesNs).InnerText = "contenido comprobante";
            Elemento(formato, "xades", "MimeType", XadesNs).InnerText = "text/xml";
            return calificadas;
        }

        /// <summary>
        /// Creates the child in the parent's owner document with the given prefix and namespace,
        /// appends it last, and returns it for further nesting.
        /// </summary>
        private static XmlElement Elemento(XmlElement padre, string prefijo, string nombre, string ns)
        {
            var elemento = padre.OwnerDocument.CreateElement(prefijo, nombre, ns);
            padre.AppendChild(elemento);
            return elemento;
        }

        private static byte[] SinSigno(byte[] serial)
        {
            // The copy leaves the added last byte as zero, and in little-endian order that byte is
            // the most significant one.
            var bytes = new byte[serial.Length + 1];
            Array.Copy(serial, bytes, serial.Length);
            return bytes;
        }

        // SignedXml encuentra por su Id las propiedades firmadas y el KeyInfo, que aún no están en el documento al firmar.
        private class FirmaXades : SignedXml
        {
            /// <summary>
            /// propiedades is the separate document holding QualifyingProperties; keyInfo is the
            /// KeyInfo XML whose Id is checked first.
            /// </summary>
            private readonly XmlDocument propiedades;
            private readonly XmlElement keyInfo;

            public FirmaXades(XmlDocument documento, XmlDocument propiedades, XmlElement keyInfo) : base(documento)
            {
                this.propiedades = propiedades;
                this.keyInfo = keyInfo;
            }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                // Lookup order is the KeyInfo element, then the signed document, then the
                // properties document; the result is null if none matches.
                if (keyInfo.GetAttribute("Id") == idValue)
                    return keyInfo;
                return base.GetIdElement(document, idValue) ?? base.GetIdElement(propiedades, idValue);
            }
        }
    }
}
