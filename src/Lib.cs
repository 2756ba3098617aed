/*
 * Hashes, signs and verifies byte arrays with the GOST algorithms of the CryptoPro Sharpei
 * providers, choosing the algorithm from the public-key OID of a certificate. Three OIDs are
 * recognised, and each selects a matching family of hash, sign and verify calls; any other OID
 * makes the dispatching methods throw. Signing runs GetSignature, then GetX509Certificate, which
 * searches the user and then the machine certificate store by hex serial, then one private helper
 * that rebuilds CspParameters from the certificate's key container and signs. Verification runs
 * VerifySignature, which loads a certificate file and hands it to one public VerifySignature*
 * method. The only shared state is the static UseMachineKeyStore setting each signing helper sets
 * on its provider type.
 */
using CryptoPro.Sharpei;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


namespace CryptoMAPI
{
    /// <summary>
    /// All members are static and the class keeps no instance state, so its methods can be called
    /// in any order.
    /// </summary>
    public class Lib
    {
        /// <summary>
        /// These strings are compared by exact ordinal match against
        /// Certificate.PublicKey.Oid.Value in GetDigestByCertificate, GetSignature and
        /// VerifySignature, and each picks one of the three hash/sign/verify families below.
        /// </summary>
        const string szOID_CP_GOST_R3410EL = "1.2.643.2.2.19";
        const string szOID_CP_GOST_R3410_12_256 = "1.2.643.7.1.1.1.1";
        const string szOID_CP_GOST_R3410_12_512 = "1.2.643.7.1.1.1.2";

        /// <summary>
        /// Creates a fresh provider on each call and hashes the whole array in one step; the digest
        /// length depends on the algorithm, not on the input, so an empty array still yields a
        /// digest.
        /// </summary>
        public static byte[] GetDigest3411(byte[] Data) {
            CryptoPro.Sharpei.Gost3411CryptoServiceProvider Hasher = new CryptoPro.Sharpei.Gost3411CryptoServiceProvider();
            return Hasher.ComputeHash(Data);
        }

       

        /// <summary>
        /// Вычислить хеш сообщения алгоритмом ГОСТР 34.11-2012-256
        /// </summary>
        /// <param name="Data"></param>
        /// <returns></returns>
        public static byte[] GetDigest2012_256(byte[] Data) {
            CryptoPro.Sharpei.Gost3411_2012_256CryptoServiceProvider Hasher = new CryptoPro.Sharpei.Gost3411_2012_256CryptoServiceProvider();
            return Hasher.ComputeHash(Data);
        }

        /// <summary>
        /// Same pattern as GetDigest2012_256 with the 512-bit provider; GetDigestByCertificate
        /// picks it for the third OID.
        /// </summary>
        public static byte[] GetDigest2012_512(byte[] Data) {
            CryptoPro.Sharpei.Gost3411_2012_512CryptoServiceProvider Hasher = new CryptoPro.Sharpei.Gost3411_2012_512CryptoServiceProvider();
            return Hasher.ComputeHash(Data);
        }

        /// <summary>
        /// GetDigestByCertificate uses this for the first OID, and callers with no certificate get
        /// this hash.
        /// </summary>
        public static byte[] GetDigest(byte[] Data) {
            return GetDigest3411(Data); // Default - 34.11-94
        }

        /// <summary>
        /// Алгоритм хеширования определяется типом открытого ключа из сертификата
        /// </summary>
        /// <param name="Data"></param>
        /// <param name="FileCertificate"></param>
        /// <returns></returns>
        public static byte[] GetDigestByCertificate(byte[] Data, string FileCertificate) {
            // Проверим наличие файла с сертификатом
            if (!File.Exists(FileCertificate)) {
                throw new Exception("Не найден указанный файл с сертификатом: " + FileCertificate);
            }
            // Откроем сертификат
            X509Certificate2 Certificate;
            // Пробуем импортировать
            try {
                // The constructor reads the certificate file. Any failure is rethrown with only its
                // message, so the original exception type and stack are lost.
                Certificate = new X509Certificate2(FileCertificate);
            }
            catch (Exception x1) {
                throw new Exception("Ошибка при чтении сертификата: " + x1.Message);
            }

            // Проверим тип открытого ключа для выбора алгоритма хеширования
            if (Certificate.PublicKey.Oid.Value == szOID_CP_GOST_R3410EL) {
                return GetDigest(Data);
            }
            if (Certificate.PublicKey.Oid.Value == szOID_CP_GOST_R3410_12_256) {
                return GetDigest2012_256(Data); // Только для алгоритма подписи 34.10-2012-256
            }
            if (Certificate.PublicKey.Oid.Value == szOID_CP_GOST_R3410_12_512) {
                return GetDigest2012_512(Data); // Только для алгоритма подписи 34.10-2012-512
            }
            // Reached for any other key type, so an RSA or ECDSA certificate file throws here
            // instead of falling back to the default hash.
            throw new Exception("Не реализован алгоритм хеширования, открытый ключ: " + Certificate.PublicKey.Oid.Value);
        }

