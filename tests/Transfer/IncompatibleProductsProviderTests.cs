/*
 * Checks that IncompatibleProductsProvider reads its known products from the customizable file
 * whose path FindCustomizableFilePath returns. Each test writes or deletes that file itself and
 * deletes it again in a finally block. A failing assertion therefore never leaves a file behind to
 * change what the next test reads.
 */
using System.IO;
using Replay.Core.Implementation.Transfer;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    public class IncompatibleProductsProviderTests
    {
        [Fact]
        public void KnownProductsAreReadFromTheFileBesideTheCoreWhereverTheListSitsInIt()
        {
            // The path comes from the provider rather than being built here, so the test writes
            // the same file the provider looks for.
            var path = IncompatibleProductsProvider.FindCustomizableFilePath();
            try
            {
                // The product list sits two elements deep, under configuration and products, and
                // carries its own XML namespace. The test expects it to be found there and to give
                // one product whose name and version come back exactly as written.
                File.WriteAllText(path,
                    "<configuration><products>" +
                    "<incompatibleProductCollection xmlns=\"http://ralridor.com/management/api/2010/05\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                    "<incompatibleProduct><description>Conflicting volume filter</description><name>Some Backup Driver</name><version>1.0</version></incompatibleProduct>" +
                    "</incompatibleProductCollection></products></configuration>");

                var products = new IncompatibleProductsProvider().GetKnownIncompatibleProducts();

                Assert.Single(products);
                Assert.Equal("Some Backup Driver", products[0].Name);
                Assert.Equal("1.0", products[0].Version);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void WithoutTheFileOrWithoutTheListThereAreNoKnownProducts()
        {
            var path = IncompatibleProductsProvider.FindCustomizableFilePath();
            try
            {
                // Two empty cases run in turn: no file at all, then a file whose root element
                // holds no list. Both must give an empty result rather than an exception.
                File.Delete(path);
                Assert.Empty(new IncompatibleProductsProvider().GetKnownIncompatibleProducts());

                File.WriteAllText(path, "<configuration />");
                Assert.Empty(new IncompatibleProductsProvider().GetKnownIncompatibleProducts());
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
