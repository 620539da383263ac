/*
 * Turns one analysis result into an HL7 2.3.1 ORU^R01 message made of MSH, PID, OBR and one OBX
 * per analyte, each segment ended by CR, and returns it as UTF-8 bytes ready for MLLP framing.
 */
using System;
using System.Globalization;
using System.Text;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Adapters
{
    public static class Hl7MessageBuilder
    {
        /// <summary>Builds the unframed UTF-8 bytes of an ORU^R01 for the adapter.</summary>
        public static byte[] BuildHl7Message(AnalysisResult result, string specimenId, string equipmentId,
            string? patientId, string? patientName, string sendingApplication)
        {
            // Each message gets a fresh control id: the first 20 hex characters of a GUID without
            // dashes.
            string controlId = Guid.NewGuid().ToString("N").Substring(0, 20);
            var sb = new StringBuilder();
            sb.Append($"MSH|^~\\&|{sendingApplication}|{equipmentId}|||{DateTime.Now:yyyyMMddHHmmss}||ORU^R01|{controlId}|P|2.3.1\r");
            sb.Append($"PID|1||{patientId}||{patientName}\r");
            // 16 slots make OBR fields 1 to 15 addressable by index: 3 holds the specimen id, 7
            // the analysis time and 15 the sample type. Unset slots are null and join as empty
            // fields.
            var obr = new string[16];
            obr[0] = "OBR";
            obr[1] = "1";
            obr[3] = specimenId;
            obr[7] = result.AnalysisDateTime.ToString("yyyyMMddHHmmss");
            obr[15] = result.SampleType ?? "";
            sb.Append(string.Join("|", obr)).Append('\r');
            int setId = 1;
            foreach (var analyte in result.Results)
            {
                // Values that parse as invariant numbers, like 5.2 or 1e3, are typed NM; others,
                // such as "positive" or "5,2", are typed ST.
                string type = double.TryParse(analyte.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? "NM" : "ST";
                sb.Append($"OBX|{setId++}|{type}|{analyte.Key}||{analyte.Value}||||||F\r");
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