        /// <summary>
        /// Получить сертификат по серийному номеру (в HEX)
        /// </summary>
        /// <param name="SerialNumberHEX"></param>
        /// <returns></returns>
        public static X509Certificate2 GetX509Certificate(string SerialNumberHEX) {
            X509Certificate2 Result = null;
            // The current user's personal (My) store is searched first; the machine store is
            // opened only when the user store gives no single match.
            X509Store user_store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            user_store.Open(OpenFlags.ReadOnly);
            // validOnly is false, so expired or chain-invalid certificates are returned too, and
            // nothing here checks validity.
            X509Certificate2Collection FoundCertificates = user_store.Certificates.Find(
                X509FindType.FindBySerialNumber, SerialNumberHEX, false);
            // Exactly one match is required; zero matches and several matches both leave Result
            // null.
            if (FoundCertificates.Count == 1) {
                Result = FoundCertificates[0];
            }
            user_store.Close();
            if (Result == null) {
                X509Store machine_store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                machine_store.Open(OpenFlags.ReadOnly);
                FoundCertificates = machine_store.Certificates.Find(
                    X509FindType.FindBySerialNumber, SerialNumberHEX, false);
                if (FoundCertificates.Count == 1) {
                    Result = FoundCertificates[0];
                }
                machine_store.Close();
            }
            return Result; // может быть null !!!
        }


       
        /// <summary>
        /// Последовательно перебирает значения словаря MAP, предварительно отсортировав по КЛЮЧУ
        /// </summary>
        /// <param name="MAP"></param>
        /// <returns></returns>
        public static string GetDictionaryValues(Dictionary<string, string> MAP) {
            // Values are joined with no separator in ascending key order under the default,
            // culture-sensitive string comparer; for example {"b":"2","a":"1"} gives "12". An
            // empty dictionary returns an empty string, and a null value adds nothing because
            // string concatenation treats null as empty.
            string result = "";
            foreach (KeyValuePair<string, string> pair in MAP.OrderBy(pair => pair.Key)) {
                result = result + pair.Value;
            }
            return result;
        }

