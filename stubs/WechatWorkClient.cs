// Stand-in for SKIT.FlurlHttpClient.Wechat.Work (not served): WeCom's callback signature and encryption, for real.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SKIT.FlurlHttpClient.Wechat.Work
{
    /// <summary>
    /// Verifies WeCom callback signatures as lowercase hex SHA-1 over the ordinally sorted
    /// timestamp, nonce, payload and push token. Payloads are decrypted with AES-CBC, using the
    /// base64 key and its first 16 bytes as IV, giving null when the trailing corp id differs.
    /// Events are deserialized from the decrypted Encrypt element.
    /// </summary>
    public class WechatWorkClientOptions
    {
        public string CorpId { get; set; }

        public string PushToken { get; set; }

        public string PushEncodingAESKey { get; set; }
    }

    public class WechatWorkEvent
    {
        [XmlElement("MsgType")]
        public string? MessageType { get; set; }
    }

    public class WechatWorkClient(WechatWorkClientOptions options)
    {
        public bool VerifyEventSignatureForEcho(string timestamp, string nonce, string echo, string signature, out string replyEcho)
        {
            replyEcho = Sign(timestamp, nonce, echo) == signature ? Decrypt(echo) : null;
            return replyEcho != null;
        }

        public bool VerifyEventSignatureFromXml(string timestamp, string nonce, string xml, string signature)
        {
            var encrypt = GetEncrypt(xml);
            return Sign(timestamp, nonce, encrypt) == signature && Decrypt(encrypt) != null;
        }

        public WechatWorkEvent DeserializeEventFromXml(string xml) => DeserializeEventFromXml<WechatWorkEvent>(xml);

        public T DeserializeEventFromXml<T>(string xml) where T : WechatWorkEvent
        {
            var serializer = new XmlSerializer(typeof(T), new XmlRootAttribute("xml"));
            return (T)serializer.Deserialize(new StringReader(Decrypt(GetEncrypt(xml))!))!;
        }

        private static string GetEncrypt(string xml) => XDocument.Parse(xml).Root?.Element("Encrypt")?.Value ?? "";

        private string Sign(params string[] values)
        {
            var text = string.Concat(values.Append(options.PushToken).Order(StringComparer.Ordinal));
            return Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text)));
        }

        // 解密，CorpId 不符时返回 null
        private string? Decrypt(string encrypt)
        {
            var key = Convert.FromBase64String(options.PushEncodingAESKey + "=");
            using var aes = Aes.Create();
            aes.Key = key;
            var data = aes.DecryptCbc(Convert.FromBase64String(encrypt), key[..16], PaddingMode.None);
            data = data[..^data[^1]];
            var length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            var corpId = Encoding.UTF8.GetString(data, 20 + length, data.Length - 20 - length);
            return corpId == options.CorpId ? Encoding.UTF8.GetString(data, 20, length) : null;
        }
    }
}

namespace SKIT.FlurlHttpClient.Wechat.Work.Events
{
    public class TextMessageEvent : WechatWorkEvent
    {
        public string? Content { get; set; }
    }

    public class ImageMessageEvent : WechatWorkEvent
    {
        [XmlElement("PicUrl")]
        public string? PictureUrl { get; set; }
    }
}
