/*
 * Builds a DocumentoElectronicoModel for one document by reading the header by key, its active
 * client and company, and its active detail lines, copying their fields across. It only reads and
 * writes nothing back. Any exception is logged with its stack trace and thrown again to the
 * caller.
 */
using AgricolaData.Entities;
using Jalvotec.Models;
using System;
using System.Linq;

namespace Jalvotec.Logic
{
    public partial class DocumentosElectronicosClient
    {
        /// <summary>
        /// An unknown id leaves docCabecera null, so the first query that reads it throws. The
        /// catch then logs and rethrows.
        /// </summary>
        public DocumentoElectronicoModel GetDatosDocumentElectronico(long IdDocumentoCabecera)
        {
            try
            {
                DocumentoElectronicoModel modelo = new DocumentoElectronicoModel();
                var docCabecera = _context.DocumentoCabecera.Find(IdDocumentoCabecera);

                // Inactive or missing client and company rows give null. The client fields then
                // keep the model defaults and the addresses stay null.
                var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == docCabecera.IdPersona);
                Empresa Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == docCabecera.IdEmpresa);

                modelo.IdDocumentoCabecera = IdDocumentoCabecera;
                modelo.IdTipoDocumento = docCabecera.IdTipoDocumento;
                modelo.IdEmpresa = docCabecera.IdEmpresa;
                modelo.IdEstablecimiento = docCabecera.IdEstablecimiento;
                modelo.IdPuntoVenta = docCabecera.IdPuntoVenta;
                modelo.FechaEmision = docCabecera.FechaEmision;
                modelo.FechaVencimiento = docCabecera.FechaVencimiento;
                if (persona != null)
                {
                    modelo.IdPersona = persona.IdPersona;
                    // Joins Ruc and RazonSocial with a space, for example "123" and "ABC" give
                    // "123 ABC".
                    modelo.NombrePersona = persona.Ruc + " " + persona.RazonSocial;
                    modelo.RUC = persona.Ruc;
                    modelo.CorreoReceptor = persona.Correo;
                }

                modelo.Descripcion = docCabecera.Descripcion;
                // Both addresses come from the company's Direccion, the same source
                // CrearDocumentoApi uses when storing them.
                modelo.DireccionMatriz = Empresa?.Direccion;
                modelo.DireccionSucursal = Empresa?.Direccion;
                modelo.Info1Direccion = docCabecera.Info1Direccion;
                modelo.Info2Email = docCabecera.Info2Email;
                modelo.IdFormaPago = docCabecera.IdFormaPago;
                modelo.ClaveAccesoXML = docCabecera.ClaveAccesoXML;
                modelo.Secuencial = docCabecera.Secuencial;
                modelo.NumDocumento = docCabecera.NumDocumento;
                modelo.ComprobantevSubtotal = docCabecera.ComprobantevSubtotal;
                modelo.ComprobantevIvatotal = docCabecera.ComprobantevIvatotal;
                modelo.ComprobantevSubtotal0 = docCabecera.ComprobantevSubtotal0;
                // A null stored subtotal becomes 0 in the model.
                modelo.ComprobantevSubtotal12 = docCabecera.ComprobantevSubtotal12.GetValueOrDefault();
                modelo.ComprobantevSubtotalNoIva = docCabecera.ComprobantevSubtotalNoIva;
                modelo.ComprobantevTotal = docCabecera.ComprobantevTotal;
                modelo.TotalDescuento = docCabecera.ComprobantevDescuentoTotal;
                modelo.PorcentajeDescuento = docCabecera.PorcentajeDescuento;
                // A null number of credit days becomes 0.
                modelo.DiasCredito = docCabecera.DiasCredito ?? 0;
                modelo.CodVendedor = docCabecera.CodVendedor;
                modelo.TipoDocumento = docCabecera.TipoDocumento?.Nombre;
                modelo.MensajeErrorCorreoEnviado = docCabecera.MensajeErrorCorreoEnviado;
                modelo.MensajeErrorDocAutorizado = docCabecera.MensajeErrorDocAutorizado;
                modelo.MensajeErrorDocRecibido = docCabecera.MensajeErrorDocRecibido;
                modelo.MensajeErrorDocRide = docCabecera.MensajeErrorDocRide;
                modelo.MensajeErrorDocXmlGenerado = docCabecera.MensajeErrorDocXmlGenerado;
                modelo.MensajeErrorocFirmado = docCabecera.MensajeErrorocFirmado;
                modelo.DocAnulado = docCabecera.DocAnulado;
                modelo.DocCobrado = docCabecera.DocCobrado;
                modelo.DocFirmado = docCabecera.DocFirmado;
                modelo.DocAutorizado = docCabecera.DocAutorizado;
                modelo.DocEnviar = docCabecera.DocEnviar;
                modelo.DocRecibido = docCabecera.DocRecibido;
                modelo.DocRide = docCabecera.DocRide;
                modelo.DocXmlGenerado = docCabecera.DocXmlGenerado;

                // Inactive lines are skipped, and each product is loaded with its own Find.
                foreach (var item in _context.DocumentoDetalles.Where(x => x.IdDocumentoCabecera == docCabecera.IdDocumentoCabecera && x.Activo).ToList())
                {
                    ItemDocumentCabeceraModel detalle = new ItemDocumentCabeceraModel();
                    var producto = _context.Productos.Find(item.IdProducto);
                    detalle.IdDocumentoCabecera = item.IdDocumentoCabecera;
                    detalle.IdDocumentoDetalle = item.IdDocumentoDetalle;
                    detalle.IdProducto = item.IdProducto;
                    // A missing product gives tax id 0, and the line's description is used as the
                    // name.
                    detalle.IdImpuesto = producto?.IdImpuesto ?? 0;
                    detalle.Cantidad = item.Cantidad;
                    detalle.Precio = item.Precio;
                    detalle.Descuento = item.Descuento;
                    detalle.ValorDescuento = item.ValorDescuento;
                    detalle.Subtotal = item.SubTotal;
                    detalle.Total = item.Total;
                    detalle.Descripcion = item.DetalleDocumento;
                    detalle.NombreProducto = producto?.Nombre ?? item.DetalleDocumento;
                    // Each item carries the header's emission date.
                    detalle.Fecha = docCabecera.FechaEmision;
                    modelo.Items.Add(detalle);
                }
                return modelo;
            }
            catch (Exception e)
            {
                // The log keeps the original stack trace, because throw e starts a new trace from
                // here.
                _logger.Error("DocumentosElectronicosCliente - GetDatosDocumentElectronico: " + e.Message + " ST: " + e.StackTrace);
                throw e;
            }
        }
    }
}
