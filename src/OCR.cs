/*
 * Runs receipt OCR for a partner and turns the recognised text into a store-specific JSON record.
 * ocrCall first asks the remote platform through ocrAuthentication whether the call is allowed;
 * that step also refreshes the template cache in arrLocalOcrTemplate, which holds one slot per
 * building and OCR type. ocrCall then sends the image to the engine named by ocrVenderName and
 * reports the outcome through ocrStatusUpdate, using the sequence number that authentication
 * returned. Each engine path walks the cached templates and takes the first one whose mall and
 * shop keywords occur in the response. It then finds each configured field by its reference key
 * and normalises the value as a string, amount, date or time. Platform calls are GET requests
 * signed with an MD5 of their query string, and TextIn credentials sit in thread-static fields so
 * each call on a thread can use its own account.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.IO;
using Baidu.Aip.Ocr;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using GarmeVo.Model;

namespace GarmeVo
{
    public static class OCR
    {
        #region 变量配置
        /// <summary>
        /// Picks the engine path in ocrCall by exact, case-sensitive comparison with BaiDu,
        /// TengXunAI, Ali or TextIn. Any other value leaves the recognition result false, but the
        /// status update is still sent. The field is public, static and shared by every thread, so
        /// changing it switches all later calls at once.
        /// </summary>
        public static string ocrVenderName = "TextIn";     //OCR提供商: BaiDu: 百度AI; TengXunAI: 腾讯AI
        /// <summary>
        /// Key pair handed to a new Ocr client on every baiduOcrCall; nothing else in this class
        /// reads it.
        /// </summary>
        private static string baiduOcrApiKey = "YOUR_BAIDU_API_KEY";
        private static string baiduOcrSecretKey = "YOUR_BAIDU_SECRET_KEY";
        /// <summary>
        /// Default TextIn account. ocrCall copies it into the thread-static call fields at the
        /// start of every call, so an account override made on one call never carries over to the
        /// next.
        /// </summary>
        private static string textInAppId = "YOUR_TEXTIN_APP_ID";
        private static string textInSecretCode = "YOUR_TEXTIN_SECRET_CODE";
        /// <summary>
        /// Thread-static, so each thread has its own copy and concurrent calls for different
        /// partners do not see each other's account. textInOcrCall and textInTableOcrCall read only
        /// these fields and never the defaults. A thread-static field starts as null on each new
        /// thread, which is why ocrCall assigns it before any request is made.
        /// </summary>
        [ThreadStatic] private static string textInCallAppId;       //本次调用用的TextIn账号，停车场用自己的账号
        [ThreadStatic] private static string textInCallSecretCode;
        /// <summary>
        /// Base address of the platform API. apiRequest and postRequest append an endpoint path to
        /// it, and postRequest checks its scheme before installing the certificate callback.
        /// </summary>
        private static string fzApiHost = "https://ocr.receipt-platform.example/ocrapi"; 
        /// <summary>
        /// Sent as app_id and app_secret in every platform query string, so both are also covered
        /// by the MD5 signature built from that string.
        /// </summary>
        private static string fzApiAppId = "YOUR_API_APP_ID";
        private static string fzApiAppSecretKey = "YOUR_API_APP_SECRET";
        /// <summary>
        /// Fixed cache of 100 template slots, each tied to one buildingId and ocrType pair by
        /// getLocalOcrTemplateIndex. ocrAuthentication loads a slot's config when the server
        /// reports a newer template time, and readOcrConfig hands it to the engine paths. The array
        /// is static and shared by all threads, and resetLocalOcrTemplate replaces it with an empty
        /// one.
        /// </summary>
        private static localOcrTemplate[] arrLocalOcrTemplate = new localOcrTemplate[100];
        #endregion

        #region OCR识别调用
        /// <summary>
        /// OCR识别调用
        /// </summary>
        /// <param name="partnerId">合作商编码</param>
        /// <param name="partnerKey">合作商密钥</param>
        /// <param name="buildingId">商管平台的商场ID</param>
        /// <param name="storeCode">门店编码，全国完全匹配模式时可以为空</param>
        /// <param name="ocrType">OCR类型</param>
        /// <param name="image">图片</param>
        /// <param name="ocrResult">OCR识别结果</param>
        /// <param name="identifyResult">OCR关键字提取结果</param>
        /// <param name="errMsg">错误消息</param>
        /// <returns>是否成功</returns>
        public static bool ocrCall(string partnerId, string partnerKey, string buildingId, string storeCode, string ocrType, byte[] image,
            ref JObject ocrResult, ref JObject identifyResult, ref string errMsg)
        {
            // blOcrOk records whether the engine produced text; blOcrIdentifyOk records whether
            // every template field was filled. blOcrIdentifyOk starts true because only the TextIn
            // path sets it, so for the other engines the final result depends on blOcrOk alone.
            bool blOcrOk = false;
            bool blOcrIdentifyOk = true;
            string sequenceNo = "";
            string templateId = "";
            // Reset to the default account on every call, because the thread-static values may
            // still hold an override from an earlier call on this thread.
            textInCallAppId = textInAppId;
            textInCallSecretCode = textInSecretCode;
            // Authentication must run first: it supplies sequenceNo for the status update and
            // reloads this building's template when the server has a newer one. If it fails, the
            // method returns at once with errMsg already set, and no engine call or status update
            // is made.
            if (!ocrAuthentication(partnerId, buildingId, storeCode, partnerKey, ocrType, ref sequenceNo, ref errMsg))
            {
                return false;
            }
            // Table recognition skips template matching and returns the raw TextIn table response.
            // If any other engine is selected, this branch returns false without calling an engine
            // or sending a status update.
            if (ocrType.ToUpper() == "TABLE")
            {
                if (ocrVenderName == "TextIn")
                {
                    // This partner id gets its own TextIn account; the override lasts only until
                    // the next ocrCall on this thread resets the fields.
                    if (partnerId == "0000000007") //停车场
                    {
                        textInCallAppId = "YOUR_PARKING_TEXTIN_APP_ID";
                        textInCallSecretCode = "YOUR_PARKING_TEXTIN_SECRET_CODE";
                    }
                    blOcrOk = textInTableOcr(image, ref ocrResult, ref errMsg);
                    // ocrStatusUpdate receives a copy, so a failing status call cannot overwrite
                    // the errMsg the caller gets back.
                    string ocrMsg = errMsg;
                    // The memo is the table JSON with double quotes stripped, because it is
                    // spliced into a JSON string in the status request. It is cut to the first 200
                    // characters, and a null result gives an empty memo.
                    string ocrMemo = ocrResult == null ? "" : ocrResult.ToString().Replace("\"", "");
                    if (ocrMemo.Length > 200) ocrMemo = ocrMemo.Substring(0, 200);
                    // The status text is 1 for success and 0 for failure.
                    string ocrResultStatus = blOcrOk ? "1" : "0";
                    ocrStatusUpdate(partnerId, partnerKey, sequenceNo, ocrResultStatus, ocrMemo, ref ocrMsg);
                }
                return blOcrOk;
            }
            // At most one of these comparisons matches. An unknown vendor name leaves blOcrOk
            // false and still goes on to the status update below.
            if (ocrVenderName == "BaiDu") blOcrOk = baiduOcrIdentify(partnerId, partnerKey, buildingId, storeCode, ocrType, image, ref ocrResult, ref identifyResult, ref errMsg);
            if (ocrVenderName == "TengXunAI") blOcrOk = tengXunOcrIdentify(partnerId, partnerKey, buildingId, storeCode, ocrType, image, ref ocrResult, ref identifyResult, ref errMsg);
            if (ocrVenderName == "Ali") blOcrOk = aliOcrIdentify(partnerId, partnerKey, buildingId, storeCode, ocrType, image, ref ocrResult, ref identifyResult, ref errMsg);
            if (ocrVenderName == "TextIn")
            {
                if (partnerId == "0000000007") //停车场
                {
                    textInCallAppId = "YOUR_PARKING_TEXTIN_APP_ID";
                    textInCallSecretCode = "YOUR_PARKING_TEXTIN_SECRET_CODE";
                }
                // Only this path reports whether every field was filled, through blOcrIdentifyOk,
                // and which template matched, through templateId; both go into the status memo
                // below.
                blOcrOk = textInOcrIdentify(partnerId, partnerKey, buildingId, storeCode, ocrType, image, ref ocrResult, ref identifyResult, ref errMsg, ref blOcrIdentifyOk,ref templateId);
            }
            // ocrMsg1 catches any status-update error, so errMsg stays as the engine left it for
            // the caller.
            string ocrMsg1 = "";
            // The memo is a brace-wrapped templateId and errMsg pair followed by the
            // identification JSON. Line breaks and double quotes are removed so the text can sit
            // inside the status request's JSON string. For example, template T1 with an empty
            // errMsg gives {templateId:T1,errMsg:} followed by the flattened result object.
            string ocrMemo1 = "{templateId:" + templateId + ",errMsg:" + errMsg.Replace("\r\n", " ").Replace("\"", "") + "}" + identifyResult.ToString().Replace("\r\n", " ").Replace("\"", "");
            // The single & evaluates both flags, which are already computed. Success needs text
            // from the engine and, on the TextIn path, a value for every template field.
            string ocrResultStatus1 = blOcrOk & blOcrIdentifyOk ? "1" : "0";
            ocrStatusUpdate(partnerId, partnerKey, sequenceNo, ocrResultStatus1, ocrMemo1, ref ocrMsg1);
            return blOcrOk & blOcrIdentifyOk;
        }
        /// <summary>
        /// 天若OCR文本表格提取
        /// </summary>
        /// <param name="image"></param>
        /// <param name="ocrResult"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private static bool textInTableOcr(byte[] image, ref JObject ocrResult, ref string errMsg)
        {
            // Wraps textInTableOcrCall. A null response, caused by a failed request or an
            // unparsable body, gives false. In that case errMsg is overwritten with the fixed
            // empty-content message, replacing any exception text the call stored.
            try
            {
                ocrResult = textInTableOcrCall(image, ref errMsg);
                if (ocrResult == null)
                {
                    errMsg = "识别内容为空";
                    return false;
                }
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
            return true;
        }
        /// <summary>
        /// 天若OCR识别调用
        /// </summary>
        /// <param name="partnerId"></param>
        /// <param name="partnerKey"></param>
        /// <param name="buildingId"></param>
        /// <param name="storeCode"></param>
        /// <param name="ocrType"></param>
        /// <param name="image"></param>
        /// <param name="ocrResult"></param>
        /// <param name="identifyResult"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private static bool textInOcrIdentify(string partnerId, string partnerKey, string buildingId, string storeCode, string ocrType, byte[] image,
            ref JObject ocrResult, ref JObject identifyResult, ref string errMsg, ref bool blIdentifiedSuccess,ref string templateId)
        {
            // Returns true when a template matched, even if some fields stayed empty;
            // blIdentifiedSuccess separately says whether every field got a value. It returns
            // false with errMsg set when the TextIn call fails, no template list is cached, no
            // template matches, or an exception is thrown.
            try
            {
                // Cleared first so every early return reports incomplete identification; it
                // becomes true only after a template matches.
                blIdentifiedSuccess = false;
                // A null return means textInOcrCall caught a failure. The fixed message set below
                // replaces that call's exception text.
                JObject ocr = textInOcrCall(image, ref errMsg);
                if (ocr == null)
                {
                    errMsg = "识别内容为空";
                    return false;
                }
                // Mall and shop keywords are searched in this serialized response JSON, so they
                // can match anywhere in the response and not only inside line text.
                string txtResult = ocr.ToString();
                // The template for this building and type, cached by ocrAuthentication just
                // before. A null configList means no template list was ever stored for the pair.
                ocrConfig localConfig = readOcrConfig(buildingId, ocrType);
                if (localConfig.configList == null)
                {
                    errMsg = "没有配置OCR模板";
                    return false;
                }
                string result = "";
                string newOcrResult = "";
                // Typed view of the same response, used for line-by-line field extraction.
                // txtResult remains the text used for keyword checks.
                textInOcrResult textInResult = JsonConvert.DeserializeObject<textInOcrResult>(txtResult);

                #region 拼凑识别内容到JSON文本
                // Rebuilds ocrResult as a flat object keyed by 1-based line number, so lines A and
                // B become {"1":"A","2":"B"}. Double quotes are dropped from each line because the
                // text is spliced into JSON by hand.
                for (int i = 0; i < textInResult.result.lines.Length; i++)
                {
                    newOcrResult += "\"" + (i + 1).ToString() + "\":\"" + textInResult.result.lines[i].text.Replace("\"", "") + "\",";
                }
                // With no lines the text stays empty, and ocrResult keeps whatever the caller
                // passed in.
                if (!string.IsNullOrEmpty(newOcrResult))
                {
                    try
                    {
                        // Removes the trailing comma and doubles every backslash so the hand-built
                        // text parses. Any other parse failure is swallowed, and ocrResult is left
                        // as the caller passed it.
                        newOcrResult = "{" + newOcrResult.Substring(0, newOcrResult.Length - 1).Replace("\\", "\\\\") + "}";
                        ocrResult = JObject.Parse(newOcrResult);
                    }
                    catch (Exception ex)
                    {
                    }
                }
                #endregion

                // State for the generic template (ocrConfigId "*"), kept across every field and
                // template of this call. dateTime1 and isDate1 hold the first line that parsed as
                // a date.
                DateTime dateTime1 = new DateTime();
                bool isDate1 = false;
                // docno1 holds the longest line of 12 to 30 ASCII letters and digits seen during
                // the generic scan; DOCNO falls back to it when its own search gives nothing.
                string docno1 = "";
                //读取配置，从配置中获取识别商场的属性（可以通过商场的地址或名字）
                for (int k = 0; k < localConfig.configList.Length; k++)
                {
                    // A non-empty storeCode limits the scan to templates of that store. An empty
                    // one lets every template compete, and the first template whose keywords match
                    // wins.
                    if (!string.IsNullOrEmpty(storeCode))
                    {
                        if (storeCode != localConfig.configList[k].storeCode)
                        {
                            continue;
                        }
                    }
                    //判断该商管平台的该类票据要不要识别，如果识别条件都为空，说明不要识别
                    if (string.IsNullOrEmpty(localConfig.configList[k].mallIdentifyValue)) continue;
                    // Unlike the Ali and TengXun paths, an empty mall or shop keyword list here
                    // excludes the template instead of matching everything. The catch-all is the
                    // literal "*" checked below.
                    if (string.IsNullOrEmpty(localConfig.configList[k].shopIdentifyValue)) continue;
                    //商场识别关键词，多个关键词之间用半角逗号分隔
                    string[] mallIdentifyValue = localConfig.configList[k].mallIdentifyValue.Trim().Split(',');
                    //门店识别关键词，多个关键词之间用半角逗号分隔
                    string[] shopIdentifyValue = localConfig.configList[k].shopIdentifyValue.Trim().Split(',');
                    bool blMallIdentified = false;
                    bool blShopIdentified = false;
                    //判断商场信息有没有识别到
                    if (localConfig.configList[k].mallIdentifyValue.Trim() == "*")
                    {
                        // A mall keyword of "*" accepts any receipt, so only the shop keywords
                        // decide whether this template applies.
                        blMallIdentified = true;
                    }
                    else
                    {
                        // Comma-separated groups are alternatives, and the first group whose
                        // pieces all appear in txtResult passes. Splitting on the characters of
                        // "&&" splits at each '&', so "A&&B" gives A, an empty piece and B. The
                        // empty piece always matches because IndexOf of an empty string returns 0,
                        // so the group passes only when both A and B occur.
                        for (int i = 0; i < mallIdentifyValue.Length; i++)
                        {
                            // Each group starts as passed and fails at its first missing piece, so
                            // the flag that leaves the loop is the result of the last group tried.
                            blMallIdentified = true;
                            string[] s = mallIdentifyValue[i].Split("&&".ToCharArray()); //表示必须全部存在
                            for (int j = 0; j < s.Length; j++)
                            {
                                //一个识别关键词只要识别内容中存在，该识别组通过
                                if (txtResult.IndexOf(s[j]) < 0)
                                {
                                    blMallIdentified = false;
                                    break;
                                }
                            }
                            //一组识别关键词只要有一个通过，商场识别就通过，退出该循环
                            if (blMallIdentified)
                            {
                                break;
                            }
                        }
                    }
                    // A template whose mall keywords fail is skipped without checking its shop
                    // keywords.
                    if (!blMallIdentified) continue;
                    //识别出了商场，继续识别门店
                    if (localConfig.configList[k].shopIdentifyValue.Trim() == "*")
                    {
                        // A shop keyword of "*" accepts any store once the mall has matched.
                        blShopIdentified = true;
                    }
                    else
                    {
                        // Same rule as for the mall: OR across comma groups, AND across the '&'
                        // pieces, searched in the whole response text.
                        for (int i = 0; i < shopIdentifyValue.Length; i++)
                        {
                            blShopIdentified = true;
                            string[] s = shopIdentifyValue[i].Split("&&".ToCharArray());//表示必须全部存在
                            for (int j = 0; j < s.Length; j++)
                            {
                                //一个识别关键词只要识别内容中存在，该识别组通过
                                if (txtResult.IndexOf(s[j]) < 0)
                                {
                                    blShopIdentified = false;
                                    break;
                                }
                            }
                            //一组识别关键词只要有一个通过，门店识别就通过，退出该循环
                            if (blShopIdentified)
                            {
                                break;
                            }
                        }
                    }
                    //如果商场识别通过，但门店识别不过，看下一集是不是门口和商场编码都一致，如果要配置，应该在上级加上门口号，这样才合理
                    if (!blShopIdentified) continue;

                    //到了这一步，就已经匹配到商场和门店，根据配置的每个字段属性值生成识别出来的门店属性
                    templateId = localConfig.configList[k].ocrConfigId;
                    // From here the template is fixed; templateId names it in the status memo.
                    // StoreCode and StoreName are copied from the template, not read from the
                    // receipt.
                    result = "\"StoreCode\":\"" + localConfig.configList[k].storeCode + "\"";
                    result += ",\"StoreName\":\"" + localConfig.configList[k].storeName + "\"";
                    // Set provisionally; any field that ends up empty below sets it back to false.
                    blIdentifiedSuccess = true;
                    //获取参考对象，从参考对象中取值，先找到值的位置，如果参考对象就是属性名称，取下一行（应该可配置），
                    //否则取到对应的值，进行类型转换和格式化（时间），组特需属性的XML进行返回
                    for (int i = 0; i < localConfig.configList[k].parameters.Length; i++)
                    {
                        // referenceKey lists alternative keys separated by commas, tried in order,
                        // and each key scans every line from the top. So an earlier key wins even
                        // over a line nearer the top that matches only a later key. If the value a
                        // key yields fails the type checks below, the next key is tried.
                        string referenceValue = "";
                        bool blFind = false;
                        string[] referenceKey = localConfig.configList[k].parameters[i].referenceKey.Split(',');
                        for (int j1 = 0; j1 < referenceKey.Length; j1++)
                        {
                            for (int j = 0; j < textInResult.result.lines.Length; j++)
                            {
                                // Quotes are removed for matching, but values read from
                                // neighbouring lines below use the raw line text.
                                string l_ocrLine = textInResult.result.lines[j].text.Replace("\"", "");
                                bool blFound = false;
                                int idx = 0;
                                // Reset for every line so only the matching line leaves a value.
                                // After a full scan with no match the value is empty, or 0 for
                                // FoundAndNotFound fields.
                                blFind = false;
                                referenceValue = "";
                                //日期特殊处理
                                if (localConfig.configList[k].ocrConfigId == "*")
                                {
                                    #region 日期特殊处理
                                    // Runs for every line visited while isDate1 is false, whatever
                                    // field is being searched, so the first line that parses is
                                    // kept for the rest of the call. A line qualifies only if '-',
                                    // '.' or '/' appears after its first character. Dots and
                                    // slashes become dashes, a full-width colon becomes ':', and a
                                    // two-digit first part gets 20 in front, so 24.3.5 becomes
                                    // 2024-3-5 before Convert.ToDateTime parses it in the current
                                    // culture.
                                    if (!isDate1)
                                    {
                                        try
                                        {
                                            //2021-06-09 先检查是不是包含-/.，有的话先替换成-后用系统的日期转换
                                            if (l_ocrLine.IndexOf("-") > 0 || l_ocrLine.IndexOf(".") > 0 || l_ocrLine.IndexOf("/") > 0)
                                            {
                                                //2022-04-23 修改日期内容格式替换方式
                                                string strTemp = l_ocrLine.Replace(".", "-").Replace("/", "-").Replace("：", ":");
                                                if (strTemp.Split('-')[0].Length == 2) strTemp = "20" + strTemp;
                                                dateTime1 = Convert.ToDateTime(strTemp);
                                                //2021-06-09 增加是否有找到日期的标记
                                                isDate1 = true;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }
                                    // Lines of 12 to 30 ASCII letters and digits are
                                    // document-number candidates. The longest is kept, and on a
                                    // tie the earlier line stays.
                                    if (CheckString(l_ocrLine, 12, 30))
                                    {
                                        if (l_ocrLine.Length > docno1.Length)
                                        {
                                            docno1 = l_ocrLine;
                                        }
                                    }
                                    #endregion
                                }
                                //匹配模式 为01则模糊匹配，为02则精确匹配
                                if (localConfig.configList[k].parameters[i].referenceMode == "02")
                                {
                                    // Mode 02 compares the whole line, ignoring case; any other
                                    // mode value falls to the substring search.
                                    blFound = l_ocrLine.ToUpper() == referenceKey[j1].ToUpper();
                                }
                                else
                                {
                                    blFound = l_ocrLine.ToUpper().IndexOf(referenceKey[j1].ToUpper()) >= 0;
                                    if (blFound)
                                    {
                                        // idx is the position just past the key, measured on the
                                        // upper-cased line. In exact mode it stays 0.
                                        idx = l_ocrLine.ToUpper().IndexOf(referenceKey[j1].ToUpper()) + referenceKey[j1].Length;
                                    }
                                }
                                // Presence-only fields: the value becomes 1 at the first line
                                // containing the key and the scan stops. Every non-matching line
                                // leaves 0.
                                if (localConfig.configList[k].parameters[i].valueType == "FoundAndNotFound")
                                {
                                    if (blFound)
                                    {
                                        referenceValue = "1";
                                        blFind = true;
                                        break;
                                    }
                                    else
                                    {
                                        referenceValue = "0";
                                    }
                                }
                                else
                                {
                                    //找到在这一行是从哪离开始
                                    if (blFound)
                                    {
                                        // valuePosition says where the value is read: 0 from the
                                        // matched line, 1 from the next line, -1 from the previous
                                        // one, and any other integer as a line offset. A
                                        // non-numeric position leaves the value empty but still
                                        // ends the scan for this key.
                                        switch (localConfig.configList[k].parameters[i].valuePosition)
                                        {
                                            case "0":
                                                //2022-04-23 似乎如果识别到的上一行还有数原名称然后：后才是真正值，此处需要分析
                                                if (localConfig.configList[k].ocrConfigId == "*")
                                                {
                                                    // For the generic template only, the text after the
                                                    // first ASCII colon is preferred, then the text
                                                    // after the first full-width colon, so 'Total: 88'
                                                    // gives 88. A colon at index 0 does not count.
                                                    if (l_ocrLine.IndexOf(':') > 0)
                                                    {
                                                        referenceValue = l_ocrLine.Substring(l_ocrLine.IndexOf(':') + 1).Trim();
                                                    }
                                                    if (string.IsNullOrEmpty(referenceValue))
                                                    {
                                                        if (l_ocrLine.IndexOf('：') > 0)
                                                        {
                                                            referenceValue = l_ocrLine.Substring(l_ocrLine.IndexOf('：') + 1).Trim();
                                                        }
                                                    }
                                                }
                                                // Otherwise the value is the text after the key in
                                                // substring mode, or the line with the key removed
                                                // in exact mode. In exact mode the line equals the
                                                // key, so normally nothing remains. A remainder that
                                                // is only a colon counts as empty.
                                                if (string.IsNullOrEmpty(referenceValue))
                                                {
                                                    if (idx > 0)
                                                    {
                                                        referenceValue = l_ocrLine.Substring(idx);
                                                    }
                                                    else
                                                    {
                                                        referenceValue = l_ocrLine.Replace(referenceKey[j1], "");
                                                    }
                                                    //2021-09-19 字段位置为0时，带上：开头则定位错误
                                                    if (!string.IsNullOrEmpty(referenceValue))
                                                    {
                                                        if (referenceValue.Trim() == ":" || referenceValue.Trim() == "：") referenceValue = "";
                                                    }
                                                }
                                                // An empty value falls back to the next line, for
                                                // layouts that print the label and the value on
                                                // separate lines. On the last line there is no next
                                                // line, so the value stays empty.
                                                if (string.IsNullOrEmpty(referenceValue))
                                                {
                                                    //从该字段后一行找内容
                                                    if (j < textInResult.result.lines.Length - 1)
                                                    {
                                                        referenceValue = textInResult.result.lines[j + 1].text;
                                                    }
                                                }
                                                //2023-04-29 DOCNO特殊处理
                                                if (localConfig.configList[k].ocrConfigId == "*" && referenceKey[j1] == "#")
                                                {
                                                    // For the generic template, the key "#" must give at
                                                    // least 6 characters. Otherwise the value is dropped
                                                    // and continue moves to the next line, because
                                                    // continue belongs to the line loop and not the
                                                    // switch, so a later '#' line can supply the value.
                                                    if (referenceValue.Length < 6)
                                                    {
                                                        referenceValue = "";
                                                        blFound = false;
                                                        continue;
                                                    }
                                                }
                                                //2021-06-09 金额取后一行的内容，如果不是数字，则再取后一行，发现有名称是金额，后面是空格，再后面才是数字的情况
                                                if (localConfig.configList[k].ocrConfigId == "*")
                                                {
                                                    // For generic-template amounts, currency marks,
                                                    // separators and units are stripped first. If
                                                    // Convert.ToDecimal rejects the result, the line two
                                                    // below the match is used instead. That raw line is
                                                    // tested again, and if it also fails the line three
                                                    // below is taken without a check. The Amount block
                                                    // after the search cleans and validates whatever
                                                    // remains.
                                                    if (localConfig.configList[k].parameters[i].valueType == "Amount" || localConfig.configList[k].parameters[i].valueType == "Amount2")
                                                    {
                                                        referenceValue = referenceValue.Replace("$", "").Replace("￥", "").Replace("¥", "").Replace(",", "").Replace("，", "").Replace(" ", "").Replace("元", "").Replace("RMB", "").Replace("rmb", "").Replace(";", "");
                                                        try
                                                        {
                                                            Decimal l_decimal = Convert.ToDecimal(referenceValue);
                                                        }
                                                        catch
                                                        {
                                                            if (j < textInResult.result.lines.Length - 2)
                                                            {
                                                                referenceValue = textInResult.result.lines[j + 2].text;
                                                            }
                                                        }
                                                        try
                                                        {
                                                            Decimal l_decimal = Convert.ToDecimal(referenceValue);
                                                        }
                                                        catch
                                                        {
                                                            if (j < textInResult.result.lines.Length - 3)
                                                            {
                                                                referenceValue = textInResult.result.lines[j + 3].text;
                                                            }
                                                        }
                                                    }
                                                }
                                                break;
                                            case "1":
                                                // Next line, when there is one; on the last line the
                                                // value stays empty.
                                                if (textInResult.result.lines.Length > j + 1)
                                                {
                                                    referenceValue = textInResult.result.lines[j + 1].text;
                                                }
                                                break;
                                            case "-1":
                                                // Previous line, when there is one; on the first
                                                // line the value stays empty.
                                                if (j > 0)
                                                {
                                                    referenceValue = textInResult.result.lines[j - 1].text;
                                                }
                                                break;
                                            default:
                                                try
                                                {
                                                    int jj = Int32.Parse(localConfig.configList[k].parameters[i].valuePosition);
                                                    if (j + jj >= 0 && j + jj < textInResult.result.lines.Length)
                                                    {
                                                        referenceValue = textInResult.result.lines[j + jj].text;
                                                    }
                                                }
                                                catch { }
                                                break;
                                        }
                                        // Any matched line ends the scan for this key, even with
                                        // an empty value. The type checks below may reset blFind
                                        // so the next key gets its turn.
                                        blFind = true;
                                        break;
                                    }
                                }
                            }
                            if (!string.IsNullOrEmpty(referenceValue))
                            {
                                // Drops one leading ASCII colon, so ': 88' becomes ' 88'.
                                if (referenceValue.Substring(0, 1) == ":") referenceValue = referenceValue.Substring(1);
                            }
                            //格式化
                            if (localConfig.configList[k].parameters[i].valueType == "String")
                            {
                                // String fields can be reshaped by valueFormat. A null or empty
                                // format leaves the value as found.
                                string strFormat = localConfig.configList[k].parameters[i].valueFormat;
                                if (string.IsNullOrEmpty(strFormat))
                                    strFormat = "";
                                int l = strFormat.Length;
                                if (l > 0)
                                {
                                    // Date tokens in the format are replaced with today's date
                                    // first: YYYY before YY so the four-letter token is not split,
                                    // then MM and DD. The digits put in are copied literally
                                    // later, because they are neither '#' nor 'N'.
                                    if (strFormat.IndexOf("YYYY") >= 0)
                                    {
                                        strFormat = strFormat.Replace("YYYY", DateTime.Now.ToString("yyyy"));
                                    }
                                    if (strFormat.IndexOf("YY") >= 0)
                                    {
                                        strFormat = strFormat.Replace("YY", DateTime.Now.ToString("yy"));
                                    }
                                    if (strFormat.IndexOf("MM") >= 0)
                                    {
                                        strFormat = strFormat.Replace("MM", DateTime.Now.ToString("MM"));
                                    }
                                    if (strFormat.IndexOf("DD") >= 0)
                                    {
                                        strFormat = strFormat.Replace("DD", DateTime.Now.ToString("dd"));
                                    }
                                    string newValue = "";
                                    int p = 0;
                                    // In the template, '#' copies the next value character, and
                                    // 'N' consumes the next character but keeps it only if it is a
                                    // digit. Any other format character is copied as it is. For
                                    // example, format NN## with value a1bc gives 1bc, because 'a'
                                    // is consumed but dropped. Value characters beyond the
                                    // template are discarded.
                                    for (int k1 = 0; k1 < l; k1++)
                                    {
                                        if (strFormat.Substring(k1, 1) == "#")
                                        {
                                            if (p < referenceValue.Length)
                                            {
                                                newValue += referenceValue.Substring(p, 1);
                                                p++;
                                            }
                                        }
                                        else if (strFormat.Substring(k1, 1) == "N")
                                        {
                                            if (p < referenceValue.Length)
                                            {
                                                string l_ref = referenceValue.Substring(p, 1);
                                                try
                                                {
                                                    int xx = Convert.ToInt32(l_ref);
                                                    newValue += xx.ToString();
                                                }
                                                catch (Exception ex)
                                                {
                                                }
                                                p++;
                                            }
                                        }
                                        else
                                        {
                                            newValue += strFormat.Substring(k1, 1);
                                        }
                                    }
                                    // Trimmed after rebuilding. An empty string value, whether
                                    // formatted or not, marks the field as not found so the next
                                    // key is tried.
                                    referenceValue = newValue.Trim();
                                }
                                //2021-06-10 如果是字符串类型，必须要有内容
                                if (string.IsNullOrEmpty(referenceValue)) blFind = false;
                            }
                            //2021-06-09 金额不能有特殊字符，如果不能转换成金额，则继续识别
                            if (localConfig.configList[k].parameters[i].valueType == "Amount" || localConfig.configList[k].parameters[i].valueType == "Amount2")
                            {
                                // Removes currency signs, both comma widths, spaces, the 元 unit,
                                // RMB and CNY in either case, and semicolons. For example, 12.5元整
                                // becomes 12.5整 here, and the loop below cuts it to 12.5.
                                referenceValue = referenceValue.Replace("$", "").Replace("￥", "").Replace("¥", "").Replace(",", "").Replace("，", "").Replace(" ", "").Replace("元", "").Replace("RMB", "").Replace("rmb", "").Replace("CNY", "").Replace("cny", "").Replace(";", "");
                                referenceValue = referenceValue.Trim();
                                //判断片段是不是数字
                                for (int k1 = 0; k1 < referenceValue.Length; k1++)
                                {
                                    int l_int = 0;
                                    if (referenceValue.Substring(k1, 1) == ".")
                                    {
                                        continue;
                                    }
                                    // Each character must be a digit or '.'. At the first other
                                    // character the value is cut there, or emptied if it is the
                                    // first character, so a leading minus sign empties the value.
                                    if (!Int32.TryParse(referenceValue.Substring(k1, 1), out l_int))
                                    {
                                        if (k1 > 0)
                                        {
                                            referenceValue = referenceValue.Substring(0, k1);
                                        }
                                        else
                                        {
                                            referenceValue = "";
                                        }
                                        break;
                                    }
                                }
                                // Amount2 treats the last two digits as cents when there is no
                                // point: 12345 becomes 123.45, while 99 stays 99 because it has
                                // only two digits.
                                if (localConfig.configList[k].parameters[i].valueType == "Amount2")
                                {
                                    if (referenceValue.IndexOf(".") < 0 && referenceValue.Length > 2)
                                    {
                                        referenceValue = referenceValue.Substring(0, referenceValue.Length - 2) + "." + referenceValue.Substring(referenceValue.Length - 2);
                                    }
                                }
                                //2021-06-09 判断转换成funn能不能成功，不成功则继续查找
                                try
                                {
                                    // A value Convert.ToDecimal still rejects, such as an empty
                                    // string or one with two points, is cleared so the next key is
                                    // tried.
                                    Decimal amt = Convert.ToDecimal(referenceValue);
                                }
                                catch (Exception ex)
                                {
                                    referenceValue = "";
                                    blFind = false;
                                }
                            }
                            // Date, DateTime and Time fields are handled together. The valueType
                            // chosen decides the output shape in getDateTimeValue.
                            if (localConfig.configList[k].parameters[i].valueType == "Date" || localConfig.configList[k].parameters[i].valueType == "DateTime"
                                || localConfig.configList[k].parameters[i].valueType == "Time")
                            {
                                //如果出现2020.08.20, 变为8.20, 2020-08-20格式以免被误认为2020格式
                                string l_valueFormat = localConfig.configList[k].parameters[i].valueFormat;
                                // Without a configured format, YYYY-MM-DD is assumed.
                                if (string.IsNullOrEmpty(l_valueFormat)) l_valueFormat = "YYYY-MM-DD";
                                string oldRefValue;
                                string[] Formats;
                                if (localConfig.configList[k].ocrConfigId == "*")
                                {
                                    #region 日期特殊处理
                                    //2021-07-22 解析这个格式：2023-4月28日 17：54
                                    if (referenceValue.IndexOf(" ") > 0)
                                    {
                                        // Keeps only the part before the first space, which drops
                                        // a trailing time. For example, 24年3月5日 14：20 keeps
                                        // 24年3月5日.
                                        referenceValue = referenceValue.Trim().Split(' ')[0];
                                    }
                                    referenceValue = referenceValue.Replace(".", "-").Replace("/", "-").Replace("／", "-").Replace("：", ":");
                                    // After '.', '/', the full-width slash, 年 and 月 become dashes
                                    // and 日 is dropped, 24年3月5日 reads 24-3-5.
                                    referenceValue = referenceValue.Replace("年", "-").Replace("月", "-").Replace("日", "");
                                    string[] sss = referenceValue.Split('-');
                                    // A three-part date is padded to yyyy-MM-dd, so 24-3-5 becomes
                                    // 2024-03-05. That length is what getDateTimeValue needs for a
                                    // YYYY-MM-DD format.
                                    if (sss.Length == 3)
                                    {
                                        if (sss[0].Length == 2) sss[0] = "20" + sss[0];
                                        if (sss[1].Length == 1) sss[1] = "0" + sss[1];
                                        if (sss[2].Length == 1) sss[2] = "0" + sss[2];
                                        referenceValue = sss[0] + "-" + sss[1] + "-" + sss[2];
                                    }
                                    // Eight digits with no dash are split as yyyyMMdd, so 20240305
                                    // becomes 2024-03-05.
                                    if (referenceValue.Length == 8 && referenceValue.IndexOf("-") < 0)
                                    {
                                        referenceValue = referenceValue.Substring(0, 4) + "-" + referenceValue.Substring(4, 2) + "-" + referenceValue.Substring(6, 2);
                                    }
                                    #endregion
                                }
                                // Every comma-separated format is tried on this same cleaned text.
                                oldRefValue = referenceValue;
                                Formats = l_valueFormat.Split(',');
                                // The loop stops at the first output that is a 10-character date
                                // or 19-character date-time, has dashes at positions 4 and 7, and
                                // passes Convert.ToDateTime. If none qualifies, the last format's
                                // output is kept.
                                for (int k2 = 0; k2 < Formats.Length; k2++)
                                {
                                    referenceValue = getDateTimeValue(oldRefValue, Formats[k2], localConfig.configList[k].parameters[i].valueType);
                                    referenceValue = referenceValue.Trim();
                                    //2021-06-10 如果格式化之后还不满足要求，则继续匹配
                                    try
                                    {
                                        //2022-04-22 放开长度，如果日期时间都有，会直接往下走
                                        if ((referenceValue.Length == 10 || referenceValue.Length == 19) && referenceValue.Substring(4, 1) == "-" && referenceValue.Substring(7, 1) == "-")
                                        {
                                            DateTime t = Convert.ToDateTime(referenceValue);
                                            break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                }
                                //2021-06-09 日期没有的话，如果识别出了年-月-日则会
                                if (string.IsNullOrEmpty(referenceValue) & isDate1)
                                {
                                    // When nothing usable came out and a date line was found
                                    // earlier in the call, that date fills Date and DateTime
                                    // fields. Time fields get no fallback here.
                                    if (localConfig.configList[k].parameters[i].valueType == "Date") referenceValue = dateTime1.ToString("yyyy-MM-dd");
                                    if (localConfig.configList[k].parameters[i].valueType == "DateTime") referenceValue = dateTime1.ToString("yyyy-MM-dd HH:mm:ss");
                                }
                                try
                                {
                                    // Final check: anything Convert.ToDateTime rejects is cleared
                                    // and the next key is tried. Time fields are cut down to
                                    // HH:mm:ss.
                                    DateTime DateTime = Convert.ToDateTime(referenceValue);
                                    if (localConfig.configList[k].parameters[i].valueType == "Time") referenceValue = DateTime.ToString("HH:mm:ss");
                                }
                                catch (Exception ex)
                                {
                                    referenceValue = "";
                                    blFind = false;
                                }
                            }
                            // Stops at the first key whose value passed every check; otherwise the
                            // value from the last key tried remains.
                            if (blFind)
                            {
                                break;
                            }
                        }
                        //如果没有找到关键字的值，并且设置了默认值，则使用默认值
                        if (string.IsNullOrEmpty(referenceValue) && !string.IsNullOrEmpty(localConfig.configList[k].parameters[i].defaultValue))
                        {
                            // The default is applied after all checks, so it is not validated
                            // against the field type, and a field filled this way does not count
                            // as missing.
                            referenceValue = localConfig.configList[k].parameters[i].defaultValue;
                        }
                        // Document numbers keep only the text before the first space. For the
                        // generic template, an empty value falls back to the longest alphanumeric
                        // line found during the scan.
                        if (localConfig.configList[k].parameters[i].parameterName.ToUpper() == "DOCNO")
                        {
                            if (referenceValue.IndexOf(" ") > 0)
                            {
                                referenceValue = referenceValue.Split(' ')[0];
                            }
                            if (localConfig.configList[k].ocrConfigId == "*")
                            {
                                //2021-06-09 如果单号为空，则选择最长的一个英文数字的串做为单号
                                if (string.IsNullOrEmpty(referenceValue))
                                {
                                    referenceValue = docno1;
                                }
                                else
                                {
                                    //如果小于4位，则加上时间串
                                    if (referenceValue.Length < 4)
                                    {
                                        // A value under four characters gets the current time as
                                        // yyMMddHHmmss in front, so 12 becomes a 14-character
                                        // string.
                                        referenceValue = DateTime.Now.ToString("yyMMddHHmmss") + referenceValue;
                                    }
                                }
                            }
                        }
                        // Fields named TIME are normalised: afternoon markers (PM in any case, or
                        // 下午) are noted, then AM/PM words, dots and spaces are removed. HH:mm gets
                        // :00 added.
                        if (localConfig.configList[k].parameters[i].parameterName.ToUpper() == "TIME")
                        {
                            bool blHasPM = (referenceValue.ToUpper().IndexOf("PM") >= 0 || referenceValue.IndexOf("下午") >= 0);
                            referenceValue = referenceValue.Replace("：", ":").Replace("AM", "").Replace("Am", "")
                                .Replace("am", "").Replace("PM", "").Replace("Pm", "").Replace("pm", "").Replace("上午", "").Replace("下午", "").Replace(".", "").Replace(" ", "");
                            if (referenceValue.Length == 5) referenceValue = referenceValue + ":00";
                            // With an afternoon marker, hours below 12 gain 12, so 3:05 PM,
                            // cleaned to 3:05, becomes 15:05:00. A value that does not parse is
                            // left as cleaned.
                            if (blHasPM)
                            {
                                try
                                {
                                    DateTime pmTime = Convert.ToDateTime(referenceValue);
                                    referenceValue = pmTime.AddHours(pmTime.Hour < 12 ? 12 : 0).ToString("HH:mm:ss");
                                }
                                catch { }
                            }
                        }
                        //json格式处理
                        string parameterName = localConfig.configList[k].parameters[i].parameterName;
                        // Only these three names are written with fixed casing; any other name is
                        // used exactly as configured. JsonConvert.ToString quotes and escapes the
                        // value.
                        switch (parameterName.Trim().ToUpper())
                        {
                            case "AMOUNT":
                                parameterName = "Amount";
                                break;
                            case "DATE":
                                parameterName = "Date";
                                break;
                            case "DOCNO":
                                parameterName = "DocNo";
                                break;
                        }
                        // Each field is added to the hand-built JSON fragment in template order.
                        result += ",\"" + parameterName + "\":" + JsonConvert.ToString(referenceValue);
                        //如果没有找到值，则认为结果不正确
                        if (string.IsNullOrEmpty(referenceValue)) blIdentifiedSuccess = false;
                    }
                    // isActive is copied from the template. The break means only the first
                    // matching template contributes.
                    result += ",\"isActive\":\"" + localConfig.configList[k].isActive + "\"";
                    break;
                }
                // An empty result means no template passed both keyword checks, or every template
                // was excluded by storeCode.
                if (string.IsNullOrEmpty(result))
                {
                    errMsg = "商场识别关键字不匹配或店铺识别关键字不匹配";
                    result = "{}";
                    return false;
                }
                result = "{" + result + "}";
                // The fragments are wrapped in braces and parsed. A parse failure goes to the
                // catch below, which puts its message in errMsg.
                identifyResult = JsonConvert.DeserializeObject<JObject>(result);
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 阿里云OCR
        /// </summary>
        /// <param name="partnerId"></param>
        /// <param name="partnerKey"></param>
        /// <param name="buildingId"></param>
        /// <param name="storeCode"></param>
        /// <param name="ocrType"></param>
        /// <param name="image"></param>
        /// <param name="ocrResult"></param>
        /// <param name="identifyResult"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private static bool aliOcrIdentify(string partnerId, string partnerKey, string buildingId, string storeCode, string ocrType, byte[] image,
    ref JObject ocrResult, ref JObject identifyResult, ref string errMsg)
        {
            try
            {
                // A new Ali client per call. GetOCR signals failure through its return value and
                // leaves its message in txtResult.
                Ali cloudAli = new Ali();
                string txtResult = "";
                if (!cloudAli.GetOCR(image, ref txtResult))
                {
                    errMsg = txtResult;
                    return false;
                }
                // A successful but empty response returns false without setting errMsg.
                if (string.IsNullOrEmpty(txtResult))
                {
                    return false;
                }
                else
                {
                    // Carriage returns, line feeds and tabs are removed only for ocrResult.
                    // Keyword matching and the typed parse below use the unchanged txtResult.
                    string ocrResultString = txtResult.Replace("\r", "").Replace("\n", "").Replace("\t", "");
                    ocrResult = JsonConvert.DeserializeObject<JObject>(ocrResultString);
                    // Template for this building and type, as cached by ocrAuthentication.
                    ocrConfig localConfig = readOcrConfig(buildingId, ocrType);
                    string result = "";
                    //读取配置，从配置中获取识别商场的属性（可以通过商场的地址或名字）
                    for (int k = 0; k < localConfig.configList.Length; k++)
                    {
                        // A given storeCode limits the scan to that store's templates; otherwise
                        // the first matching template wins.
                        if (!string.IsNullOrEmpty(storeCode))
                        {
                            if (storeCode != localConfig.configList[k].storeCode)
                            {
                                continue;
                            }
                        }
                        //商场识别关键词，多个关键词之间用半角逗号分隔
                        string[] mallIdentifyValue = localConfig.configList[k].mallIdentifyValue.Trim().Split(',');
                        //门店识别关键词，多个关键词之间用半角逗号分隔
                        string[] shopIdentifyValue = localConfig.configList[k].shopIdentifyValue.Trim().Split(',');
                        bool blMallIdentified = false;
                        bool blShopIdentified = false;
                        //判断商场信息有没有识别到
                        if (string.IsNullOrEmpty(localConfig.configList[k].mallIdentifyValue.Trim()))
                        {
                            //如果没有设定商场识别关键词，直接通过
                            blMallIdentified = true;
                        }
                        else
                        {
                            // In this path an empty mall keyword list passes automatically.
                            // Otherwise comma groups are alternatives, and all '&'-separated
                            // pieces of a group must appear in the raw response text; the empty
                            // pieces the split leaves always match.
                            for (int i = 0; i < mallIdentifyValue.Length; i++)
                            {
                                blMallIdentified = true;
                                string[] s = mallIdentifyValue[i].Split("&&".ToCharArray());//表示必须全部存在
                                for (int j = 0; j < s.Length; j++)
                                {
                                    //一个识别关键词只要识别内容中存在，该识别组通过
                                    if (txtResult.IndexOf(s[j]) < 0)
                                    {
                                        blMallIdentified = false;
                                        break;
                                    }
                                }
                                if (blMallIdentified) break;
                            }
                        }
                        // A failed mall check skips the template before its shop keywords are
                        // looked at.
                        if (!blMallIdentified) continue;
                        //识别出了商场，继续识别门店
                        if (string.IsNullOrEmpty(localConfig.configList[k].shopIdentifyValue.Trim()))
                        {
                            //如果没有设定门店识别关键词，直接通过
                            blShopIdentified = true;
                        }
                        else
                        {
                            // Shop keywords follow the same rule as mall keywords, and an empty
                            // list also passes here.
                            for (int i = 0; i < shopIdentifyValue.Length; i++)
                            {
                                blShopIdentified = true;
                                string[] s = shopIdentifyValue[i].Split("&&".ToCharArray());//表示必须全部存在
                                for (int j = 0; j < s.Length; j++)
                                {
                                    //一个识别关键词只要识别内容中存在，该识别组通过
                                    if (txtResult.IndexOf(s[j]) < 0)
                                    {
                                        blShopIdentified = false;
                                        break;
                                    }
                                }
                                if (blShopIdentified) break;
                            }
                        }
                        if (!blShopIdentified) continue;
                        //到了这一步，就已经匹配到商场和门店，根据配置的每个字段属性值生成识别出来的门店属性
                        result = "\"StoreCode\":\"" + localConfig.configList[k].storeCode + "\"";
                        // StoreCode and StoreName come from the matched template, not from the
                        // receipt.
                        result += ",\"StoreName\":\"" + localConfig.configList[k].storeName + "\"";
                        //获取参考对象，从参考对象中取值，先找到值的位置，如果参考对象就是属性名称，取下一行（应该可配置），
                        //否则取到对应的值，进行类型转换和格式化（时间），组特需属性的XML进行返回
                        aliOcrData aliResult = JsonConvert.DeserializeObject<aliOcrData>(txtResult);
                        // The response is parsed into its ret list of recognised words once, for
                        // the single template that matched.
                        for (int i = 0; i < localConfig.configList[k].parameters.Length; i++)
                        {
                            string referenceValue = "";
                            // Here the outer loop runs over recognised items and the inner loop
                            // over keys, so the first item containing any key wins. In the TextIn
                            // path, key order comes first. Values are checked only once after the
                            // search, so a bad value is not retried with another key.
                            for (int j = 0; j < aliResult.ret.Length; j++)
                            {
                                bool blFind = false;
                                string[] referenceKey = localConfig.configList[k].parameters[i].referenceKey.Split(',');
                                for (int j1 = 0; j1 < referenceKey.Length; j1++)
                                {
                                    bool blFound = false;
                                    int idx = 0;
                                    //匹配模式 为01则模糊匹配，为02则精确匹配
                                    if (localConfig.configList[k].parameters[i].referenceMode == "02")
                                    {
                                        // Mode 02 requires the whole item text to equal the key,
                                        // ignoring case; any other mode is a substring search.
                                        blFound = aliResult.ret[j].word.ToUpper() == referenceKey[j1].ToUpper();
                                    }
                                    else
                                    {
                                        blFound = aliResult.ret[j].word.ToUpper().IndexOf(referenceKey[j1].ToUpper()) >= 0;
                                        if (blFound)
                                        {
                                            // Position just past the key, used to take the rest of
                                            // the item as the value.
                                            idx = aliResult.ret[j].word.ToUpper().IndexOf(referenceKey[j1].ToUpper()) + referenceKey[j1].Length;
                                        }
                                    }
                                    //找到在这一行是从哪离开始
                                    if (blFound)
                                    {
                                        switch (localConfig.configList[k].parameters[i].valuePosition)
                                        {
                                            // Only position 0 is a named case. Positions such as 1
                                            // and -1 go through Int32.Parse in the default branch
                                            // and also read a neighbouring item. Nothing falls
                                            // back to the next item when the same-item value is
                                            // empty.
                                            case "0":
                                                if (idx > 0)
                                                {
                                                    referenceValue = aliResult.ret[j].word.Substring(idx);
                                                }
                                                else
                                                {
                                                    referenceValue = aliResult.ret[j].word.Replace(referenceKey[j1], "");
                                                }
                                                break;
                                            default:
                                                try
                                                {
                                                    // A non-numeric position throws inside the try; the
                                                    // value stays empty, but the search still stops
                                                    // because blFind is set below.
                                                    int jj = Int32.Parse(localConfig.configList[k].parameters[i].valuePosition);
                                                    if (j + jj >= 0 && j + jj < aliResult.ret.Length)
                                                    {
                                                        referenceValue = aliResult.ret[j + jj].word;
                                                    }
                                                }
                                                catch { }
                                                break;
                                        }
                                        // Any match ends the search for this field, even with an
                                        // empty value.
                                        blFind = true;
                                        break;
                                    }
                                }
                                if (blFind)
                                {
                                    break;
                                }
                            }
                            if (!string.IsNullOrEmpty(referenceValue))
                            {
                                if (referenceValue.Substring(0, 1) == ":") referenceValue = referenceValue.Substring(1);
                                // Besides one leading ASCII colon, every full-width colon anywhere
                                // in the value is removed.
                                referenceValue = referenceValue.Replace("：", "");
                            }
                            //格式化
                            if (localConfig.configList[k].parameters[i].valueType == "String")
                            {
                                // Same template rules as the TextIn path: today's date replaces
                                // YYYY, YY, MM and DD, '#' copies a character, and 'N' keeps only
                                // a digit.
                                string strFormat = localConfig.configList[k].parameters[i].valueFormat;
                                int l = strFormat.Length;
                                if (l > 0)
                                {
                                    if (strFormat.IndexOf("YYYY") >= 0)
                                    {
                                        strFormat = strFormat.Replace("YYYY", DateTime.Now.ToString("yyyy"));
                                    }
                                    if (strFormat.IndexOf("YY") >= 0)
                                    {
                                        strFormat = strFormat.Replace("YY", DateTime.Now.ToString("yy"));
                                    }
                                    if (strFormat.IndexOf("MM") >= 0)
                                    {
                                        strFormat = strFormat.Replace("MM", DateTime.Now.ToString("MM"));
                                    }
                                    if (strFormat.IndexOf("DD") >= 0)
                                    {
                                        strFormat = strFormat.Replace("DD", DateTime.Now.ToString("dd"));
                                    }
                                    string newValue = "";
                                    int p = 0;
                                    for (int k1 = 0; k1 < l; k1++)
                                    {
                                        if (strFormat.Substring(k1, 1) == "#")
                                        {
                                            if (p < referenceValue.Length)
                                            {
                                                newValue += referenceValue.Substring(p, 1);
                                                p++;
                                            }
                                        }
                                        else if (strFormat.Substring(k1, 1) == "N")
                                        {
                                            if (p < referenceValue.Length)
                                            {
                                                string l_ref = referenceValue.Substring(p, 1);
                                                try
                                                {
                                                    int xx = Convert.ToInt32(l_ref);
                                                    newValue += xx.ToString();
                                                }
                                                catch (Exception ex)
                                                {
                                                }
                                                p++;
                                            }
                                        }
                                        else
                                        {
                                            newValue += strFormat.Substring(k1, 1);
                                        }
                                    }
                                    referenceValue = newValue.Trim();
                                }
                            }
                            if (localConfig.configList[k].parameters[i].valueType == "Amount" || localConfig.configList[k].parameters[i].valueType == "Amount2")
                            {
                                // Same cleaning and cutting as the TextIn path, except that the ¥
                                // sign and CNY are not among the marks stripped here. An invalid
                                // amount is simply cleared, since no other key is tried.
                                referenceValue = referenceValue.Replace("$", "").Replace("￥", "").Replace(",", "").Replace("，", "").Replace(" ", "").Replace("元", "").Replace("RMB", "").Replace("rmb", "").Replace(";", "");
                                referenceValue = referenceValue.Trim();
                                //判断片段是不是数字
                                for (int k1 = 0; k1 < referenceValue.Length; k1++)
                                {
                                    int l_int = 0;
                                    if (referenceValue.Substring(k1, 1) == ".")
                                    {
                                        continue;
                                    }
                                    if (!Int32.TryParse(referenceValue.Substring(k1, 1), out l_int))
                                    {
                                        if (k1 > 0)
                                        {
                                            referenceValue = referenceValue.Substring(0, k1);
                                        }
                                        else
                                        {
                                            referenceValue = "";
                                        }
                                        break;
                                    }
                                }
                                // The last two digits become cents when there is no point, as in
                                // the TextIn path: 12345 becomes 123.45.
                                if (localConfig.configList[k].parameters[i].valueType == "Amount2")
                                {
                                    if (referenceValue.IndexOf(".") < 0 && referenceValue.Length > 2)
                                    {
                                        referenceValue = referenceValue.Substring(0, referenceValue.Length - 2) + "." + referenceValue.Substring(referenceValue.Length - 2);
                                    }
                                }
                                try
                                {
                                    Decimal amt = Convert.ToDecimal(referenceValue);
                                }
                                catch (Exception ex)
                                {
                                    referenceValue = "";
                                }
                            }
                            // Date and DateTime only; Time fields are not reformatted on this
                            // path.
                            if (localConfig.configList[k].parameters[i].valueType == "Date" || localConfig.configList[k].parameters[i].valueType == "DateTime")
                            {
                                //如果出现2020.08.20, 变为8.20, 2020-08-20格式以免被误认为2020格式
                                string oldRefValue = referenceValue;
                                string l_valueFormat = localConfig.configList[k].parameters[i].valueFormat;
                                // Formats are tried in order on the same original text.
                                string[] Formats = l_valueFormat.Split(',');
                                for (int k2 = 0; k2 < Formats.Length; k2++)
                                {
                                    referenceValue = getDateTimeValue(oldRefValue, Formats[k2], localConfig.configList[k].parameters[i].valueType);
                                    // Spaces are removed from the formatted value, including the
                                    // space between date and time in DateTime output.
                                    referenceValue = referenceValue.Replace(" ", "");
                                    try
                                    {
                                        // Only a 10-character yyyy-MM-dd value that parses ends
                                        // the loop early. Otherwise the last format's output is
                                        // kept.
                                        if (referenceValue.Length == 10 && referenceValue.Substring(4, 1) == "-" && referenceValue.Substring(7, 1) == "-")
                                        {
                                            DateTime DateTime = Convert.ToDateTime(referenceValue);
                                            break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                }
                            }
                            //如果没有找到关键字的值，并且设置了默认值，则使用默认值
                            if (string.IsNullOrEmpty(referenceValue) && !string.IsNullOrEmpty(localConfig.configList[k].parameters[i].defaultValue))
                            {
                                // A configured default fills an empty value, whatever the field
                                // type.
                                referenceValue = localConfig.configList[k].parameters[i].defaultValue;
                            }
                            // Field names are written as configured, without the fixed casing the
                            // TextIn path applies.
                            result += ",\"" + localConfig.configList[k].parameters[i].parameterName + "\":" + JsonConvert.ToString(referenceValue);
                        }
                        // The first matching template wins. If none matched, result stays empty,
                        // identifyResult becomes an empty object, and the method still returns
                        // true.
                        result += ",\"isActive\":\"" + localConfig.configList[k].isActive + "\"";
                        break;
                    }

                    result = "{" + result + "}";
                    identifyResult = JsonConvert.DeserializeObject<JObject>(result);
                    return true;
                }
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 腾讯云OCR
        /// </summary>
        /// <param name="partnerId"></param>
        /// <param name="partnerKey"></param>
        /// <param name="buildingId"></param>
        /// <param name="storeCode"></param>
        /// <param name="ocrType"></param>
        /// <param name="image"></param>
        /// <param name="ocrResult"></param>
        /// <param name="identifyResult"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private static bool tengXunOcrIdentify(string partnerId, string partnerKey, string buildingId, string storeCode, string ocrType, byte[] image,
            ref JObject ocrResult, ref JObject identifyResult, ref string errMsg)
        {
            try
            {
                // A new tengXunAI client per call. GetOCR returns the raw response text.
                TengXunAI.tengXunAI cloudTxai = new TengXunAI.tengXunAI();
                string txtResult = cloudTxai.GetOCR(image);
                // An empty response is treated as failure without setting errMsg.
                if (string.IsNullOrEmpty(txtResult))
                {
                    return false;
                }
                else
                {
                    // Line breaks and tabs are removed only for ocrResult; matching uses the
                    // unchanged txtResult.
                    string ocrResultString = txtResult.Replace("\r", "").Replace("\n", "").Replace("\t", "");
                    ocrResult = JsonConvert.DeserializeObject<JObject>(ocrResultString);
                    // Template for this building and type, cached by ocrAuthentication.
                    ocrConfig localConfig = readOcrConfig(buildingId, ocrType);
                    string result = "";
                    //读取配置，从配置中获取识别商场的属性（可以通过商场的地址或名字）
                    for (int k = 0; k < localConfig.configList.Length; k++)
                    {
                        // A given storeCode limits the scan to that store's templates.
                        if (!string.IsNullOrEmpty(storeCode))
                        {
                            if (storeCode != localConfig.configList[k].storeCode)
                            {
                                continue;
                            }
                        }
                        //商场识别关键词，多个关键词之间用半角逗号分隔
                        string[] mallIdentifyValue = localConfig.configList[k].mallIdentifyValue.Trim().Split(',');
                        //门店识别关键词，多个关键词之间用半角逗号分隔
                        string[] shopIdentifyValue = localConfig.configList[k].shopIdentifyValue.Trim().Split(',');
                        bool blMallIdentified = false;
                        bool blShopIdentified = false;
                        //判断商场信息有没有识别到
                        if (string.IsNullOrEmpty(localConfig.configList[k].mallIdentifyValue.Trim()))
                        {
                            //如果没有设定商场识别关键词，直接通过
                            blMallIdentified = true;
                        }
                        else
                        {
                            // An empty keyword list passes here too; otherwise the comma groups
                            // and '&' pieces are checked in the raw response text.
                            for (int i = 0; i < mallIdentifyValue.Length; i++)
                            {
                                blMallIdentified = true;
                                string[] s = mallIdentifyValue[i].Split("&&".ToCharArray());//表示必须全部存在
                                for (int j = 0; j < s.Length; j++)
                                {
                                    //一个识别关键词只要识别内容中存在，该识别组通过
                                    if (txtResult.IndexOf(s[j]) < 0)
                                    {
                                        blMallIdentified = false;
                                        break;
                                    }
                                }
                                if (blMallIdentified) break;
                            }
                        }
                        // A failed mall check skips the template without checking its shop
                        // keywords.
                        if (!blMallIdentified) continue;
                        //识别出了商场，继续识别门店
                        if (string.IsNullOrEmpty(localConfig.configList[k].shopIdentifyValue.Trim()))
                        {
                            //如果没有设定门店识别关键词，直接通过
                            blShopIdentified = true;
                        }
                        else
                        {
                            // Shop keywords use the same group rule as the mall keywords.
                            for (int i = 0; i < shopIdentifyValue.Length; i++)
                            {
                                blShopIdentified = true;
                                string[] s = shopIdentifyValue[i].Split("&&".ToCharArray());//表示必须全部存在
                                for (int j = 0; j < s.Length; j++)
                                {
                                    //一个识别关键词只要识别内容中存在，该识别组通过
                                    if (txtResult.IndexOf(s[j]) < 0)
                                    {
                                        blShopIdentified = false;
                                        break;
                                    }
                                }
                                if (blShopIdentified) break;
                            }
                        }
                        if (!blShopIdentified) continue;
                        //到了这一步，就已经匹配到商场和门店，根据配置的每个字段属性值生成识别出来的门店属性
                        result = "\"StoreCode\":\"" + localConfig.configList[k].storeCode + "\"";
                        // Store identity comes from the template, not the receipt.
                        result += ",\"StoreName\":\"" + localConfig.configList[k].storeName + "\"";
                        //获取参考对象，从参考对象中取值，先找到值的位置，如果参考对象就是属性名称，取下一行（应该可配置），
                        //否则取到对应的值，进行类型转换和格式化（时间），组特需属性的XML进行返回
                        TengXunAI.tengXunOcrRtnData tengXunResult = JsonConvert.DeserializeObject<TengXunAI.tengXunOcrRtnData>(txtResult);
                        // Recognised items come from data.item_list, each with its text in
                        // itemstring.
                        for (int i = 0; i < localConfig.configList[k].parameters.Length; i++)
                        {
                            string referenceValue = "";
                            // Items are the outer loop, as in the Ali path, so the first item
                            // containing any key wins and no second key is tried after a bad
                            // value.
                            for (int j = 0; j < tengXunResult.data.item_list.Length; j++)
                            {
                                bool blFind = false;
                                string[] referenceKey = localConfig.configList[k].parameters[i].referenceKey.Split(',');
                                for (int j1 = 0; j1 < referenceKey.Length; j1++)
                                {
                                    bool blFound = false;
                                    int idx = 0;
                                    //匹配模式 为01则模糊匹配，为02则精确匹配
                                    if (localConfig.configList[k].parameters[i].referenceMode == "02")
                                    {
                                        // Mode 02 is a whole-item match ignoring case; other modes
                                        // search for the key as a substring.
                                        blFound = tengXunResult.data.item_list[j].itemstring.ToUpper() == referenceKey[j1].ToUpper();
                                    }
                                    else
                                    {
                                        blFound = tengXunResult.data.item_list[j].itemstring.ToUpper().IndexOf(referenceKey[j1].ToUpper()) >= 0;
                                        if (blFound)
                                        {
                                            idx = tengXunResult.data.item_list[j].itemstring.ToUpper().IndexOf(referenceKey[j1].ToUpper()) + referenceKey[j1].Length;
                                        }
                                    }
                                    //找到在这一行是从哪离开始
                                    if (blFound)
                                    {
                                        switch (localConfig.configList[k].parameters[i].valuePosition)
                                        {
                                            // Positions work as in the Ali path: 0 reads the rest
                                            // of the matched item, and other integers read the
                                            // item at that offset.
                                            case "0":
                                                if (idx > 0)
                                                {
                                                    referenceValue = tengXunResult.data.item_list[j].itemstring.Substring(idx);
                                                }
                                                else
                                                {
                                                    referenceValue = tengXunResult.data.item_list[j].itemstring.Replace(referenceKey[j1], "");
                                                }
                                                break;
                                            default:
                                                try
                                                {
                                                    int jj = Int32.Parse(localConfig.configList[k].parameters[i].valuePosition);
                                                    if (j + jj >= 0 && j + jj < tengXunResult.data.item_list.Length)
                                                    {
                                                        referenceValue = tengXunResult.data.item_list[j + jj].itemstring;
                                                    }
                                                }
                                                catch { }
                                                break;
                                        }
                                        // Any match ends the search for this field, even if the
                                        // value turned out empty.
                                        blFind = true;
                                        break;
                                    }
                                }
                                if (blFind)
                                {
                                    break;
                                }
                            }
                            if (!string.IsNullOrEmpty(referenceValue))
                            {
                                if (referenceValue.Substring(0, 1) == ":") referenceValue = referenceValue.Substring(1);
                                // A leading ASCII colon and every full-width colon are removed.
                                referenceValue = referenceValue.Replace("：", "");
                            }
                            //格式化
                            if (localConfig.configList[k].parameters[i].valueType == "String")
                            {
                                // Same '#'/'N' template and date-token substitution as the other
                                // paths.
                                string strFormat = localConfig.configList[k].parameters[i].valueFormat;
                                int l = strFormat.Length;
                                if (l > 0)
                                {
                                    if (strFormat.IndexOf("YYYY") >= 0)
                                    {
                                        strFormat = strFormat.Replace("YYYY", DateTime.Now.ToString("yyyy"));
                                    }
                                    if (strFormat.IndexOf("YY") >= 0)
                                    {
                                        strFormat = strFormat.Replace("YY", DateTime.Now.ToString("yy"));
                                    }
                                    if (strFormat.IndexOf("MM") >= 0)
                                    {
                                        strFormat = strFormat.Replace("MM", DateTime.Now.ToString("MM"));
                                    }
                                    if (strFormat.IndexOf("DD") >= 0)
                                    {
                                        strFormat = strFormat.Replace("DD", DateTime.Now.ToString("dd"));
                                    }
                                    string newValue = "";
                                    int p = 0;
                                    for (int k1 = 0; k1 < l; k1++)
                                    {
                                        if (strFormat.Substring(k1, 1) == "#")
                                        {
                                            if (p < referenceValue.Length)
                                            {
                                                newValue += referenceValue.Substring(p, 1);
                                                p++;
                                            }
                                        }
                                        else if (strFormat.Substring(k1, 1) == "N")
                                        {
                                            if (p < referenceValue.Length)
                                            {
                                                string l_ref = referenceValue.Substring(p, 1);
                                                try
                                                {
                                                    int xx = Convert.ToInt32(l_ref);
                                                    newValue += xx.ToString();
                                                }
                                                catch (Exception ex)
                                                {
                                                }
                                                p++;
                                            }
                                        }
                                        else
                                        {
                                            newValue += strFormat.Substring(k1, 1);
                                        }
                                    }
                                    referenceValue = newValue.Trim();
                                }
                            }
                            if (localConfig.configList[k].parameters[i].valueType == "Amount" || localConfig.configList[k].parameters[i].valueType == "Amount2")
                            {
                                // Same amount cleaning as the Ali path, followed by cutting at the
                                // first character that is not a digit or a point.
                                referenceValue = referenceValue.Replace("$", "").Replace("￥", "").Replace(",", "").Replace("，", "").Replace(" ", "").Replace("元", "").Replace("RMB", "").Replace("rmb", "").Replace(";", "");
                                referenceValue = referenceValue.Trim();
                                //判断片段是不是数字
                                for (int k1 = 0; k1 < referenceValue.Length; k1++)
                                {
                                    int l_int = 0;
                                    if (referenceValue.Substring(k1, 1) == ".")
                                    {
                                        continue;
                                    }
                                    if (!Int32.TryParse(referenceValue.Substring(k1, 1), out l_int))
                                    {
                                        if (k1 > 0)
                                        {
                                            referenceValue = referenceValue.Substring(0, k1);
                                        }
                                        else
                                        {
                                            referenceValue = "";
                                        }
                                        break;
                                    }
                                }
                                if (localConfig.configList[k].parameters[i].valueType == "Amount2")
                                {
                                    // Two implied decimals when there is no point: 12345 becomes
                                    // 123.45.
                                    if (referenceValue.IndexOf(".") < 0 && referenceValue.Length > 2)
                                    {
                                        referenceValue = referenceValue.Substring(0, referenceValue.Length - 2) + "." + referenceValue.Substring(referenceValue.Length - 2);
                                    }
                                }
                                try
                                {
                                    Decimal amt = Convert.ToDecimal(referenceValue);
                                }
                                catch (Exception ex)
                                {
                                    referenceValue = "";
                                }
                            }
                            // Only a 10-character yyyy-MM-dd result ends the format loop early;
                            // otherwise the last format's output is kept.
                            if (localConfig.configList[k].parameters[i].valueType == "Date" || localConfig.configList[k].parameters[i].valueType == "DateTime")
                            {
                                //如果出现2020.08.20, 变为8.20, 2020-08-20格式以免被误认为2020格式
                                string oldRefValue = referenceValue;
                                string l_valueFormat = localConfig.configList[k].parameters[i].valueFormat;
                                string[] Formats = l_valueFormat.Split(',');
                                for (int k2 = 0; k2 < Formats.Length; k2++)
                                {
                                    referenceValue = getDateTimeValue(oldRefValue, Formats[k2], localConfig.configList[k].parameters[i].valueType);
                                    referenceValue = referenceValue.Replace(" ", "");
                                    try
                                    {
                                        if (referenceValue.Length == 10 && referenceValue.Substring(4, 1) == "-" && referenceValue.Substring(7, 1) == "-")
                                        {
                                            DateTime DateTime = Convert.ToDateTime(referenceValue);
                                            break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                }
                            }
                            //如果没有找到关键字的值，并且设置了默认值，则使用默认值
                            if (string.IsNullOrEmpty(referenceValue) && !string.IsNullOrEmpty(localConfig.configList[k].parameters[i].defaultValue))
                            {
                                // A configured default fills an empty value without type checks.
                                referenceValue = localConfig.configList[k].parameters[i].defaultValue;
                            }
                            // Field names are written exactly as configured.
                            result += ",\"" + localConfig.configList[k].parameters[i].parameterName + "\":" + JsonConvert.ToString(referenceValue);
                        }
                        // The first matching template wins; if none matched, an empty object is
                        // returned with true.
                        result += ",\"isActive\":\"" + localConfig.configList[k].isActive + "\"";
                        break;
                    }

                    result = "{" + result + "}";
                    identifyResult = JsonConvert.DeserializeObject<JObject>(result);
                    return true;
                }
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 百度OCR
        /// </summary>
        /// <param name="buildingId"></param>
        /// <param name="storeCode"></param>
        /// <param name="ocrType"></param>
        /// <param name="image"></param>
        /// <param name="ocrResult"></param>
        /// <param name="identifyResult"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private static bool baiduOcrIdentify(string partnerId, string partnerKey, string buildingId, string storeCode, string ocrType, byte[] image,
            ref JObject ocrResult, ref JObject identifyResult, ref string errMsg)
        {
            try
            {
                // The SDK response is kept unchanged as ocrResult. A null return means
                // baiduOcrCall caught an exception and already put its message in errMsg.
                ocrResult = baiduOcrCall(image, ref errMsg);
                if (ocrResult == null)
                {
                    return false;
                }
                // Keyword checks search this serialized SDK response.
                string txtResult = ocrResult.ToString();
                ocrConfig localConfig = readOcrConfig(buildingId, ocrType);
                // A null configList means no template list was ever cached for this building and
                // type.
                if (localConfig.configList == null)
                {
                    errMsg = "没有配置OCR模板";
                    return false;
                }
                string result = "";
                //读取配置，从配置中获取识别商场的属性（可以通过商场的地址或名字）
                for (int k = 0; k < localConfig.configList.Length; k++)
                {
                    // A given storeCode limits the scan to that store's templates.
                    if (!string.IsNullOrEmpty(storeCode))
                    {
                        if (storeCode != localConfig.configList[k].storeCode)
                        {
                            continue;
                        }
                    }
                    //判断该商管平台的该类票据要不要识别，如果识别条件都为空，说明不要识别
                    if (string.IsNullOrEmpty(localConfig.configList[k].mallIdentifyValue.Trim())) continue;
                    // Empty mall or shop keywords exclude the template, as in the TextIn path, and
                    // this path has no "*" catch-all.
                    if (string.IsNullOrEmpty(localConfig.configList[k].shopIdentifyValue.Trim())) continue;
                    //商场识别关键词，多个关键词之间用半角逗号分隔
                    string[] mallIdentifyValue = localConfig.configList[k].mallIdentifyValue.Trim().Split(',');
                    //门店识别关键词，多个关键词之间用半角逗号分隔
                    string[] shopIdentifyValue = localConfig.configList[k].shopIdentifyValue.Trim().Split(',');
                    bool blMallIdentified = false;
                    bool blShopIdentified = false;
                    //判断商场信息有没有识别到
                    if (string.IsNullOrEmpty(localConfig.configList[k].mallIdentifyValue.Trim()))
                    {
                        //如果没有设定商场识别关键词，直接通过
                        blMallIdentified = true;
                    }
                    else
                    {
                        // Comma groups are alternatives, and every '&'-separated piece of a group
                        // must occur in the response text.
                        for (int i = 0; i < mallIdentifyValue.Length; i++)
                        {
                            blMallIdentified = true;
                            string[] s = mallIdentifyValue[i].Split("&&".ToCharArray());//表示必须全部存在
                            for (int j = 0; j < s.Length; j++)
                            {
                                //一个识别关键词只要识别内容中存在，该识别组通过
                                if (txtResult.IndexOf(s[j]) < 0)
                                {
                                    blMallIdentified = false;
                                    break;
                                }
                            }
                            if (blMallIdentified)
                            {
                                break;
                            }
                        }
                    }
                    // A failed mall check skips the template.
                    if (!blMallIdentified) continue;
                    //识别出了商场，继续识别门店
                    if (string.IsNullOrEmpty(localConfig.configList[k].shopIdentifyValue.Trim()))
                    {
                        //如果没有设定门店识别关键词，直接通过
                        blShopIdentified = true;
                    }
                    else
                    {
                        // Shop keywords follow the same group rule.
                        for (int i = 0; i < shopIdentifyValue.Length; i++)
                        {
                            blShopIdentified = true;
                            string[] s = shopIdentifyValue[i].Split("&&".ToCharArray());//表示必须全部存在
                            for (int j = 0; j < s.Length; j++)
                            {
                                //一个识别关键词只要识别内容中存在，该识别组通过
                                if (txtResult.IndexOf(s[j]) < 0)
                                {
                                    blShopIdentified = false;
                                    break;
                                }
                            }
                            if (blShopIdentified)
                            {
                                break;
                            }
                        }
                    }
                    if (!blShopIdentified) continue;
                    //到了这一步，就已经匹配到商场和门店，根据配置的每个字段属性值生成识别出来的门店属性
                    result = "\"StoreCode\":\"" + localConfig.configList[k].storeCode + "\"";
                    // Store identity comes from the matched template.
                    result += ",\"StoreName\":\"" + localConfig.configList[k].storeName + "\"";
                    //获取参考对象，从参考对象中取值，先找到值的位置，如果参考对象就是属性名称，取下一行（应该可配置），
                    //否则取到对应的值，进行类型转换和格式化（时间），组特需属性的XML进行返回
                    baiduOcrResult baiduResult = JsonConvert.DeserializeObject<baiduOcrResult>(txtResult);
                    // words_result holds one entry per recognised line, with its text in words.
                    for (int i = 0; i < localConfig.configList[k].parameters.Length; i++)
                    {
                        string referenceValue = "";
                        // Lines are the outer loop, so the first line containing any key wins, and
                        // values are checked only once after the search.
                        for (int j = 0; j < baiduResult.words_result.Length; j++)
                        {
                            bool blFind = false;
                            string[] referenceKey = localConfig.configList[k].parameters[i].referenceKey.Split(',');
                            for (int j1 = 0; j1 < referenceKey.Length; j1++)
                            {
                                bool blFound = false;
                                int idx = 0;
                                //匹配模式 为01则模糊匹配，为02则精确匹配
                                if (localConfig.configList[k].parameters[i].referenceMode == "02")
                                {
                                    // Mode 02 is a whole-line match ignoring case; other modes
                                    // search for the key as a substring.
                                    blFound = baiduResult.words_result[j].words.ToUpper() == referenceKey[j1].ToUpper();
                                }
                                else
                                {
                                    blFound = baiduResult.words_result[j].words.ToUpper().IndexOf(referenceKey[j1].ToUpper()) >= 0;
                                    if (blFound)
                                    {
                                        idx = baiduResult.words_result[j].words.ToUpper().IndexOf(referenceKey[j1].ToUpper()) + referenceKey[j1].Length;
                                    }
                                }
                                //找到在这一行是从哪离开始
                                if (blFound)
                                {
                                    switch (localConfig.configList[k].parameters[i].valuePosition)
                                    {
                                        // Position 0 reads the rest of the matched line and, when
                                        // that is empty, the next line, like the TextIn path.
                                        case "0":
                                            if (idx > 0)
                                            {
                                                referenceValue = baiduResult.words_result[j].words.Substring(idx);
                                            }
                                            else
                                            {
                                                referenceValue = baiduResult.words_result[j].words.Replace(referenceKey[j1], "");
                                            }
                                            if (string.IsNullOrEmpty(referenceValue))
                                            {
                                                //从该字段后一行找内容
                                                if (j < baiduResult.words_result.Length - 1)
                                                {
                                                    referenceValue = baiduResult.words_result[j + 1].words;
                                                }
                                            }
                                            break;
                                        // 1 reads the next line and -1 the previous one, when
                                        // those exist.
                                        case "1":
                                            if (baiduResult.words_result.Length > j + 1)
                                            {
                                                referenceValue = baiduResult.words_result[j + 1].words;
                                            }
                                            break;
                                        case "-1":
                                            if (j > 0)
                                            {
                                                referenceValue = baiduResult.words_result[j - 1].words;
                                            }
                                            break;
                                        // Other integers are line offsets; a non-numeric position
                                        // leaves the value empty but still ends the search.
                                        default:
                                            try
                                            {
                                                int jj = Int32.Parse(localConfig.configList[k].parameters[i].valuePosition);
                                                if (j + jj >= 0 && j + jj < baiduResult.words_result.Length)
                                                {
                                                    referenceValue = baiduResult.words_result[j + jj].words;
                                                }
                                            }
                                            catch { }
                                            break;
                                    }
                                    blFind = true;
                                    break;
                                }
                            }
                            if (blFind)
                            {
                                break;
                            }
                        }
                        if (!string.IsNullOrEmpty(referenceValue))
                        {
                            if (referenceValue.Substring(0, 1) == ":") referenceValue = referenceValue.Substring(1);
                            // A leading ASCII colon and every full-width colon are removed.
                            referenceValue = referenceValue.Replace("：", "");
                        }
                        //格式化
                        if (localConfig.configList[k].parameters[i].valueType == "String")
                        {
                            // Same template reshaping as the other paths: date tokens first, then
                            // '#' copies a character and 'N' keeps only a digit.
                            string strFormat = localConfig.configList[k].parameters[i].valueFormat;
                            int l = strFormat.Length;
                            if (l > 0)
                            {
                                if (strFormat.IndexOf("YYYY") >= 0)
                                {
                                    strFormat = strFormat.Replace("YYYY", DateTime.Now.ToString("yyyy"));
                                }
                                if (strFormat.IndexOf("YY") >= 0)
                                {
                                    strFormat = strFormat.Replace("YY", DateTime.Now.ToString("yy"));
                                }
                                if (strFormat.IndexOf("MM") >= 0)
                                {
                                    strFormat = strFormat.Replace("MM", DateTime.Now.ToString("MM"));
                                }
                                if (strFormat.IndexOf("DD") >= 0)
                                {
                                    strFormat = strFormat.Replace("DD", DateTime.Now.ToString("dd"));
                                }
                                string newValue = "";
                                int p = 0;
                                for (int k1 = 0; k1 < l; k1++)
                                {
                                    if (strFormat.Substring(k1, 1) == "#")
                                    {
                                        if (p < referenceValue.Length)
                                        {
                                            newValue += referenceValue.Substring(p, 1);
                                            p++;
                                        }
                                    }
                                    else if (strFormat.Substring(k1, 1) == "N")
                                    {
                                        if (p < referenceValue.Length)
                                        {
                                            string l_ref = referenceValue.Substring(p, 1);
                                            try
                                            {
                                                int xx = Convert.ToInt32(l_ref);
                                                newValue += xx.ToString();
                                            }
                                            catch (Exception ex)
                                            {
                                            }
                                            p++;
                                        }
                                    }
                                    else
                                    {
                                        newValue += strFormat.Substring(k1, 1);
                                    }
                                }
                                referenceValue = newValue.Trim();
                            }
                        }
                        if (localConfig.configList[k].parameters[i].valueType == "Amount" || localConfig.configList[k].parameters[i].valueType == "Amount2")
                        {
                            // Same amount cleaning as the Ali path; an unparsable amount is
                            // cleared.
                            referenceValue = referenceValue.Replace("$", "").Replace("￥", "").Replace(",", "").Replace("，", "").Replace(" ", "").Replace("元", "").Replace("RMB", "").Replace("rmb", "").Replace(";", "");
                            referenceValue = referenceValue.Trim();
                            //判断片段是不是数字
                            for (int k1 = 0; k1 < referenceValue.Length; k1++)
                            {
                                int l_int = 0;
                                if (referenceValue.Substring(k1, 1) == ".")
                                {
                                    continue;
                                }
                                if (!Int32.TryParse(referenceValue.Substring(k1, 1), out l_int))
                                {
                                    if (k1 > 0)
                                    {
                                        referenceValue = referenceValue.Substring(0, k1);
                                    }
                                    else
                                    {
                                        referenceValue = "";
                                    }
                                    break;
                                }
                            }
                            if (localConfig.configList[k].parameters[i].valueType == "Amount2")
                            {
                                // Two implied decimals when there is no point: 12345 becomes
                                // 123.45.
                                if (referenceValue.IndexOf(".") < 0 && referenceValue.Length > 2)
                                {
                                    referenceValue = referenceValue.Substring(0, referenceValue.Length - 2) + "." + referenceValue.Substring(referenceValue.Length - 2);
                                }
                            }
                            try
                            {
                                Decimal amt = Convert.ToDecimal(referenceValue);
                            }
                            catch (Exception ex)
                            {
                                referenceValue = "";
                            }
                        }
                        // Date and DateTime fields try each comma-separated format in turn.
                        if (localConfig.configList[k].parameters[i].valueType == "Date" || localConfig.configList[k].parameters[i].valueType == "DateTime")
                        {
                            //如果出现2020.08.20, 变为8.20, 2020-08-20格式以免被误认为2020格式
                            string oldRefValue = referenceValue;
                            string l_valueFormat = localConfig.configList[k].parameters[i].valueFormat;
                            string[] Formats = l_valueFormat.Split(',');
                            for (int k2 = 0; k2 < Formats.Length; k2++)
                            {
                                referenceValue = getDateTimeValue(oldRefValue, Formats[k2], localConfig.configList[k].parameters[i].valueType);
                                referenceValue = referenceValue.Replace(" ", "");
                                try
                                {
                                    // Only a 10-character yyyy-MM-dd result ends the loop early;
                                    // otherwise the last format's output is kept.
                                    if (referenceValue.Length == 10 && referenceValue.Substring(4, 1) == "-" && referenceValue.Substring(7, 1) == "-")
                                    {
                                        DateTime DateTime = Convert.ToDateTime(referenceValue);
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                        //如果没有找到关键字的值，并且设置了默认值，则使用默认值
                        if (string.IsNullOrEmpty(referenceValue) && !string.IsNullOrEmpty(localConfig.configList[k].parameters[i].defaultValue))
                        {
                            // A configured default fills an empty value without type checks.
                            referenceValue = localConfig.configList[k].parameters[i].defaultValue;
                        }
                        // Field names are written exactly as configured.
                        result += ",\"" + localConfig.configList[k].parameters[i].parameterName + "\":" + JsonConvert.ToString(referenceValue);
                    }
                    result += ",\"isActive\":\"" + localConfig.configList[k].isActive + "\"";
                    break;
                }
                // If no template matched, the result is an empty object and the method still
                // returns true.
                result = "{" + result + "}";
                identifyResult = JsonConvert.DeserializeObject<JObject>(result);
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// 日期/日期时间解析
        /// </summary>
        /// <param name="value"></param>
        /// <param name="valueFormat"></param>
        /// <param name="valueType"></param>
        /// <returns></returns>
        private static string getDateTimeValue(string value, string valueFormat, string valueType)
        {
            value = value.Trim();
            // Dash spacing is tidied first so '2024 - 3' lines up as '2024-3' with the format.
            value = value.Replace("--", "-");
            value = value.Replace("- ", "-");
            value = value.Replace(" -", "-");
            bool blForceCurrentYear = false;
            string retValue = "";
            string formats = valueFormat.ToUpper();
            // A /YEAR suffix in the format is removed and makes the current year replace whatever
            // year is read.
            if (formats.IndexOf("/YEAR") >= 0)
            {
                formats = formats.Replace("/YEAR", "");
                blForceCurrentYear = true;
            }
            // The value must be at least as long as the format. With format YYYY-MM-DD, the value
            // 2024-3-5 is too short and gives an empty string, which is why callers pad months and
            // days first.
            if (value.Length < formats.Length) return "";
            string year = "";
            string month = "";
            string day = "";
            string hh = "";
            string mi = "";
            string ss = "";
            int i2 = 0;
            int i3 = 0;
            int i4 = 0;
            // i indexes the format and i + i2 the value; the loop ends once the value runs out.
            for (int i = 0; i < formats.Length; i++)
            {
                if (value.Length <= i + i2)
                {
                    break;
                }
                string l_string = formats.Substring(i, 1);
                if (l_string == "Y")
                {
                    year += value.Substring(i + i2, 1);
                }
                if (l_string == "M")
                {
                    month += value.Substring(i + i2, 1);
                    i3++;
                    // A single M not followed by another M takes one more character when it is a
                    // digit. With format YYYY-M-D, the value 2024-12-5 gives month 12 and day 05,
                    // because the second month digit shifts later positions by one through i2.
                    if (i3 == 1)
                        if (i == formats.Length - 1 || (formats.Length > i + 1 && formats.Substring(i + 1, 1) != "M"))
                    {
                        if (value.Length > i + i2 + 1)
                        {
                            int l_int;
                            if (int.TryParse(value.Substring(i + i2 + 1, 1), out l_int))
                            {
                                month += value.Substring(i + i2 + 1, 1);
                                i3++;
                                i2++;
                            }
                        }
                    }
                }
                if (l_string == "D")
                {
                    day += value.Substring(i + i2, 1);
                    i4++;

                    // A single D follows the same one-or-two-digit rule.
                    if (i4 == 1)
                        if (i == formats.Length - 1 || (formats.Length > i + 1 && formats.Substring(i + 1, 1) != "D"))
                    {
                        if (value.Length > i + i2 + 1)
                        {
                            int l_int;
                            if (int.TryParse(value.Substring(i + i2 + 1, 1), out l_int))
                            {
                                day += value.Substring(i + i2 + 1, 1);
                                i4++;
                                i2++;
                            }
                        }
                    }
                }
                if (l_string == "H")
                {
                    hh += value.Substring(i + i2, 1);
                }
                if (l_string == "I")
                {
                    mi += value.Substring(i + i2, 1);
                }
                if (l_string == "S")
                {
                    ss += value.Substring(i + i2, 1);
                }
            }
            // Two-digit years are taken as 20xx.
            year = year.Replace("年", "").Replace(" ", "");
            if (year.Length == 2) year = "20" + year;

            // Chinese numerals are mapped before 月 is removed. 十一 and 十二 are replaced before 一 and
            // 二 so eleven and twelve stay whole, and a lone 十 becomes 10.
            month = month.Replace("十一", "11").Replace("十二", "12").Replace("一", "1").Replace("二", "2").Replace("三", "3").Replace("四", "4").Replace("五", "5").Replace("六", "6")
                .Replace("七", "7").Replace("八", "8").Replace("九", "9").Replace("十", "10");
            month = month.Replace("月", "").Replace(" ", "");
            // A single-digit month gets a leading zero.
            if (month.Length == 1) month = "0" + month;

            // Three or more characters are read as an English month name by their first three
            // letters, ignoring case; JU1 also counts as July. Unknown names are left as they are.
            if (month.Length >= 3)
            {
                switch (month.ToUpper().Substring(0, 3))
                {
                    case "JAN":
                        month = "01";
                        break;
                    case "FEB":
                        month = "02";
                        break;
                    case "MAR":
                        month = "03";
                        break;
                    case "APR":
                        month = "04";
                        break;
                    case "MAY":
                        month = "05";
                        break;
                    case "JUN":
                        month = "06";
                        break;
                    case "JUL":
                    case "JU1":
                        month = "07";
                        break;
                    case "AUG":
                        month = "08";
                        break;
                    case "SEP":
                        month = "09";
                        break;
                    case "OCT":
                        month = "10";
                        break;
                    case "NOV":
                        month = "11";
                        break;
                    case "DEC":
                        month = "12";
                        break;
                }
            }
            day = day.Replace("日", "").Replace(" ", "");
            // Day and hour get a leading zero when single. Minutes and seconds are used as read.
            if (day.Length == 1) day = "0" + day;
            if (hh.Length == 1) hh = "0" + hh;
            // With a forced year, a December date that would lie in the future is moved to the
            // previous year, so a 12-28 receipt read in January gets last year. Invalid
            // combinations skip this check.
            if (blForceCurrentYear)
            {
                DateTime newDate = DateTime.Now;
                year = newDate.Year.ToString();
                try
                {
                    DateTime tCheck = Convert.ToDateTime(year + "-" + month + "-" + day);
                    if (tCheck.Month == 12 && tCheck > DateTime.Now)
                    {
                        newDate = DateTime.Now.AddYears(-1);
                        year = newDate.Year.ToString();
                    }
                }
                catch (Exception ex)
                {
                }
            }
            // Date gives yyyy-MM-dd. DateTime and Time give yyyy-MM-dd HH:mm:ss with missing time
            // parts set to 00. Any other type gives an empty string.
            if (valueType == "Date")
            {
                retValue = (year + "-" + month + "-" + day);
            }
            if (valueType == "DateTime" || valueType == "Time")
            {
                if (string.IsNullOrEmpty(hh)) hh = "00";
                if (string.IsNullOrEmpty(mi)) mi = "00";
                if (string.IsNullOrEmpty(ss)) ss = "00";
                retValue = (year + "-" + month + "-" + day + " " + hh + ":" + mi + ":" + ss);
            }
            return retValue;
        }
        /// <summary>
        /// 调用百度API进行OCR
        /// </summary>
        /// <param name="image"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private static JObject baiduOcrCall(byte[] image, ref string errMsg)
        {
            try
            {
                // A new SDK client is built on each call from the stored key pair.
                Ocr client = new Ocr(baiduOcrApiKey, baiduOcrSecretKey);
                var options = new Dictionary<string, object>
                {
                    { "detect_direction", "true" },
                    { "probability", "true" }
                };
                // AccurateBasic is called with the detect_direction and probability options turned
                // on, and its JSON reply is returned as it is.
                return client.AccurateBasic(image, options);
            }
            catch (Exception ex)
            {
                // Any exception becomes a null result with its message in errMsg.
                errMsg = ex.Message;
                return null;
            }
        }
        /// <summary>
        /// 天若OCR
        /// </summary>
        /// <param name="image"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private static JObject textInOcrCall(byte[] image, ref string errMsg)
        {
            try
            {
                // General text endpoint; textInOcrIdentify expects the reply to carry
                // result.lines, each with a text value.
                string url = "https://api.textin.com/robot/v1.0/api/text_recognize_3d1";
                using (WebClient wc = new WebClient())
                {
                    try
                    {
                        // Credentials come from the thread-static fields, so ocrCall must have
                        // assigned them on this thread first.
                        wc.Headers.Add("x-ti-app-id", textInCallAppId);
                        wc.Headers.Add("x-ti-secret-code", textInCallSecretCode);
                        // UploadData sends the raw image bytes as the POST body and throws on an
                        // HTTP error status. The reply is decoded as UTF-8 and parsed as JSON, and
                        // any failure returns null with errMsg set.
                        byte[] respBuf = wc.UploadData(url, image);
                        string responseStr = System.Text.Encoding.UTF8.GetString(respBuf);
                        return JObject.Parse(responseStr);
                    }
                    catch (Exception ex)
                    {
                        errMsg = ex.Message;
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return null;
            }
        }
        /// <summary>
        /// 天若OCR(文本表格识别)
        /// </summary>
        /// <param name="image"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private static JObject textInTableOcrCall(byte[] image, ref string errMsg)
        {
            try
            {
                // Table endpoint; the request is built exactly as in textInOcrCall.
                string url = "https://api.textin.com/ai/service/v2/recognize/table";
                using (WebClient wc = new WebClient())
                {
                    try
                    {
                        // Reads the same thread-static account fields that ocrCall sets.
                        wc.Headers.Add("x-ti-app-id", textInCallAppId);
                        wc.Headers.Add("x-ti-secret-code", textInCallSecretCode);
                        // Raw image bytes as the POST body; the UTF-8 JSON reply is returned
                        // unchanged for the caller to pass back.
                        byte[] respBuf = wc.UploadData(url, image);
                        string responseStr = System.Text.Encoding.UTF8.GetString(respBuf);
                        return JObject.Parse(responseStr);
                    }
                    catch (Exception ex)
                    {
                        errMsg = ex.Message;
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return null;
            }
        }
        
        /// <summary>
        /// OCR权限验证
        /// </summary>
        /// <param name="partnerId">合作商编码</param>
        /// <param name="buildingId">平台商场编码</param>
        /// <param name="ocrKey">OCR密钥</param>
        /// <param name="ocrType">OCR类型</param>
        /// <param name="sequenceNo">OCR验证产生的流水号</param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private static bool ocrAuthentication(string partnerId, string buildingId, string storeCode, string ocrKey, string ocrType, ref string sequenceNo, ref string errMsg)
        {
            try
            {
                string api_name = "/api/Basics/OcrAuthentication";
                string callType = "OcrRequest";
                string app_time = DateTime.Now.ToString("yyyyMMddHHmmss");
                // The signed text is exactly this query string, in this order: app_id, app_secret,
                // app_time as yyyyMMddHHmmss, and the content object built by hand.
                string api_data = "app_id=" + fzApiAppId + "&app_secret=" + fzApiAppSecretKey + "&app_time=" + app_time + "&content="
                                    + "{\"partnerId\":\"" + partnerId + "\",\"ocrKey\":\"" + ocrKey + "\",\"buildingId\":\"" + buildingId
                                    + "\",\"storeCode\":\"" + storeCode + "\",\"ocrType\":\"" + ocrType + "\",\"callType\":\"" + callType + "\"}";
                // app_sign is the uppercase MD5 hex of everything before it and is appended last.
                string app_sign = md5(api_data);
                api_data = api_data + "&app_sign=" + app_sign;
                string apiResult = apiRequest(api_name, api_data);
                // An empty reply falls through to false with errMsg unchanged.
                if (!string.IsNullOrEmpty(apiResult))
                {
                    ocrAuthenticationResult rel = JsonConvert.DeserializeObject<ocrAuthenticationResult>(apiResult);
                    // The call is allowed only when success is true and status is 10. Any other
                    // status code itself becomes errMsg, and a false success flag returns the
                    // server message.
                    if (rel.success)
                    {
                        if (rel.data.status == "10")
                        {
                            //OCR检查通过
                            sequenceNo = rel.data.sequenceNo;
                            //检查本地模板版本号，有更新则重新读取
                            int idx = getLocalOcrTemplateIndex(buildingId, ocrType);
                            // The slot for this building and type is found or created, then
                            // stamped with the server's template time. The template list is
                            // reloaded when the slot has never loaded one or its stored load time
                            // is older.
                            arrLocalOcrTemplate[idx].ocrTemplateLastModifyTime = rel.data.ocrTemplateLastModifyTime;
                            if (string.IsNullOrEmpty(arrLocalOcrTemplate[idx].localConfigLastUpdateTime)
                                || Convert.ToDateTime(arrLocalOcrTemplate[idx].localConfigLastUpdateTime) < Convert.ToDateTime(arrLocalOcrTemplate[idx].ocrTemplateLastModifyTime))
                            {
                                string l_errMsg = "";
                                // Uses the caller's partner id and key; its result replaces the
                                // slot's config only after the error check below.
                                ocrConfig cdata = ocrTemplateList(partnerId, buildingId, storeCode, ocrKey, ocrType, ref l_errMsg);
                                //读取失败不更新本地模板，返回错误，下次调用重新读取
                                if (!string.IsNullOrEmpty(l_errMsg))
                                {
                                    errMsg = l_errMsg;
                                    return false;
                                }
                                arrLocalOcrTemplate[idx].localConfig = cdata;
                                // Copying the server time marks the slot current, so later calls
                                // skip the reload until the server reports a newer time.
                                arrLocalOcrTemplate[idx].localConfigLastUpdateTime = arrLocalOcrTemplate[idx].ocrTemplateLastModifyTime;
                                //读取配置文件后修改配置读取时间

                            }
                            return true;
                        }
                        else
                        {
                            errMsg = rel.data.status;
                            return false;
                        }
                    }
                    else
                    {
                        errMsg = rel.msg;
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
            }
            return false;
        }
        /// <summary>
        /// OCR识别状态更新
        /// </summary>
        /// <param name="partnerId">合作商编码</param>
        /// <param name="ocrKey">合作商密钥</param>
        /// <param name="sequenceNo">验证时产生的流水号</param>
        /// <param name="ocrStatus">OCR识别状态</param>
        /// <param name="ocrErrMsg">错误消息</param>
        /// <param name="errMsg">调接口遇到的错误消息</param>
        /// <returns></returns>
        private static bool ocrStatusUpdate(string partnerId, string ocrKey, string sequenceNo, string ocrStatus, string ocrErrMsg, ref string errMsg)
        {
            try
            {
                string api_name = "/api/Basics/OcrStatusUpdate";
                string callType = "OcrRequest";
                string app_time = DateTime.Now.ToString("yyyyMMddHHmmss");
                ocrStatus = "2"; //0成功 1失败 2失败数据已保存
                string content = "{\"partnerId\":\"" + partnerId + "\",\"ocrKey\":\"" + ocrKey + "\",\"sequenceNo\":\"" + sequenceNo
                                    + "\",\"ocrStatus\":\"" + ocrStatus + "\",\"ocrErrMsg\":\"" + ocrErrMsg + "\"}";
                // Only the query prefix is built here; the content is added separately so it can
                // be signed raw and sent encoded.
                string api_data = "app_id=" + fzApiAppId + "&app_secret=" + fzApiAppSecretKey + "&app_time=" + app_time + "&content=";
                string app_sign = md5(api_data + content);
                //签名用原文，content在URL里要编码，否则&、#、+会截断或改掉内容
                api_data = api_data + HttpUtility.UrlEncode(content) + "&app_sign=" + app_sign;
                // Reply data is returned as the result. ocrCall ignores it and uses only the error
                // text for its own bookkeeping.
                string apiResult = apiRequest(api_name, api_data);
                if (!string.IsNullOrEmpty(apiResult))
                {
                    ocrStatusUpdateResult rel = JsonConvert.DeserializeObject<ocrStatusUpdateResult>(apiResult);
                    if (rel.success)
                    {
                        return rel.data;
                    }
                    else
                    {
                        // A false success flag returns the server message in errMsg.
                        errMsg = rel.msg;
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
            }
            return false;
        }
        /// <summary>
        /// 读取模板列表
        /// </summary>
        /// <param name="ocrKey"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private static ocrConfig ocrTemplateList(string partnerId, string buildingId, string storeCode, string ocrKey, string ocrType, ref string errMsg)
        {
            try
            {
                string api_name = "/api/Basics/OcrPartnerTemplateList";
                string callType = "OcrTemplate";
                string app_time = DateTime.Now.ToString("yyyyMMddHHmmss");
                // Same signing scheme as ocrAuthentication, with callType OcrTemplate and no
                // storeCode in the content.
                string api_data = "app_id=" + fzApiAppId + "&app_secret=" + fzApiAppSecretKey + "&app_time=" + app_time + "&content="
                                    + "{\"partnerId\":\"" + partnerId + "\",\"ocrKey\":\"" + ocrKey + "\",\"buildingId\":\"" + buildingId
                                    + "\",\"ocrType\":\"" + ocrType + "\",\"callType\":\"" + callType + "\"}";
                string app_sign = md5(api_data);
                api_data = api_data + "&app_sign=" + app_sign;
                string apiResult = apiRequest(api_name, api_data);
                if (!string.IsNullOrEmpty(apiResult))
                {
                    // On success the data object is the template list that ocrAuthentication
                    // caches. A failure returns null with the server message; an empty reply
                    // returns null without one.
                    ocrTemplateResult rel = JsonConvert.DeserializeObject<ocrTemplateResult>(apiResult);
                    if (rel.success)
                    {
                        return rel.data;
                    }
                    else
                    {
                        errMsg = rel.msg;
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
            }
            return null;
        }

        private static string md5(string str)
        {
            string cl = string.Empty;

            using (MD5 md5 = MD5.Create())
            {
                // The UTF-8 bytes of the text are hashed.
                byte[] s = md5.ComputeHash(Encoding.UTF8.GetBytes(str));
                // BitConverter gives dash-separated uppercase hex; removing the dashes leaves 32
                // uppercase hex characters.
                cl = BitConverter.ToString(s).Replace("-", "");
            }
            return cl;
        }
        /// <summary>
        /// DownJson
        /// </summary>
        /// <param name="apiName"></param>
        /// <param name="apiData"></param>
        /// <returns></returns>
        private static string apiRequest(string apiName, string apiData)
        {
            // apiData is added to the URL unchanged, so any encoding is up to the caller.
            string url = fzApiHost + apiName + '?' + apiData;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            // ReadWriteTimeout limits reads from the response stream to 5 seconds. Waiting for the
            // connection and response falls under the request's Timeout, which keeps its default.
            request.ReadWriteTimeout = 5000;
            request.ContentType = "text/html;charset=UTF-8";
            // Network failures and error status codes throw out of GetResponse; the callers catch
            // them and report the message.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream myResponseStream = response.GetResponseStream())
            using (StreamReader myStreamReader = new StreamReader(myResponseStream, Encoding.GetEncoding("utf-8")))
            {
                return myStreamReader.ReadToEnd();
            }
        }
        /// <summary>
        /// POST请求数据
        /// </summary>
        /// <param name="apiName"></param>
        /// <param name="appId"></param>
        /// <param name="appTime"></param>
        /// <param name="appSign"></param>
        /// <param name="apiContent"></param>
        /// <returns></returns>
        private static string postRequest(string apiName, string app_id, string app_time, string app_sign, string apiContent)
        {
            // Posts apiContent as a UTF-8 JSON body with app_id, app_time and app_sign in headers.
            // It returns the response text, or an empty string on any exception.
            string res = "";
            try
            {
                //创建post请求的http对象  

                string url = fzApiHost + apiName;// 接口地址

                HttpWebRequest request = null;
                Encoding encoding = Encoding.UTF8;
                if (fzApiHost.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    // For https hosts it sets the process-wide certificate callback, which applies
                    // to every later request in the application domain.
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                    request = WebRequest.Create(url) as HttpWebRequest;
                    request.ProtocolVersion = System.Net.HttpVersion.Version11;
                }
                else
                {
                    request = WebRequest.Create(url) as HttpWebRequest;
                }
                request.ContentType = "application/json;charset=UTF-8";
                request.Headers.Add("app_id", app_id);
                request.Headers.Add("app_time", app_time);
                request.Headers.Add("app_sign", app_sign);

                try
                {
                    request.Method = "post";
                    byte[] postData = encoding.GetBytes(apiContent);
                    request.ContentLength = postData.Length;
                    // ContentLength is set from the encoded byte count before the body is written,
                    // as HttpWebRequest requires for a fixed-length body.
                    request.GetRequestStream().Write(postData, 0, postData.Length);
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    using (StreamReader myStreamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        res = myStreamReader.ReadToEnd();
                    }
                }
                catch (Exception ex)
                {
                    return "";
                }

            }
            catch (Exception ex)
            {
                return "";
            }
            return res;
        }
        /// <summary>
        /// Accepts a server certificate only when no SSL policy errors were reported.
        /// </summary>
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }
        /// <summary>
        /// 得到本地义配置的下标
        /// </summary>
        /// <param name="buildingId"></param>
        /// <param name="ocrType"></param>
        /// <returns></returns>
        private static int getLocalOcrTemplateIndex(string buildingId, string ocrType)
        {
            // Scans the fixed slots in order. The first null slot is created and claimed, and a
            // slot missing either key is claimed for reuse. A slot holding the same building and
            // type is returned directly.
            int i = 0;
            for (int k = 0; k < arrLocalOcrTemplate.Length; k++)
            {
                if (arrLocalOcrTemplate[k] == null)
                {
                    arrLocalOcrTemplate[k] = new localOcrTemplate();
                    i = k;
                    break;
                }
                if (string.IsNullOrEmpty(arrLocalOcrTemplate[k].buildingId) || string.IsNullOrEmpty(arrLocalOcrTemplate[k].ocrType))
                {
                    i = k;
                    break;
                }
                if (arrLocalOcrTemplate[k].buildingId == buildingId && arrLocalOcrTemplate[k].ocrType == ocrType)
                {
                    return k;
                }
            }
            // A claimed slot is labelled with the pair so the next lookup finds it; its config and
            // timestamps stay empty until ocrAuthentication loads them.
            arrLocalOcrTemplate[i].buildingId = buildingId;
            arrLocalOcrTemplate[i].ocrType = ocrType;
            return i;
        }
        /// <summary>
        /// 读取OCR模板
        /// </summary>
        /// <param name="buildingId"></param>
        /// <param name="ocrType"></param>
        /// <returns></returns>
        private static ocrConfig readOcrConfig(string buildingId, string ocrType)
        {
            // Finds or creates the slot for the pair. The config is null for a slot that has never
            // been loaded.
            int idx = getLocalOcrTemplateIndex(buildingId, ocrType);
            return arrLocalOcrTemplate[idx].localConfig;
        }
        /// <summary>
        /// 强制更新OCR模板
        /// </summary>
        public static void resetLocalOcrTemplate()
        {
            // With every slot empty, the next ocrAuthentication for each building and type finds
            // no load time and fetches the template list again.
            arrLocalOcrTemplate = new localOcrTemplate[100];
        }
        /// <summary>
        /// 是不是按字符串段
        /// </summary>
        /// <param name="strMe">判断字符串</param>
        /// <param name="minL">最少位数</param>
        /// <param name="maxL">最大位数</param>
        /// <returns></returns>
        private static bool CheckString(string strMe, int minL, int maxL)
        {
            bool retValue = false;
            // Allows only ASCII letters and digits. With the length limits, the generic
            // document-number fallback in textInOcrIdentify uses it for lines of 12 to 30
            // characters.
            string strPattern = "^[a-zA-Z0-9]*$";
            // Both length bounds are inclusive; text outside them returns false without the
            // pattern being tried.
            if (strMe.Length >= minL && strMe.Length <= maxL)
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(strMe, strPattern))
                {
                    retValue = true;
                }
                else
                {
                    retValue = false;
                }
            }
            return retValue;
        }
        #endregion
    }
}
