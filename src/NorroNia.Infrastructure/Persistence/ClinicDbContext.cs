/*
 * Maps the clinic's entities to Entity Framework Core tables, setting keys, text length limits,
 * indexes and what happens to dependent rows on delete. Deleting a patient cascades to their
 * scans, insole projects, analyses, appointments and work orders. Deleting a scan only clears the
 * link from projects and analyses that pointed to it.
 */
using Microsoft.EntityFrameworkCore;
using NorroNia.Domain.Entities;

namespace NorroNia.Infrastructure.Persistence;

public class ClinicDbContext : DbContext
{
    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access instead of holding a stored set, and
    /// resolves against the model configured in OnModelCreating.
    /// </summary>
    public DbSet<Patient> Patients => Set<Patient>();
    public DbSet<ScanRecord> Scans => Set<ScanRecord>();
    public DbSet<InsoleProjectRecord> InsoleProjects => Set<InsoleProjectRecord>();
    public DbSet<ClinicalAnalysis> Analyses => Set<ClinicalAnalysis>();
    public DbSet<Appointment> Appointments => Set<Appointment>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();
    public DbSet<WorkOrder> WorkOrders => Set<WorkOrder>();
    public DbSet<AppUser> Users => Set<AppUser>();
    public DbSet<AccessLogEntry> AccessLog => Set<AccessLogEntry>();

    /// <summary>
    /// Provider and connection details come entirely from the options passed in; the constructor
    /// adds no configuration of its own.
    /// </summary>
    public ClinicDbContext(DbContextOptions<ClinicDbContext> options) : base(options) { }

    protected override void OnModelCreating(ModelBuilder mb)
    {
        mb.Entity<Patient>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.FirstName).HasMaxLength(120);
            e.Property(x => x.LastName).HasMaxLength(120);
            e.Property(x => x.Dni).HasMaxLength(20);
            e.Property(x => x.Email).HasMaxLength(200);
            // Colecciones navegables del paciente, con borrado en cascada.
            e.HasMany(x => x.Scans).WithOne(s => s.Patient).HasForeignKey(s => s.PatientId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.InsoleProjects).WithOne(s => s.Patient).HasForeignKey(s => s.PatientId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.Analyses).WithOne(s => s.Patient).HasForeignKey(s => s.PatientId).OnDelete(DeleteBehavior.Cascade);
        });
        mb.Entity<ScanRecord>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.OriginalFileName).HasMaxLength(260);
            e.Property(x => x.StoredFilePath).HasMaxLength(500);
        });
        mb.Entity<InsoleProjectRecord>(e =>
        {
            e.HasKey(x => x.Id);
            // SetNull keeps the project when its scan is deleted and only clears ScanId, so that
            // key has to accept null.
            e.HasOne(x => x.Scan).WithMany().HasForeignKey(x => x.ScanId).OnDelete(DeleteBehavior.SetNull);
        });
        mb.Entity<ClinicalAnalysis>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasOne(x => x.Scan).WithMany().HasForeignKey(x => x.ScanId).OnDelete(DeleteBehavior.SetNull);
        });
        mb.Entity<Appointment>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.AppointmentType).HasMaxLength(60);
            e.Property(x => x.Status).HasMaxLength(20);
            e.Property(x => x.Color).HasMaxLength(10);
            // WithMany() has no navigation collection on Patient, yet deleting the patient still
            // removes their appointments through the cascade.
            e.HasOne(x => x.Patient).WithMany().HasForeignKey(x => x.PatientId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => x.StartUtc);
        });
        mb.Entity<WorkOrder>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Title).HasMaxLength(200);
            e.Property(x => x.Status).HasMaxLength(20);
            e.HasOne(x => x.Patient).WithMany().HasForeignKey(x => x.PatientId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => x.Status);
        });
        mb.Entity<AppUser>(e =>
        {
            e.ToTable("Users");
            e.HasKey(x => x.Id);
            e.Property(x => x.UserName).HasMaxLength(60);
            // The unique index makes the database reject a second user with the same UserName when
            // saving.
            e.HasIndex(x => x.UserName).IsUnique();
        });
        mb.Entity<AccessLogEntry>(e =>
        {
            e.ToTable("AccessLog");
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.Time);
        });
        mb.Entity<AppSetting>(e =>
        {
            // The setting's own Key string is the primary key, up to 80 characters, so there is
            // one row per key and inserting an existing key fails.
            e.HasKey(x => x.Key);
            e.Property(x => x.Key).HasMaxLength(80);
            e.Property(x => x.Value).HasMaxLength(2000);
        });
    }
}
