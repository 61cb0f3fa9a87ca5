/*
 * Rewrites product update URLs for a release, beta or development channel, and supplies the
 * encryption whose output the development channel expects as its location argument. GetURL first
 * turns http into https. For beta it swaps the release folder for the beta folder and can insert a
 * custom subfolder; for dev it decrypts customBetaLocation into a folder:suffix pair and rewrites
 * container, folder and file names. Encrypt and Decrypt derive one key from the host name and a
 * fixed salt and IV, so text encrypted on one machine decrypts to the original only where the host
 * name is the same.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace UnifiedTools_CS
{

    public class AutoUpdateURLHelper
    {
        /// <summary>
        /// Acceptable locations for the URL to retrieve product updates from.    
        /// </summary>
        public enum AutoUpdateLocationEnum
        {
            Release,
            Beta,
            Dev
        };

        /// <summary>
        /// These fragments are swapped by plain substring replacement wherever they occur in the
        /// URL.
        /// </summary>
        private const string CONTAINER_DEV_INTERNAL = "devsoftware";
        private const string CONTAINER_EXTERNAL = "software";
        private const string BASE_FOLDER_RELEASE = "/release/";
        private const string BASE_FOLDER_BETA = "/beta/";
        private const string HTTP_INDICATOR = "http:";
        private const string HTTPS_REPLACEMENT = "https:";
        private const string UPDATES_FOLDER_FALLBACK = "/Updates/";

        protected static readonly string PasswordHash = Dns.GetHostName(); // tied to DNS name so only works installed in LLEAP.
        protected static readonly string SaltKey = "SALT_PLACEHOLDER";
        protected static readonly string VIKey = "IV_PLACEHOLDER16";

        /// <summary>
        /// Given an input URL, processes it as required on the given location.
        /// </summary>
        /// <param name="url">The URL to process.</param>
        /// <param name="location">The modifier to apply to the URL.</param>
        /// <param name="customBetaLocation">The beta location modifier.  This only applies for beta URLs (this does not produce URLs that can be used on the main update IIS URL).</param>
        /// <returns>The adjusted URL.</returns>
        public static string GetURL(string url, AutoUpdateLocationEnum location, string customBetaLocation)
        {
            // Null or empty input gives an empty string.
            if (string.IsNullOrEmpty(url)) { return string.Empty; }

            // Only an http: prefix is rewritten; https: does not match, because its fifth
            // character is s rather than a colon.
            if (url.StartsWith(HTTP_INDICATOR, StringComparison.InvariantCultureIgnoreCase))
            {
                url = HTTPS_REPLACEMENT + url.Substring(HTTP_INDICATOR.Length);
            }
            Uri aUri;

            // Relative or malformed URLs are returned with only the https rewrite applied.
            if (!Uri.TryCreate(url, UriKind.Absolute, out aUri))
            {
                return url;
            }

            // The trailing slash is added only for beta, so the custom folder joins cleanly onto
            // the software folder.
            if (location == AutoUpdateLocationEnum.Beta && !string.IsNullOrEmpty(customBetaLocation) && !customBetaLocation.EndsWith("/"))
            {
                customBetaLocation += "/";
            }

            string[] segments = aUri.Segments;
            string softwareFolderName = segments.Length > 1 ? "/" + segments[segments.Length - 2] : UPDATES_FOLDER_FALLBACK;

            switch (location)
            {
                case AutoUpdateLocationEnum.Beta:
                    {
                        // Handle the folder authored for beta application (SSS or workstation for instance)
                        if (string.IsNullOrEmpty(customBetaLocation))
                        {
                            url = url.Replace(BASE_FOLDER_RELEASE, BASE_FOLDER_BETA);
                        }
                        else
                        {
                            // With customBetaLocation Preview, /release/ becomes /beta/ and /Tool/
                            // becomes /Tool/Preview/.
                            url = url.Replace(BASE_FOLDER_RELEASE, BASE_FOLDER_BETA).Replace(softwareFolderName, softwareFolderName + customBetaLocation);
                        }
                    }
                    break;
                case AutoUpdateLocationEnum.Dev:
                    {
                        // customBetaLocation must be Encrypt output whose plain text starts with
                        // the prefix tested piece by piece below and contains a colon; anything
                        // else returns null. Invalid Base64 makes Decrypt throw, and that
                        // exception passes to the caller.
                        string version = Decrypt(customBetaLocation);

                        if (!version.StartsWith("Up") || !version.Substring(2).StartsWith("da") || !version.Substring(4).StartsWith("te") || !version.Substring(6).StartsWith("s") || version.IndexOf(":") < 0)
                        {
                            return null;
                        }
                        else
                        {
                            // For decrypted text F:S, software becomes devsoftware, /release/
                            // becomes /beta/, the software folder becomes /F/, and S is inserted
                            // before each .exe and .txt extension.
                            string replacement = url.Replace(CONTAINER_EXTERNAL, CONTAINER_DEV_INTERNAL).
                                Replace(BASE_FOLDER_RELEASE, BASE_FOLDER_BETA).
                                Replace(softwareFolderName, "/" + version.Substring(0, version.IndexOf(":")) + "/").
                                Replace(".exe", version.Substring(version.IndexOf(":") + 1) + ".exe").Replace(".txt", version.Substring(version.IndexOf(":") + 1) + ".txt");

                            // Moves a _version marker to just before .txt: app_version.txt with
                            // suffix S first becomes app_versionS.txt and then appS_version.txt.
                            if (replacement.Contains("_version") && replacement.Contains(".txt"))
                            {
                                replacement = replacement.Replace("_version", "").Replace(".txt", "_version.txt");
                            }

                            url = replacement;
                        }
                    }
                    break;
                case AutoUpdateLocationEnum.Release:
                    {
                        // nothing to do.
                    }
                    break;
            }

            return url;
        }

        /// <summary>
        /// The key is 32 bytes from PBKDF2 over the host name and salt, and the IV is the ASCII
        /// bytes of VIKey. The cipher uses CBC mode with zero padding, and the output is Base64.
        /// Trailing NUL characters in the plain text are lost, because Decrypt trims them.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(32);
            RijndaelManaged cipher = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };
            ICryptoTransform encryptor = cipher.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));

            byte[] encryptedBytes;
            using (MemoryStream output = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    encryptedBytes = output.ToArray();
                }
            }
            return Convert.ToBase64String(encryptedBytes);
        }

        public static string Decrypt(string encryptedText)
        {
            byte[] encryptedBytes = Convert.FromBase64String(encryptedText);
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(32);
            // No padding is removed on decryption: the zero bytes Encrypt added come back as NUL
            // characters and are trimmed off the decoded string.
            RijndaelManaged cipher = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.None };
            ICryptoTransform decryptor = cipher.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));

            byte[] plainBytes = new byte[encryptedBytes.Length];
            int readCount;
            using (MemoryStream input = new MemoryStream(encryptedBytes))
            using (CryptoStream cryptoStream = new CryptoStream(input, decryptor, CryptoStreamMode.Read))
            {
                // readCount, not the buffer length, limits how many bytes are decoded.
                readCount = cryptoStream.Read(plainBytes, 0, plainBytes.Length);
            }
            return Encoding.UTF8.GetString(plainBytes, 0, readCount).TrimEnd("\0".ToCharArray());
        }
    }
}
