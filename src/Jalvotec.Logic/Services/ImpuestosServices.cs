/*
 * Looks up active tax records by their exact names and returns their ids in an ImpuestosId. It
 * also stores the 12%, 15% and 5% rates as fractions in static fields. Each service instance opens
 * its own Context, and getIdImpuestos loads the active taxes once, then matches each name in
 * memory. Iva12 and Iva5 read those static fields, so they stay 0 until getIdImpuestos has run on
 * some instance, and a later call overwrites them for every caller.
 */
using AgricolaData.Entities;
using AgricolaData.Helpers.ConstantHelpers;
using ApoloData;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvotec.Logic.Services
{
    class ImpuestosServices
    {
        private readonly Context _context ;
        private readonly Logger _logger = LogManager.GetLogger("AppDomainLog");
        public ImpuestosServices()
        {
            _context = new Context();
        }

        /// <summary>
        /// Any name with no active match leaves its id at 0. If several records share a name, the
        /// first one in query order wins.
        /// </summary>
        public ImpuestosId getIdImpuestos()
        {
            var impuestosId = new ImpuestosId();

            try {
                // Activo is filtered in the query and the list is materialized, so the name
                // lookups below run in memory with no further database trips.
                List<AgricolaData.Entities.Impuesto> impuestos = _context.Impuestos.Where(x=>x.Activo == true).ToList();
                Impuesto impuesto = impuestos.FirstOrDefault(x => x.Nombre == "IVA 12%");
                if(impuesto != null)
                {
                    impuestosId.IdImpuestoIva12 = impuesto.IdImpuesto;
                    // A null Tarifa makes the decimal cast throw, which jumps to the catch and
                    // leaves the ids not yet assigned at 0.
                    iva12 = (decimal)(impuesto?.Tarifa / PorcientoHelper.Porciento100);
                }
                Impuesto impuestoIva15 = impuestos.FirstOrDefault(x => x.Nombre == "IVA 15%");
                if (impuestoIva15 != null)
                {
                    impuestosId.IdImpuestoIva15 = impuestoIva15.IdImpuesto;
                    iva15 = (decimal)(impuestoIva15?.Tarifa / PorcientoHelper.Porciento100);
                }
                Impuesto impuestoIva5 = impuestos.FirstOrDefault(x => x.Nombre == "IVA 5%");
                if (impuestoIva5 != null)
                {
                    impuestosId.IdImpuestoIva5 = impuestoIva5.IdImpuesto;
                    iva5 = (decimal)(impuestoIva5.Tarifa / PorcientoHelper.Porciento100);
                }
                // Unlike the three entries above, these set only an id and no rate; when the name
                // is absent, the id keeps its current value.
                impuestosId.IdImpuestoIva0 = impuestos.FirstOrDefault(x => x.Nombre == "IVA 0%") != null ? impuestos.FirstOrDefault(x => x.Nombre == "IVA 0%").IdImpuesto : impuestosId.IdImpuestoIva0;
                impuestosId.IdImpuestoNoIva = impuestos.FirstOrDefault(x => x.Nombre == "NO OBJETO DE IVA") != null ? impuestos.FirstOrDefault(x => x.Nombre == "NO OBJETO DE IVA").IdImpuesto : impuestosId.IdImpuestoNoIva;
                impuestosId.IdImpuestoIva8 = impuestos.FirstOrDefault(x => x.Nombre == "IVA 8%") != null ? impuestos.FirstOrDefault(x => x.Nombre == "IVA 8%").IdImpuesto : impuestosId.IdImpuestoIva8;
                impuestosId.IdImpuestoIva14 = impuestos.FirstOrDefault(x => x.Nombre == "IVA 14%") != null ? impuestos.FirstOrDefault(x => x.Nombre == "IVA 14%").IdImpuesto : impuestosId.IdImpuestoIva14;
                return impuestosId;
            }
            catch (System.Exception x) {
                _logger.Error("ImpuestoClass:: getIdImpuestos:" + x.Message + " ST: " + x.StackTrace);
                return impuestosId;
            }
           
        }

        public static string SimboloPorcentaje12 { get { return porcentaje12; } }
        public static string SimboloPorcentaje0 { get { return porcentaje0; } }
        public static string SimboloPorcentaje8 { get { return porcentaje8; } }
        public static string SimboloPorcentaje5 { get { return porcentaje5; } }
        public static string SimboloPorcentaje15 { get { return porcentaje15; } }

        public static string SimboloNoIva { get { return noIva; } }
        /// <summary>
        /// Fixed at 0.15, and independent of the iva15 field that getIdImpuestos loads.
        /// </summary>
        public static decimal Iva15 { get { return 0.15M; } }
        public static decimal Iva12 { get { return iva12; } }
        public static decimal Iva5 { get { return iva5; } }

        private static readonly string porcentaje12 = "12%";
        private static readonly string porcentaje0 = "0%";
        private static readonly string porcentaje8 = "8%";
        private static readonly string porcentaje5 = "5%";
        private static readonly string porcentaje15 = "15%";

        private static readonly string noIva = "NO";
        /// <summary>
        /// Written by getIdImpuestos and shared across all instances; 0 means not loaded yet or not
        /// found.
        /// </summary>
        private static decimal iva12 = 0.0M;
        private static decimal iva15 = 0.0M;
        private static decimal iva5 = 0.0M;
    }

    public class ImpuestosId
    {
        public long IdImpuestoIva12 { get; set; }
        public long IdImpuestoIva0 { get; set; }
        public long IdImpuestoNoIva { get; set; }
        public long IdImpuestoIva8 { get; set; }
        public long IdImpuestoIva5 { get; set; }
        public long IdImpuestoIva14 { get; set; }
        public long IdImpuestoIva15 { get; set; }
    }
}
