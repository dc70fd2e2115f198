/*
 * The school's document store (table Documents): files kept in the database with their target
 * group (Scope: whole school, class, offering or child), an internal flag and, once uploaded to
 * the parent portal, the portal's id and the upload time. Lists load without the file content;
 * the content is read per document when it is opened or published.
 */
using GTPPersistence.Repositories.Context;
using Microsoft.EntityFrameworkCore;

namespace GTPPersistence.Repositories
{
    /// <summary>
    /// One stored document. Scope uses the values of GTP.Entities.DocumentScope; only the id that
    /// matches the scope is set.
    /// </summary>
    public class Document
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public long FileSize { get; set; }
        public byte[] Content { get; set; }
        public int Scope { get; set; }
        public int? SchoolClassId { get; set; }
        public int? OfferingId { get; set; }
        public int? StudentId { get; set; }
        public bool IsInternal { get; set; }
        public string? OnlineDocumentId { get; set; }
        public DateTime? OnlinePublishedAt { get; set; }
        public string? Note { get; set; }
        public string? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class DocumentRepository
    {
        private readonly ApplicationDbContext _context;

        public DocumentRepository(ApplicationDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// All documents without their content, newest first.
        /// </summary>
        public async Task<List<Document>> GetAllInfosAsync()
            => await _context.Documents.AsNoTracking()
                .OrderByDescending(d => d.CreatedAt)
                .Select(d => new Document
                {
                    Id = d.Id,
                    Title = d.Title,
                    FileName = d.FileName,
                    ContentType = d.ContentType,
                    FileSize = d.FileSize,
                    Scope = d.Scope,
                    SchoolClassId = d.SchoolClassId,
                    OfferingId = d.OfferingId,
                    StudentId = d.StudentId,
                    IsInternal = d.IsInternal,
                    OnlineDocumentId = d.OnlineDocumentId,
                    OnlinePublishedAt = d.OnlinePublishedAt,
                    Note = d.Note,
                    CreatedBy = d.CreatedBy,
                    CreatedAt = d.CreatedAt
                })
                .ToListAsync();

        public Task<byte[]?> GetContentAsync(int id)
            => _context.Documents.Where(d => d.Id == id).Select(d => (byte[]?)d.Content).FirstOrDefaultAsync();

        public async Task AddAsync(Document document)
        {
            _context.Documents.Add(document);
            await _context.SaveChangesAsync();
        }

        public Task DeleteAsync(int id)
            => _context.Documents.Where(d => d.Id == id).ExecuteDeleteAsync();

        public Task SetIsInternalAsync(int id, bool isInternal)
            => _context.Documents.Where(d => d.Id == id)
                .ExecuteUpdateAsync(s => s.SetProperty(d => d.IsInternal, isInternal));

        /// <summary>
        /// Records the portal copy; null for both clears it after the copy was withdrawn.
        /// </summary>
        public Task SetOnlinePublicationAsync(int id, string? onlineDocumentId, DateTime? publishedAt)
            => _context.Documents.Where(d => d.Id == id)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(d => d.OnlineDocumentId, onlineDocumentId)
                    .SetProperty(d => d.OnlinePublishedAt, publishedAt));

        /// <summary>
        /// Changes title, target group, note, author and the internal flag; file name, type and
        /// content are replaced only when a new file is given (content not null).
        /// </summary>
        public async Task UpdateMetadataAsync(int id, string title, int scope, int? schoolClassId, int? offeringId, int? studentId,
            string? note, string createdBy, bool isInternal, string? fileName = null, string? contentType = null, byte[]? content = null)
        {
            var document = await _context.Documents.FirstOrDefaultAsync(d => d.Id == id)
                ?? throw new DbUpdateConcurrencyException($"Document {id} no longer exists.");
            document.Title = title;
            document.Scope = scope;
            document.SchoolClassId = schoolClassId;
            document.OfferingId = offeringId;
            document.StudentId = studentId;
            document.Note = note;
            document.CreatedBy = createdBy;
            document.IsInternal = isInternal;
            if (content != null)
            {
                document.FileName = fileName ?? document.FileName;
                document.ContentType = contentType ?? document.ContentType;
                document.Content = content;
                document.FileSize = content.LongLength;
            }
            await _context.SaveChangesAsync();
        }
    }
}
