/*
 * Tests the CryptoMAPI Lib functions with xUnit, using certificate files from a certs folder
 * beside the test binary. Digests are checked against fixed hex strings and against each other,
 * and certificate-based calls are checked for the digest they pick and for the exact error text
 * they throw. The lookup-by-serial and signing tests first put two test certificates into the
 * CurrentUser and LocalMachine My stores through WithStoredCertificates, so they need write access
 * to both stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CryptoMAPI;
using Xunit;

namespace CryptoMAPI.Tests
{
    public class LibTests
    {
        static readonly byte[] Abc = Encoding.ASCII.GetBytes("abc");

        static string Cert(string name) {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs", name);
        }

        /// <summary>
        /// Lowercase hex with no separators, the same form Program prints; for example the bytes AB
        /// 01 give "ab01".
        /// </summary>
        static string Hex(byte[] bytes) {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void DigestsGiveKnownAnswers() {
            Assert.Equal("b285056dbf18d7392d7677369524dd14747459ed8143997e163b2986f92fd42c", Hex(Lib.GetDigest3411(Abc)));
            // GetDigest must give the same bytes as the 34.11-94 digest.
            Assert.Equal(Hex(Lib.GetDigest3411(Abc)), Hex(Lib.GetDigest(Abc)));
            Assert.Equal("4e2919cf137ed41ec4fb6270c61826cc4fffb660341e0af3688cd0626d23b481", Hex(Lib.GetDigest2012_256(Abc)));
            Assert.Equal("28156e28317da7c98f4fe2bed6b542d0dab85bb224445fcedaf75d46e26d7eb8d5997f3e0915dd6b7f0aab08d9c8beb0d8c64bae2ab8b3c8c6bc53b3bf0db728", Hex(Lib.GetDigest2012_512(Abc)));
        }

        [Fact]
        public void DictionaryValuesJoinInKeyOrder() {
            // Keys go in as b, c, a but must come out as "abc", so the join follows key order and
            // not insertion order; an empty dictionary gives an empty string.
            Assert.Equal("abc", Lib.GetDictionaryValues(new Dictionary<string, string> { { "b", "b" }, { "c", "c" }, { "a", "a" } }));
            Assert.Equal("", Lib.GetDictionaryValues(new Dictionary<string, string>()));
        }

        [Fact]
        public void DigestByCertificateFitsTheKey() {
            // Each certificate's key type must pick the digest whose direct call it is compared
            // with.
            Assert.Equal(Lib.GetDigest(Abc), Lib.GetDigestByCertificate(Abc, Cert("gost2001.cer")));
            Assert.Equal(Lib.GetDigest2012_256(Abc), Lib.GetDigestByCertificate(Abc, Cert("gost2012_256.cer")));
            Assert.Equal(Lib.GetDigest2012_512(Abc), Lib.GetDigestByCertificate(Abc, Cert("gost2012_512.cer")));
        }

        [Fact]
        public void CertificateFileErrors() {
            // A temp file with plain text reaches the read-error path, which a missing file cannot
            // reach; finally deletes it.
            string notCertificate = Path.GetTempFileName();
            File.WriteAllText(notCertificate, "not a certificate");
            try {
                // An RSA key has no matching hash, and the message ends with the key's algorithm
                // OID.
                Assert.Equal("Не реализован алгоритм хеширования, открытый ключ: 1.2.840.113549.1.1.1",
                    Assert.Throws<Exception>(() => Lib.GetDigestByCertificate(Abc, Cert("rsa.cer"))).Message);
                // The test expects no missing.cer to exist in the certs folder.
                Assert.StartsWith("Не найден указанный файл с сертификатом: ",
                    Assert.Throws<Exception>(() => Lib.GetDigestByCertificate(Abc, Cert("missing.cer"))).Message);
                Assert.StartsWith("Ошибка при чтении сертификата: ",
                    Assert.Throws<Exception>(() => Lib.GetDigestByCertificate(Abc, notCertificate)).Message);

                // rsa.cer would fail on its key type, so this expected message shows that the null
                // checks come before the certificate is used.
                Assert.Equal("Data is null",
                    Assert.Throws<Exception>(() => Lib.VerifySignature(null, Abc, Cert("rsa.cer"))).Message);
                Assert.Equal("SignedValue is null",
                    Assert.Throws<Exception>(() => Lib.VerifySignature(Abc, null, Cert("rsa.cer"))).Message);
                Assert.StartsWith("Не найден указанный файл с сертификатом: ",
                    Assert.Throws<Exception>(() => Lib.VerifySignature(Abc, Abc, Cert("missing.cer"))).Message);
                Assert.Equal("Не реализован алгоритм проверки для такого алгоритма: 1.2.840.113549.1.1.1",
                    Assert.Throws<Exception>(() => Lib.VerifySignature(Abc, Abc, Cert("rsa.cer"))).Message);
            }
            finally {
                File.Delete(notCertificate);
            }
        }

        // Puts the RSA test certificate (serial 255, 00FF) into the user's store and the 34.10-2001
        // one (serial 0x123, 0123) into the machine's, runs the test, then takes them out again.
        static void WithStoredCertificates(Action test) {
            X509Certificate2 rsa = new X509Certificate2(Cert("rsa.cer"));
            X509Certificate2 gost = new X509Certificate2(Cert("gost2001.cer"));
            X509Store user = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            X509Store machine = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            // Opening LocalMachine for writing usually needs administrator rights.
            user.Open(OpenFlags.ReadWrite);
            machine.Open(OpenFlags.ReadWrite);
            try {
                user.Add(rsa);
                machine.Add(gost);
                test();
            }
            finally {
                // Removal sits in finally so the certificates are taken out even when the test
                // fails.
                user.Remove(rsa);
                machine.Remove(gost);
                user.Close();
                machine.Close();
            }
        }

        [Fact]
        public void CertificatesAreFoundBySerialNumber() {
            WithStoredCertificates(() => {
                // Serials are passed as hex strings with a leading zero, matching the hex form in
                // the signing errors.
                Assert.Equal("CN=CryptoMAPI test RSA", Lib.GetX509Certificate("00FF").Subject);
                Assert.Equal("CN=CryptoMAPI test 34.10-2001", Lib.GetX509Certificate("0123").Subject);
                // An unknown serial gives null, not an exception.
                Assert.Null(Lib.GetX509Certificate("0ABCDE"));
            });
        }

        [Fact]
        public void SignatureErrors() {
            WithStoredCertificates(() => {
                // Serial 255 is in the store, so this message shows the empty-data check runs
                // first.
                Assert.Equal("Нет данных для хеширования",
                    Assert.Throws<Exception>(() => Lib.GetSignature(new byte[0], 255, "")).Message);
                // 0xABCDE is 703710 in decimal, and the message shows both forms.
                Assert.Equal("Не найден указанный сертификат (серийный номер:703710, в hex: 0ABCDE)",
                    Assert.Throws<Exception>(() => Lib.GetSignature(Abc, 0xABCDE, "")).Message);
                Assert.Equal("Не реализован алгоритм подписи, открытый ключ: 1.2.840.113549.1.1.1 (серийный номер:255, в hex: 00FF)",
                    Assert.Throws<Exception>(() => Lib.GetSignature(Abc, 255, "")).Message);
            });
        }
    }
}
