/*
 * Runs the RSA key container steps end to end in the user and the machine store: create a named
 * container, export its pair to XML files, and check the files against each other. The same name
 * then shows that a second create, a second delete and an export after deletion each fail with
 * their own error code, so the steps here depend on running in this order.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using BelveNex.Plugins.Cryptography;
using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Plugins.Cryptography.Binders.Cryptography;
using BelveNex.Plugins.Runtime;
using Xunit;

namespace Tests
{
    public class KeyContainerTests
    {
        [Theory]
        [InlineData(KeyContainerLevel.User, 1024)]
        [InlineData(KeyContainerLevel.Machine, 2048)]
        public void CreateExportDelete(KeyContainerLevel level, int size)
        {
            // A fresh name for each run ("N" gives 32 hex digits, no hyphens) keeps the first
            // create from meeting a container left by an earlier run.
            string name = "test-" + Guid.NewGuid().ToString("N");
            string folder = Steps.NewFolder();
            Steps.Run(new CreateBinder { RKeyContainerName = name, RKeySize = size, KeyContainerLevel = level });
            var files = new GenerateKeyFilesBinder { RKeyContainerName = name, KeyContainerLevel = level, RPrivateKeyFile = Path.Combine(folder, "private.xml"), RPublicKeyFile = Path.Combine(folder, "public.xml") };
            Steps.Run(files);

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(files.RPrivateKeyFile));
                Assert.Equal(size, rsa.KeySize);
                // ToXmlString(false) writes only the public parameters, so the public file must
                // match the public half of the exported private key character for character.
                Assert.Equal(rsa.ToXmlString(false), File.ReadAllText(files.RPublicKeyFile));
            }
            Assert.DoesNotContain("<D>", File.ReadAllText(files.RPublicKeyFile));

            var create = Assert.Throws<ActivityException>(() => Steps.Run(new CreateBinder { RKeyContainerName = name, RKeySize = size, KeyContainerLevel = level }));
            Assert.Equal(CryptographyErrors.KeyContainerAlreadyExist, create.Code);

            Steps.Run(new DeleteBinder { RKeyContainerName = name, KeyContainerLevel = level });
            var delete = Assert.Throws<ActivityException>(() => Steps.Run(new DeleteBinder { RKeyContainerName = name, KeyContainerLevel = level }));
            Assert.Equal(CryptographyErrors.KeyContainerNotExist, delete.Code);
            var export = Assert.Throws<ActivityException>(() => Steps.Run(files));
            Assert.Equal(CryptographyErrors.KeyContainerNotExist, export.Code);
        }
    }
}
