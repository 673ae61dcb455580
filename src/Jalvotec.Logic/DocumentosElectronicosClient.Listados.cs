/*
 * Lists a user's electronic documents that are authorized, not annulled and not yet collected, for
 * three sources: credit notes, debit notes and general document headers. Each method follows the
 * same steps. It finds the user's active company link and that link's active company, then narrows
 * by the link's establishment if one is set. It applies an optional day range on the emission date
 * and projects rows to DocumentoElectronicoModel sorted by Secuencial descending. Status filtering
 * happens in memory after loading. The methods share only the _context field and differ in source
 * table and in how Subtotal12 and the collected flag are mapped.
 */
using AgricolaData.Entities;
using Jalvotec.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
namespace Jalvotec.Logic
{
    public partial class DocumentosElectronicosClient
    {
        /// <summary>
        /// Credit notes count as collected when FechaCobrado has a value, since no stored flag is
        /// read here, and ComprobantevSubtotal12 is copied without a zero default.
        /// </summary>
        public IEnumerable<DocumentoElectronicoModel> ListarDocumentosElectronicosCredito(DateTime? fechaDesde, DateTime? fechaHasta,long IdUsuario)
        {
            // No ordering is applied, so a user with several active company links gets whichever
            // row the database returns first.
            UsuariosxEmpresa empresaxusuario = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

            // The company must itself be active, and its IdEmpresa scopes every row returned
            // below.
            Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa).FirstOrDefault();
            // Holding the establishment in a local lets the lambda below capture it as a query
            // parameter.
            long? IdEstablecimiento = null;
            if (empresaxusuario.IdEstablecimiento != null)
            {
                IdEstablecimiento = empresaxusuario.IdEstablecimiento;
            }

            // The query stays an IQueryable, so each added Where is combined into one SQL
            // statement that runs at the first ToList.
            var query = _context.NotaCreditoCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);

            // A user linked to one establishment sees only that establishment's notes, and a user
            // without one sees the whole company's.
            if (empresaxusuario.IdEstablecimiento != null)
            {
                IdEstablecimiento = empresaxusuario.IdEstablecimiento;
                query = query.Where(x => x.IdEstablecimiento == IdEstablecimiento);
            }
            // The range applies only when both bounds are given, and a single bound is ignored.
            // TruncateTime drops the time of day, so a note issued in the afternoon of the
            // fechaHasta day still passes when fechaHasta is given at midnight.
            if (fechaDesde != null && fechaHasta != null)
            {
                query = query.Where(x => (DbFunctions.TruncateTime(x.FechaEmision) >= fechaDesde && DbFunctions.TruncateTime(x.FechaEmision) <= fechaHasta));
            }

