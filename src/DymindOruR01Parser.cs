using System;
using System.Globalization;
using System.Linq;
using System.Text;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Models;

namespace DymindHematology.Parsers
{
    /// <summary>Reads a Dymind ORU^R01 into an AnalysisResult; histograms and scattergrams (ED) are left out.</summary>
    public class DymindOruR01Parser
    {
        private static readonly string[] TimestampFormats = { "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMdd" };

        public AnalysisResult? Parse(byte[] data)
        {
            string text = Encoding.UTF8.GetString(data.Where(b => b != Mllp.StartBlock && b != Mllp.EndBlock).ToArray());
            var segments = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split('|')).ToList();
            var msh = segments.FirstOrDefault(f => f[0] == "MSH");
            // MSH-1 is the field separator itself, so MSH-n stands at index n - 1.
            if (msh == null || !Field(msh, 8).StartsWith("ORU^R01"))
                return null;

            var result = new AnalysisResult { AnalysisDateTime = ParseTimestamp(Field(msh, 6)) ?? DateTime.Now };
            var obr = segments.FirstOrDefault(f => f[0] == "OBR");
            if (obr != null)
            {
                result.SpecimenId = Field(obr, 3).Split('^')[0];
                result.AnalysisDateTime = ParseTimestamp(Field(obr, 7)) ?? result.AnalysisDateTime;
                string sampleType = Field(obr, 15);
                result.SampleType = sampleType.Length > 0 ? sampleType : null;
            }
            foreach (var obx in segments.Where(f => f[0] == "OBX" && Field(f, 2) != "ED"))
            {
                var id = Field(obx, 3).Split('^');
                string name = id.Length > 1 && id[1].Length > 0 ? id[1] : id[0];
                result.Results[name] = Field(obx, 5);
            }
            return result;
        }

        private static string Field(string[] fields, int index) => index < fields.Length ? fields[index] : "";

        private static DateTime? ParseTimestamp(string value)
        {
            // Precision and time zone suffixes (".123", "+0300") are not needed for the result time.
            string digits = new string(value.TakeWhile(char.IsDigit).ToArray());
            return DateTime.TryParseExact(digits, TimestampFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
                ? time : (DateTime?)null;
        }
    }
}
