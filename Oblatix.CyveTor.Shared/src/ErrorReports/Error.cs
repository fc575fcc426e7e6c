using System.Runtime.Serialization;

namespace Oblatix.CyveTor.Shared.ErrorReports;

/// <summary>
/// The error of an error report: its kind ("Javascript", an exception type) and message.
/// </summary>
[DataContract(Namespace = ErrorReport.XmlNamespace)]
public class Error
{
    [DataMember(Order = 1)]
    public string? ErrorType { get; set; }

    [DataMember(Order = 2)]
    public string? Message { get; set; }

    [DataMember(Order = 3, EmitDefaultValue = false)]
    public string? StackTrace { get; set; }
}
