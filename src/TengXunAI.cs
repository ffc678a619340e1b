/*
 * Calls a signed, form-encoded OCR endpoint and returns its raw JSON only when the response's ret
 * code is zero. Any failure yields an empty string, whether it comes from the network, from
 * parsing or from the service. The small classes below model the response shape that GetOCR reads:
 * ret, plus a data object holding a list of itemstring entries.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace TengXunAI
{
    /// <summary>
    /// 腾讯AI开放平台通用OCR
    /// </summary>
    public class tengXunAI
    {
        private static string tengXunAppId = "YOUR_TENGXUN_APP_ID";
        private static string tengXunAppKey = "YOUR_TENGXUN_APP_KEY";
        private static string tengXunOcrUrl = "https://api.ai.qq.com/fcgi-bin/ocr/ocr_generalocr";

        /// <summary>
        /// 腾讯AI通用OCR识别调用
        /// </summary>
        /// <param name="image">图片</param>
        /// <returns>识别结果JSON，失败时为空</returns>
        public string GetOCR(byte[] image)
        {
            try
            {
                //参数按名称排序，URL编码后拼成k=v&...，最后加上app_key计算签名
                SortedDictionary<string, string> data = new SortedDictionary<string, string>(StringComparer.Ordinal);
                data.Add("app_id", tengXunAppId);
                // Unix seconds, together with a fresh 32-hex-digit nonce, make each signed request
                // differ.
                data.Add("time_stamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
                data.Add("nonce_str", Guid.NewGuid().ToString("N"));
                data.Add("image", Convert.ToBase64String(image));
                string api_data = "";
                foreach (KeyValuePair<string, string> kv in data)
                {
                    // Each pair ends with '&', so the separator is already in place when app_key
                    // and then sign are appended.
                    api_data += kv.Key + "=" + WebUtility.UrlEncode(kv.Value) + "&";
                }
                // The signature is the uppercase hex MD5 of the encoded pairs followed by
                // app_key=key. The key itself is never sent; only sign is appended.
                string sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(api_data + "app_key=" + tengXunAppKey)));
                api_data += "sign=" + sign;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    byte[] respBuf = wc.UploadData(tengXunOcrUrl, Encoding.UTF8.GetBytes(api_data));
                    string txtResult = Encoding.UTF8.GetString(respBuf);
                    tengXunOcrRtnData rel = JsonConvert.DeserializeObject<tengXunOcrRtnData>(txtResult);
                    // A nonzero ret discards the body, so callers see the same empty string as for
                    // a network failure.
                    return rel.ret == 0 ? txtResult : "";
                }
            }
            catch (Exception ex)
            {
                return "";
            }
        }
    }
    public class tengXunOcrItem
    {
        public string itemstring { get; set; }
    }
    public class tengXunOcrData
    {
        public tengXunOcrItem[] item_list { get; set; }
    }
    public class tengXunOcrRtnData
    {
        public int ret { get; set; }
        public tengXunOcrData data { get; set; }
    }
}
