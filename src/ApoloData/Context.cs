/*
 * Entity Framework 6 context over a local SQLite file. A static constructor disables EF's
 * initializer and registers the TruncateTime SQL function once. Each Context gets its connection
 * from AbrirBaseDatos, which runs Schema.sql on a not-yet-existing file, and the context owns that
 * connection. ContextConfiguration registers the SQLite factories and provider services EF needs,
 * and OnModelCreating turns off table-name pluralization.
 */
using AgricolaData.Entities;
using System;
using System.Configuration;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;

namespace ApoloData
{
    /// <summary>
    /// This attribute makes EF use ContextConfiguration for this context, so the provider setup is
    /// in place before the first query.
    /// </summary>
    [DbConfigurationType(typeof(ContextConfiguration))]
    public class Context : DbContext
    {
        static Context()
        {
            // A null initializer stops EF from creating, checking or migrating the database, so
            // the schema comes only from the script in AbrirBaseDatos.
            Database.SetInitializer<Context>(null);
            // Registers TruncateTime globally; SQLite binds registered functions as each
            // connection opens, and this runs before any Context exists, so every connection made
            // here has it.
            SQLiteFunction.RegisterFunction(typeof(TruncateTimeFunction));
        }

        /// <summary>
        /// The true argument hands the connection to the context, so disposing the Context also
        /// disposes the connection.
        /// </summary>
        public Context() : base(AbrirBaseDatos(), true)
        {
        }

