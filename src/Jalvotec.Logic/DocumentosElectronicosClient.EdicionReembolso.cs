/*
 * Updates an existing reimbursement invoice header and its item and voucher lines inside one
 * database transaction, then recomputes the tax bases and totals from the lines as stored. The
 * incoming model is validated first; a failed check sets Exitoso to false, fills Mensaje and
 * returns the same model. Company, establishment, point of sale and document sequence are resolved
 * from the user and the model. The header is then overwritten, the sequence advanced, extra fields
 * saved, item lines upserted, voucher lines upserted or deactivated, and totals written back. An
 * exception rolls back the transaction and returns the model with the exception text.
 */
using System;
using System.Linq;
using AgricolaData;
using AgricolaData.Entities;
using Jalvotec.Models;
using System.Data.Entity.SqlServer;
using System.Data.Entity;
using Microsoft.AspNet.Identity;

namespace Jalvotec.Logic
{
	public partial class DocumentosElectronicosClient
	{
		public DocumentoElectronicoModel EditarDocumentoReembolso(DocumentoElectronicoFacturadorModel modelo, long? idUsuario = null)
		{            
            // All SaveChanges calls below run inside this transaction, so the commit near the end,
            // or the rollback in the catch, decides whether the header, lines and sequence change
            // persist together.
            var transaction = _context.Database.BeginTransaction();
            try
			{
				// Exitoso starts true and the checks below turn it off. Some checks append to
				// Mensaje and let validation continue, so several messages can pile up; others
				// replace Mensaje and return at once.
				modelo.Exitoso = true;
				modelo.Mensaje = "";

				// A missing discount percentage is stored as 0 on the header rather than as null.
				if (modelo.PorcentajeDescuento == null)
				{
					modelo.PorcentajeDescuento = 0;
				}

				// Catches a FechaEmision left at the DateTime default, compared through its
				// ToString text.
				if (modelo.FechaEmision.ToString() == "1/1/0001 12:00:00 AM")
				{
					modelo.Exitoso = false;
					modelo.Mensaje = "Verifique que la fecha de emisión sea correcta. ";
				}

				if (modelo.IdFormaPago == 0)

				{
					modelo.Exitoso = false;
					modelo.Mensaje += "Debe de seleccionar una forma de Pago.";
				}

				// Zero or negative credit days replace any message gathered so far and return
				// before the remaining checks run.
				if (modelo.DiasCredito <= 0)
				{
					modelo.Exitoso = false;
					modelo.Mensaje = "Verifique que los días de crédito sean correctos.";
					return modelo;
				}

				if (modelo.IdFormaPago == null || modelo.IdFormaPago <= 0)
				{
					modelo.Exitoso = false;
					modelo.Mensaje = "Verifique que la forma de pago sea correcta.";
					return modelo;
				}

				if (modelo.IdEstablecimiento == null || modelo.IdEstablecimiento <= 0)
				{
					modelo.Exitoso = false;
					modelo.Mensaje = "Verifique que el establecimiento sea el correcto.";
					return modelo;
				}

				if (modelo.IdPuntoVenta == null || modelo.IdPuntoVenta <= 0)
				{
					modelo.Exitoso = false;
					modelo.Mensaje = "Verifique que el punto de venta sea el correcto.";
					return modelo;
				}

				if (modelo.IdPersona <= 0)
				{
					modelo.Exitoso = false;
					modelo.Mensaje += "Verifique que la Persona este activa/registrado en el catalogo de portafolios. ";
				}

				// The checks that append to Mensaje only take effect here, so one response can
				// report, for example, both a missing person and an empty item list.
				if (modelo.Items.Count == 0)
				{
					modelo.Exitoso = false;
					modelo.Mensaje += "Factura debe tener al menos un item agregado. ";
				}

				// request is invalid
				if (modelo.Exitoso == false)
				{
					return modelo;
				}

				// An explicit idUsuario takes precedence; otherwise the id comes from the current
				// identity. The company is then taken from the first active user-company link for
				// that id.
				var IdUsuario = 0L;
				if (idUsuario == null)
				{
					IdUsuario = _currentUser.Identity.GetUserId<long>();
				}
				else
				{
					IdUsuario = idUsuario.Value;
				}

				var usuarioEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == IdUsuario);

				if (modelo == null)
				{
					return null;
				}

				var persona = _context.Personas.FirstOrDefault(c => c.Activo && c.IdPersona == modelo.IdPersona);
				var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == usuarioEmpresa.IdEmpresa);
				// The document type is looked up by the name "Factura" with DocumentoSri set. It
				// keys both the sequence lookup and the additional-fields template below.
				var TipoDocumento =
					_context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Nombre == "Factura" && c.DocumentoSri == true);
				var UnidadMedida = _context.UnidadMedidas.FirstOrDefault(c => c.Activo && c.Nombre == "Unidad");