        /// <summary>
        /// Opens the private-key container behind the certificate and signs with the 2001 key
        /// provider and the 34.11-94 hasher. GetSignature calls it only after the certificate
        /// matched the first OID, and it repeats the empty-data and null-certificate checks.
        /// </summary>
        private static byte[] GetSignature2001(byte[] Data, X509Certificate2 Certificate, string ContainerPassword) {
            if (Data.Length==0) {
                throw new Exception("Нет данных для хеширования");
            }
            if (Certificate==null) { throw new Exception("Не найден сертификат"); }
            byte[] Signature = null;
            // Certificate.PrivateKey is read twice: first through ICspAsymmetricAlgorithm for a
            // generic container name and provider type, then as the concrete GOST provider. A
            // certificate without a private key throws on this line.
            CspKeyContainerInfo InfoCont = ((ICspAsymmetricAlgorithm)Certificate.PrivateKey).CspKeyContainerInfo;
            CspParameters cp = new CspParameters();
            Gost3410CryptoServiceProvider GostKey =
                Certificate.PrivateKey as Gost3410CryptoServiceProvider;
            cp.KeyContainerName = InfoCont.KeyContainerName;
            cp.ProviderType = InfoCont.ProviderType;
            // These defaults apply when the key is not the GOST provider type: machine store,
            // existing container only, no UI prompt.
            cp.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey | CspProviderFlags.NoPrompt;
            // When the key is the GOST provider, its own container info replaces the defaults and
            // also supplies the provider name. The flags then keep UseExistingKey, add
            // UseMachineKeyStore only for a machine container, and drop NoPrompt.
            if (GostKey != null) {
                cp.KeyContainerName = GostKey.CspKeyContainerInfo.KeyContainerName;
                cp.ProviderType = GostKey.CspKeyContainerInfo.ProviderType;
                cp.ProviderName = GostKey.CspKeyContainerInfo.ProviderName;
                cp.Flags = GostKey.CspKeyContainerInfo.MachineKeyStore ? CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey : CspProviderFlags.UseExistingKey;
            }

            // An empty password leaves KeyPassword unset; otherwise each character is copied into
            // a SecureString handed to the provider through cp.
            if (ContainerPassword.Length > 0) {
                cp.KeyPassword = new SecureString();
                foreach (char c in ContainerPassword) {
                    cp.KeyPassword.AppendChar(c);
                }
            }

            // This is a static setting on the provider type, so it holds for the whole process and
            // not only for the key created next.
            Gost3410CryptoServiceProvider.UseMachineKeyStore = true;
            // The key object is disposed once signing ends; SignData hashes Data with the supplied
            // 34.11-94 hasher and signs that digest.
            using (Gost3410CryptoServiceProvider key = new Gost3410CryptoServiceProvider(cp)) {
                Gost3411CryptoServiceProvider hasher = new Gost3411CryptoServiceProvider();
                Signature = key.SignData(Data, hasher);
            }
            return Signature;
        }


        /// <summary>
        /// Same steps as GetSignature2001, but the key provider and hasher are both of the 2012
        /// 256-bit family that GetSignature chose from the key OID.
        /// </summary>
        private static byte[] GetSignature2012_256(byte[] Data, X509Certificate2 Certificate, string ContainerPassword) {
            if (Data.Length==0) {
                throw new Exception("Нет данных для хеширования");
            }
            if (Certificate==null) { throw new Exception("Не найден сертификат"); }


            byte[] Signature = null;
            CspKeyContainerInfo InfoCont = ((ICspAsymmetricAlgorithm)Certificate.PrivateKey).CspKeyContainerInfo;
            CspParameters cp = new CspParameters();
            Gost3410_2012_256CryptoServiceProvider GostKey =
                Certificate.PrivateKey as Gost3410_2012_256CryptoServiceProvider;
            cp.KeyContainerName = InfoCont.KeyContainerName;
            cp.ProviderType = InfoCont.ProviderType;
            cp.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey | CspProviderFlags.NoPrompt;
            if (GostKey != null) {
                cp.KeyContainerName = GostKey.CspKeyContainerInfo.KeyContainerName;
                cp.ProviderType = GostKey.CspKeyContainerInfo.ProviderType;
                cp.ProviderName = GostKey.CspKeyContainerInfo.ProviderName;
                cp.Flags = GostKey.CspKeyContainerInfo.MachineKeyStore ? CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey : CspProviderFlags.UseExistingKey;
            }

            if (ContainerPassword.Length > 0) {
                cp.KeyPassword = new SecureString();
                foreach (char c in ContainerPassword) {
                    cp.KeyPassword.AppendChar(c);
                }
            }
            Gost3410_2012_256CryptoServiceProvider.UseMachineKeyStore = true;
            using (Gost3410_2012_256CryptoServiceProvider key =
                        new Gost3410_2012_256CryptoServiceProvider(cp)) {
                Gost3411_2012_256CryptoServiceProvider Hasher = new Gost3411_2012_256CryptoServiceProvider();
                Signature = key.SignData(Data, Hasher);
            }
            return Signature;
        }
        /// <summary>
        /// Same steps as GetSignature2001 with the 2012 512-bit key provider and the 2012 512-bit
        /// hasher.
        /// </summary>
        private static byte[] GetSignature2012_512(byte[] Data, X509Certificate2 Certificate, string ContainerPassword) {
            if (Data.Length == 0) {
                throw new Exception("Нет данных для хеширования");
            }
            if (Certificate == null) { throw new Exception("Не найден сертификат"); }
            byte[] Signature = null;
            CspKeyContainerInfo InfoCont = ((ICspAsymmetricAlgorithm)Certificate.PrivateKey).CspKeyContainerInfo;
            CspParameters cp = new CspParameters();
            Gost3410_2012_512CryptoServiceProvider GostKey =
                Certificate.PrivateKey as Gost3410_2012_512CryptoServiceProvider;
            cp.KeyContainerName = InfoCont.KeyContainerName;
            cp.ProviderType = InfoCont.ProviderType;
            cp.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey | CspProviderFlags.NoPrompt;
            if (GostKey != null) {
                cp.KeyContainerName = GostKey.CspKeyContainerInfo.KeyContainerName;
                cp.ProviderType = GostKey.CspKeyContainerInfo.ProviderType;
                cp.ProviderName = GostKey.CspKeyContainerInfo.ProviderName;
                cp.Flags = GostKey.CspKeyContainerInfo.MachineKeyStore ? CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey : CspProviderFlags.UseExistingKey;
            }

            if (ContainerPassword.Length > 0) {
                cp.KeyPassword = new SecureString();
                foreach (char c in ContainerPassword) {
                    cp.KeyPassword.AppendChar(c);
                }
            }

            Gost3410_2012_512CryptoServiceProvider.UseMachineKeyStore = true;
            using (Gost3410_2012_512CryptoServiceProvider key = new Gost3410_2012_512CryptoServiceProvider(cp)) {
                Gost3411_2012_512CryptoServiceProvider Hasher = new Gost3411_2012_512CryptoServiceProvider();
                Signature = key.SignData(Data, Hasher);
            }
            return Signature;
        }



