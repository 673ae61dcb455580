/*
 * Document kinds with implicit values from Factura = 0 to NotaDebito = 6, so reordering them
 * changes their numbers.
 */
namespace Jalvotec.Models.General
{
    public enum TiposDocumento
    {
        Factura,
        Cotizacion,
        Liquidacion,
        Anexo,
        LetrasDeCambio,
        NotaCredito,
        NotaDebito
    }
}
