using System;
using System.Security.Cryptography;
using EVRIVIK.Security.Crypt;
using EVRIVIK.Security.Windows;
using Xunit;

namespace DaltaLio.Tests.EVRIVIK
{
    public class SecurityTests
    {
        // Connection infos (013) and profile documents (023) keep secrets through the embedded key.
        [Fact]
        public void Symmetric_round_trip_gives_the_text_back()
        {
            const string secret = "Password=s3cr\u00eat;User=\u00e5sa";

            string encrypted = Symmetric.Encrypt(secret);

            Assert.False(string.IsNullOrEmpty(encrypted));
            Assert.NotEqual(secret, encrypted);
            Assert.Equal(secret, Symmetric.Decrypt(encrypted));
        }

        // A value saved before it was encrypted is read back as it stands.
        [Fact]
        public void Decrypting_text_that_is_not_ciphertext_returns_it_unchanged()
        {
            Assert.Equal("plain value", Symmetric.Decrypt("plain value"));
        }

        // A token key that the certificate's key cannot encrypt (here a DSA key) is refused, not written in the clear.
        [Fact]
        public void EncryptKey_refuses_a_key_it_cannot_encrypt()
        {
            using (Asymmetric.Implementation impl = new Asymmetric.Implementation())
            {
                impl.Attach(new DSACryptoServiceProvider());
                Assert.ThrowsAny<Exception>(() => Symmetric.EncryptKey(new byte[] { 1, 2, 3, 4 }, impl));
            }
        }

        // A stored credential (the Credential setting of a web identity) keeps a user name with a space.
        [Fact]
        public void Merged_credential_with_a_space_in_the_user_name_splits_back()
        {
            UserAccount.Identity id = UserAccount.Identity.Split(UserAccount.Identity.Merge(new UserAccount.Identity("CORP", "Ann Lee", "pass word")));
            Assert.Equal(new[] { "Ann Lee", "CORP", "pass word" }, new[] { id.User, id.Domain, id.Password });
        }
    }
}