        // The database file is named by the appSetting "BaseDatos"; a new file gets the schema shipped in Schema.sql.
        private static DbConnection AbrirBaseDatos()
        {
            string archivo = ConfigurationManager.AppSettings["BaseDatos"] ?? "Jalvotec.db";
            // Checked before anything opens the file, because opening a SQLite connection creates
            // a missing file, after which this test would always be false.
            bool nueva = !File.Exists(archivo);
            // BinaryGUID=False stores Guid values as text, the journal runs in WAL mode, and
            // transactions default to ReadCommitted.
            var conexion = new SQLiteConnection("Data Source=" + archivo + ";BinaryGUID=False;Journal Mode=Wal;Default IsolationLevel=ReadCommitted");
            if (nueva)
            {
                try
                {
                    // If the embedded resource ApoloData.Schema.sql is missing, the stream is null
                    // and the StreamReader constructor throws, landing in the catch below.
                    using (var schema = new StreamReader(typeof(Context).Assembly.GetManifestResourceStream("ApoloData.Schema.sql")))
                    using (var comando = conexion.CreateCommand())
                    {
                        conexion.Open();
                        // The whole script is one CommandText, and System.Data.SQLite executes
                        // each statement in it in turn.
                        comando.CommandText = schema.ReadToEnd();
                        comando.ExecuteNonQuery();
                        // Closed again so EF receives the connection closed, as it does for an
                        // existing file, and opens it as needed.
                        conexion.Close();
                    }
                }
                catch
                {
                    // Disposed on any failure so the file is not held open, and the original
                    // exception is rethrown with its stack.
                    conexion.Dispose();
                    throw;
                }
            }
            return conexion;
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without pluralization each entity maps to a table named like its class, e.g.
            // DbSet<Empresa> Empresas reads table Empresa, not Empresas.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }

        public virtual DbSet<ActividadEconomica> ActividadEconomicas { get; set; }
        public virtual DbSet<CabeceraCamposInformacionAdicional> CabeceraCamposInformacionAdicionals { get; set; }
        public virtual DbSet<CamposInformacionAdicional> CamposInformacionAdicionals { get; set; }
        public virtual DbSet<CodigoRetencion> CodigosRetencion { get; set; }
        public virtual DbSet<DocumentoCabecera> DocumentoCabecera { get; set; }
        public virtual DbSet<DocumentoCabeceraLiquidacion> DocumentoCabeceraLiquidaciones { get; set; }
        public virtual DbSet<DocumentoCabeceraRetencion> DocumentoCabeceraRetenciones { get; set; }
        public virtual DbSet<DocumentoDetalleLiquidacion> DocumentoDetalleLiquidaciones { get; set; }
        public virtual DbSet<DocumentoDetalleRetencion> DocumentoDetalleRetenciones { get; set; }
        public virtual DbSet<DocumentoDetalle> DocumentoDetalles { get; set; }
        public virtual DbSet<DocumentoFacturaReembolsoCabecera> DocumentoFacturaReembolsoCabeceras { get; set; }
        public virtual DbSet<DocumentoFacturaReembolsoDetalleComprobante> DocumentoFacturaReembolsoDetalleComprobantes { get; set; }
        public virtual DbSet<DocumentoFacturaReembolsoDetalle> DocumentoFacturaReembolsoDetalles { get; set; }
        public virtual DbSet<DocumentoGuiaRemisionCabecera> DocumentoGuiaRemisionCabeceras { get; set; }
        public virtual DbSet<DocumentoGuiaRemisionDetalle> DocumentoGuiaRemisionDetalles { get; set; }
        public virtual DbSet<Empresa> Empresas { get; set; }
        public virtual DbSet<Establecimiento> Establecimientos { get; set; }
        public virtual DbSet<FilasOrdenFacturacion> FilasOrdenFacturacions { get; set; }
        public virtual DbSet<FormaPago> FormaPagos { get; set; }
        public virtual DbSet<ImpuestoByDate> ImpuestoByDates { get; set; }
        public virtual DbSet<Impuesto> Impuestos { get; set; }
        public virtual DbSet<NotaCreditoCabecera> NotaCreditoCabeceras { get; set; }
        public virtual DbSet<NotaCreditoDetalle> NotaCreditoDetalles { get; set; }
        public virtual DbSet<NotaDebitoCabecera> NotaDebitoCabeceras { get; set; }
        public virtual DbSet<NotaDebitoDetalle> NotaDebitoDetalles { get; set; }
        public virtual DbSet<Persona> Personas { get; set; }
        public virtual DbSet<PlanesxUsuarios> PlanesxUsuarios { get; set; }
        public virtual DbSet<PorcentajeCodigoRetencion> PorcentajesCodigoRetencion { get; set; }
        public virtual DbSet<Producto> Productos { get; set; }
        public virtual DbSet<ProformaCabecera> ProformaCabeceras { get; set; }
        public virtual DbSet<ProformaDetalle> ProformaDetalles { get; set; }
        public virtual DbSet<PuntoVenta> PuntoVentas { get; set; }
        public virtual DbSet<Regimen> Regimens { get; set; }
        public virtual DbSet<SecuenciaDocumentos> SecuenciaDocumentos { get; set; }
        public virtual DbSet<Tbdatosfacturacionelectronica> Tbdatosfacturacionelectronicas { get; set; }
        public virtual DbSet<TbrutasXml> TbrutasXmls { get; set; }
        public virtual DbSet<TipoArticulo> TipoArticulos { get; set; }
        public virtual DbSet<TipoContribuyenteRimpe> TipoContribuyenteRimpes { get; set; }
        public virtual DbSet<TipoDocumento> TipoDocumentos { get; set; }
        public virtual DbSet<TipoEmision> TipoEmisiones { get; set; }
        public virtual DbSet<TipoExportador> TipoExportadors { get; set; }
        public virtual DbSet<TipoIdentificacion> TipoIdentificacions { get; set; }
        public virtual DbSet<TipoPersona> TipoPersonas { get; set; }
        public virtual DbSet<TipoPlan> TipoPlanes { get; set; }
        public virtual DbSet<TipoRetencion> TipoRetenciones { get; set; }
        public virtual DbSet<Transportista> Transportistas { get; set; }
        public virtual DbSet<UnidadMedida> UnidadMedidas { get; set; }
        public virtual DbSet<UsuariosxEmpresa> UsuariosxEmpresas { get; set; }
    }

    public class ContextConfiguration : DbConfiguration
    {
        public ContextConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            // The EF provider services go under the same invariant name as SQLiteFactory on the
            // line above, so EF finds them for SQLite connections.
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactoryResolver(new FactoryResolver());
        }

        private class FactoryResolver : IDbProviderFactoryResolver
        {
            /// <summary>
            /// EF calls this to learn which factory produced a connection; SQLite connections get
            /// SQLiteFactory.Instance, and any other connection falls back to
            /// DbProviderFactories.GetFactory.
            /// </summary>
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                return connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
            }
        }
    }

    // DbFunctions.TruncateTime reaches SQLite as a call to TruncateTime: the date part of its argument.
    [SQLiteFunction(Name = "TruncateTime", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class TruncateTimeFunction : SQLiteFunction
    {
        /// <summary>
        /// SQLite calls Invoke once per evaluation, with the single argument declared by Arguments
        /// = 1.
        /// </summary>
        public override object Invoke(object[] args)
        {
            // SQL NULL can arrive as null or DBNull, and returning null yields NULL, so rows
            // without a date stay NULL.
            if (args[0] == null || args[0] is DBNull) return null;
            // Drops the time of day: a value at 14:35:10 comes back as the same day at 00:00:00,
            // as text in this fixed pattern, and string arguments are parsed with the current
            // culture.
            return Convert.ToDateTime(args[0]).Date.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
