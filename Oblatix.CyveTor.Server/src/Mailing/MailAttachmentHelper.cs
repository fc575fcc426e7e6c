/*
 * Defines the inline PNG images used by mail templates. Each one points at a file in the assets
 * folder under the file server's content folder and carries a ContentId for referencing it.
 * GetTemplateImages returns the shared set of four logo and social images, suitable for Mail's
 * constructor. The chevron and tag images are exposed as separate fields outside that set.
 */
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.Http;

namespace Oblatix.CyveTor.Server.Mailing;

public static class MailAttachmentHelper {
	/// <summary>
	/// This field must stay declared before the attachment fields. Static fields initialize in
	/// textual order, and every FileName below reads it.
	/// </summary>
	private static readonly string ImagesFolder = Path.Combine(FileServer.ContentFolder, "assets");

	/// <summary>
	/// These instances are static and mutable. Any change to one is seen by every mail that uses
	/// it, even though Mail copies the list itself.
	/// </summary>
	private static readonly IReadOnlyList<Attachment> MjmlAttachments = [
		new () {
			ContentId = "logoWithName",
			ContentType = MediaTypes.ImagePng,
			FileName = Path.Combine(ImagesFolder, "logo-with-name.png"),
			IsInline = true,
			Name = "CyveTor"
		},
		new () {
			ContentId = "facebook",
			ContentType = MediaTypes.ImagePng,
			FileName = Path.Combine(ImagesFolder, "facebook.png"),
			IsInline = true,
			Name = "Facebook"
		},
		new () {
			ContentId = "xSocial",
			ContentType = MediaTypes.ImagePng,
			FileName = Path.Combine(ImagesFolder, "x.png"),
			IsInline = true,
			Name = "X"
		},
		new () {
			ContentId = "youtube",
			ContentType = MediaTypes.ImagePng,
			FileName = Path.Combine(ImagesFolder, "youtube.png"),
			IsInline = true,
			Name = "YouTube"
		}
	];

	public static readonly Attachment ChevronLeftMjml = new () {
		ContentId = "chevron-left",
		ContentType = MediaTypes.ImagePng,
		FileName = Path.Combine(ImagesFolder, "chevron-left.png"),
		IsInline = true,
		Name = "ChevronLeft"
	};

	public static readonly Attachment ChevronRightMjml = new () {
		ContentId = "chevron-right",
		ContentType = MediaTypes.ImagePng,
		FileName = Path.Combine(ImagesFolder, "chevron-right.png"),
		IsInline = true,
		Name = "ChevronRight"
	};

	public static readonly Attachment TagColoredMjml = new () {
		ContentId = "tag-colored",
		ContentType = MediaTypes.ImagePng,
		FileName = Path.Combine(ImagesFolder, "tag-colored.png"),
		IsInline = true,
		Name = "TagColored"
	};

	public static IReadOnlyList<Attachment> GetTemplateImages() => MjmlAttachments;
}
