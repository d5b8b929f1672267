/*
 * Holds license state in settable properties and derives display text from it. That text covers
 * the mode notice, with an expiry date where one applies, a registration string, and a brand
 * version built once from loaded version data and then cached.
 */
using System;
using EVRIVIK.Common;
using EVRIVIK.Reflection;

namespace DaltaLio.Support
{
    /// <summary>
    /// Trial and Evaluation both count as evaluation mode, and a failed activation sits below
    /// Unlicensed.
    /// </summary>
    public enum LicenseMode
    {
        ActivationFailed = -1,
        Unlicensed = 0,
        Trial = 1,
        Basic = 100,
        Standard = 200,
        Advanced = 300,
        Pro = 400,
        Ultimate = 500,
        Enterprise = 900,
        Evaluation = 999
    }

    public class LicenseInfo
    {
        private string m_BrandVersion;

        public int Seed { get; set; }
        public string ProductID { get; set; }
        public LicenseMode Mode { get; set; }
        public DateTime Expiration { get; set; }
        public bool SubscriptionMode { get; set; }
        public bool DevelopmentMode { get; set; }

        public string LicenseID {get;set; }
        public string LicensePassword {get;set; }
        public string LicenseProductID {get;set; }
        public string LicenseProduct {get;set; }
        public int SOLOServerProductID {get;set; }
        public string ProductBrandName {get;set; }
        /// <summary>
        /// There is no separate trial date, so this returns the same value as Expiration.
        /// </summary>
        public DateTime TrialExpiration
        {
            get
            {
                return Expiration;
            }
        }

        public string LicenseNotice
        {
            get
            {
                var notice = Mode.ToString();
                // For example, Standard with SubscriptionMode true gives "Standard (expires on "
                // plus the short date in the current culture and ")".
                if (Mode == LicenseMode.Trial || Mode == LicenseMode.Evaluation || SubscriptionMode)
                {
                    notice += string.Format(" (expires on {0})", Expiration.ToShortDateString());
                }
                return notice;
            }
        }

        public bool EvaluationMode
        {
            get
            {
                return Mode == LicenseMode.Trial || Mode == LicenseMode.Evaluation;
            }
        }

        public bool IsNFR
        {
            get
            {
                // Both ID and password are checked for either prefix, and a null value in either
                // throws when it is reached.
                return LicenseID.StartsWith("NF") || LicensePassword.StartsWith("NF")
                        || LicenseID.StartsWith("NR") || LicensePassword.StartsWith("NR");
            }
        }
        public string RegistrationNotice
        {
            get
            {
                string id = LicenseID;
                // An empty or "0" ID, or a Trial or Unlicensed mode, yields an empty notice, while
                // a null ID throws here.
                if (id.Length == 0 || id == "0") return "";
                if (Mode == LicenseMode.Trial || Mode == LicenseMode.Unlicensed) return "";
                return string.Format("{0} {1}", LicenseID, LicensePassword);
            }
        }

        public string BrandVersion
        {
            get
            {
                // Once built, the value is cached, so later changes to Mode or Expiration no
                // longer show. For example, prefix "P", full "1.2", suffix "S" and mode Basic give
                // "P - 1.2 - S - Basic".
                if (m_BrandVersion.IsNotEmpty())
                    return m_BrandVersion;
                EVRIVIK.Reflection.Version brand_version = EVRIVIK.Reflection.Version.Load();
                m_BrandVersion = brand_version.Full;
                if (brand_version.Prefix.IsNotEmpty())
                    m_BrandVersion = brand_version.Prefix + " - " + m_BrandVersion;
                if (brand_version.Suffix.IsNotEmpty())
                    m_BrandVersion = m_BrandVersion + " - " + brand_version.Suffix;
                m_BrandVersion = m_BrandVersion + " - " + LicenseNotice;
                return m_BrandVersion;
            }
        }

    }
}
