using System.Runtime.Serialization;

namespace Oblatix.CyveTor.Shared.ErrorReports;

/// <summary>
/// An error report as sent to the error report service (XML, DataContractSerializer): which
/// application and version, on what system, the error, and the reporter's e-mail and comment.
/// </summary>
[DataContract(Namespace = XmlNamespace)]
public class ErrorReport
{
    public const string XmlNamespace = "urn:cyvetor:error-reports";

    [DataMember(Order = 1)]
    public string ApplicationId { get; set; } = "";

    [DataMember(Order = 2, EmitDefaultValue = false)]
    public string? InstallationId { get; set; }

    [DataMember(Order = 3)]
    public DateTime UtcTime { get; set; }

    [DataMember(Order = 4)]
    public string? OperatingSystem { get; set; }

    [DataMember(Order = 5)]
    public string? RuntimeVersion { get; set; }

    [DataMember(Order = 6)]
    public Error? Error { get; set; }

    [DataMember(Order = 7, EmitDefaultValue = false)]
    public string? EmailAddress { get; set; }

    [DataMember(Order = 8, EmitDefaultValue = false)]
    public string? Comment { get; set; }
}
