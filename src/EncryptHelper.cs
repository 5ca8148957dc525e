/*
 * Turns a string into URL-encoded Base64 DES ciphertext, which is used to wrap the report payload
 * before it is posted as a form field.
 */
using System.Security.Cryptography;
using System.Text;

namespace Octopus.Setup
{
    public static class EncryptHelper
    {
        public static string Encrypt(string cleartext)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.PKCS7;
            des.Key = Encoding.UTF8.GetBytes("CHANGEME");
            des.IV = Encoding.UTF8.GetBytes("CHANGEME");

            byte[] buffer = Encoding.UTF8.GetBytes(cleartext);

            // PKCS7 pads the UTF-8 bytes up to a multiple of 8, so a 5-byte input becomes one
            // 8-byte block, which is 12 Base64 characters.
            string encrypted_txt = System.Convert.ToBase64String(
                des.CreateEncryptor().TransformFinalBlock(buffer, 0, buffer.Length)
                );

            // Base64 can contain '+', '/' and '=', so they are escaped here to keep the value
            // intact inside the form body.
            return System.Web.HttpUtility.UrlEncode(encrypted_txt);
        }
    }
}