            // Projection and sorting run in SQL. The status Where runs in memory after ToList, so
            // every row in the range is loaded first. It keeps only rows with DocAutorizado
            // exactly true (null is dropped), DocAnulado false and not collected.
            return query.Select(x =>new DocumentoElectronicoModel()
            {
                ComprobantevSubtotal = x.ComprobantevSubtotal,
                ComprobantevSubtotal12 = x.ComprobantevSubtotal12,
                ComprobantevIvatotal = x.ComprobantevIvatotal,
                ComprobantevSubtotal0 = x.ComprobantevSubtotal0,
                ComprobantevTotal = x.ComprobantevTotal,
                TotalDescuento = x.ComprobantevDescuentoTotal,
                Secuencial = x.Secuencial,
                DocAutorizado = x.DocAutorizado,
                DocAnulado = x.DocAnulado,
                DocCobrado = x.FechaCobrado != null
            }
            ).OrderByDescending(x => x.Secuencial).ToList().Where(x => x.DocAutorizado != null && x.DocAutorizado == true && x.DocAnulado == false && !x.DocCobrado).ToList();
           
        }

        /// <summary>
        /// Debit notes use the stored DocCobrado flag, and a null ComprobantevSubtotal12 becomes 0.
        /// </summary>
        public IEnumerable<DocumentoElectronicoModel> ListarDocumentosElectronicosDebito(DateTime? fechaDesde, DateTime? fechaHasta, long IdUsuario)
        {
            UsuariosxEmpresa empresaxusuario = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

            Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa).FirstOrDefault();
            long? IdEstablecimiento = null;
            if (empresaxusuario.IdEstablecimiento != null)
            {
                IdEstablecimiento = empresaxusuario.IdEstablecimiento;
            }

            // The source is debit note headers, and the scoping and filtering steps match the
            // credit note listing.
            var query = _context.NotaDebitoCabeceras.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);

            if (empresaxusuario.IdEstablecimiento != null)
            {
                IdEstablecimiento = empresaxusuario.IdEstablecimiento;
                query = query.Where(x => x.IdEstablecimiento == IdEstablecimiento);
            }
            if (fechaDesde != null && fechaHasta != null)
            {
                query = query.Where(x => (DbFunctions.TruncateTime(x.FechaEmision) >= fechaDesde && DbFunctions.TruncateTime(x.FechaEmision) <= fechaHasta));
            }

            return query.Select(x => new DocumentoElectronicoModel()
            {
                ComprobantevSubtotal = x.ComprobantevSubtotal,
                ComprobantevSubtotal12 = x.ComprobantevSubtotal12 ?? 0,
                ComprobantevIvatotal = x.ComprobantevIvatotal,
                ComprobantevSubtotal0 = x.ComprobantevSubtotal0,
                ComprobantevTotal = x.ComprobantevTotal,
                TotalDescuento = x.ComprobantevDescuentoTotal,
                Secuencial = x.Secuencial,
                DocAutorizado = x.DocAutorizado,
                DocAnulado = x.DocAnulado,
                DocCobrado = x.DocCobrado
            }
            ).OrderByDescending(x => x.Secuencial).ToList().Where(x => x.DocAutorizado != null && x.DocAutorizado == true && x.DocAnulado == false && !x.DocCobrado).ToList();

        }

        /// <summary>
        /// General document headers use the same mapping as debit notes, with the stored DocCobrado
        /// flag and Subtotal12 defaulted to 0.
        /// </summary>
        public IEnumerable<DocumentoElectronicoModel> ListarDocumentosElectronicos(DateTime? fechaDesde, DateTime? fechaHasta, long IdUsuario)
        {
            UsuariosxEmpresa empresaxusuario = _context.UsuariosxEmpresas.Where(c => c.Activo && c.IdUsuario == IdUsuario).FirstOrDefault();

            Empresa Empresa = _context.Empresas.Where(c => c.Activo && c.IdEmpresa == empresaxusuario.IdEmpresa).FirstOrDefault();
            long? IdEstablecimiento = null;
            if (empresaxusuario.IdEstablecimiento != null)
            {
                IdEstablecimiento = empresaxusuario.IdEstablecimiento;
            }
            // The source is DocumentoCabecera, scoped to the resolved company like the note
            // listings.
            var query = _context.DocumentoCabecera.Where(x => x.Activo && x.IdEmpresa == Empresa.IdEmpresa);

            if (empresaxusuario.IdEstablecimiento != null)
            {
                IdEstablecimiento = empresaxusuario.IdEstablecimiento;
                query = query.Where(x => x.IdEstablecimiento == IdEstablecimiento);
            }
            if (fechaDesde != null && fechaHasta != null)
            {
                query = query.Where(x => (DbFunctions.TruncateTime(x.FechaEmision) >= fechaDesde && DbFunctions.TruncateTime(x.FechaEmision) <= fechaHasta));
            }

            // As in the other listings, the status filter applies after all rows in the date range
            // have been loaded.
            return query.Select(x => new DocumentoElectronicoModel()
            {
                ComprobantevSubtotal = x.ComprobantevSubtotal,
                ComprobantevSubtotal12 = x.ComprobantevSubtotal12 ?? 0,
                ComprobantevIvatotal = x.ComprobantevIvatotal,
                ComprobantevSubtotal0 = x.ComprobantevSubtotal0,
                ComprobantevTotal = x.ComprobantevTotal,
                TotalDescuento = x.ComprobantevDescuentoTotal,
                Secuencial = x.Secuencial,
                DocAutorizado = x.DocAutorizado,
                DocAnulado = x.DocAnulado,
                DocCobrado = x.DocCobrado
            }
            ).OrderByDescending(x => x.Secuencial).ToList().Where(x => x.DocAutorizado != null && x.DocAutorizado == true && x.DocAnulado == false && !x.DocCobrado).ToList();
        }
    }
}
