/*
 * Encrypts UTF-8 text with AES in CBC mode with PKCS7 padding and returns Base64, and reverses
 * that. It uses either the class constants or a key and IV passed in as strings. UrlEncode
 * encrypts and then URL-encodes. Decode URL-decodes and then decrypts, while UrlDecode decrypts
 * its input as raw Base64. GetMd5 gives a lowercase hex MD5 digest of the UTF-8 text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace System
{
    /// <summary>
    /// 加密解密輔助類
    /// </summary>
    public static class EncryptHelper
    {
        //私鎖和私鎖的偏移量,要和前端的一致
        private const string AesKey = "YOUR_AES_KEY_16B";
        /// <summary>
        /// Both strings are turned into bytes with UTF-8. The key must come to 16, 24 or 32 bytes
        /// and the IV to 16 bytes, the 128-bit block size.
        /// </summary>
        private const string AesIV = "YOUR_AES_IV__16B";

        /// <summary>
        /// Aes加密數據
        /// </summary>
        /// <param name="toEncryptString"></param>
        /// <returns></returns>
        public static string AesEncrypt(string toEncryptString)
        {
            // Uses the class constants, so output can be decrypted only with the same key and IV.
            return AesEncrypt(toEncryptString, AesKey, AesIV);
        }

        /// <summary>
        /// Aes加密數據
        /// </summary>
        /// <param name="toEncryptString"></param>
        /// <param name="aesKey"></param>
        /// <param name="aesIV"></param>
        /// <returns></returns>
        public static string AesEncrypt(this string toEncryptString, string aesKey, string aesIV)
        {
            // 獲取 AES クラスの初始化後(開始)
            RijndaelManaged rm = new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7,
                KeySize = 128,
                BlockSize = 128
            };

            // 希望暗號化的資料轉換成位元組陣列     
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncryptString);
            // A character outside ASCII takes several UTF-8 bytes, so a 16-character string does
            // not always give 16 bytes. Assigning a key or IV of an illegal length throws
            // CryptographicException.
            byte[] keyArray = Encoding.UTF8.GetBytes(aesKey);
            byte[] ivArray = Encoding.UTF8.GetBytes(aesIV);
            rm.Key = keyArray;
            rm.IV = ivArray;
            // The encryptor captures the Key and IV assigned just above, so they must be set
            // first.
            ICryptoTransform cTransform = rm.CreateEncryptor();

            //開始加密(加密操作)
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            //請注意ToBase64String返回的字串會包含==
            return Convert.ToBase64String(resultArray);
        }

        /// <summary>
        /// Aes解密數據
        /// </summary>
        /// <param name="toDecrpt"></param>
        /// <returns></returns>
        public static string AesDecrpt(string toDecrpt)
        {
            // Counterpart of the one-argument AesEncrypt, using the same constants.
            return AesDecrpt(toDecrpt, AesKey, AesIV);
        }

        /// <summary>
        /// Aes解密數據
        /// </summary>
        /// <param name="toDecrpt"></param>
        /// <param name="aesKey"></param>
        /// <param name="aesIV"></param>
        /// <returns></returns>
        public static string AesDecrpt(this string toDecrpt, string aesKey, string aesIV)
        {
            //待解密字串轉成位元陣列形式
            byte[] keyArray = Encoding.UTF8.GetBytes(aesKey);
            // Throws FormatException when the input is not valid Base64.
            byte[] toDecryptArray = Convert.FromBase64String(toDecrpt);
            byte[] ivArray = Encoding.UTF8.GetBytes(aesIV);

            // 獲取 AES 解密操作
            RijndaelManaged rm = new RijndaelManaged
            {
                Key = keyArray,
                IV = ivArray,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };

            // KeySize is not set here; assigning Key sets it from the key's byte length.
            ICryptoTransform cTransform = rm.CreateDecryptor();
            // The PKCS7 padding is checked on the last block, so a wrong key, wrong IV or altered
            // data usually throws CryptographicException rather than returning text.
            byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
            return Encoding.UTF8.GetString(resultArray);
        }

        /// <summary>
        /// UrlEncode
        /// </summary>
        /// <param name="toEncryptString"></param>
        /// <returns></returns>
        public static string UrlEncode(string toEncryptString)
        {
            // Empty or null input returns null rather than an encrypted empty string.
            if (string.IsNullOrEmpty(toEncryptString)) return null;

            // URL-encoding turns the Base64 characters '+', '/' and '=' into percent escapes, so
            // the result fits in a query string.
            return System.Web.HttpUtility.UrlEncode(AesEncrypt(toEncryptString), Encoding.UTF8);
        }

        /// <summary>
        /// UrlDecode
        /// </summary>
        /// <param name="toEncryptString"></param>
        /// <returns></returns>
        public static string UrlDecode(string toEncryptString)
        {
            if (string.IsNullOrEmpty(toEncryptString)) return null;

            // No URL-decoding happens here, so the input must already be plain Base64.
            return AesDecrpt(toEncryptString);
        }

        public static string Decode(string toEncryptString)
        {
            if (string.IsNullOrEmpty(toEncryptString)) return null;

            // Exact reverse of UrlEncode: removes the percent escapes first, then decrypts.
            return AesDecrpt(HttpUtility.UrlDecode(toEncryptString, Encoding.UTF8));

        }

        public static string GetMd5(this string source)
        {
            if (string.IsNullOrEmpty(source)) return null;
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(source));

            string rtn = null;
            foreach (byte ele in hash)
            {
                // Each byte becomes two lowercase hex digits, so the 16-byte digest gives 32
                // characters; rtn starts null, and null plus a string is that string.
                rtn = rtn + ele.ToString("x2");
            }

            return rtn;
        }
    }
}