				var establecimiento =
					_context.Establecimientos.FirstOrDefault(c =>
						c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento);

				var puntoVenta = _context.PuntoVentas.FirstOrDefault(c =>
					c.IdEmpresa == Empresa.IdEmpresa && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == modelo.IdPuntoVenta);

				// The sequence row is unique per company, document type, establishment and point
				// of sale. Its current number becomes part of Secuencial below.
				var secuencia =
					_context.SecuenciaDocumentos.FirstOrDefault(c =>
						c.Activo && c.IdEmpresa == Empresa.IdEmpresa && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento && c.IdEstablecimiento == establecimiento.IdEstablecimiento && c.IdPuntoVenta == puntoVenta.IdPuntoVenta);

				if (establecimiento == null)
				{
					modelo.Exitoso = false;
					modelo.Mensaje = "Error, el establecimiento no se encuentra registrado.";
					return modelo;
				}

				if (puntoVenta == null)
				{
					modelo.Exitoso = false;
					modelo.Mensaje = "Error, el punto de emsión no se encuentra registrado.";
					return modelo;
				}

				if (secuencia == null)
				{
					modelo.Exitoso = false;
					modelo.Mensaje = "Error, la secuencia no se encuentra registrada.";
					return modelo;
				}

				if (modelo.Items.Count == 0)
				{
					modelo.Exitoso = false;
					modelo.Mensaje = "Error, documento no posee items seleccionados.";
					return modelo;
				}

				//Cabecera
				var registro = _context.DocumentoFacturaReembolsoCabeceras.FirstOrDefault(c =>
					c.IdDocumentoFacturaReembolsoCabecera == modelo.IdDocumentoCabecera && c.IdEmpresa == Empresa.IdEmpresa);

				if (registro == null)
				{
					modelo.Exitoso = false;
					modelo.Mensaje = "Error, el documento no se encuentra registrado.";
					return modelo;
				}

				registro.FechaEmision = modelo.FechaEmision;
				registro.Descripcion = modelo.Descripcion;
				registro.FechaVencimiento = modelo.FechaVencimiento;
				registro.DireccionMatriz = Empresa.Direccion;
				registro.DireccionSucursal = Empresa.Direccion;
				registro.NumDocumento = modelo.NumDocumento;
				registro.Info1Direccion = modelo.Info1Direccion;
				registro.DiasCredito = modelo.DiasCredito;
				registro.CodVendedor = modelo.CodVendedor;
				// The four state flags are reset to false, so the edited document again reads as
				// not XML-generated, not signed, not sent and not authorized.
				registro.DocFirmado = false;
				registro.DocAutorizado = false;
				registro.DocEnviar = false;
				registro.DocXmlGenerado = false;
				registro.ComprobantevDescuentoTotal = modelo.TotalDescuento;
				registro.PorcentajeDescuento = modelo.PorcentajeDescuento;
				registro.IdRegimen = Empresa.IdRegimen;

