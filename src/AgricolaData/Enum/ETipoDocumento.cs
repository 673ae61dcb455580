/*
 * An enum with a long underlying type that defines two values, 1 and 2.
 */
namespace AgricolaData.Enum
{
    public enum ETipoDocumento : long
    {
        Liquidancion = 1,
        Factura = 2
    }
}
