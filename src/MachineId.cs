/*
 * Builds an HTTP header value that identifies the machine. The SMBIOS UUID read through WMI is
 * checked as a GUID, salted with the product name and hashed with SHA-256 into lowercase hex.
 * Success yields "value <hash>". Any exception is logged and becomes "error <code> <message>"
 * instead of propagating.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

using SystemEnvironment = System.Environment;

namespace Frontend
{
    public static class MachineId
    {
        public static string GetHttpHeaderValue()
        {
            try
            {
                // The UUID bytes come first, then the UTF-8 product name, so the same machine
                // gives different hashes for different products.
                var hash = ComputeHexSha256Hash(CheckAsGuidAndGetBytes(GetSmbiosUuid()), Encoding.UTF8.GetBytes(App.Product));
                return $"value {hash}";
            }
            catch (ErrorCodeException e)
            {
                App.Log(e);
                return $"error {e.ErrorCode} {e.Message}";
            }
            catch (Exception e)
            {
                App.Log(e);

                // Exceptions without a code use the default one. Newlines in the message become ";
                // " so the header value stays on one line.
                return $"error {ErrorCodeException.DefaultErrorCode} {e.GetType()}: {e.Message.Replace(SystemEnvironment.NewLine, "; ").Trim()}";
            }
        }

        private static string GetSmbiosUuid()
        {
            using (var class_ = new ManagementClass("Win32_ComputerSystemProduct"))
            {
                using (var instances = class_.GetInstances())
                {
                    using (var instancesEnumerator = instances.GetEnumerator())
                    {
                        // Exactly one instance is required; none gives code 1 and several give
                        // code 2.
                        if (!instancesEnumerator.MoveNext()) { throw new ErrorCodeException("No Win32_ComputerSystemProduct instances found.", 1); }
                        var instanceValue = (string)instancesEnumerator.Current["UUID"];
                        if (instancesEnumerator.MoveNext()) { throw new ErrorCodeException("More than one Win32_ComputerSystemProduct instance found.", 2); }
                        return instanceValue;
                    }
                }
            }
        }

        private static byte[] CheckAsGuidAndGetBytes(string guidStr)
        {
            // Format "D" requires the hyphenated 32-digit form; anything else throws and is
            // reported with the default code.
            var guid = Guid.ParseExact(guidStr, "D");
            if (guid == Guid.Empty) { throw new ErrorCodeException("GUID value is all zeros.", 3); }

            // ToByteArray stores the first three groups little-endian, so the byte order differs
            // from the text and the hash depends on this layout.
            var guidBytes = guid.ToByteArray();
            // All sixteen bytes must be 0xFF for this rejection (code 4); the all-zero case above
            // gives code 3.
            if (Array.TrueForAll(guidBytes, b => b == 0xFF)) { throw new ErrorCodeException("GUID value is all ones.", 4); }

            return guidBytes;
        }

        private static string ComputeHexSha256Hash(byte[] mainHashInput, byte[] salt)
        {
            // E.g. 16 GUID bytes plus a 7-byte product name give a 23-byte buffer.
            var saltedInput = new byte[mainHashInput.Length + salt.Length];
            mainHashInput.CopyTo(saltedInput, 0);
            salt.CopyTo(saltedInput, mainHashInput.Length);

            byte[] hashBytes;
            using (var sha256 = SHA256.Create())
            {
                hashBytes = sha256.ComputeHash(saltedInput);
            }

            var sb = new StringBuilder();
            foreach (var b in hashBytes)
            {
                // Two lowercase hex digits per byte turn the 32-byte digest into a 64-character
                // string.
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }
    }
}