        /// <summary>
        /// Получить подпись Data сертификатом с серийным номером SerialNumber
        /// </summary>
        /// <param name="Data"></param>
        /// <param name="SerialNumber"></param>
        /// <param name="ContainerPassword"></param>
        /// <returns></returns>
        public static byte[] GetSignature(byte[] Data, BigInteger SerialNumber, string ContainerPassword) {
            // Empty data is rejected before the store lookup, so no certificate search runs for
            // it; the helpers repeat this check.
            if (Data.Length == 0) {
                throw new Exception("Нет данных для хеширования");
            }
            // BigInteger.ToString("X") gives uppercase hex and may add a leading "0" when the top
            // bit is set, so that the value reads as positive. For example, 255 gives "0FF". A
            // certificate writes its serial in whole bytes ("00FF"), so an odd length gets one more "0".
            string SerialNumberHEX = SerialNumber.ToString("X");
            if (SerialNumberHEX.Length % 2 == 1) {
                SerialNumberHEX = "0" + SerialNumberHEX;
            }
            // Поиск сертификата по его серийнику
            X509Certificate2 Certificate = GetX509Certificate(SerialNumberHEX);

            // Null means neither store held exactly one certificate with this serial; the message
            // gives both decimal and hex forms so the lookup can be checked by hand.
            if (Certificate == null) {
                throw new Exception("Не найден указанный сертификат (серийный номер:" + SerialNumber.ToString() + ", в hex: " + SerialNumberHEX + ")");
            }

            // Опеределение типа открытого ключа (2001)
            if (Certificate.PublicKey.Oid.Value == szOID_CP_GOST_R3410EL) {
                return GetSignature2001(Data, Certificate, ContainerPassword);
            }

            // Опеределение типа открытого ключа (2012_256)
            if (Certificate.PublicKey.Oid.Value == szOID_CP_GOST_R3410_12_256) {
                return GetSignature2012_256(Data, Certificate, ContainerPassword);
            }

            // Опеределение типа открытого ключа (2012_512)
            if (Certificate.PublicKey.Oid.Value == szOID_CP_GOST_R3410_12_512) {
                return GetSignature2012_512(Data, Certificate, ContainerPassword);
            }

            // Any other key type ends here, after the certificate was already found.
            throw new Exception("Не реализован алгоритм подписи, открытый ключ: " + Certificate.PublicKey.Oid.Value +
                                        " (серийный номер:" + SerialNumber.ToString() + ", в hex: " + SerialNumberHEX + ")" );

        }

