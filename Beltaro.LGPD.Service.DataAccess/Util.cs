/*
 * Reads the service connection string from an executable's config and replaces its stored password
 * with the decrypted one. Encryption uses Windows DPAPI (ProtectedData) at LocalMachine scope
 * together with a fixed entropy array, so the output can only be decrypted on the same machine,
 * and any process there that has the same entropy can decrypt it. EncryptString yields Base64 for
 * storage and DecryptString reverses it. Both go through the SecureString conversion helpers.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Beltaro.LGPD.Service.DataAccess
{
    public class Util
    {
        #region Static and Constant Fields

        /// <summary>
        /// Encryption and decryption must use the same bytes; with a different value, stored
        /// passwords no longer decrypt and are then used as written.
        /// </summary>
        private static byte[] entropy = Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER"); //Funciona como um SECRET_KEY

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Reads the "BeltaroLgpdService" connection string from the given executable's config; an
        /// empty path opens the current executable's config.
        /// </summary>
        public string LoadConnectionString(string pathServico= "")
        {
            var connectionStringResult = string.Empty;

            try
            {
                System.Configuration.Configuration configuration = ConfigurationManager.OpenExeConfiguration(pathServico);

                AppSettingsSection appSettings = configuration.AppSettings;

                // A missing "BeltaroLgpdService" entry makes this throw, which surfaces as the
                // general error below.
                connectionStringResult = configuration.ConnectionStrings.ConnectionStrings["BeltaroLgpdService"].ConnectionString;

                // The manager saves the password encrypted; one that does not decrypt is used as
                // it is written.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionStringResult);
                // DecryptString returns an empty SecureString on any failure, so a plain-text or
                // empty password yields "" here and the builder keeps it unchanged.
                string password = ToInsecureString(DecryptString(builder.Password));
                if (password != "")
                {
                    builder.Password = password;
                    // The rebuilt string carries the decrypted password in plain text.
                    connectionStringResult = builder.ToString();
                }

                // This check runs only after the connection string has already been read.
                if (appSettings == null)
                    throw new Exception("Arquivo de configuração inválido");



            }
            catch (IOException ex)
            {
                // The original exception is kept only as message text, not as an inner exception;
                // the exception thrown for a missing AppSettings section is also caught and
                // wrapped by the general handler below.
                throw new Exception("Não foi possível atualizar o arquivo de configurações: " + ex.Message);
            }
            catch (Exception ex)
            {
                throw new Exception("Erro geral durante atualização do arquivo de configuração: " + ex.Message);
            }

            return connectionStringResult;
        }


        public static string EncryptString(System.Security.SecureString input)
        {
            // The text is encoded as UTF-16 (Encoding.Unicode), so DecryptString has to decode
            // with the same encoding to get the original characters back.
            byte[] encryptedData = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.Unicode.GetBytes(ToInsecureString(input)),
                entropy,
                System.Security.Cryptography.DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encryptedData);
        }



        public static SecureString DecryptString(string encryptedData)
        {
            try
            {
                // A null or empty input becomes an empty SecureString, because the null case
                // throws inside ToSecureString and the catch block below handles it.
                if (!String.IsNullOrEmpty(encryptedData))
                {


                    byte[] decryptedData = System.Security.Cryptography.ProtectedData.Unprotect(
                        Convert.FromBase64String(encryptedData),
                        entropy,
                        System.Security.Cryptography.DataProtectionScope.LocalMachine);
                    return ToSecureString(Encoding.Unicode.GetString(decryptedData));
                }
                else
                {
                    return ToSecureString(encryptedData);
                }
            }
            catch
            {
                // Input that is not valid Base64, or that DPAPI rejects (wrong machine or wrong
                // entropy), gives an empty SecureString instead of an exception.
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
            // The string is made read-only, so callers cannot append to it or change it.
            secure.MakeReadOnly();
            return secure;
        }
        public static string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;
            // The contents are copied to an unmanaged BSTR, and the finally block zeroes and frees
            // it even if the conversion to a managed string throws.
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }

        #endregion


    }
}
