/*
 * Declares the asynchronous persistence contracts the application layer uses for its domain
 * entities, one interface per entity type. Most follow one shape: list all, fetch by Guid with a
 * nullable result when nothing matches, add returning the stored entity, update, delete by id and
 * count. Patient-scoped queries take the patient's Guid. Appointments add time-window, reminder
 * and conflict queries, and users add lookup by name plus an access log.
 */
using NorroNia.Domain.Entities;

namespace NorroNia.Application.Interfaces;

public interface IPatientRepository
{
    Task<List<Patient>> GetAllAsync();
    Task<Patient?> GetByIdAsync(Guid id);
    Task<List<Patient>> SearchAsync(string query);
    Task<Patient> AddAsync(Patient patient);
    Task UpdateAsync(Patient patient);
    Task DeleteAsync(Guid id);
    Task<int> CountAsync();
}

public interface IScanRepository
{
    Task<List<ScanRecord>> GetAllAsync();
    Task<List<ScanRecord>> GetByPatientAsync(Guid patientId);
    Task<ScanRecord?> GetByIdAsync(Guid id);
    Task<ScanRecord> AddAsync(ScanRecord scan);
    Task UpdateAsync(ScanRecord scan);
    Task DeleteAsync(Guid id);
    Task<int> CountAsync();
}

public interface IInsoleProjectRepository
{
    Task<List<InsoleProjectRecord>> GetAllAsync();
    Task<List<InsoleProjectRecord>> GetByPatientAsync(Guid patientId);
    Task<InsoleProjectRecord?> GetByIdAsync(Guid id);
    Task<InsoleProjectRecord> AddAsync(InsoleProjectRecord project);
    Task UpdateAsync(InsoleProjectRecord project);
    Task DeleteAsync(Guid id);
    Task<int> CountAsync();
}

public interface IClinicalAnalysisRepository
{
    Task<List<ClinicalAnalysis>> GetAllAsync();
    Task<List<ClinicalAnalysis>> GetByPatientAsync(Guid patientId);
    Task<ClinicalAnalysis?> GetByScanAsync(Guid scanId);
    Task<ClinicalAnalysis?> GetByIdAsync(Guid id);
    Task<ClinicalAnalysis> AddAsync(ClinicalAnalysis analysis);
    Task UpdateAsync(ClinicalAnalysis analysis);
    Task DeleteAsync(Guid id);
    Task<int> CountAsync();
}

public interface IAppointmentRepository
{
    Task<List<Appointment>> GetAllAsync();
    Task<Appointment?> GetByIdAsync(Guid id);
    /// <summary>
    /// Both window bounds are named as UTC, so callers pass converted values rather than local
    /// times.
    /// </summary>
    Task<List<Appointment>> GetInRangeAsync(DateTime fromUtc, DateTime toUtc);
    Task<List<Appointment>> GetByPatientAsync(Guid patientId);
    Task<List<Appointment>> GetUpcomingAsync(int max = 50);
    /// <summary>
    /// This and the WhatsApp variant below each take the current UTC time and are separate queries,
    /// one per reminder channel.
    /// </summary>
    Task<List<Appointment>> GetPendingRemindersAsync(DateTime nowUtc);
    Task<List<Appointment>> GetPendingWhatsAppRemindersAsync(DateTime nowUtc);
    /// <summary>
    /// The optional excludeId, null by default, names one appointment to leave out of the conflict
    /// result.
    /// </summary>
    Task<List<Appointment>> GetConflictsAsync(DateTime startUtc, DateTime endUtc, Guid? excludeId = null);
    Task<Appointment> AddAsync(Appointment a);
    Task UpdateAsync(Appointment a);
    Task DeleteAsync(Guid id);
    Task<int> CountAsync();
}

public interface IWorkOrderRepository
{
    Task<List<WorkOrder>> GetAllAsync();
    Task<List<WorkOrder>> GetByPatientAsync(Guid patientId);
    Task<WorkOrder?> GetByIdAsync(Guid id);
    Task<WorkOrder> AddAsync(WorkOrder order);
    Task UpdateAsync(WorkOrder order);
    Task DeleteAsync(Guid id);
}

public interface IUserRepository
{
    Task<int> CountAsync();
    Task<List<AppUser>> GetAllAsync();
    Task<AppUser?> GetByUserNameAsync(string userName);
    /// <summary>
    /// Unlike the AddAsync of the other repositories, this returns no entity.
    /// </summary>
    Task AddAsync(AppUser user);
    Task UpdateAsync(AppUser user);
    Task LogAsync(AccessLogEntry entry);
    /// <summary>
    /// The optional max defaults to 5000 and bounds how many log entries come back.
    /// </summary>
    Task<List<AccessLogEntry>> GetLogAsync(DateTime from, DateTime to, int max = 5000);
}
