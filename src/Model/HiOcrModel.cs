/*
 * Plain data classes with no behaviour, shaped like the JSON responses of several OCR services and
 * of a partner service that handles OCR authentication and configuration. A Baidu-style result
 * nests words_result entries, each with a box and confidence statistics. An authentication
 * response carries an ocrConfig. That config lists store entries, each with its own extraction
 * parameters. localOcrTemplate keeps a copy of that config with its timestamps, and the TextIn and
 * Aliyun classes model the other two services' recognition results.
 */
using System;

namespace GarmeVo.Model
{
    /// <summary>
    /// One recognized region as a box: the left/top corner plus width and height, all whole
    /// numbers.
    /// </summary>
    public class baiduWordsLocation
    {
        public int width { get; set; }
        public int top { get; set; }
        public int height { get; set; }
        public int left { get; set; }
    }
    /// <summary>
    /// Confidence statistics for a single recognized string: its minimum, its average and the
    /// variance around that average.
    /// </summary>
    public class baiduWordsProbability
    {
        public double variance { get; set; }
        public double average { get; set; }
        public double min { get; set; }
    }
    public class baiduWordsResult
    {
        public baiduWordsLocation location { get; set; }
        public baiduWordsProbability probability { get; set; }
        public string words { get; set; }
    }
    /// <summary>
    /// words_result_num is a count that the service reports separately, and nothing here checks it
    /// against the length of words_result. Iterate words_result itself, which stays null when the
    /// field is missing.
    /// </summary>
    public class baiduOcrResult
    {
        public string log_id { get; set; }
        public int direction { get; set; }
        public int words_result_num { get; set; }
        public baiduWordsResult[] words_result { get; set; }
    }
    /// <summary>
    /// Public fields rather than properties, each initialized so that a new instance has empty
    /// strings and a non-null localConfig. That config's configList still starts null, so check it
    /// before looping.
    /// </summary>
    public class localOcrTemplate
    {
        public string buildingId = "";
        public string ocrType = "";
        public string ocrTemplateLastModifyTime = "";
        public string localConfigLastUpdateTime = "";
        public ocrConfig localConfig = new ocrConfig();
    }
    public class ocrAuthenticationData
    {
        public string partnerId { get; set; }
        public string buildingId { get; set; }
        public string storeCode { get; set; }
        public string ocrType { get; set; }
        public string callType { get; set; }
        public string sequenceNo { get; set; }
        public string status { get; set; }
        public string ocrTemplateLastModifyTime { get; set; }
    }
    /// <summary>
    /// Common response envelope: success and errorcode/msg describe the call, timestamp is a
    /// number, and data holds the payload. The status-update and template results below repeat this
    /// shape with a different data type.
    /// </summary>
    public class ocrAuthenticationResult
    {
        public ocrAuthenticationData data { get; set; }
        public Boolean success { get; set; }
        public string msg { get; set; }
        public string errorcode { get; set; }
        public double timestamp { get; set; }
    }
    //Ocr配置参数
    public class ocrConfigParameter
    {
        /// <summary>
        /// Each field is a string, including valueType, valueFormat and defaultValue. Any numeric
        /// or date conversion is left to the code that reads a parameter.
        /// </summary>
        public string parameterName { get; set; }
        public string referenceKey { get; set; }
        public string referenceMode { get; set; }
        public string valuePosition { get; set; }
        public string valueType { get; set; }
        public string valueFormat { get; set; }
        public string defaultValue { get; set; }
        public string configParam { get; set; }
    }
    public class ocrConfigList
    {
        /// <summary>
        /// isActive is text, not a bool, so comparisons must match the exact string the service
        /// sends.
        /// </summary>
        public string ocrConfigId { get; set; }
        public string ocrConfigName { get; set; }
        public string mallIdentifyValue { get; set; }
        public string shopIdentifyValue { get; set; }
        public string storeCode { get; set; }
        public string storeName { get; set; }
        public string isActive { get; set; }
        /// <summary>
        /// parameters belongs to one store entry, so two entries may extract the same parameterName
        /// in different ways.
        /// </summary>
        public ocrConfigParameter[] parameters { get; set; }
    }
    /// <summary>
    /// Ocr配置
    /// </summary>
    public class ocrConfig
    {
        public string partnerId { get; set; }
        public string buildingId { get; set; }
        public string templateType { get; set; }
        public ocrConfigList[] configList { get; set; }
    }
    public class ocrStatusUpdateResult
    {
        /// <summary>
        /// Here data is only a yes/no outcome, separate from success, which reports whether the
        /// call itself went through.
        /// </summary>
        public Boolean data { get; set; }
        public Boolean success { get; set; }
        public string msg { get; set; }
        public string errorcode { get; set; }
        public double timestamp { get; set; }
    }
    public class ocrTemplateResult
    {
        public ocrConfig data { get; set; }
        public Boolean success { get; set; }
        public string msg { get; set; }
        public string errorcode { get; set; }
        public double timestamp { get; set; }
    }
    //识字OCR--------------------
    public class textInWordsResultLines
    {
        /// <summary>
        /// 文字框相对于方向矫正后图片的旋转角度。float32，旋转角度为[-30, 30]。
        /// </summary>
        public decimal angle { get; set; }
        /// <summary>
        /// 文字颜色与背景颜色属性。uint32，0：image_info不存在，暂不支持识别；1：深底浅字；2：浅底深字。
        /// </summary>
        public int property { get; set; }
        /// <summary>
        /// 每个文字的识别置信度。
        /// </summary>
        public decimal[] char_score { get; set; }
        /// <summary>
        /// 文字识别置信度。
        /// </summary>
        public decimal score { get; set; }
        /// <summary>
        /// 每个文字的多边形信息。
        /// </summary>
        public int[][] char_polygons { get; set; }
        /// <summary>
        /// 识别结果在方向矫正后图片中的坐标。int32数组，[x1, y1, x2, y2]分别表示识别结果的左上角与右下角坐标，相对于原图未旋转的坐标。
        /// </summary>
        public int[] position { get; set; }
        /// <summary>
        /// 每个文字在方向矫正后图像上的中心点坐标。
        /// </summary>
        public int[][] char_centers { get; set; }
        /// <summary>
        /// 识别结果字符串。
        /// </summary>
        public string text { get; set; }
    }
    /// <summary>
    /// Per its own doc, whole_text exists only when single-character confidence was requested, so
    /// it can be null while lines is filled.
    /// </summary>
    public class textInWordsResult
    {
        /// <summary>
        /// 输入图像方向矫正后的图片高度。int32。
        /// </summary>
        public int rotated_image_height { get; set; }
        /// <summary>
        /// 文字框相对于原图的旋转角度。float32，旋转角度表示为[-90, 90]。
        /// </summary>
        public decimal image_angle { get; set; }
        /// <summary>
        /// 输入图像方向矫正后的图片宽度。int32。
        /// </summary>
        public int rotated_image_width { get; set; }
        /// <summary>
        /// 识别结果整图文本。按行存储，\n为换行符，仅return_single_character_confidence为true时返回，否则不返回该字段。当return_single_character_confidence为false时，不支持返回整体文本。
        /// </summary>
        public string whole_text { get; set; }
        /// <summary>
        /// 按行识别结果。
        /// </summary>
        public textInWordsResultLines[] lines { get; set; }
        /// <summary>
        /// 静态key-value表。目前第一个为文字颜色属性，第二个为背景颜色属性。value_range: [0, 2]。0：image_info不存在，暂不支持识别；1：深色；2：浅色。
        /// </summary>
        public string[] property_map { get; set; }
    }
    /// <summary>
    /// Both message and code come from the service, and result may be missing when code reports an
    /// error.
    /// </summary>
    public class textInOcrResult
    {
        /// <summary>
        /// 直接输出字典。
        /// </summary>
        public textInWordsResult result { get; set; }
        /// <summary>
        /// 友好的信息，直接输出。
        /// </summary>
        public string message { get; set; }
        /// <summary>
        /// 空字符串表示错误消息为空，非空字符串表示错误消息非空
        /// </summary>
        public string code { get; set; }
    }
    //阿里云OCR--------------------
    public class aliOcrWord
    {
        /// <summary>
        /// Aliyun entries carry only the recognized text, with no position or confidence, unlike
        /// the Baidu and TextIn results above.
        /// </summary>
        public string word { get; set; }
    }
    public class aliOcrData
    {
        public aliOcrWord[] ret { get; set; }
    }
}
