/*
 * Issues and checks activation codes tied to one machine and an expiry time. The machine
 * fingerprint is the hex MD5 of the volume serial number of the drive the program runs from. That
 * fingerprint is joined with the expiry time and hashed again, and the hash is RSA-signed with
 * PKCS#1 padding. IssueActivationCode signs the hash with a supplied private key. Check rebuilds
 * the hash on this machine from the code's own expiry, verifies the signature with the key loaded
 * once at startup, and then requires that the code has not expired.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Linq;
using System.Management;
namespace WeltaDor.Registry
{
    [Serializable]
    public struct ActivationCode
    {
        public byte[] code;
        public DateTime expireTime;

        public ActivationCode()
        {
            this.code = null;
            this.expireTime = DateTime.MinValue;
        }

        public string GetHexCode()
        {
            if (code == null)
                throw new InvalidOperationException();
            // Produces the 8 bytes of expireTime.ToBinary() in machine byte order as 16 hex
            // digits, then a dash, then the signature in hex. FromString reverses this format.
            return BitConverter.ToString(BitConverter.GetBytes(expireTime.ToBinary())).Replace("-", "") + "-" + BitConverter.ToString(code).Replace("-", "");
        }

        public static ActivationCode FromString(string codeString)
        {
            // The input needs exactly this shape. A missing dash, an odd-length segment, bad hex
            // digits, or fewer than 8 time bytes all throw, and Check(string) turns those
            // exceptions into false.
            var codeSegments = codeString.Split('-');
            byte[] t = (from x in Enumerable.Range(0, codeSegments[0].Length)
                        where x % 2 == 0
                        select Convert.ToByte(codeSegments[0].Substring(x, 2), 16)).ToArray();
            byte[] code = (from x in Enumerable.Range(0, codeSegments[1].Length)
                           where x % 2 == 0
                           select Convert.ToByte(codeSegments[1].Substring(x, 2), 16)).ToArray();
            DateTime expireTime = DateTime.FromBinary(BitConverter.ToInt64(t, 0));
            return new ActivationCode() { code = code, expireTime = expireTime };
            
        }

        public bool notExpired()
        {
            // The expiry is inclusive, so a code stays valid up to and including expireTime.
            return DateTime.UtcNow <= expireTime;
        }
    }
    public static class Activation
    {
        /// <summary>
        /// One verifier is shared by every Check call and is built once in the static constructor.
        /// </summary>
        static RSA rsa;
        static Activation()
        {
            rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString("<RSAKeyValue><Modulus>z/4c4uYOpIPlJN2i1TtTUcLfotWvFwgfO5NK9PLxjLmzcyjZwSx0Z3qz0fcRqZLwGLghtSaw5qf9GIq/Pz4ffbIUDEr7RhSEfTkawC3MTI67CON3v5Fco128wB4yFzpAFSLffxqFDEHjDFvaaxPKZAHJn6vnmEqMgDgxbQzu8i0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
        }
        public static bool Check(ActivationCode code)
        {
            // The fingerprint comes from this machine and the time comes from the code. So a code
            // made for another disk, or one whose expiry text was edited, no longer matches the
            // signed hash.
            var expected = GetTimedMD5(GetUniqueMd5String(),code.expireTime);
            return rsa.VerifyHash(expected, code.code,
                HashAlgorithmName.MD5, RSASignaturePadding.Pkcs1) && code.notExpired();
        }

        public static bool Check(string code)
        {
            try 
            {
                // Spaces are removed so a code typed with spaces still parses. Any parse or
                // verification exception yields false.
                return Activation.Check(ActivationCode.FromString(code.Replace(" ","")));
            }
            catch 
            {
                return false;
            }
        }

        /// <summary>
        /// md5 should be the GetUniqueMd5String value from the target machine. t must be the exact
        /// DateTime that Check will read back, because ToBinary also encodes its Kind.
        /// </summary>
        public static ActivationCode IssueActivationCode(string md5,DateTime t,string privateKey)
        {
            RSA rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(privateKey);
            var trialMd5 = GetTimedMD5(md5, t);
            byte[] data = rsa.SignHash(trialMd5, HashAlgorithmName.MD5, RSASignaturePadding.Pkcs1);
            return new ActivationCode() { code = data, expireTime = t };
        }
        
        private static string GetExePath()
        {
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
        }

        private static string GetUniqueId()
        {
            // The drive letter is the first two characters of the base directory, for example "C:"
            // from "C:\App\". It is queried through WMI.
            using (ManagementObject disk =
                new ManagementObject(@"win32_logicaldisk.deviceid=""" + AppContext.BaseDirectory.Substring(0, 2) + @""""))
            {
                disk.Get();
                return disk.GetPropertyValue("VolumeSerialNumber").ToString();
            }
        }

        private static byte[] GetUniqueMd5()
        {
            string err = GetUniqueId();
            byte[] errBytes = Encoding.ASCII.GetBytes(err);
            using (MD5 md5 = new MD5CryptoServiceProvider())
            {
                md5.Initialize();
                return md5.ComputeHash(errBytes);
            }
        }

        public static string GetUniqueMd5String()
        {
            // Gives 32 uppercase hex characters with no separators, the form that
            // IssueActivationCode expects.
            return BitConverter.ToString(GetUniqueMd5()).Replace("-", "");
        }

        private static byte[] GetTimedMD5(string md5, DateTime t)
        {
            using (MD5 md5Hasher = new MD5CryptoServiceProvider())
            {
                md5Hasher.Initialize();
                // Hashes the ASCII fingerprint followed by the decimal text of t.ToBinary().
                // Issuing and checking must both build exactly this string.
                return md5Hasher.ComputeHash(Encoding.ASCII.GetBytes(md5 + t.ToBinary().ToString()));
            }
        }
    }
}
