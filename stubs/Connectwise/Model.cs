// Stand-in for the model part of ConnectWise's SDK (not the vendor's code): the records the ConnectWise PSA
// plugin reads and writes, with only the fields it uses, sent and read as JSON (camelCase, enums as names).
namespace Connectwise.Model;

public class ChargeCode
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

/// <summary>A reference to a member (its id) inside another record.</summary>
public class MemberReference
{
    public int Id { get; set; }
    public string? Identifier { get; set; }
}

public class Ticket
{
    public int Id { get; set; }
    public string? Summary { get; set; }
    public MemberReference? Owner { get; set; }
}

public class ProjectTicket
{
    public int Id { get; set; }
    public string? Summary { get; set; }
    public MemberReference? Owner { get; set; }
}

public class MemberInfo
{
    public int Id { get; set; }
    public string Identifier { get; set; } = "";
}

public class MyMemberInfo
{
    public int Id { get; set; }
    public string Identifier { get; set; } = "";
}

public class PatchOperation
{
    public string Op { get; set; } = "";
    public string Path { get; set; } = "";
    public object? Value { get; set; }
}

public class TicketReference
{
    public string? Summary { get; set; }
}

public class WorkTypeReference
{
    public string? Name { get; set; }
}

public class TimeEntry
{
    public enum ChargeToTypeEnum { ServiceTicket, ProjectTicket, ChargeCode, Activity }

    public enum BillableOptionEnum { Billable, DoNotBill }

    public int Id { get; set; }
    public int? ChargeToId { get; set; }
    public ChargeToTypeEnum? ChargeToType { get; set; }
    public MemberReference? Member { get; set; }
    public TicketReference? Ticket { get; set; }
    public WorkTypeReference? WorkType { get; set; }
    public string? Notes { get; set; }
    public DateTime TimeStart { get; set; }
    public double? ActualHours { get; set; }
    public BillableOptionEnum? BillableOption { get; set; }
}
