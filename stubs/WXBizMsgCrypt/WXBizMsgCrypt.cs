// Stands in for Tencent's WXBizMsgCrypt (the WeChat / WeCom callback cipher, not served): VerifyURL and DecryptMsg
// as routewx and routeback call them, written from the published message-encryption protocol. The signature is
// the SHA1 hex of token, timestamp, nonce and the cipher text sorted and joined; the cipher text is Base64 of
// AES-256-CBC (key = Base64 of EncodingAESKey + "=", IV = its first 16 bytes) over
// random(16) + message length (4 bytes, network order) + message + receive id, PKCS#7-padded to 32.
// Answers 0 or the protocol's error codes.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

public class WXBizMsgCrypt
{
    private const int ValidateSignature_Error = -40001, ParseXml_Error = -40002, IllegalAesKey = -40004,
        ValidateCorpid_Error = -40005, DecryptAES_Error = -40007, IllegalBuffer = -40008, DecodeBase64_Error = -40010;

    private readonly string token, aesKey, receiveId;

    public WXBizMsgCrypt(string sToken, string sEncodingAESKey, string sReceiveId)
    {
        token = sToken;
        aesKey = sEncodingAESKey;
        receiveId = sReceiveId;
    }

    /// <summary>Checks the URL check's signature and answers its decrypted echostr in sReplyEchoStr.</summary>
    public int VerifyURL(string sMsgSignature, string sTimeStamp, string sNonce, string sEchoStr, ref string sReplyEchoStr)
    {
        if (aesKey == null || aesKey.Length != 43) return IllegalAesKey;
        if (Signature(token, sTimeStamp, sNonce, sEchoStr) != sMsgSignature) return ValidateSignature_Error;
        return Decrypt(sEchoStr, ref sReplyEchoStr);
    }

    /// <summary>Checks the signature of a pushed &lt;xml&gt;&lt;Encrypt/&gt;&lt;/xml&gt; body and answers its plain XML in sMsg.</summary>
    public int DecryptMsg(string sMsgSignature, string sTimeStamp, string sNonce, string sPostData, ref string sMsg)
    {
        if (aesKey == null || aesKey.Length != 43) return IllegalAesKey;
        string encrypt;
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(sPostData);
            encrypt = doc.DocumentElement.SelectSingleNode("Encrypt").InnerText;
        }
        catch (Exception) { return ParseXml_Error; }
        if (Signature(token, sTimeStamp, sNonce, encrypt) != sMsgSignature) return ValidateSignature_Error;
        return Decrypt(encrypt, ref sMsg);
    }

    private static string Signature(params string[] parts)
    {
        string joined = string.Concat(parts.Select(p => p ?? "").OrderBy(p => p, StringComparer.Ordinal));
        using (var sha = SHA1.Create())
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(joined)).Select(b => b.ToString("x2")));
    }

    private int Decrypt(string cipherText, ref string msg)
    {
        byte[] key, data, plain;
        try
        {
            key = Convert.FromBase64String(aesKey + "=");
            data = Convert.FromBase64String(cipherText);
        }
        catch (Exception) { return DecodeBase64_Error; }
        try
        {
            using (var aes = new RijndaelManaged { KeySize = 256, BlockSize = 128, Mode = CipherMode.CBC, Padding = PaddingMode.None, Key = key, IV = key.Take(16).ToArray() })
            using (var dec = aes.CreateDecryptor())
                plain = dec.TransformFinalBlock(data, 0, data.Length);
        }
        catch (Exception) { return DecryptAES_Error; }
        int pad = plain.Length == 0 ? 0 : plain[plain.Length - 1];
        if (pad < 1 || pad > 32) pad = 0;
        int end = plain.Length - pad;
        if (end < 20) return IllegalBuffer;
        int len = (plain[16] << 24) | (plain[17] << 16) | (plain[18] << 8) | plain[19];
        if (len < 0 || 20 + len > end) return IllegalBuffer;
        if (Encoding.UTF8.GetString(plain, 20 + len, end - 20 - len) != receiveId) return ValidateCorpid_Error;
        msg = Encoding.UTF8.GetString(plain, 20, len);
        return 0;
    }
}
