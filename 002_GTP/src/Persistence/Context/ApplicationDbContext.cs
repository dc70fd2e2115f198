/*
 * The program's EF Core context over the SQLite file. Tables and column names are the ones the
 * program's own SQL uses (Students, SchoolClasses, Teachers, Offerings, Participations with its
 * Student_Id column, OfferingSchoolClasses ...). Every BaseEntity row carries LastModified as its
 * concurrency token, so an UPDATE or DELETE of a row another workstation changed in between finds
 * no row and ends in DbUpdateConcurrencyException. The tables that only raw SQL reads and writes
 * (AttendanceEntries, CourseRecords) are created by SchemaUpgradeService.
 */
using GTP.Entities;
using GTPPersistence.Extensions;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace GTPPersistence.Repositories.Context
{
    public class ApplicationDbContext : DbContext
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
        {
        }

        public DbSet<Student> Students => Set<Student>();
        public DbSet<SchoolClass> SchoolClasses => Set<SchoolClass>();
        public DbSet<Teacher> Teachers => Set<Teacher>();
        public DbSet<Offering> Offerings => Set<Offering>();
        public DbSet<Participation> Participations => Set<Participation>();
        public DbSet<OfferingSchoolClass> OfferingSchoolClasses => Set<OfferingSchoolClass>();
        public DbSet<AdHocOffering> AdHocOfferings => Set<AdHocOffering>();
        public DbSet<AdHocOfferingSchoolClass> AdHocOfferingSchoolClasses => Set<AdHocOfferingSchoolClass>();
        public DbSet<TeacherDocument> TeacherDocuments => Set<TeacherDocument>();
        public DbSet<Document> Documents => Set<Document>();
        public DbSet<BackupInfo> Backups => Set<BackupInfo>();
        public DbSet<AppSettings> AppSettings => Set<AppSettings>();
        public DbSet<ContactInformation> ContactInformations => Set<ContactInformation>();
        public DbSet<OfferingTypeLabels> OfferingTypeLabels => Set<OfferingTypeLabels>();

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // The entities are compiled with nullable annotations; a string without "?" is still
            // optional in the database, as the program stores null texts everywhere.
            configurationBuilder.Conventions.Remove(typeof(NonNullableReferencePropertyConvention));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Teacher>().ToTable("Teachers");
            modelBuilder.Entity<SchoolClass>(b =>
            {
                b.ToTable("SchoolClasses");
                b.HasOne(c => c.Teacher).WithMany().HasForeignKey(c => c.TeacherId).OnDelete(DeleteBehavior.SetNull);
            });
            modelBuilder.Entity<Student>(b =>
            {
                b.ToTable("Students");
                b.HasOne(s => s.SchoolClass).WithMany().HasForeignKey(s => s.SchoolClassId).OnDelete(DeleteBehavior.SetNull);
                b.HasMany(s => s.Participations).WithOne(p => p.Student).HasForeignKey(p => p.StudentId).OnDelete(DeleteBehavior.Cascade);
                // The pickup persons are kept with the child as one JSON text.
                b.Property(s => s.PickupAuthorizations).HasConversion(
                    list => JsonSerializer.Serialize(list, JsonSerializerOptions.Default),
                    json => JsonSerializer.Deserialize<List<PickupAuthorization>>(json, JsonSerializerOptions.Default) ?? new List<PickupAuthorization>(),
                    new ValueComparer<List<PickupAuthorization>>(
                        (a, b) => JsonSerializer.Serialize(a, JsonSerializerOptions.Default) == JsonSerializer.Serialize(b, JsonSerializerOptions.Default),
                        list => list.Count,
                        list => JsonSerializer.Deserialize<List<PickupAuthorization>>(JsonSerializer.Serialize(list, JsonSerializerOptions.Default), JsonSerializerOptions.Default)!));
            });
            modelBuilder.Entity<Offering>(b =>
            {
                b.ToTable("Offerings");
                b.HasOne(o => o.Teacher).WithMany().HasForeignKey(o => o.TeacherId).OnDelete(DeleteBehavior.SetNull);
                b.HasMany(o => o.OfferingSchoolClasses).WithOne(l => l.Offering).HasForeignKey(l => l.OfferingId).OnDelete(DeleteBehavior.Cascade);
            });
            modelBuilder.Entity<Participation>(b =>
            {
                b.ToTable("Participations");
                // The program's SQL (AI tools, imports of older files) reads this column as Student_Id.
                b.Property(p => p.StudentId).HasColumnName("Student_Id");
                b.HasOne(p => p.Offering).WithMany().HasForeignKey(p => p.OfferingId).OnDelete(DeleteBehavior.Cascade);
            });
            modelBuilder.Entity<OfferingSchoolClass>(b =>
            {
                b.ToTable("OfferingSchoolClasses");
                b.Property<int>("Id");
                b.HasKey("Id");
                b.HasOne(l => l.SchoolClass).WithMany().HasForeignKey(l => l.SchoolClassId).OnDelete(DeleteBehavior.Cascade);
            });
            modelBuilder.Entity<AdHocOffering>(b =>
            {
                b.ToTable("AdHocOfferings");
                b.HasOne(o => o.Teacher).WithMany().HasForeignKey(o => o.TeacherId).OnDelete(DeleteBehavior.SetNull);
                b.HasMany(o => o.AdHocOfferingSchoolClasses).WithOne(l => l.AdHocOffering).HasForeignKey(l => l.AdHocOfferingId).OnDelete(DeleteBehavior.Cascade);
            });
            modelBuilder.Entity<AdHocOfferingSchoolClass>(b =>
            {
                b.ToTable("AdHocOfferingSchoolClasses");
                b.Property<int>("Id");
                b.HasKey("Id");
                b.HasOne(l => l.SchoolClass).WithMany().HasForeignKey(l => l.SchoolClassId).OnDelete(DeleteBehavior.Cascade);
            });
            modelBuilder.Entity<TeacherDocument>(b =>
            {
                b.ToTable("TeacherDocuments");
                b.HasOne<Teacher>().WithMany().HasForeignKey(d => d.TeacherId).OnDelete(DeleteBehavior.Cascade);
            });
            modelBuilder.Entity<Document>().ToTable("Documents");
            modelBuilder.Entity<BackupInfo>().ToTable("Backups");
            modelBuilder.Entity<AppSettings>(b =>
            {
                b.ToTable("AppSettings");
                // One row with Id 1, written with that Id by every workstation.
                b.Property(a => a.Id).ValueGeneratedNever();
            });
            modelBuilder.Entity<ContactInformation>().ToTable("ContactInformations");
            modelBuilder.Entity<OfferingTypeLabels>().ToTable("OfferingTypeLabels");

            // Rows written by plain SQL (the sample school) get a stamp from the database.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes()
                .Where(t => typeof(BaseEntity).IsAssignableFrom(t.ClrType)))
            {
                modelBuilder.Entity(entityType.ClrType).Property(nameof(BaseEntity.LastModified))
                    .IsConcurrencyToken()
                    .HasDefaultValueSql("CURRENT_TIMESTAMP");
            }
        }

        /// <summary>
        /// Opens the file (creating it when missing) and sets the journal mode: WAL for a local
        /// file, the rollback journal on network shares and WebDAV, where WAL's shared memory does
        /// not work across machines. A file that cannot be opened fails here with its SQLite error.
        /// </summary>
        public async Task ApplySqliteOptimizationsAsync()
        {
            var dataSource = new SqliteConnectionStringBuilder(Database.GetConnectionString()).DataSource;
            var journalMode = PersistenceServiceExtensions.IsNetworkPath(dataSource) ? "DELETE" : "WAL";

            await Database.OpenConnectionAsync();
            try
            {
                await Database.ExecuteSqlRawAsync($"PRAGMA journal_mode={journalMode};");
                await Database.ExecuteSqlRawAsync("PRAGMA synchronous=NORMAL;");
                await Database.ExecuteSqlRawAsync("PRAGMA busy_timeout=30000;");
            }
            finally
            {
                await Database.CloseConnectionAsync();
            }
        }
    }
}
