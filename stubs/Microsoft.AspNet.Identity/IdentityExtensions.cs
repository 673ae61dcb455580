// Stand-in for Microsoft.AspNet.Identity (not served): only the member the clients call.
// GetUserId<T> reads the signed-in user's NameIdentifier claim and converts it to T.
using System;
using System.Globalization;
using System.Security.Claims;
using System.Security.Principal;

namespace Microsoft.AspNet.Identity
{
    public static class IdentityExtensions
    {
        public static T GetUserId<T>(this IIdentity identity) where T : IConvertible
        {
            var claim = (identity as ClaimsIdentity)?.FindFirst(ClaimTypes.NameIdentifier);
            return claim == null ? default(T) : (T)Convert.ChangeType(claim.Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
