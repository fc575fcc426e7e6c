/*
 * Describes one mail attachment. When Name was never set, it falls back to the file-name part of
 * FileName.
 */
namespace Oblatix.CyveTor.Server.Mailing;

public class Attachment {
	public string? ContentId { get; set; }
	public string? ContentType { get; set; }
	public string? FileName { get; set; }
	private string? _name;

	public string? Name {
		get {
			return _name ?? Path.GetFileName(FileName);
		}
		set {
			_name = value;
		}
	}
	public bool IsInline { get; set; }
}
