/*
 * Converts a Rhino LicenseLease into a plugin license with a validated edition and the lease's
 * product and user fields. It also turns that license into the JSON fields used by
 * CentralManager's user signature.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Rhino.PlugIns;
using System;

namespace Pseudorandom.Common.CentralManagement
{
    public class PseudorandomLicense
    {
        private readonly ILogger _log;

        public string ProductTitle { get; private set; }
        public string ProductId { get; private set; }
        public PseudorandomLicenseEdition Edition { get; private set; }
        public string UserId { get; private set; }
        public string UserName { get; private set; }

        public bool IsExpired => false;

        private PseudorandomLicense() { }

        /// <summary>
        /// Returns null instead of throwing in every failure case, including a null lease, an
        /// unknown edition, or any exception raised on the way.
        /// </summary>
        internal static PseudorandomLicense? FromLicenseLease(LicenseLease lease)
        {
            try // if an exception is raised we can't parse the license info.
            {
                var log = BaseManagerSingleton<CentralManager>.Instance.loggerFactory.CreateLogger<PseudorandomLicense>();
                var pseudorandomLicense = new PseudorandomLicense();
                if (lease == null)
                {
                    log.LogCritical("License is unexpectedly null.");
                    return null;
                }
                // The edition is upper-cased before the check, and IsDefined compares names
                // case-sensitively. An edition such as "Pro" is therefore accepted only if the
                // enum has a member named exactly "PRO".
                if (!Enum.IsDefined(typeof(PseudorandomLicenseEdition), lease.ProductEdition.ToUpper()))
                {
                    log.LogCritical("License holds an unexpected ProductEdition: " + lease.ProductEdition + ".");
                    return null;
                }
                pseudorandomLicense.Edition = (PseudorandomLicenseEdition)Enum.Parse(typeof(PseudorandomLicenseEdition), lease.ProductEdition.ToUpper());
                log.LogDebug($"License edition set to: {pseudorandomLicense.Edition}");
                pseudorandomLicense.ProductTitle = lease.ProductTitle;
                pseudorandomLicense.ProductId = lease.ProductId;
                pseudorandomLicense.UserId = lease.UserId;
                pseudorandomLicense.UserName = lease.UserName;
                return pseudorandomLicense;
            }
            catch
            {
                // Any exception, such as ToUpper on a null ProductEdition, yields null, which
                // CentralManager records as a failed Licensing check.
                return null;
            }
        }

        public JObject ToJsonSignature()
        {
            // The edition is written in lower case, so an enum member named "PRO" is sent as
            // "pro".
            return new JObject
            {
                { "zoo_product_title", ProductTitle },
                { "zoo_product_id", ProductId },
                { "zoo_product_edition", Edition.ToString().ToLower() },
                { "zoo_sub", UserId },
                { "zoo_user_name", UserName }
            };
        }
    }
}
