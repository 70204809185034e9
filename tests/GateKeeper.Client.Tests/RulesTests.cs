using System;
using System.Linq;
using GateKeeper.Client.Windows.Helpers;
using GateKeeper.Client.Windows.Validators;
using GateKeeper.Common;
using Xunit;

namespace GateKeeper.Client.Tests
{
    /// <summary>
    /// The client's input rules: the credential and device validators and the token serial and phone address helpers.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Messages are kept in the validator's order, so tests compare whole arrays.
        /// </summary>
        private static string[] Errors(Credential credential) =>
            new CredentialValidator().Validate(credential).Errors.Select(e => e.ErrorMessage).ToArray();

        [Fact]
        public void CredentialValidatorAsksForTheDomainEachTypeNeedsAndTheUserName()
        {
            Assert.Empty(Errors(new Credential { Type = CredentialType.Website, Domain = "intranet", Username = "ada" }));
            // An empty domain and an empty user name give two messages, the domain one first.
            Assert.Equal(new[] { "Enter url of the website", "Enter username" }, Errors(new Credential { Type = CredentialType.Website, Domain = "", Username = "" }));
            Assert.Equal(new[] { "Enter fully qualified domain name" }, Errors(new Credential { Type = CredentialType.LocalDomain, Username = "ada" }));
            Assert.Equal(new[] { "Enter Entra ID/Azure AD domain" }, Errors(new Credential { Type = CredentialType.AzureADDomain, Username = "ada" }));
            Assert.Equal(new[] { "Enter computer name (uppercase)" }, Errors(new Credential { Type = CredentialType.RemoteLocalWindows, Username = "ada" }));
            Assert.Equal(new[] { "Enter computer name (uppercase)" }, Errors(new Credential { Type = CredentialType.RemoteWindows, Username = "ada" }));
            Assert.Equal(new[] { "Enter process name including the extension type" }, Errors(new Credential { Type = CredentialType.Application, Username = "ada" }));
            // A website with its OTP secret needs no domain; a type outside the enum is refused.
            Assert.Empty(Errors(new Credential { Type = CredentialType.Password_With_OTP, Username = "ada" }));
            // A value outside the enum is refused even with a user name.
            Assert.Equal(new[] { "Invalid password type" }, Errors(new Credential { Type = (CredentialType)99, Username = "ada" }));
        }

        [Fact]
        public void DeviceValidatorNeedsASerialNumber()
        {
            var validator = new DeviceValidator();
            Assert.True(validator.Validate(new Device { SerialNumber = "GK12-34567" }).IsValid);
            // Null, empty and blank serials all give the same single message.
            foreach (var serial in new[] { null, "", "  " })
                Assert.Equal("Serial number cannot be empty", validator.Validate(new Device { SerialNumber = serial }).Errors.Single().ErrorMessage);
        }

        [Fact]
        public void TokenSerialsAreGK1xOrGK2xThenFiveDigits()
        {
            // A match may sit inside longer text, but six digits fail and lower-case "gk" fails,
            // so case counts and the digit count is exact.
            Assert.True(GateKeeperDeviceHelper.IsValidSerialNumber("GK12-34567"));
            Assert.True(GateKeeperDeviceHelper.IsValidSerialNumber("GK29-00000"));
            Assert.True(GateKeeperDeviceHelper.IsValidSerialNumber("Serial GK12-34567"));
            Assert.False(GateKeeperDeviceHelper.IsValidSerialNumber("GK32-34567"));
            Assert.False(GateKeeperDeviceHelper.IsValidSerialNumber("GK12-3456"));
            Assert.False(GateKeeperDeviceHelper.IsValidSerialNumber("GK12-345678"));
            Assert.False(GateKeeperDeviceHelper.IsValidSerialNumber("gk12-34567"));
        }

        [Fact]
        public void PhoneAddressesAreBase36OfTheIdWithAZeroXorCheck()
        {
            // Base 36: 36 is "10", and "100" is 36 × 36 = 1296.
            Assert.Equal("10", GateKeeperDeviceHelper.EncodePhoneAddress(36));
            Assert.Equal(1296UL, GateKeeperDeviceHelper.DecodePhoneAddress("100"));
            // "1295" is read as a decimal id: 1295 = 35 × 36 + 35, which is "ZZ". Text that is not
            // a number, such as a MAC, comes back unchanged.
            Assert.Equal("ZZ", GateKeeperDeviceHelper.GetHumanReadibleDeviceMac("1295"));
            Assert.Equal("C0:FF:EE", GateKeeperDeviceHelper.GetHumanReadibleDeviceMac("C0:FF:EE"));

            // An Android id starts (in BitConverter order) with 0x17, an iPhone id with 0x18; the last byte makes the XOR zero.
            ulong android = BitConverter.ToUInt64(new byte[] { 0x17, 1, 2, 3, 4, 5, 6, 0x17 ^ 1 ^ 2 ^ 3 ^ 4 ^ 5 ^ 6 }, 0);
            string address = GateKeeperDeviceHelper.EncodePhoneAddress(android);
            Assert.True(GateKeeperDeviceHelper.IsValidAndroidOrIphone(address));
            Assert.True(GateKeeperDeviceHelper.IsAndroidDevice(GateKeeperDeviceHelper.DecodePhoneAddress(address)));
            // The same id is not taken for an iPhone.
            Assert.False(GateKeeperDeviceHelper.IsIPhoneDevice(android));
            // Adding 1 changes only the first byte, 0x17 to 0x18, so the XOR of all bytes is no
            // longer zero.
            Assert.False(GateKeeperDeviceHelper.IsValidAndroidOrIphone(GateKeeperDeviceHelper.EncodePhoneAddress(android + 1)));
        }
    }
}