                if (Empresa != null && Empresa.IdEmpresa > 0)
				{
					registro.IdEmpresa = Empresa.IdEmpresa;
				}

				if (TipoDocumento.IdTipoDocumento > 0)
				{
					registro.IdTipoDocumento = TipoDocumento.IdTipoDocumento;
				}


				if (modelo.IdPersona > 0)
				{
					registro.IdPersona = persona.IdPersona;
				}

				if (modelo.IdFormaPago != null && modelo.IdFormaPago > 0)
				{
					registro.IdFormaPago = modelo.IdFormaPago;
				}
				

				if (establecimiento.IdEstablecimiento > 0)
				{
					registro.IdEstablecimiento = establecimiento.IdEstablecimiento;
				}

				if (puntoVenta != null && puntoVenta.IdPuntoVenta > 0)
				{
					registro.IdPuntoVenta = puntoVenta.IdPuntoVenta;
				}

				if (modelo.ComprobantevSubtotalNoIva != null)
				{
					if (modelo.ComprobantevSubtotalNoIva > 0)
					{
						registro.ComprobantevSubtotalNoIva = modelo.ComprobantevSubtotalNoIva;
					}
				}
				registro.Info2Email = modelo.Info2Email;

				registro.ClaveAccesoXML = modelo.ClaveAccesoXML;
				// Builds the visible number from the establishment code, the point-of-sale code
				// and the sequence padded to nine digits with D9. For example, codes "001" and
				// "002" with sequence 45 give "001-002-000000045".
				registro.Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + secuencia.SecuenciaDocumento.ToString("D9");

				registro.ComprobantevSubtotal = modelo.ComprobantevSubtotal;
				registro.ComprobantevIvatotal = modelo.ComprobantevIvatotal;
				registro.ComprobantevSubtotal0 = modelo.ComprobantevSubtotal0;
				registro.ComprobantevTotal = modelo.ComprobantevTotal;

				registro.Activo = true;
				registro.FechaCreacion = System.DateTime.Now;
				registro.UsuarioCreacion = "SYSTEM";
				registro.IdTipoIdentificacion = modelo.IdTipoIdentificacion;
				registro.IdTipoTipoPersona = modelo.IdTipoTipoPersona;
				registro.IdTipoDocumentoObjetoRetencion = modelo.IdTipoDocumentoObjetoRetencion;
				registro.FechaEmisionDocumentoObjetoRetencio = modelo.FechaEmisionDocumentoObjetoRetencio;
				registro.EstablecimientoReembolso = modelo.CodigoEstablecimiento;
				registro.ProvReembolso = modelo.IDProvReembolso;
				registro.NumAutorizacionDOcumentoObjetoRetencion = modelo.NumAutorizacionDOcumentoObjetoRetencion;
				registro.PuntoEmision = modelo.PuntoEmision;
				registro.SecuencialNumAutorizacionDOcumentoObjetoRetencion = modelo.NumSecuencialDocObjetoRetencion;
				
				// The header fields are saved before the sequence and the lines are touched,
				// inside the same transaction.
				_context.SaveChanges();

				//Actualizar secuencia
				if (registro.IdDocumentoFacturaReembolsoCabecera > 0)
				{
					// The counter advances by one after the header is saved, so in the example
					// above the sequence row moves from 45 to 46.
					secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;
					_context.SaveChanges();
				}
				var descuento = 0m;
                var existeCampos =
					_context.CamposInformacionAdicionals.FirstOrDefault(c =>
						c.Activo && c.IdTipoDocumento == TipoDocumento.IdTipoDocumento && c.IdEmpresa == Empresa.IdEmpresa);

