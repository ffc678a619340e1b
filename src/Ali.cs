/*
 * Sends an image to an OCR endpoint as a Base64 JSON body, authenticated by an app-code header,
 * and hands back the raw response text through a ref string. GetOCR reports success only through
 * its return value. On failure the same ref string holds an error message instead of JSON, so
 * callers must check the flag before parsing it.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GarmeVo
{
    /// <summary>
    /// 阿里云OCR(云市场通用文字识别)
    /// </summary>
    public class Ali
    {
        private static string aliOcrUrl = "https://tysbgpu.market.alicloudapi.com/api/predict/ocr_general";
        private static string aliOcrAppCode = "YOUR_ALI_APPCODE";

        /// <summary>
        /// 阿里云OCR识别调用
        /// </summary>
        /// <param name="image">图片</param>
        /// <param name="txtResult">成功时为识别结果JSON，失败时为错误消息</param>
        /// <returns>是否成功</returns>
        public bool GetOCR(byte[] image, ref string txtResult)
        {
            try
            {
                JObject body = new JObject();
                body["image"] = Convert.ToBase64String(image);
                // These options are passed to the service as they are.
                body["configure"] = new JObject { { "min_size", 16 }, { "output_prob", true } };
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("Authorization", "APPCODE " + aliOcrAppCode);
                    wc.Headers.Add("Content-Type", "application/json; charset=UTF-8");
                    byte[] respBuf = wc.UploadData(aliOcrUrl, Encoding.UTF8.GetBytes(body.ToString()));
                    // The body is returned unparsed, and reaching this line without an exception
                    // is the only success test.
                    txtResult = Encoding.UTF8.GetString(respBuf);
                }
                return true;
            }
            catch (WebException ex)
            {
                //阿里云网关的错误消息在X-Ca-Error-Message头里
                txtResult = ex.Response == null ? ex.Message : ex.Response.Headers["X-Ca-Error-Message"] ?? ex.Message;
                // A gateway error without that header falls back to the exception message.
                return false;
            }
            catch (Exception ex)
            {
                // Failures outside the HTTP call, such as a null image in Convert.ToBase64String,
                // also return false with the message.
                txtResult = ex.Message;
                return false;
            }
        }
    }
}
