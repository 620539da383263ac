namespace EasyAnalyzerGateway.Core.Configuration
{
    /// <summary>
    /// What the Core parts read: where the adapter "ЕНОТ" listens and how this client names itself
    /// in the HL7 it sends.
    /// </summary>
    public class AdapterConfiguration
    {
        public string AdapterHost { get; set; } = "";
        public int AdapterPort { get; set; }
        public string EquipmentId { get; set; } = "";
        public string SendingApplication { get; set; } = "DYMIND";
    }
}