				// A content slot is copied from the model only when the company template has a
				// non-empty label for it; other slots stay unset. A new row is added and saved on
				// each call that finds a template.
				if (existeCampos != null)
				{
					var nuevoRegistroCampos = new CabeceraCamposInformacionAdicional();

					nuevoRegistroCampos.IdCabecera = registro.IdDocumentoFacturaReembolsoCabecera;
					nuevoRegistroCampos.IdTipoDocumento = TipoDocumento.IdTipoDocumento;
					nuevoRegistroCampos.IdCamposInformacionAdicional = existeCampos.IdCamposInformacionAdicional;
					if (existeCampos.NombreInformacionAdicional_1 != null && existeCampos.NombreInformacionAdicional_1 != "")
					{
						nuevoRegistroCampos.ContenidoInformacionAdicional_1 = modelo.InformacionAdicional_1;
					}
					if (existeCampos.NombreInformacionAdicional_2 != null && existeCampos.NombreInformacionAdicional_2 != "")
					{
						nuevoRegistroCampos.ContenidoInformacionAdicional_2 = modelo.InformacionAdicional_2;
					}
					if (existeCampos.NombreInformacionAdicional_3 != null && existeCampos.NombreInformacionAdicional_3 != "")
					{
						nuevoRegistroCampos.ContenidoInformacionAdicional_3 = modelo.InformacionAdicional_3;
					}
					if (existeCampos.NombreInformacionAdicional_4 != null && existeCampos.NombreInformacionAdicional_4 != "")
					{
						nuevoRegistroCampos.ContenidoInformacionAdicional_4 = modelo.InformacionAdicional_4;
					}
					if (existeCampos.NombreInformacionAdicional_5 != null && existeCampos.NombreInformacionAdicional_5 != "")
					{
						nuevoRegistroCampos.ContenidoInformacionAdicional_5 = modelo.InformacionAdicional_5;
					}
					if (existeCampos.NombreInformacionAdicional_6 != null && existeCampos.NombreInformacionAdicional_6 != "")
					{
						nuevoRegistroCampos.ContenidoInformacionAdicional_6 = modelo.InformacionAdicional_6;
					}
					if (existeCampos.NombreInformacionAdicional_7 != null && existeCampos.NombreInformacionAdicional_7 != "")
					{
						nuevoRegistroCampos.ContenidoInformacionAdicional_7 = modelo.InformacionAdicional_7;
					}
					if (existeCampos.NombreInformacionAdicional_8 != null && existeCampos.NombreInformacionAdicional_8 != "")
					{
						nuevoRegistroCampos.ContenidoInformacionAdicional_8 = modelo.InformacionAdicional_8;
					}
					if (existeCampos.NombreInformacionAdicional_9 != null && existeCampos.NombreInformacionAdicional_9 != "")
					{
						nuevoRegistroCampos.ContenidoInformacionAdicional_9 = modelo.InformacionAdicional_9;
					}
					if (existeCampos.NombreInformacionAdicional_10 != null && existeCampos.NombreInformacionAdicional_10 != "")
					{
						nuevoRegistroCampos.ContenidoInformacionAdicional_10 = modelo.InformacionAdicional_10;
					}


					nuevoRegistroCampos.Activo = true;
					nuevoRegistroCampos.FechaCreacion = System.DateTime.Now;
					nuevoRegistroCampos.UsuarioCreacion = "SYSTEM";

					_context.CabeceraCamposInformacionAdicionals.Add(nuevoRegistroCampos);
					_context.SaveChanges();
				}




				// Collects the ids of item lines the client sent back as existing; lines with a
				// null or zero id count as new.
				var idsDetalle = modelo.Items
					.Where(x => x.IdDocumentoDetalle != null && x.IdDocumentoDetalle > 0)
					.Select(c => c.IdDocumentoDetalle).ToList();

				
				_context.DocumentoFacturaReembolsoDetalles
					.Where(x => !idsDetalle.Contains(x.IdDocumentoFacturaReembolsoCabeceraDetalle)
					&& x.IdDocumentoFacturaReembolsoCabecera == registro.IdDocumentoFacturaReembolsoCabecera).ToList();
				
				_context.SaveChanges();

