/*
 * Encrypts and decrypts strings with Windows DPAPI at machine scope, passing them around as
 * SecureString and storing them as Base64 text. Anything protected here can be unprotected by any
 * account on the same machine, but not on another machine.
 */
using System;
using System.Runtime.InteropServices;
using static System.Security.Cryptography.ProtectedData;
using System.Security;
using System.Text;
using System.Security.Cryptography;

namespace Beltaro.LGPD.Service.Manager.Utils
{
    public class ProtectedPassword
    {
        /// <summary>
        /// The same entropy bytes must be given to Unprotect as were given to Protect.
        /// </summary>
        private static readonly byte[] entropy = Encoding.Unicode.GetBytes("Beltaro LGPD Reshop Service");

        public static string EncryptString(SecureString input)
        {
            return Convert.ToBase64String(Protect(Encoding.Unicode.GetBytes(ToInsecureString(input)), entropy, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// Empty input and any failure, such as invalid Base64 or data from another machine, both
        /// yield an empty SecureString and never an exception.
        /// </summary>
        public static SecureString DecryptString(string encryptedData)
        {
            try
            {
                if (!string.IsNullOrEmpty(encryptedData))
                {
                    byte[] decryptedData = Unprotect(Convert.FromBase64String(encryptedData), entropy, DataProtectionScope.LocalMachine);

                    return ToSecureString(Encoding.Unicode.GetString(decryptedData));
                }
                else
                {
                    return ToSecureString(encryptedData);
                }
            }
            catch
            {
                return new SecureString();
            }
        }

        public static SecureString ToSecureString(string input)
        {
            SecureString secure = new SecureString();

            foreach (char c in input)
            {
                secure.AppendChar(c);
            }

            // Read-only, so the value can't be altered after it is built.
            secure.MakeReadOnly();

            return secure;
        }

        public static string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;

            IntPtr ptr = Marshal.SecureStringToBSTR(input);

            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                // Zeroes the unmanaged BSTR copy even when the conversion throws.
                Marshal.ZeroFreeBSTR(ptr);
            }

            return returnValue;
        }
    }
}
