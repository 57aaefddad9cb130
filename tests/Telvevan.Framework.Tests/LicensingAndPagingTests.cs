/*
 * Checks that LicenseValidator gives no license when the certificate is null, the license file is
 * absent, or the certificate bytes are not a certificate. It also checks that GetPagedSql appends
 * a MySQL LIMIT clause and reports the page count and index.
 */
using System.IO;
using Telvevan.Core.Licensing;
using Telvevan.Core.Licensing.License;
using Telvevan.Core.Pagination;
using Xunit;

namespace Telvevan.Framework.Tests
{
    public class LicensingAndPagingTests
    {
        [Fact]
        public void LicenseIsRefusedWithoutCertificateOrFile()
        {
            var raw = "{\"Data\":\"e30=\",\"Signature\":\"AAAA\"}";
            var noCert = LicenseValidator.Validate<FibroViewLiteLicense>(raw, null);
            Assert.Equal(LicenseStatus.Invalid, noCert.Status);
            Assert.Null(noCert.License);

            var missing = LicenseValidator.Validate<FibroViewLiteLicense>(new FileInfo(Path.Combine(Path.GetTempPath(), "no-such-License.lic")), new byte[] { 1 });
            Assert.Equal(LicenseStatus.Missing, missing.Status);

            var notACert = LicenseValidator.Validate<FibroViewLiteLicense>(raw, new byte[] { 1, 2, 3 });
            Assert.NotEqual(LicenseStatus.Valid, notACert.Status);
            Assert.Null(notACert.License);
        }

        [Fact]
        public void PagedSqlTakesTheRequestedPage()
        {
            string sql = null;
            // With 45 rows and 20 per page there are 3 pages. Page index 2 skips 2 × 20 = 40 rows,
            // so the index is zero-based and the clause is LIMIT 40,20. With the last argument
            // false, as at 151, the SQL comes back unchanged.
            var page = "select * from exam order by date desc".GetPagedSql<string>(45, 20, 2, ref sql, null, true);
            Assert.Equal("select * from exam order by date desc LIMIT 40,20", sql);
            Assert.Equal(3, page.PageCount);
            Assert.Equal(2, page.PageIndex);

            "select * from exam".GetPagedSql<string>(45, 20, 2, out var all, null, false);
            Assert.Equal("select * from exam", all);
        }
    }
}
