using System;
using System.Collections.Generic;
using System.Text;
using CryptoMAPI;
using Xunit;

namespace CryptoMAPI.Tests
{
    public class LibTests
    {
        static readonly byte[] Abc = Encoding.ASCII.GetBytes("abc");

        static string Hex(byte[] bytes) {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void DigestsGiveKnownAnswers() {
            Assert.Equal("b285056dbf18d7392d7677369524dd14747459ed8143997e163b2986f92fd42c", Hex(Lib.GetDigest3411(Abc)));
            Assert.Equal(Hex(Lib.GetDigest3411(Abc)), Hex(Lib.GetDigest(Abc)));
            Assert.Equal("4e2919cf137ed41ec4fb6270c61826cc4fffb660341e0af3688cd0626d23b481", Hex(Lib.GetDigest2012_256(Abc)));
            Assert.Equal("28156e28317da7c98f4fe2bed6b542d0dab85bb224445fcedaf75d46e26d7eb8d5997f3e0915dd6b7f0aab08d9c8beb0d8c64bae2ab8b3c8c6bc53b3bf0db728", Hex(Lib.GetDigest2012_512(Abc)));
        }

        [Fact]
        public void DictionaryValuesJoinInKeyOrder() {
            Assert.Equal("abc", Lib.GetDictionaryValues(new Dictionary<string, string> { { "b", "b" }, { "c", "c" }, { "a", "a" } }));
            Assert.Equal("", Lib.GetDictionaryValues(new Dictionary<string, string>()));
        }
    }
}
