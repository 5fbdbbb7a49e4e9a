/*
 * Tests the compression, registry, contact-validation and retry helpers. The class derives from
 * RegistryTestBase, so MONO_REGISTRY_PATH points at a temporary folder before any registry call
 * here, and the key written below lands there.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Utility;
using Xunit;

namespace Tests
{
    public class UtilityJobsTests : RegistryTestBase
    {
        [Fact]
        public void DeflateThenDecompressGivesTheInputBack()
        {
            // A 1000-character run of one letter compresses well, so the packed output must be
            // shorter than the input.
            byte[] input = Encoding.UTF8.GetBytes(new string('x', 1000) + "fine");

            byte[] packed = Tools.DeflateData(input);

            Assert.True(packed.Length < input.Length);
            Assert.Equal(input, Tools.DecompressData(packed));
        }

        [Fact]
        public void RegistrySetCreatesTheKeyAndRegistryGetReadsIt()
        {
            string key = @"SOFTWARE\Millennium\RiquadroMedico";

            Assert.True(Tools.RegistrySet(Registry.LocalMachine, key, "CodiceRegione", "030"));

            Assert.Equal("030", Tools.RegistryGet(Registry.LocalMachine, key, "CodiceRegione"));
            // GetRegionCodeFromRegistry reads the value set above; a missing key gives an empty
            // string, not null.
            Assert.Equal("030", Tools.GetRegionCodeFromRegistry());
            Assert.Equal(string.Empty, Tools.RegistryGet(Registry.LocalMachine, @"SOFTWARE\Missing", "CodiceRegione"));
        }

        /// <summary>
        /// For a landline, a slash and a dash are accepted but a space is not; a mobile number with
        /// a 0044 prefix is rejected.
        /// </summary>
        [Theory]
        [InlineData("02 1234567", Tools.ContactAddressType.TELEFONO, false)]
        [InlineData("02/123-4567", Tools.ContactAddressType.TELEFONO, true)]
        [InlineData("333 123-4567", Tools.ContactAddressType.TELEFONO_CELLULARE, true)]
        [InlineData("0044333123456", Tools.ContactAddressType.TELEFONO_CELLULARE, false)]
        [InlineData("mario.rossi@example.it", Tools.ContactAddressType.EMAIL, true)]
        [InlineData("mario.rossi@", Tools.ContactAddressType.EMAIL, false)]
        [InlineData("studio@pec.example.it", Tools.ContactAddressType.PEC, true)]
        [InlineData("studio pec.example.it", Tools.ContactAddressType.PEC, false)]
        public void IsValidChecksEachKindOfContact(string contact, Tools.ContactAddressType type, bool valid)
        {
            Assert.Equal(valid, Tools.IsValid(contact, type, out string errMsg, out _));
            // The error message is empty exactly when the contact is valid.
            Assert.Equal(valid, errMsg == string.Empty);
        }

        [Fact]
        public void SyncroExecuteRetriesUntilTheCallSucceeds()
        {
            int calls = 0;

            // The type arguments are the result and the exception kind that is retried. The first
            // call throws a retried IOException and the second returns, so two calls are made and
            // no exception comes back.
            string result = PollyHelper.SyncroExecute<string, IOException>(() =>
            {
                if (++calls == 1) throw new IOException("first try fails");
                return "ok";
            }, 3, 10, out IOException last);

            Assert.Equal("ok", result);
            Assert.Equal(2, calls);
            Assert.Null(last);
        }

        [Fact]
        public void SyncroExecuteGivesDefaultAndTheLastRetriedExceptionWhenAnotherKindIsThrown()
        {
            int calls = 0;

            // An exception of another kind is neither retried nor rethrown: the result is
            // default(string) and the out parameter keeps the last IOException.
            string result = PollyHelper.SyncroExecute<string, IOException>(() =>
            {
                if (++calls == 1) throw new IOException("first try fails");
                throw new UnauthorizedAccessException("no rights");
            }, 3, 10, out IOException last);

            Assert.Null(result);
            Assert.Equal(2, calls);
            Assert.Equal("first try fails", last.Message);
        }

        [Fact]
        public void SyncroExecuteOfABoolGivesTheExceptionWhenEveryTryFails()
        {
            // Every call throws, so the result is false, default(bool), and the last IOException
            // comes back.
            bool result = PollyHelper.SyncroExecute<bool, IOException>(() => throw new IOException("disk not ready"), 2, 10, out IOException last);

            Assert.False(result);
            Assert.Equal("disk not ready", last.Message);
        }
    }
}
