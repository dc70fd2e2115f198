/*
 * One row of the document list. Its identity and file data are init-only and fixed when the row is
 * created. Title is the only part that can change, and it raises change notification. The two
 * labels are worked out again from FileSize and UploadedAt on every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GTP.ViewModels;

/// <summary>
/// Display item for the document list.
/// A single class serves both uploaded documents (PendingContent = null) and
/// pending new documents (PendingContent = bytes).
/// </summary>
public partial class TeacherDocumentListItem : ObservableObject
{
	public int Id { get; init; }
	public string FileName { get; init; } = string.Empty;
	public bool IsPending { get; init; }
	public long FileSize { get; init; }
	public DateTime UploadedAt { get; init; }
	/// <summary>Non-null only for IsPending = true items (bytes waiting to be uploaded on save).</summary>
	public byte[]? PendingContent { get; init; }

	/// <summary>
	/// The toolkit generator turns this field into a public Title property that raises
	/// PropertyChanged when it is set.
	/// </summary>
	[ObservableProperty]
	private string _title = string.Empty;

	/// <summary>
	/// There is no change notification here, which is not needed because FileSize cannot change
	/// after the row is built.
	/// </summary>
	public string SizeLabel => Services.DocumentFileValidator.FormatSize(FileSize);
	public string DateLabel => UploadedAt.ToString("dd.MM.yyyy HH:mm");
}
