using System;
using System.Collections.Generic;

namespace EasyAnalyzerGateway.Core.Models
{
    public class AnalysisResult
    {
        public string SpecimenId { get; set; } = "";
        public DateTime AnalysisDateTime { get; set; }
        public string? SampleType { get; set; }
        /// <summary>Analyte name to value, as the analyzer sent it.</summary>
        public Dictionary<string, string> Results { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>MSA-1 of the adapter's ACK: AA, AE, AR; Timeout when no ACK came.</summary>
    public enum AckStatus
    {
        Accepted,
        Error,
        Rejected,
        Timeout
    }

    public class SendResult
    {
        public bool Success { get; set; }
        public AckStatus Status { get; set; }
        public string Message { get; set; } = "";
        public string? RawAck { get; set; }
        public string? AckControlId { get; set; }
    }
}
