/*
 * Asynchronously checks a charge ID against an expected amount in baht, given as decimal.
 */
using System.Threading.Tasks;
using solbeto.Helper;

namespace solbeto.Services
{
    public interface IBeamChargeVerifier
    {
        Task<BeamChargeCheck> VerifyAsync(string chargeId, decimal amountBaht);
    }
}
