using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TorveFen.Updating;

namespace TorveFen.Licensing
{
    /// <summary>
    /// THE LICENCE GATE — fail-closed. A feature is entitled only by Data\license.signed: a
    /// "base64(payload).base64(sig)" envelope signed over "torvefen-license-v1\n" + payload
    /// with lines serial= (the board's licence serial) and features= (comma list, e.g.
    /// engrave,shepherd). No file, no board serial, another board's serial, a bad signature
    /// or any error = no entitlement. Motion is never gated here.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// The publisher's RSA public key: the trust anchor for licences, news and the update
        /// manifest. Public half only — the private half is not part of this project.
        /// </summary>
        public static readonly RSAParameters EmbeddedPublicKey = new RSAParameters
        {
            Modulus = Convert.FromBase64String(
                "0OXXEfmXZyB1QbdjG2sbVNfbXA4ZMsXISl93H1WCFm0MAJwkPCaY2L+OQ0vyTVmjLEyoecvZKnK0cNpaoPqTN7azxhf5z5w6iQq3jEQnFeAh" +
                "Hmjre2rgP8p1vhfGiShy0MoWLLs4YHAqh4kiVdmdUl5w7X9WSLy6q8ougDIe3YgKjw6Us1H8TLTujWArNWKen/EwgttIt3RXX0paDz9/36gj" +
                "VilxxulsVcnM76qKeVmdODKSgzfOwEdI1mwO6+GOWj6Du3PxRj/QEiUsBfDU0HqsWElL/AxINE23xxz1L+G2VcA74UUzFD2TWnHskom2D7gR" +
                "S70g91f2d/pq6Oh6OQ=="),
            Exponent = new byte[] { 1, 0, 1 }
        };

        static readonly byte[] Domain = Encoding.ASCII.GetBytes("torvefen-license-v1\n");

        public static string LicensePath(string dataDir) { return Path.Combine(dataDir, "license.signed"); }

        /// <summary>
        /// The features the licence file grants to the board with this serial, checked against
        /// publicKey (the program passes EmbeddedPublicKey). Empty on any fault; never throws.
        /// </summary>
        public static HashSet<string> Entitlements(string dataDir, string boardSerial, RSAParameters publicKey, out string why)
        {
            var none = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The serial is the anchor: until the board reports one there is nothing to bind to.
                if (string.IsNullOrEmpty(boardSerial)) { why = "no board licence serial"; return none; }
                string path = LicensePath(dataDir);
                if (!File.Exists(path)) { why = "no licence file"; return none; }
                Dictionary<string, string> f = UpdateManifest.OpenFields(File.ReadAllText(path), Domain, publicKey, out why);
                if (f == null) { why = "licence rejected (" + why + ")"; return none; }
                string serial;
                if (!f.TryGetValue("serial", out serial) || serial != boardSerial.Trim())
                { why = "licence names another board"; return none; }
                string feats;
                var granted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (f.TryGetValue("features", out feats))
                    foreach (string s in feats.Split(','))
                        if (s.Trim().Length > 0) granted.Add(s.Trim());
                why = "licensed: " + string.Join(",", granted);
                return granted;
            }
            catch (Exception ex) { why = "licence check errored: " + ex.GetType().Name; return none; }
        }
    }
}
