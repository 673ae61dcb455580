/*
 * Bundles the catalog lists the API returns in one object: retention codes, establishments,
 * payment methods, taxes, persons, products, points of sale, document, emission and retention
 * types, and carriers. No list is initialized, so each stays null until assigned.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Models.General
{
    public class CatalogosApiModel
    {
        public List<CodigoRetencionModel> CodigosRetencion { get; set; }
        /// <summary>
        /// Related invoices and liquidations share the DocumentosRelacionados shape (header id plus
        /// sequential) but are kept in separate lists.
        /// </summary>
        public List<Jalvotec.Models.NotaCredito.DocumentosRelacionados> DocumentosFacturaRelacionados { get; set; }
        public List<Jalvotec.Models.NotaCredito.DocumentosRelacionados> DocumentosLiquidacionesRelacionados { get; set; }
        public List<EstablecimientoModel> Establecimientos { get; set; }
        public List<EstablecimientoModel> EstablecimientosDestino { get; set; }
        public List<FormaPagoModel> FormasPago { get; set; }
        public List<ImpuestoModel> Impuestos { get; set; }
        public List<PersonaModel> Personas { get; set; }
        public List<AgricolaData.Entities.ProductoModel> Productos { get; set; }
        public List<PuntoVentaModel> PuntosVenta { get; set; }
        public List<TipoDocumentoObjetoModel> TiposDocumentoObjeto { get; set; }
        public List<TipoEmisionModel> TiposEmision { get; set; }
        public List<TipoRetencionModel> TiposRetencion { get; set; }
        public List<TransportistaModel> Transportistas { get; set; }
    }
}
