/*
 * Serves the WeCom callback at api/WechatNotify/notify. The GET action answers URL verification by
 * checking the signature and returning the decrypted echostr. The POST action reads the pushed XML
 * body and verifies its signature from the query string. It then reads the message type and logs
 * text content or image links. Both actions reply with plain-text content: "fail" when
 * verification fails, otherwise the echo or "success". All signature checks and XML parsing go
 * through the injected WechatWorkClient.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SKIT.FlurlHttpClient.Wechat.Work;
using SKIT.FlurlHttpClient.Wechat.Work.Events;
using System;
using System.Threading.Tasks;
using Volo.Abp.AspNetCore.Mvc;

namespace MideMex.MidaLia.Controllers
{
    /// <summary>
    /// 微信推送控制器
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class WechatNotifyController : AbpController
    {
        private readonly ILogger _logger;

        private readonly WechatWorkClient _wechatWorkClient;

        public WechatNotifyController(ILoggerFactory loggerFactory, WechatWorkClient wechatWorkClient)
        {
            _wechatWorkClient = wechatWorkClient;
            // The logger category comes from the runtime type of the controller.
            this._logger = loggerFactory.CreateLogger(GetType());
        }

        /// <summary>
        /// 处理服务器对接的请求
        /// </summary>
        [HttpGet, Route("notify")]
        public IActionResult VerifyMessage(

            [FromQuery(Name = "timestamp")] string timestamp,
            [FromQuery(Name = "nonce")] string nonce,
            [FromQuery(Name = "msg_signature")] string signature,
            [FromQuery(Name = "echostr")] string echoString)
        {
            // Verifies msg_signature over timestamp, nonce and echostr, and decrypts echostr into
            // echo. Echo is only returned when verification succeeds.
            bool verified = _wechatWorkClient.VerifyEventSignatureForEcho(timestamp, nonce, echoString, signature, out string echo);

            if (!verified)
            {
                return Content("fail");
            }
            else
            {
                return Content(echo);
            }
        }

        /// <summary>
        /// 接收微信后台推送的消息
        /// </summary>
        [HttpPost, Route("notify")]
        public async Task<IActionResult> ReceiveMessage()
        {
            // The raw body is read once as UTF-8, because signature verification needs the exact
            // XML text.
            using (var reader = new System.IO.StreamReader(Request.Body, System.Text.Encoding.UTF8))
            {

                string body = await reader.ReadToEndAsync();

                // The whole body is logged before its signature is checked.
                _logger.LogInformation("接收到微信推送的数据：{0}", body);

                string timestamp = Request.Query["timestamp"];
                string nonce = Request.Query["nonce"];
                string signature = Request.Query["msg_signature"];

                // Any missing query parameter short-circuits the check, so verification is only
                // attempted when all three are present.
                if (string.IsNullOrEmpty(timestamp) || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(signature)
                    || !_wechatWorkClient.VerifyEventSignatureFromXml(timestamp, nonce, body, signature))
                {
                    return Content("fail");
                }

                // 处理微信推送过来的数据
                switch (_wechatWorkClient.DeserializeEventFromXml(body).MessageType?.ToUpper())
                {
                    case "TEXT": // 发送到应用的文本消息
                        TextMessageEvent evText = _wechatWorkClient.DeserializeEventFromXml<TextMessageEvent>(body);
                        _logger.LogInformation("接收到微信推送的文本消息，消息内容：{0}", evText.Content);
                        break;
                    case "IMAGE": // 发送到应用的图片消息
                        ImageMessageEvent evImage = _wechatWorkClient.DeserializeEventFromXml<ImageMessageEvent>(body);
                        _logger.LogInformation("接收到微信推送的图片消息，图片链接：{0}", evImage.PictureUrl);
                        break;
                    // Other message and event types are acknowledged without processing.
                    default:
                        break;
                }

                return Content("success");
            }
        }
    }
}
