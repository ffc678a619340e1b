/*
 * Runs OCR.ocrCall end to end against a service whose calls are recorded, one per line, in the log
 * file named by the STUB_LOG variable. Each test goes through call, which sets the static vender
 * name, reads an image from the images folder beside the test binaries, and passes the shared
 * result fields by ref. Effects that the return value does not show, such as status updates,
 * template fetches and which account was used, are checked through the log. A test records a line
 * count before acting, then Skips that many lines, so only lines from its own calls are counted.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarmeVo.Tests
{
    /// <summary>
    /// 和调用方一样调用OCR.ocrCall；外部服务是stubs/serve起的替身，合作商和模板见stubs/platform.json。
    /// OCR有静态状态(OCR提供商、模板缓存)，所以测试都在这一个类里，依次运行。
    /// </summary>
    public class OcrCallTests
    {
        /// <summary>
        /// Each call overwrites these through ref, so an assertion reads whatever the most recent
        /// call left. xUnit builds a new instance for every test, so each test starts with empty
        /// values.
        /// </summary>
        private JObject ocrResult = new JObject();
        private JObject identifyResult = new JObject();
        private string errMsg = "";

        private bool call(string buildingId, string storeCode, string ocrType, string image,
            string vender = "TextIn", string partnerId = "0000000001", string partnerKey = "PARTNER-KEY-1")
        {
            // ocrVenderName is static and would carry over to later calls, so every call sets it,
            // using TextIn unless told otherwise.
            OCR.ocrVenderName = vender;
            byte[] bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "images", image));
            return OCR.ocrCall(partnerId, partnerKey, buildingId, storeCode, ocrType, bytes, ref ocrResult, ref identifyResult, ref errMsg);
        }

        private static string[] stubLog(string api)
        {
            string log = Environment.GetEnvironmentVariable("STUB_LOG");
            // A line matches when its first space-separated token ends with api. A missing or
            // unset log gives an empty array, so every count is then zero.
            return File.Exists(log) ? File.ReadAllLines(log).Where(l => l.Split(' ')[0].EndsWith(api)).ToArray() : new string[0];
        }

        [Theory]
        [InlineData("TextIn", "['1']")]
        [InlineData("BaiDu", "words_result[0].words")]
        [InlineData("TengXunAI", "data.item_list[0].itemstring")]
        [InlineData("Ali", "ret[0].word")]
        public void receiptRecognition(string vender, string firstLine)
        {
            int updates = stubLog("OcrStatusUpdate").Length;
            Assert.True(call("B001", "", "RECEIPT", "receipt.png", vender));
            Assert.Equal("", errMsg);
            // firstLine is a path into each vender's own raw response shape, so the same first
            // text line is checked for every format.
            Assert.Equal("SUNNY MALL", (string)ocrResult.SelectToken(firstLine));
            Assert.Equal("{\"StoreCode\":\"S001\",\"StoreName\":\"Coffee House\",\"Amount\":\"88.50\",\"Date\":\"2026-12-01\",\"DocNo\":\"A1234567\",\"isActive\":\"1\"}",
                identifyResult.ToString(Formatting.None));
            // Single() requires that this call logged exactly one status update.
            string update = stubLog("OcrStatusUpdate").Skip(updates).Single();
            Assert.Contains("StoreCode: S001", update);
            Assert.EndsWith("-> True ", update);
        }

        [Fact]
        public void tableRecognition()
        {
            int updates = stubLog("OcrStatusUpdate").Length;
            Assert.True(call("B001", "", "TABLE", "table.png"));
            Assert.Equal(new[] { "ITEM", "QTY", "PRICE", "TEA", "2", "10.00", "CAKE", "1", "25.50" },
                ocrResult.SelectToken("result.tables[0].table_cells").Select(c => (string)c["text"]));
            Assert.EndsWith("-> True ", stubLog("OcrStatusUpdate").Skip(updates).Single());

            //停车场用自己的TextIn账号，之后别的合作商用回默认账号
            call("B001", "", "TABLE", "table.png", partnerId: "0000000007", partnerKey: "PARTNER-KEY-7");
            call("B001", "", "TABLE", "table.png");
            // The second token of a logged line is the account id. The last two requests must use
            // the parking account and then the default, so the override does not stick.
            Assert.Equal(new[] { "YOUR_PARKING_TEXTIN_APP_ID", "YOUR_TEXTIN_APP_ID" }, stubLog("recognize/table").TakeLast(2).Select(l => l.Split(' ')[1]));
        }

        [Fact]
        public void partnerCheckAndTemplateCache()
        {
            Assert.False(call("B001", "", "RECEIPT", "receipt.png", partnerKey: "WRONG-KEY"));
            Assert.Equal("合作商编码或OCR密钥错误", errMsg);

            // Clearing the cache forces a fetch: two calls add one fetch, and a later reset adds
            // another, giving fetched + 2.
            OCR.resetLocalOcrTemplate();
            int fetched = stubLog("OcrPartnerTemplateList").Length;
            call("B001", "", "RECEIPT", "receipt.png");
            call("B001", "", "RECEIPT", "receipt.png");
            Assert.Equal(fetched + 1, stubLog("OcrPartnerTemplateList").Length);
            OCR.resetLocalOcrTemplate();
            call("B001", "", "RECEIPT", "receipt.png");
            Assert.Equal(fetched + 2, stubLog("OcrPartnerTemplateList").Length);
            Assert.Equal("S001", (string)identifyResult["StoreCode"]);

            //模板读取失败: 返回失败和原因，下次调用重新读取
            Assert.False(call("B005", "", "RECEIPT", "receipt.png"));
            Assert.Equal("模板服务暂不可用", errMsg);
            call("B005", "", "RECEIPT", "receipt.png");
            // Both B005 calls fetch again, moving the count from fetched + 2 to fetched + 4, so a
            // failed read is not cached.
            Assert.Equal(fetched + 4, stubLog("OcrPartnerTemplateList").Length);
        }

        [Fact]
        public void errorPaths()
        {
            Assert.False(call("B001", "", "RECEIPT", "receipt.png", partnerId: "0000000002", partnerKey: "PARTNER-KEY-2"));
            // The message from this partner's failure is passed through unchanged.
            Assert.Equal("20", errMsg);

            Assert.False(call("B004", "", "RECEIPT", "receipt.png"));
            Assert.Equal("没有配置OCR模板", errMsg);

            Assert.False(call("B001", "", "RECEIPT", "generic.png"));
            Assert.Equal("商场识别关键字不匹配或店铺识别关键字不匹配", errMsg);
            // A keyword mismatch leaves identifyResult empty rather than partly filled.
            Assert.Empty(identifyResult);
        }

        [Fact]
        public void storeChosenByStoreCode()
        {
            call("B001", "S003", "RECEIPT", "receipt.png");
            // With a store code given, only that store's code, name and isActive appear, with no
            // receipt fields.
            Assert.Equal("{\"StoreCode\":\"S003\",\"StoreName\":\"Coffee Corner\",\"isActive\":\"0\"}", identifyResult.ToString(Formatting.None));
        }

        /// <summary>
        /// TOTAL: 精确匹配(02)，取下一行，Amount2补小数点；COUNTER: 取上一行，String格式C-NNN；
        /// MEMBER/COUPON: FoundAndNotFound；LEVEL: 没找到时取默认值
        /// </summary>
        [Fact]
        public void parameterRules()
        {
            int updates = stubLog("OcrStatusUpdate").Length;
            call("B002", "", "RECEIPT", "rules.png");
            Assert.Equal("{\"StoreCode\":\"S101\",\"StoreName\":\"Shoes & Bags\",\"Amount\":\"88.50\",\"Counter\":\"C-042\",\"Member\":\"1\",\"Coupon\":\"0\",\"Level\":\"NORMAL\",\"isActive\":\"1\"}",
                identifyResult.ToString(Formatting.None));
            //店名里有&，状态更新也要被平台接受
            Assert.EndsWith("-> True ", stubLog("OcrStatusUpdate").Skip(updates).Single());
        }

        /// <summary>
        /// 通用模板(*): 没找到DATE取识别出的日期行，没找到ORDER取最长的英文数字串做单号
        /// </summary>
        [Fact]
        public void genericTemplateFallbacks()
        {
            call("B003", "", "RECEIPT", "generic.png");
            // The generic template matches no store, so StoreCode and StoreName are empty strings
            // while the other fields are still filled.
            Assert.Equal("{\"StoreCode\":\"\",\"StoreName\":\"\",\"Amount\":\"45.00\",\"Date\":\"2026-11-30\",\"DocNo\":\"AB12CD34EF56GH\",\"isActive\":\"1\"}",
                identifyResult.ToString(Formatting.None));
        }
    }
}