				// Upserts each item. A positive id loads the line scoped to this header; anything
				// else creates a new entity. Both cases then get the same field values.
				foreach (var item in modelo.Items)
				{
					DocumentoFacturaReembolsoDetalle detalle = null;

					if (item.IdDocumentoDetalle > 0)
					{
						var idDetalle = item.IdDocumentoDetalle;
						detalle = _context.DocumentoFacturaReembolsoDetalles.FirstOrDefault(x =>
							x.IdDocumentoFacturaReembolsoCabeceraDetalle == idDetalle
							&& x.IdDocumentoFacturaReembolsoCabecera == registro.IdDocumentoFacturaReembolsoCabecera);
					}
					else
					{
						detalle = new DocumentoFacturaReembolsoDetalle();
					}


					detalle.IdDocumentoFacturaReembolsoCabecera = registro.IdDocumentoFacturaReembolsoCabecera;
					detalle.IdProducto = item.IdProducto;
					detalle.Cantidad = item.Cantidad;
					detalle.IdUnidadMedida = UnidadMedida.IdUnidadMedida;
					detalle.Precio = item.Precio;
					// SubTotal and Total both start as quantity times price, and only Total is
					// reduced when a discount applies.
					detalle.SubTotal =  (item.Cantidad * item.Precio);
					detalle.Total = (item.Cantidad * item.Precio);
					detalle.DetalleDocumento = item.Descripcion;
					detalle.Activo = true;
					detalle.FechaModificacion = System.DateTime.Now;
					detalle.UsuarioModificacion = _currentUser.Identity.Name;


					
					if (item.Descuento > 0m)
					{
						// Descuento is a percentage of the line amount. For example, Cantidad 2,
						// Precio 10 and Descuento 5 give 20 × 5 / 100 = 1, so ValorDescuento is 1,
						// SubTotal stays 20 and Total becomes 19.
						var valorDescuento = ((item.Cantidad * item.Precio) *item.Descuento) / 100;
						
						detalle.ValorDescuento = valorDescuento;
						detalle.Descuento = item.Descuento;
						detalle.Total = detalle.SubTotal - valorDescuento;
						descuento = descuento + valorDescuento;

						
					}


					// A new entity still has id 0, so only new lines are added here. Loaded lines
					// are already tracked, so their changes are written by the next SaveChanges.
					if (detalle.IdDocumentoFacturaReembolsoCabeceraDetalle <= 0)
					{
						_context.DocumentoFacturaReembolsoDetalles.Add(detalle);
					}
				}
                /**********************detalle de retencion */
                var idsDetalle2 = modelo.Items2
                    .Where(x => x.IdDocumentoDetalleRetencion != null && x.IdDocumentoDetalleRetencion > 0)
                    .Select(c => c.IdDocumentoDetalleRetencion).ToList();

                // Voucher lines of this header whose ids the client did not send back are
                // soft-deleted: they are marked inactive and stamped with deletion time and user
                // instead of being removed.
                var detalleRetencionLista = _context.DocumentoFacturaReembolsoDetalleComprobantes
                    .Where(x => !idsDetalle2.Contains(x.IdDocumentoFacturaReembolsoDetalleComprobante)
                                && x.IdDocumentoFacturaReembolsoCabecera == registro.IdDocumentoFacturaReembolsoCabecera).ToList();

                foreach (var retencion in detalleRetencionLista)
                {
                    retencion.Activo = false;
                    retencion.FechaEliminacion = System.DateTime.Now;
                    retencion.UsuarioEliminacion = _currentUser.Identity.Name;
                }

