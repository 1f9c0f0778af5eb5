/*
 * Unit checks for two pieces of client logic: cutting the state object out of a simulator message,
 * and sampling a rig's recoil curve over time. The extractor is a private static method of
 * DesktopClient, so it is reached through reflection.
 */
using System;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ToDoBattle.Tests
{
    public class RulesTests
    {
        private static string Extract(string envelope)
        {
            var method = typeof(DesktopClient).GetMethod("ExtractState", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                // Reflection wraps any exception the method throws in TargetInvocationException;
                // the catch rethrows the inner exception so Assert.Throws sees the real type.
                return (string)method.Invoke(null, new object[] { envelope });
            }
            catch (TargetInvocationException error)
            {
                throw error.InnerException;
            }
        }

        [Fact]
        public void StateIsCutFromTheEnvelopeWhateverTheStringsHoldAndABrokenOneThrows()
        {
            // The s value holds braces and an escaped quote inside a string, and must still come
            // back whole, up to its own closing brace.
            Assert.Equal("{\"a\":\"}{\\\"\",\"b\":{}}", Extract("{\"kind\":\"state\",\"s\":{\"a\":\"}{\\\"\",\"b\":{}},\"offer\":[]}"));
            Assert.Throws<FormatException>(() => Extract("{\"kind\":\"state\",\"offer\":[]}"));
            Assert.Throws<FormatException>(() => Extract("{\"kind\":\"state\",\"s\":{\"a\":{}"));
        }

        [Fact]
        public void RecoilFollowsItsSamplesAndRestsWithFewerThanTwo()
        {
            var rig = new GameObject("rig").AddComponent<RigDefinition>();
            rig.recoilSamples = new[] { new Vector3(0, 0, 0), new Vector3(0, 0, -4), new Vector3(0, 0, 0) };
            rig.recoilDuration = .2f;
            // The asserted values fit three samples spread evenly over 0.2 s: 0.05 is a quarter of
            // it, halfway from 0 to -4, so -2; 0.1 lands on the middle sample; 1 is past the end
            // and back at rest.
            Assert.Equal(-2, rig.Recoil(.05f).z, 3);
            Assert.Equal(-4, rig.Recoil(.1f).z, 3);
            Assert.Equal(0, rig.Recoil(1).z, 3);
            rig.recoilSamples = new[] { new Vector3(0, 0, -4) };
            Assert.Equal(0, rig.Recoil(.05f).z);
        }
    }
}
