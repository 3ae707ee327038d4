using System;
using System.Linq;
using System.Web.Script.Serialization;
using OutPOSt.Models;
using static OutPOSt.Infrastructure.SelfTestChecks;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// AED content of the details response: direct stamps with their serial numbers and product
    /// description, groups with products and barcode rows are read as sent, an absent list stays
    /// absent (not empty), and a malformed serial or a negative amount rejects the whole response.
    /// </summary>
    internal static class EExciseAedContentSelfTest
    {
        private const string Content =
            ",\"exciseStamps\":[{\"formTypeId\":3,\"amount\":2,\"serialNumber\":{\"from\":\"АА000001\",\"to\":\"АА000002\"},\"productDescription\":{\"productName\":\"Демонстраційний виріб\",\"barcode\":\"4820000000017\",\"uktzedCode\":\"2208\",\"alcoholDetails\":{\"volume\":0.5,\"abv\":40}}}]" +
            ",\"ugis\":[{\"ugiCode\":\"UGI-1\",\"ugiId\":\"77777777-7777-7777-7777-777777777777\",\"productDescriptions\":[{\"formTypeId\":3,\"amount\":1,\"productName\":\"Група\"}]}]" +
            ",\"barcodes\":[{\"barcode\":\"4820000000017\",\"amount\":3}]}";

        internal static void Run()
        {
            string fixture = EExciseAedReadSelfTest.DetailFixture;
            var plain = Parse(fixture);
            Check(plain.Content != null && plain.Content.DirectStamps == null && plain.Content.Groups == null && plain.Content.Barcodes == null, "Absent AED content was reported as empty lists.");
            var details = Parse(fixture.Substring(0, fixture.Length - 1) + Content);
            var stamp = details.Content.DirectStamps.Single();
            Check(stamp.Amount == 2 && stamp.Serials.Count == 2 && stamp.Serials[0].Value == "АА000001" && stamp.Product.Barcode == "4820000000017" && stamp.Product.AlcoholProvided, "Direct stamps were not read as sent.");
            Check(details.Content.Groups.Single().Products.Single().Amount == 1 && details.Content.Barcodes.Single().Amount == 3, "Groups or barcode rows were not read as sent.");
            Throws<InvalidOperationException>(() => Parse(fixture.Substring(0, fixture.Length - 1) + Content.Replace("\"to\":\"АА000002\"", "\"to\":5")), "A non-text serial number was accepted.");
            Throws<InvalidOperationException>(() => Parse(fixture.Substring(0, fixture.Length - 1) + Content.Replace("\"amount\":3", "\"amount\":-3")), "A negative barcode amount was accepted.");
        }

        private static EExciseDocumentDetails Parse(string json)
        {
            return EExciseAedJson.Details(EExciseAedJson.Object(new JavaScriptSerializer().DeserializeObject(json)));
        }
    }

    /// <summary>
    /// Saved XTrace validation report: the four error families are read in order, a family that
    /// is missing stays "not provided", the report is not bound to a document number by itself,
    /// and a family that is not a list or a missing total rejects the report.
    /// </summary>
    internal static class EExciseAedValidationSelfTest
    {
        private const string Report = "{\"aedNumber\":\"AED-DEMO-1\",\"createdAt\":\"2026-10-08T11:09:30Z\",\"totalErrors\":2," +
            "\"validationErrors\":[{\"errorCode\":101,\"errorTypeId\":1,\"errorType\":\"Демонстраційна помилка\",\"totalCount\":2,\"items\":[{\"value\":\"АА000001\",\"amount\":2}]}]," +
            "\"barcodeValidationErrors\":[],\"uktzedValidationErrors\":[]}";

        internal static void Run()
        {
            var report = Parse(Report);
            Check(report.TotalErrors == 2 && report.Families.Count == 4 && !report.NumberMatched, "The validation report header was not read as sent.");
            var general = report.Families[0].Groups.Single();
            Check(general.ErrorCode == 101 && general.TotalCount == 2 && general.Items.Single().Amount == 2, "The general error family was not read as sent.");
            Check(report.Families[1].Groups.Count == 0 && report.Families[3].Groups == null, "An empty family and a missing family were not told apart.");
            Throws<InvalidOperationException>(() => Parse(Report.Replace("\"barcodeValidationErrors\":[]", "\"barcodeValidationErrors\":\"none\"")), "A family that is not a list was accepted.");
            Throws<InvalidOperationException>(() => Parse(Report.Replace("\"totalErrors\":2,", string.Empty)), "A report without its total was accepted.");
        }

        private static EExciseDocumentValidation Parse(string json)
        {
            return EExciseAedJson.Validation(EExciseAedJson.Object(new JavaScriptSerializer().DeserializeObject(json)));
        }
    }

    internal static partial class EExciseAedSigningReviewSelfTest
    {
        /// <summary>
        /// Passes only when the action throws T (or a subclass) and, when given, the message
        /// carries the expected code; anything else fails the review test.
        /// </summary>
        private static void Expect<T>(Action action, string messageContains = null) where T : Exception
        {
            try
            {
                action();
            }
            catch (T exception)
            {
                if (messageContains == null || (exception.Message ?? string.Empty).Contains(messageContains)) return;
                throw new InvalidOperationException("AED signing review: unexpected failure " + exception.Message);
            }
            throw new InvalidOperationException("AED signing review: expected " + typeof(T).Name + ".");
        }
    }
}
