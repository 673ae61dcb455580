/*
 * Maps the SRI authorization reply for XmlSerializer: the response holds one autorizaciones
 * element, which holds one autorizacion, whose mensajes hold one mensaje. Because each level is a
 * single property, a repeated child is not read as a list. Element names carry no namespace, so
 * they must match the reply as written.
 */
using System;
using System.Xml.Serialization;

namespace WebApiRest.Services
{
    // Respuesta del servicio de autorización del SRI (elemento RespuestaAutorizacionComprobante).
    [XmlRoot("RespuestaAutorizacionComprobante")]
    public class CRespuestaAutorizacion
    {
        [XmlElement("claveAccesoConsultada")]
        public string ClaveAccesoConsultada { get; set; }

        [XmlElement("autorizaciones")]
        public CAutorizaciones Comprobantes { get; set; }
    }

    public class CAutorizaciones
    {
        [XmlElement("autorizacion")]
        public CAutorizacion Autorizacion { get; set; }
    }

    public class CAutorizacion
    {
        [XmlElement("estado")]
        public string Estado { get; set; }

        [XmlElement("numeroAutorizacion")]
        public string NumeroAutorizacion { get; set; }

        /// <summary>
        /// Read as DateTime, so the reply text must be in xs:dateTime form or deserialization
        /// throws.
        /// </summary>
        [XmlElement("fechaAutorizacion")]
        public DateTime FechaAutorizacion { get; set; }

        [XmlElement("mensajes")]
        public CMensajes Mensajes { get; set; }
    }

    public class CMensajes
    {
        [XmlElement("mensaje")]
        public CMensaje Mensaje { get; set; }
    }

    public class CMensaje
    {
        [XmlElement("identificador")]
        public string identificador { get; set; }

        [XmlElement("mensaje")]
        public string mensaje { get; set; }

        [XmlElement("informacionAdicional")]
        public string informacionAdicional { get; set; }
    }
}
