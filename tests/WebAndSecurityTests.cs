/*
 * Tests PostEncodedForm encoding of string, file and search items into URL-encoded or multipart
 * bodies, checking each time that the count returned by Write equals Length. It also checks that
 * Crypto.TripleDES round-trips strings, bytes and files under a password, and what happens with a
 * wrong password. Finally it checks that LaidBackCertificatePolicy installs into
 * ServicePointManager.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using Form = Aldetix.CodeLibrary.Utils.PostEncodedForm;

namespace Aldetix.CodeLibrary.Utils.Tests
{
    public class WebAndSecurityTests
    {
        /// <summary>
        /// One shared Logger is passed to every form and item.
        /// </summary>
        private static readonly Logger.Logger Log = new Logger.Logger();

        /// <summary>
        /// Writes the form into memory and returns the body decoded as UTF-8, handing back the byte
        /// count reported by Write.
        /// </summary>
        private static string Written(Form form, out int count)
        {
            MemoryStream stream = new MemoryStream();
            count = form.Write(stream);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        [Fact]
        public void PostEncodedForm_SimpleItems_AreUrlEncoded()
        {
            Form form = new Form(new Form.BaseData[]
            {
                new Form.StringData("name", "John Doe", Log, null),
                new Form.StringData("q", "a&b", Log, null),
            }, Log, null);

            int count;
            // A space becomes %20 and & becomes %26, and the items are joined with &.
            Assert.Equal("name=John%20Doe&q=a%26b", Written(form, out count));
            Assert.Equal(form.Length, count);
            Assert.Equal("application/x-www-form-urlencoded", form.FormContentType);
        }

        [Fact]
        public void PostEncodedForm_WithAFile_IsMultipart()
        {
            Form form = new Form(Log, null);
            form.DataItems.Add(new Form.StringData("title", "Report", Log, null));
            form.DataItems.Add(new Form.FileUploadData("upload", "data.bin", new byte[] { 0x41, 0x42 }, Log, null));
            // Adding a file item switches the form to multipart, and GuidBoundary supplies the
            // boundary used in the content type and in every part delimiter.
            string boundary = form.GuidBoundary.ToString();

            int count;
            string body = Written(form, out count);

            Assert.Equal("multipart/form-data; boundary=" + boundary, form.FormContentType);
            // Each part is "--" plus the boundary, its headers, a blank line, then the value and
            // CRLF. The file part also carries a filename and an octet-stream content type, and
            // the body ends with the boundary followed by "--".
            Assert.Equal(
                "--" + boundary + "\r\n" +
                "Content-Disposition: form-data; name=\"title\";\r\n\r\nReport\r\n" +
                "--" + boundary + "\r\n" +
                "Content-Disposition: form-data; name=\"upload\"; filename=\"data.bin\";\r\n" +
                "Content-Type: application/octet-stream\r\n\r\nAB\r\n" +
                "--" + boundary + "--\r\n", body);
            Assert.Equal(form.Length, count);
        }

        [Fact]
        public void PostEncodedForm_SearchData_IsRefusedInAMultipartBody()
        {
            // With multipart forced, a search item is refused: both Length and Write throw
            // NotSupportedException, and nothing reaches the stream.
            Form form = new Form(Log, null) { ForceMultipartFormDataEncoding = true };
            form.DataItems.Add(new Form.SearchData("find", Log, null));
            MemoryStream stream = new MemoryStream();

            Assert.Throws<NotSupportedException>(() => form.Length);
            Assert.Throws<NotSupportedException>(() => form.Write(stream));
            Assert.Equal(0, stream.Length);
        }

        [Fact]
        public void TripleDES_EncryptsWithAPassword_AndDecryptsBack()
        {
            Crypto crypto = new Crypto.TripleDES();

            string cipher = crypto.Encrypt("top secret", "pw");
            Assert.NotEqual("top secret", cipher);
            Assert.Equal("top secret", crypto.Decrypt(cipher, "pw"));

            byte[] data = { 1, 2, 3, 4, 5 };
            // The byte overloads round-trip just like the string ones.
            Assert.Equal(data, crypto.Decrypt(crypto.Encrypt(data, "pw"), "pw"));

            string dir = ConfigReaderTests.TempDir();
            string plain = Path.Combine(dir, "plain.txt"), sealedFile = Path.Combine(dir, "sealed.bin"), opened = Path.Combine(dir, "opened.txt");
            // A 10000-character file goes through the path overloads; the sealed file must differ
            // from the plain one, and the opened file must match it.
            File.WriteAllText(plain, new string('x', 10000));
            crypto.Encrypt(plain, sealedFile, "pw");
            crypto.Decrypt(sealedFile, opened, "pw");
            Assert.NotEqual(File.ReadAllBytes(plain), File.ReadAllBytes(sealedFile));
            Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(opened));
        }

        [Fact]
        public void TripleDES_WrongPassword_DoesNotGiveTheTextBack()
        {
            Crypto crypto = new Crypto.TripleDES();
            string cipher = crypto.Encrypt("top secret", "pw");

            string decrypted;
            // A wrong password may either throw CryptographicException or return other text, and
            // the test accepts both.
            try
            {
                decrypted = crypto.Decrypt(cipher, "not the password");
            }
            catch (CryptographicException)
            {
                decrypted = null;
            }

            Assert.NotEqual("top secret", decrypted);
            // An empty cipher string decrypts to an empty string.
            Assert.Equal("", crypto.Decrypt("", "pw"));

            // A file that fails to decrypt is no longer held open.
            string dir = ConfigReaderTests.TempDir();
            string plain = Path.Combine(dir, "plain.txt"), sealedFile = Path.Combine(dir, "sealed.bin");
            File.WriteAllText(plain, "top secret");
            crypto.Encrypt(plain, sealedFile, "pw");
            Assert.ThrowsAny<CryptographicException>(() => crypto.Decrypt(sealedFile, Path.Combine(dir, "opened.txt"), "not the password"));
            // Opening with FileShare.None succeeds only if the failed Decrypt released its handle
            // on the sealed file.
            File.Open(sealedFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void LaidBackCertificatePolicy_IsInstalled_AndAcceptsOnlyCertificatesWithoutProblems()
        {
#pragma warning disable 618
            // The global policy is saved and restored in finally, so other tests see the policy
            // they had before; warning 618 concerns the obsolete ICertificatePolicy API.
            ICertificatePolicy previous = ServicePointManager.CertificatePolicy;
            try
            {
                // An empty string from TrySetLaidBackCertificatePolicy means the policy was
                // installed.
                Assert.Equal("", LaidBackCertificatePolicy.TrySetLaidBackCertificatePolicy());
                ICertificatePolicy policy = ServicePointManager.CertificatePolicy;
                Assert.IsType<LaidBackCertificatePolicy>(policy);
                // A problem code of 0 is accepted, while the nonzero code on the next line is
                // refused.
                Assert.True(policy.CheckValidationResult(null, null, null, 0));
                Assert.False(policy.CheckValidationResult(null, null, null, unchecked((int)0x800B010F)));
            }
            finally
            {
                ServicePointManager.CertificatePolicy = previous;
            }
#pragma warning restore 618
        }
    }
}
