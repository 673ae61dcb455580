/*
 * Percentage label strings for 0, 5, 8, 12 and 15, plus a Sin_IVA_Simbolo label whose value is NO.
 * All of them are compile-time constants.
 */
namespace AgricolaData.Helpers.ConstantHelpers
{
    public static class SRI
    {
        public const string IVA_0_Simbolo = "0%";
        public const string IVA_5_Simbolo = "5%";
        public const string IVA_8_Simbolo = "8%";
        public const string IVA_12_Simbolo = "12%";
        public const string IVA_15_Simbolo = "15%";
        public const string Sin_IVA_Simbolo = "NO";
    }
}
