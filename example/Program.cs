using System;
using System.IO;
using CryptoMAPI;

namespace Example
{
    /// <summary>
    /// Prints in hex the digest of a data file, hashed with the algorithm that fits the key of a
    /// certificate file.
    /// </summary>
    class Program
    {
        static int Main(string[] args) {
            if (args.Length != 2) {
                Console.Error.WriteLine("Usage: Example.exe <data file> <certificate file>");
                return 2;
            }
            try {
                byte[] digest = Lib.GetDigestByCertificate(File.ReadAllBytes(args[0]), args[1]);
                Console.WriteLine(BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant());
                return 0;
            }
            catch (Exception x) {
                Console.Error.WriteLine(x.Message);
                return 1;
            }
        }
    }
}
