using System.Net;
using Xunit;

namespace GateKeeper.Retail.Tests
{
    public class RetailSettingsTests
    {
        [Fact]
        public void CredentialIsKeptUnderThePinAndRefusedToAnyOther()
        {
            var settings = new Settings { Address = "C0:FF:EE:00:00:21" };
            settings.PutCredential(new NetworkCredential("alice", "s3cret-pw", "HOST"), "4321");

            Assert.DoesNotContain("s3cret-pw", System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(settings.EncryptedCredential)));
            var back = settings.GetCredential("4321");
            Assert.Equal(("alice", "s3cret-pw", "HOST"), (back.UserName, back.Password, back.Domain));
            Assert.Null(settings.GetCredential("1234"));
            Assert.Null(settings.GetCredential(null));
            Assert.True(settings.HasPin());

            // The key's address salts the key: the same PIN under another key opens nothing.
            settings.Address = "C0:FF:EE:00:00:22";
            Assert.Null(settings.GetCredential("4321"));

            // Without a PIN the credential is kept under the default one, which automatic login uses.
            settings.PutCredential(new NetworkCredential("alice", "s3cret-pw", "HOST"), null);
            Assert.Equal("s3cret-pw", settings.GetCredential(null).Password);
            Assert.False(settings.HasPin());
        }
    }
}
