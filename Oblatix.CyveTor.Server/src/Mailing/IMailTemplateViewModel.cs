namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// A mail's view model: the Razor view that renders it (/Views/{TemplateName}.cshtml), its subject
/// and the files attached to it.
/// </summary>
public interface IMailTemplateViewModel
{
    string TemplateName { get; }

    string Subject { get; }

    IReadOnlyList<Attachment> Attachments { get; }
}
