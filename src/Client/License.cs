/*
 * Reads a license key by TripleDES-decrypting it and checking its fields, then records the outcome
 * in the static LicenseObject properties. Decrypt and Encrypt share key, ECB mode and PKCS7
 * padding, so Encrypt output round-trips through Decrypt.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using VideoOS.Platform;

namespace EvneVel.Client
{
    internal class License
    {
        /// <summary>
        /// Any failure, including null input, bad Base64 or wrong padding, yields an empty string
        /// instead of an exception.
        /// </summary>
        internal static string Decrypt(string encryptedText)
        {

            try
            {
                string key = "PLACEHOLDER0";
                TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
                // The key text becomes UTF-16 bytes, so twice its character count must be a
                // TripleDES key size of 16 or 24 bytes, or setting Key throws.
                byte[] keyArrays = Encoding.Unicode.GetBytes(key);
                des.Mode = CipherMode.ECB;
                des.Key = keyArrays;
                des.Padding = PaddingMode.PKCS7;
                ICryptoTransform cTransform = des.CreateDecryptor();
                // Turns spaces back into '+', so a Base64 string whose plus signs became spaces
                // still decodes.
                byte[] toEncryptArray = Convert.FromBase64String(encryptedText.Replace(" ", "+"));
                byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                return Encoding.UTF8.GetString(resultArray);
            }
            catch
            {
                return "";
            }
        }

        internal static string Encrypt(string plainText)
        {
            string key = "PLACEHOLDER0";
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            byte[] keyArrays = Encoding.Unicode.GetBytes(key);
            des.Mode = CipherMode.ECB;
            des.Key = keyArrays;
            des.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = des.CreateEncryptor();
            byte[] toEncryptArray = Encoding.ASCII.GetBytes(plainText);
            return Convert.ToBase64String(cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length));

        }

        /// <summary>
        /// Expects decrypted text shaped marker|licensee|dd-MM-yyyy, e.g. marker|X|31-12-2030 gives
        /// LicensedTo "X". An empty decrypt result, fewer than three fields or a bad date all end
        /// as an invalid license.
        /// </summary>
        internal static void SetLicense(string licenseKeyString)
        {
            DateTimeFormatInfo dateFormatInfo = CultureInfo.CurrentCulture.DateTimeFormat;

            try
            {
                string decryptKey = Decrypt(licenseKeyString);
                string[] words = decryptKey.Split('|');
                if (words[0] == "LICENSE_MARKER_PLACEHOLDER")
                {
                    LicenseObject.IsLicensed = true;
                    LicenseObject.LicensedTo = words[1];
                    LicenseObject.Expiry = DateTime.ParseExact(words[2], "dd-MM-yyyy", CultureInfo.InvariantCulture);
                    // The license is valid only while the expiry is strictly later than now.
                    if (LicenseObject.Expiry.ToLocalTime() > DateTime.Now.ToLocalTime())
                    {
                        LicenseObject.IsLicensed = true;
                        LicenseObject.IsExpired = false;
                    }
                    else 
                    {
                        LicenseObject.IsLicensed = false;
                        LicenseObject.IsExpired = true;
                    }
                }
                else
                {
                    // This branch and the catch leave IsExpired and Expiry at whatever a previous
                    // call set.
                    LicenseObject.IsLicensed = false;
                    LicenseObject.LicensedTo = "Invalid License";
                }
            }
            catch
            {
                LicenseObject.IsLicensed = false;
                LicenseObject.LicensedTo = "Invalid License";
            }
        }
    }
}
