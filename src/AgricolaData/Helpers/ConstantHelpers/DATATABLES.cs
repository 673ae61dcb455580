/*
 * Nested static classes group string constants. TipoSeleccionDocumento holds five readable labels.
 * Because they are const, their values are copied into calling assemblies at compile time, so
 * changing one requires rebuilding those callers.
 */
namespace AgricolaData.Helpers.ConstantHelpers
{
    public static class DATATABLES
    {
        public static class TipoSeleccionDocumento
        {
            public const string DocumentosEmitidos = "Documentos Emitidos";
            public const string DocumentosPendientes = "Documentos Pendientes";
            public const string DocumentosAnulados = "Documentos Anulados";
            public const string DocumentosCobrados = "Documentos Cobrados";
            public const string DocumentosTotales = "Documentos Totales";
        }
    }
}
