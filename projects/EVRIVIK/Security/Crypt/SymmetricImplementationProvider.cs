using System;
using System.Collections.Generic;
using System.Linq;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EVRIVIK.Common;
using EVRIVIK.Configuration;


namespace EVRIVIK.Security.Crypt
{
    /// <summary>
    /// Manages symmetric encryption implementations
    /// </summary>
    public class SymmetricImplementationProvider : EVRIVIK.Common.Singleton<SymmetricImplementationProvider>
    {
        public const string DefaultConfigurationCategory = "Encryption";


        /// <summary>
        /// Represents implementation profile, how it was registered in the provider
        /// </summary>
        public class Profile
        {
            /// <summary>
            /// Implementation code, unique identifier
            /// </summary>
            public string Code
            {
                get; set;
            }

            public bool NullEncryption
            {
                get; set;
            }


            /// <summary>
            /// Certificate store name
            /// </summary>
            public string CertificateStore
            {
                get; set;
            }

            /// <summary>
            /// Certificate store machine token
            /// </summary>
            public StoreLocation CertificateLocation
            {
                get; set;
            }

            /// <summary>
            /// Certificate subject - allows to lookup a certificate
            /// </summary>
            public string CertificateSubject
            {
                get;set;
            }


            /// <summary>
            /// Base64 encoded private key, if the certificate's key should be bypassed
            /// for the loading purposes
            /// </summary>
            public string PrivateKey
            {
                get; set;
            }



            /// <summary>
            /// PFX file path - alternative means of loading the certificate
            /// </summary>
            public string PFXFilePath
            {
                get; set;
            }

            /// <summary>
            /// Optional password for the PFX file
            /// </summary>
            public string PFXFilePassword
            {
                get; set;
            }


            /// <summary>
            /// Implementation serialized token - this is the only required parameter/param
            /// </summary>
            public string ImplementationToken
            {
                get; set;
            }
        }



        /// <summary>
        /// Convenience class to cache security chain
        /// </summary>
        private class ImplementationCache
        {
            public Profile Profile
            {
                get; set;
            }

            public EncryptionImplementation Implementation
            {
                get; set;
            }
        }


        /// <summary>
        /// Used for all synchronizations within this class
        /// </summary>
        private object m_Lock = new object();

        private Dictionary<string, ImplementationCache> m_Implementations = new Dictionary<string, ImplementationCache>();



        /// <summary>
        /// Singleton type
        /// </summary>
        private SymmetricImplementationProvider()
        {
            Load();
        }


        /// <summary>
        /// Will attempt to load the profiles from configuration
        /// </summary>
        private void Load()
        {
            var categoryName = DefaultConfigurationCategory;

            ConfigurationCategory cfgEncryption = ConfigurationFactory.TrackCategory(categoryName);
            if (cfgEncryption != null)
            {
                RegisterFromConfiguration(cfgEncryption);
            }
        }


        /// <summary>
        /// Will load profiles from the configurtion category node
        /// </summary>
        /// <param name="cfgEncryption"></param>
        public void RegisterFromConfiguration(ConfigurationCategory cfgEncryption)
        {
            ConfigurationNode[] profiles = cfgEncryption.GetList("Profiles", "Profile");

            foreach (var cfgProfile in profiles)
            {
                RegisterProfile(cfgProfile);
            }
        }

        /// <summary>
        /// Will register profile based on the specified configuration node
        /// </summary>
        /// <param name="profileNode"></param>
        public string RegisterProfile(ConfigurationNode profileNode)
        {
            var profile = new Profile();
            profileNode.Serialize(profile, true);

            var tokenNode = profileNode.GetGroup("ImplementationToken");
            profile.ImplementationToken = tokenNode.Element.InnerText;

            return RegisterProfile(profile);
        }


        /// <summary>
        /// Registers a profile in the provider
        /// </summary>
        /// <param name="profile"></param>
        public string RegisterProfile(Profile profile)
        {
            return RegisterProfile(profile.Code, profile);
        }


        /// <summary>
        /// Registers a profile in the provider under specified code
        /// </summary>
        /// <param name="code"></param>
        /// <param name="profile"></param>
        public string RegisterProfile(string code, Profile profile)
        {
            lock (m_Lock)
            {
                var cache = new ImplementationCache { Profile = profile };
                cache.Implementation = Resolve(cache.Profile);

                m_Implementations[code] = cache;
            }

            return code;
        }