                _context.SaveChanges();
                // Same upsert pattern as the item lines, keyed by IdDocumentoDetalleRetencion. The
                // retention code is stored as IdImpuesto and the amount retained as
                // TotalImpuestoReembolso.
                foreach (var itemRetencion in modelo.Items2)
                {
                    DocumentoFacturaReembolsoDetalleComprobante detalleRetenido = null;

                    if (itemRetencion.IdDocumentoDetalleRetencion > 0)
                    {
                        var idDetalleRetencion = itemRetencion.IdDocumentoDetalleRetencion;
                        detalleRetenido = _context.DocumentoFacturaReembolsoDetalleComprobantes.FirstOrDefault(x =>
                            x.IdDocumentoFacturaReembolsoDetalleComprobante == idDetalleRetencion
                            && x.IdDocumentoFacturaReembolsoCabecera == registro.IdDocumentoFacturaReembolsoCabecera);
                    }
                    else
                    {
                        detalleRetenido = new DocumentoFacturaReembolsoDetalleComprobante();
                    }


                    detalleRetenido.IdDocumentoFacturaReembolsoCabecera = registro.IdDocumentoFacturaReembolsoCabecera;

                    detalleRetenido.Comprobante = itemRetencion.Comprobante;
                    detalleRetenido.IdImpuesto = itemRetencion.IdCodigoRetencion;
                    detalleRetenido.BaseImponible = itemRetencion.BaseImponible;
                    detalleRetenido.TotalImpuestoReembolso = itemRetencion.TotalRetenido;
                    detalleRetenido.DetalleDocumento = itemRetencion.DescripcionCodigo;
                    detalleRetenido.Activo = true;
                    detalleRetenido.FechaModificacion = System.DateTime.Now;
                    detalleRetenido.UsuarioModificacion = _currentUser.Identity.Name;




                    if (!(itemRetencion.IdDocumentoDetalleRetencion > 0))
                    {
                        _context.DocumentoFacturaReembolsoDetalleComprobantes.Add(detalleRetenido);
                    }
                }

                // The item and voucher lines are saved before the totals pass, so the query below
                // reads lines added in this call along with the existing ones.
                _context.SaveChanges();

                // Refreshes the tax ids against which each line is classified below.
                _impuestos = listaImpuestos.getIdImpuestos();

				decimal ivaCeroValorTotal = 0m;
				decimal NoIvavalorTotal = 0m;
				decimal subTotal12New = 0m;
				decimal subTotal5 = 0m;
				decimal subTotal8 = 0m;
				decimal valorTotal = 0m;
				decimal valorTotal2 = 0m;
				decimal valorTotal3 = 0m;

				// Totals are rebuilt from the stored lines instead of the client's figures. Lines
				// are summed into buckets by tax: 12 or 15 percent, 5 percent, 8 percent, 0
				// percent and not subject to IVA.
				var detalles = _context.DocumentoFacturaReembolsoDetalles.Where(c => c.IdDocumentoFacturaReembolsoCabecera == registro.IdDocumentoFacturaReembolsoCabecera).ToList();
				foreach (var item in detalles)
				{
					var producto = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);

					// Takes the active dated tax of the product whose start and end dates,
					// compared by day only, enclose the emission date. With no match, impuesto is
					// null and the line adds to none of the 12, 15, 5 or 8 percent buckets.
					var impuesto = _context.ImpuestoByDates.FirstOrDefault(x => x.Activo
					&& x.IdProducto == item.IdProducto
					&& DbFunctions.TruncateTime(x.FechaInicio) <= DbFunctions.TruncateTime(registro.FechaEmision)
												&& DbFunctions.TruncateTime(registro.FechaEmision) <= DbFunctions.TruncateTime(x.FechaFin))?.Impuesto;

					// Lines without a discount are set to 0 so the base below is just SubTotal.
					// The tracked line also keeps this 0 when the header is saved.
					item.ValorDescuento = item.ValorDescuento ?? 0;

					if (impuesto?.IdImpuesto == _impuestos.IdImpuestoIva12 || impuesto?.IdImpuesto == _impuestos.IdImpuestoIva15)
					{
						// ?? binds looser than subtraction, so this reads (SubTotal -
						// ValorDescuento) ?? 0. With the 12 or 15 percent rate the line adds its
						// discounted base; for the example line that is 20 - 1 = 19.
						subTotal12New = subTotal12New + (item.SubTotal - item.ValorDescuento ?? 0);
						// The IVA amount is base × Tarifa / 100; for the example line at Tarifa 15
						// that is 19 × 15 / 100 = 2.85, added to valorTotal.
						valorTotal = valorTotal + (((item.SubTotal - item.ValorDescuento ?? 0) * impuesto.Tarifa) / 100 ?? 0);
					}