        /// <summary>
        /// Проверить подпись SignedValue для данных Data используя открытый ключ из Certificate
        /// </summary>
        /// <param name="Data"></param>
        /// <param name="SignedValue"></param>
        /// <param name="Certificate"></param>
        /// <returns></returns>
        public static bool VerifySignature2001(byte[] Data, byte[] SignedValue, X509Certificate2 Certificate) {


            // Certificate.PublicKey.Key is cast directly to the 2001 provider, so a certificate
            // with another key type throws InvalidCastException. VerifyData hashes Data with
            // 34.11-94 and checks SignedValue against it, returning false when they do not match.
            Gost3410CryptoServiceProvider PubKey = (Gost3410CryptoServiceProvider)Certificate.PublicKey.Key;
            Gost3411CryptoServiceProvider Hasher = new Gost3411CryptoServiceProvider();
            return PubKey.VerifyData(Data, Hasher, SignedValue.ToArray());
        }

        /// <summary>
        /// Same as VerifySignature2001 with the 2012 256-bit key and hash; a null Certificate fails
        /// on the first member access.
        /// </summary>
        public static bool VerifySignature2012_256(byte[] Data, byte[] SignedValue, X509Certificate2 Certificate) {

            Gost3410_2012_256CryptoServiceProvider PubKey = (Gost3410_2012_256CryptoServiceProvider)Certificate.PublicKey.Key;
            Gost3411_2012_256CryptoServiceProvider Hasher = new Gost3411_2012_256CryptoServiceProvider();
            return PubKey.VerifyData(Data, Hasher, SignedValue.ToArray());
        }
        /// <summary>
        /// Same as VerifySignature2001 with the 2012 512-bit key and hash.
        /// </summary>
        public static bool VerifySignature2012_512(byte[] Data, byte[] SignedValue, X509Certificate2 Certificate) {

            Gost3410_2012_512CryptoServiceProvider PubKey = (Gost3410_2012_512CryptoServiceProvider)Certificate.PublicKey.Key;
            Gost3411_2012_512CryptoServiceProvider Hasher = new Gost3411_2012_512CryptoServiceProvider();
            return PubKey.VerifyData(Data, Hasher, SignedValue.ToArray());
        }


        /// <summary>
        /// Проверка подписи
        /// </summary>
        /// <param name="Data"></param>
        /// <param name="SignedValue"></param>
        /// <param name="FileCertificate"></param>
        /// <returns></returns>
        public static bool VerifySignature(byte[] Data, byte[] SignedValue, string FileCertificate) {

            // Null inputs are rejected explicitly. An empty Data is passed on to verification,
            // while the signing path throws for it.
            if (Data == null) {
                throw new Exception("Data is null");
            }
            if (SignedValue == null) {
                throw new Exception("SignedValue is null");
            }

            // Проверим наличие файла с сертификатом
            if (!File.Exists(FileCertificate)) {
                throw new Exception("Не найден указанный файл с сертификатом: " + FileCertificate);
            }
            // Откроем сертификат
            X509Certificate2 Certificate;
            // Пробуем импортировать
            try {
                // Any failure to read the file is rethrown with only its message, the same as in
                // GetDigestByCertificate.
                Certificate = new X509Certificate2(FileCertificate);
            }
            catch (Exception x1) {
                throw new Exception("Ошибка при чтении сертификата: " + x1.Message);
            }

            // Определяем алгоритм проверки подписи из открытого ключа сертификата
            if (Certificate.PublicKey.Oid.Value == szOID_CP_GOST_R3410EL) {
                return VerifySignature2001(Data, SignedValue, Certificate);
            }
            if (Certificate.PublicKey.Oid.Value == szOID_CP_GOST_R3410_12_256) {
                return VerifySignature2012_256(Data, SignedValue, Certificate);
            }
            if (Certificate.PublicKey.Oid.Value == szOID_CP_GOST_R3410_12_512) {
                return VerifySignature2012_512(Data, SignedValue, Certificate);
            }

            // Unknown key types throw instead of returning false, so a caller can tell an
            // unsupported certificate from a signature that does not match.
            throw new Exception("Не реализован алгоритм проверки для такого алгоритма: " + Certificate.PublicKey.Oid.Value);
        }


    }
}