        /// <summary>
        /// Using the profile's data, will attempt to load the symmetric implementation (no exceptions thrown), returning
        /// a null-encryption implementation when the profile requests it, otherwise null on failure
        /// </summary>
        /// <param name="profile"></param>
        /// <returns></returns>
        private EncryptionImplementation Resolve(Profile profile)
        {
            try
            {
                EncryptionImplementation implementation = null;

                if (profile.NullEncryption) throw new ApplicationException("NullEncryption is requested");

                if (profile.ImplementationToken.IsNullOrEmpty()) throw new ApplicationException("Token is missing");



                if (profile.PrivateKey.IsNullOrEmpty() && profile.CertificateSubject.IsNullOrEmpty() && profile.PFXFilePath.IsNullOrEmpty())
                {
                    // 1️⃣ The token doesn't use any keys - good, this gives performance a boost
                    //  loading the token only
                    try
                    {
                        implementation = Symmetric.LoadImplementation(profile.ImplementationToken);
                    }
                    catch
                    {
                        throw new ApplicationException("Token is encrypted");
                    }
                }
                else
                {
                    // Load using one of the options
                    //  from embedded base64 encoded private key located in configuration
                    if (profile.PrivateKey.IsNotEmpty())
                    {
                        byte[] experiencePK = Base64.StringToBuffer(profile.PrivateKey);

                        try
                        {
                            implementation = Symmetric.LoadImplementation(profile.ImplementationToken, experiencePK);
                        }
                        catch
                        {
                            throw new ApplicationException("Cannot decrypt the token using provided RSA private key");
                        }
                    } 
                    //  from loaded certificate
                    else if (profile.CertificateSubject.IsNotEmpty())
                    {
                        using (var experienceCertificate = Certificate.Get(profile.CertificateStore, profile.CertificateLocation, profile.CertificateSubject))
                        {
                            if (experienceCertificate == null) throw new ApplicationException("Requested certificate was not found");

                            try
                            {
                                implementation = Symmetric.LoadImplementation(profile.ImplementationToken, experienceCertificate);
                            }
                            catch
                            {
                                throw new ApplicationException("Cannot decrypt the token using loaded certificate");
                            }
                        }
                    }
                    //  from PFX file
                    else if (profile.PFXFilePath.IsNotEmpty())
                    {
                        using (var experienceCertificate = new Certificate())
                        {
                            try
                            {
                                experienceCertificate.Load(profile.PFXFilePath, profile.PFXFilePassword);
                            }
                            catch
                            {
                                throw new ApplicationException("Failed to load PFX file");
                            }

                            try
                            {
                                implementation = Symmetric.LoadImplementation(profile.ImplementationToken, experienceCertificate);
                            }
                            catch
                            {
                                throw new ApplicationException("Cannot decrypt the token using loaded PFX file");
                            }
                        }
                    }


                    if (implementation == null) throw new ApplicationException("Still cannot load implementation");
                }

                return implementation;
            }
            catch (Exception error)
            {
                EVRIVIK.Instrumentation.ExceptionInstrumentation.Trace(error, EVRIVIK.Instrumentation.ExceptionInstrumentation.TraceDetails.Full);

                // Default fallback for the 
                if (!profile.NullEncryption) return null;
                return new Symmetric.NullEncryption();
            }
        }


        /// <summary>
        /// List of all currently registered profiles
        /// </summary>
        public List<string> Profiles
        {
            get
            {
                lock (m_Lock)
                {
                    var result = new List<string>();

                    foreach (var profileCode in m_Implementations.Keys)
                    {
                        result.Add(profileCode);
                    }

                    return result;
                }
            }
        }


        /// <summary>
        /// Will return an implementation registered under a provided code
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public EncryptionImplementation this[string code]
        {
            get
            {
                lock (m_Lock)
                {
                    ImplementationCache cache = null;
                    m_Implementations.TryGetValue(code, out cache);
                    if (cache == null) return null;

                    return cache.Implementation;
                }
            }
        }


    }
}
