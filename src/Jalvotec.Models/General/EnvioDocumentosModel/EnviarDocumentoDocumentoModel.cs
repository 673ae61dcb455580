/*
 * One document to be sent: its id, TiposDocumento kind, file bytes and file name, sequential
 * number and recipient address.
 */
namespace Jalvotec.Models.General.EnvioDocumentosModel
{
    public class EnviarDocumentoDocumentoModel
    {
        public long IdDocumento { get; set; }
        public TiposDocumento Tipo { get; set; }
        public byte[] Archivo { get; set; }
        public string NombreArchivo { get; set; }
        public string Secuencial { get; set; }
        public string Correo { get; set; }
    }
}
