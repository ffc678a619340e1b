/*
 * Command-line driver that reads the image file named by the sixth argument and passes it with the
 * first five arguments to OCR.ocrCall. It prints the returned flag, the error message and both
 * JSON results, then exits with 0 on success or 1 on failure.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using GarmeVo;

// OCR识别调用示例: PARTNER_ID PARTNER_KEY BUILDING_ID STORE_CODE OCR_TYPE IMAGE [VENDOR]
if (args.Length < 6)
{
    Console.WriteLine("usage: example PARTNER_ID PARTNER_KEY BUILDING_ID STORE_CODE OCR_TYPE IMAGE [VENDOR]");
    // Exit code 2 marks a usage error, apart from a failed call.
    return 2;
}
// An optional seventh argument is stored in the static OCR.ocrVenderName before ocrCall runs.
if (args.Length > 6) OCR.ocrVenderName = args[6];
JObject ocrResult = new JObject();
JObject identifyResult = new JObject();
string errMsg = "";
bool ok = OCR.ocrCall(args[0], args[1], args[2], args[3], args[4], File.ReadAllBytes(args[5]), ref ocrResult, ref identifyResult, ref errMsg);
Console.WriteLine("return: " + ok);
Console.WriteLine("errMsg: " + errMsg);
Console.WriteLine("ocrResult: " + ocrResult);
Console.WriteLine("identifyResult: " + identifyResult);
return ok ? 0 : 1;
