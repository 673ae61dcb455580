/*
 * Holds the decimal 100M; for example, 12M / Porciento100 yields 0.12M.
 */
namespace AgricolaData.Helpers.ConstantHelpers
{
    public static class PorcientoHelper
    {
        public const decimal Porciento100 = 100M;
    }
}
