/*
 * Delegates certificate validation to the built-in chain-trust validator, which throws when the
 * chain does not build to a trusted root.
 */
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;

namespace Dratavo.FenlaLia.Common
{
    public class CX509Validator : X509CertificateValidator
    {
        public override void Validate(X509Certificate2 certificate)
        {
            X509CertificateValidator.ChainTrust.Validate(certificate);
        }
    }
}