					if (impuesto?.IdImpuesto == _impuestos.IdImpuestoIva5)
					{
						subTotal5 = subTotal5 + (item.SubTotal - item.ValorDescuento ?? 0);
						valorTotal3 = valorTotal3 + (((item.SubTotal - item.ValorDescuento ?? 0) * impuesto.Tarifa) / 100 ?? 0);
					}

					if (impuesto?.IdImpuesto == _impuestos.IdImpuestoIva8)
					{
						subTotal8 = subTotal8 + (item.SubTotal - item.ValorDescuento ?? 0);
						valorTotal2 = valorTotal2 + (((item.SubTotal - item.ValorDescuento ?? 0) * impuesto.Tarifa) / 100 ?? 0);
					}

					// The 0 percent and no-IVA buckets follow the product's own IdImpuesto, not
					// the dated tax found above.
					if (producto.IdImpuesto == _impuestos.IdImpuestoIva0)
					{
						ivaCeroValorTotal = ivaCeroValorTotal + (item.SubTotal - item.ValorDescuento ?? 0);
					}


					if (producto.IdImpuesto == _impuestos.IdImpuestoNoIva)
					{
						NoIvavalorTotal = NoIvavalorTotal + (item.SubTotal - item.ValorDescuento ?? 0);
					}

				}

				registro.ComprobantevIvatotal = valorTotal;
                registro.ComprobantevIvatotalIva5 = valorTotal3;
                registro.ComprobantevIvatotalIva8 = valorTotal2;
                registro.ComprobantevSubtotal0 = ivaCeroValorTotal;
                registro.ComprobantevSubtotal12 = subTotal12New;
                registro.ComprobantevSubtotal5 = subTotal5;
                registro.ComprobantevSubtotalIva8 = subTotal8;
                registro.ComprobantevSubtotalNoIva = NoIvavalorTotal;
                registro.ComprobantevSubtotal = ivaCeroValorTotal + subTotal12New + NoIvavalorTotal + subTotal8;
                registro.ComprobantevSubSinImpuesto = (ivaCeroValorTotal + subTotal12New + NoIvavalorTotal);

                    // The total is every bucket base plus the three IVA amounts. For the single
                    // example line at 15 percent it is 19 + 2.85 = 21.85.
                    var total = ivaCeroValorTotal + subTotal12New + NoIvavalorTotal + subTotal8 + subTotal5 +
                            (registro.ComprobantevIvatotal + valorTotal3 + valorTotal2);

                   
                // When the model's total already equals the recomputed one, the header keeps the
                // value copied from the model earlier. Either way ComprobantevTotal ends equal to
                // total.
                if (modelo.ComprobantevTotal != total)
                {
                    registro.ComprobantevTotal = total;
                }
                
               
                _context.SaveChanges();

                // The header id is passed back on the model so the caller gets the id of the
                // edited document.
                modelo.IdDocumentoCabecera = registro.IdDocumentoFacturaReembolsoCabecera;
				modelo.Exitoso = true;

				transaction.Commit();

				return modelo;
			}
			catch (Exception e)
			{
				// The error is logged with message and stack trace, and the exception text goes
				// back to the caller in Mensaje. The rollback then undoes the header, lines and
				// sequence changes saved in this call.
				_logger.Error("DocumentosElectronicosCliente - CrearDocumento: " + e.Message + " ST: " + e.StackTrace);
				modelo.Exitoso = false;
				modelo.Mensaje = e.Message;
                transaction.Rollback();
				return modelo;
			}
		}
	}
}
