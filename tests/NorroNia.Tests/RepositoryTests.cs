/*
 * Exercises each repository and the settings service against the clinic database. xUnit builds a
 * new instance for every test, so the constructor's ClinicDb.Fresh call runs before each one, and
 * the exact-count assertions start from the state it sets up. Each test adds rows through the
 * repositories, reads them back with their navigation data, then updates and deletes them,
 * checking how deletes reach dependent rows. The appointment, work order and user tests also check
 * query windows, result order, status transitions and cost figures with worked values.
 */
using NorroNia.Domain.Entities;
using NorroNia.Infrastructure.Persistence;
using NorroNia.Infrastructure.Repositories;
using NorroNia.Infrastructure.Services;

namespace NorroNia.Tests;

/// <summary>
/// Sharing the ClinicDb collection with the reminder tests stops xUnit from running any of them in
/// parallel over the same database.
/// </summary>
[Collection("ClinicDb")]
public class RepositoryTests
{
    private readonly PatientRepository _patients = new();
    private readonly ScanRepository _scans = new();
    private readonly InsoleProjectRepository _projects = new();
    private readonly ClinicalAnalysisRepository _analyses = new();

    /// <summary>
    /// Runs before every test method, because xUnit creates a new class instance for each one.
    /// </summary>
    public RepositoryTests() => ClinicDb.Fresh();

    [Fact]
    public async Task PatientsAreAddedFoundUpdatedAndDeletedWithTheirRecords()
    {
        // The second patient has only a phone, so it must match none of the searches below, and it
        // is the one left after the delete.
        var ana = await _patients.AddAsync(new Patient { FirstName = "Ana", LastName = "Ruiz", Dni = "11111111H", Email = "ana@correo.es", Phone = "600111222" });
        await _patients.AddAsync(new Patient { FirstName = "Pedro", LastName = "Sanz", Phone = "699000111" });
        var scan = await _scans.AddAsync(new ScanRecord { PatientId = ana.Id, OriginalFileName = "pie.stl" });
        await _projects.AddAsync(new InsoleProjectRecord { PatientId = ana.Id, ScanId = scan.Id });
        await _analyses.AddAsync(new ClinicalAnalysis { PatientId = ana.Id, ScanId = scan.Id });

        // GetByIdAsync returns the patient with its scans, projects and analyses loaded, and each
        // collection holds the single row added above.
        var full = await _patients.GetByIdAsync(ana.Id);
        Assert.Single(full!.Scans);
        Assert.Single(full.InsoleProjects);
        Assert.Single(full.Analyses);

        // Each query is part of one field of the first patient: the last name in upper case, the
        // ID number without its letter, the start of the email and the start of the phone. So
        // search ignores case and matches partial text.
        foreach (var query in new[] { "RUIZ", "11111111", "ana@correo", "600111" })
            Assert.Equal(ana.Id, Assert.Single(await _patients.SearchAsync(query)).Id);
        // A query of only whitespace returns both patients, as if no filter were given.
        Assert.Equal(2, (await _patients.SearchAsync(" ")).Count);

        ana.Scans.Clear();
        ana.InsoleProjects.Clear();
        ana.Analyses.Clear();
        ana.Phone = "611999888";
        // Only the phone change is read back after the update.
        await _patients.UpdateAsync(ana);
        Assert.Equal("611999888", (await _patients.GetByIdAsync(ana.Id))!.Phone);

        // Deleting the patient also removes its scans, projects and analyses. The phone-only
        // patient stays, which gives the count of one.
        await _patients.DeleteAsync(ana.Id);
        Assert.Equal(1, await _patients.CountAsync());
        Assert.Equal(0, await _scans.CountAsync());
        Assert.Equal(0, await _projects.CountAsync());
        Assert.Equal(0, await _analyses.CountAsync());
    }

    [Fact]
    public async Task ScansProjectsAndAnalysesKeepTheirRecordsWhenTheScanGoes()
    {
        var p = await _patients.AddAsync(new Patient { FirstName = "Eva" });
        var scan = await _scans.AddAsync(new ScanRecord { PatientId = p.Id, OriginalFileName = "izq.stl", VertexCount = 10 });
        var project = await _projects.AddAsync(new InsoleProjectRecord { PatientId = p.Id, ScanId = scan.Id, Name = "Deporte" });
        var analysis = await _analyses.AddAsync(new ClinicalAnalysis { PatientId = p.Id, ScanId = scan.Id, ArchIndex = 0.24 });

        // Reads load navigation references: a scan comes with its patient, a project comes with
        // its scan, and GetByScanAsync finds the analysis through its ScanId.
        Assert.Equal("Eva", (await _scans.GetByIdAsync(scan.Id))!.Patient!.FirstName);
        Assert.Single(await _scans.GetByPatientAsync(p.Id));
        Assert.Single(await _scans.GetAllAsync());
        Assert.Equal(analysis.Id, (await _analyses.GetByScanAsync(scan.Id))!.Id);
        Assert.Single(await _analyses.GetByPatientAsync(p.Id));
        Assert.Single(await _projects.GetByPatientAsync(p.Id));
        Assert.Equal(scan.Id, (await _projects.GetByIdAsync(project.Id))!.Scan!.Id);

        // Each entity is updated with its navigation references cleared, and the checks below read
        // back only the changed scalar value.
        scan.VertexCount = 20; scan.Patient = null;
        await _scans.UpdateAsync(scan);
        project.Status = "Exportada"; project.Patient = null; project.Scan = null;
        await _projects.UpdateAsync(project);
        analysis.RiskLevel = "Alto"; analysis.Patient = null; analysis.Scan = null;
        await _analyses.UpdateAsync(analysis);
        Assert.Equal(20, (await _scans.GetByIdAsync(scan.Id))!.VertexCount);
        Assert.Equal("Exportada", (await _projects.GetByIdAsync(project.Id))!.Status);
        Assert.Equal("Alto", (await _analyses.GetByIdAsync(analysis.Id))!.RiskLevel);

        // Deleting the scan leaves the project and the analysis in place with ScanId set to null,
        // so both outlive the scan they were made from.
        await _scans.DeleteAsync(scan.Id);
        Assert.Equal(0, await _scans.CountAsync());
        Assert.Null((await _projects.GetByIdAsync(project.Id))!.ScanId);
        Assert.Null((await _analyses.GetAllAsync()).Single().ScanId);

        await _projects.DeleteAsync(project.Id);
        await _analyses.DeleteAsync(analysis.Id);
        // The two counts, summed, must be zero after the two explicit deletes.
        Assert.Equal(0, await _projects.CountAsync() + await _analyses.CountAsync());
    }

    [Fact]
    public async Task AppointmentsQueriesRemindersAndConflicts()
    {
        var repo = new AppointmentRepository();
        var p = await _patients.AddAsync(new Patient { FirstName = "Rosa" });
        // All start times are offsets from one captured now: +24 h; +3 h confirmed, with its email
        // reminder already sent; +3 h cancelled; +30 h; and -5 h completed.
        var now = DateTime.UtcNow;
        var tomorrow = await repo.AddAsync(new Appointment { PatientId = p.Id, StartUtc = now.AddHours(24) });
        var confirmed = await repo.AddAsync(new Appointment { PatientId = p.Id, StartUtc = now.AddHours(3), Status = "Confirmada", ReminderEmailSent = true });
        await repo.AddAsync(new Appointment { PatientId = p.Id, StartUtc = now.AddHours(3), Status = "Cancelada" });
        await repo.AddAsync(new Appointment { PatientId = p.Id, StartUtc = now.AddHours(30) });
        await repo.AddAsync(new Appointment { PatientId = p.Id, StartUtc = now.AddHours(-5), Status = "Completada" });

        Assert.Equal(5, (await repo.GetAllAsync()).Count);
        Assert.Equal("Rosa", (await repo.GetByIdAsync(tomorrow.Id))!.Patient!.FirstName);
        // The window from now to now+4 h holds both +3 h appointments, so range queries include
        // cancelled ones.
        Assert.Equal(2, (await repo.GetInRangeAsync(now, now.AddHours(4))).Count);
        Assert.Equal(5, (await repo.GetByPatientAsync(p.Id)).Count);
        // Upcoming drops the cancelled appointment and the past completed one, leaving +3 h, +24 h
        // and +30 h.
        Assert.Equal(3, (await repo.GetUpcomingAsync()).Count);
        // Only the +24 h appointment is due an email reminder. The confirmed one already has
        // ReminderEmailSent set, and the +30 h one differs from +24 h only in time, so the
        // reminder window ends between 24 and 30 hours ahead.
        Assert.Equal(tomorrow.Id, Assert.Single(await repo.GetPendingRemindersAsync(now)).Id);
        var whatsApp = await repo.GetPendingWhatsAppRemindersAsync(now);
        // This query ignores ReminderEmailSent, so the confirmed appointment is included, and
        // results come in start order, +3 h before +24 h.
        Assert.Equal(new[] { confirmed.Id, tomorrow.Id }, whatsApp.Select(a => a.Id));

        // Se solapa con la confirmada (la cancelada no cuenta) salvo que se excluya.
        var conflicts = await repo.GetConflictsAsync(now.AddHours(3).AddMinutes(30), now.AddHours(4));
        Assert.Equal(confirmed.Id, Assert.Single(conflicts).Id);
        // A probe starting 30 minutes after the confirmed start still overlaps it, and one
        // starting 45 minutes after does not, so the confirmed appointment ends between those two
        // marks.
        Assert.Empty(await repo.GetConflictsAsync(now.AddHours(3).AddMinutes(45), now.AddHours(4)));
        // The third argument leaves out the appointment with that id, so even a window covering
        // its start finds nothing.
        Assert.Empty(await repo.GetConflictsAsync(now.AddHours(3), now.AddHours(4), confirmed.Id));

        tomorrow.Status = "Cancelada";
        await repo.UpdateAsync(tomorrow);
        // Cancelling the +24 h appointment takes upcoming from 3 to 2, so that query filters on
        // status and not on time alone.
        Assert.Equal(2, (await repo.GetUpcomingAsync()).Count);
        await repo.DeleteAsync(tomorrow.Id);
        Assert.Equal(4, await repo.CountAsync());
    }

    [Fact]
    public async Task WorkOrdersKeepTheirPatientAndFollowTheFlow()
    {
        var repo = new WorkOrderRepository();
        var p = await _patients.AddAsync(new Patient { FirstName = "Juan" });
        // Worked costs: 80 g at 25 per kg is 2, 4 h at 1.5 per hour is 6, and other cost adds 3,
        // for a total of 11. A price of 60 leaves a margin of 49, about 81.67 percent.
        var order = await repo.AddAsync(new WorkOrder { PatientId = p.Id, Patient = p, Grams = 80, FilamentPricePerKg = 25, PrintHours = 4, MachineCostPerHour = 1.5, OtherCost = 3, Price = 60 });
        // AddAsync hands back the same object with its Patient reference kept.
        Assert.Same(p, order.Patient);
        Assert.Equal(2 + 6 + 3, order.TotalCost, 6);
        Assert.Equal(49, order.Margin, 6);
        Assert.Equal(49 / 60.0 * 100, order.MarginPercent, 6);
        // With a price of zero, MarginPercent is 0 rather than the result of a division by zero.
        Assert.Equal(0, new WorkOrder().MarginPercent);

        var when = new DateTime(2026, 5, 1, 10, 0, 0);
        Assert.Equal(WorkOrder.Printing, order.NextStatus);
        // Jumping from the first stage straight to Finished also stamps PrintingAt with the same
        // time, while DeliveredAt stays null.
        order.MoveTo(WorkOrder.Finished, when);
        Assert.Equal((when, when, (DateTime?)null), (order.PrintingAt!.Value, order.FinishedAt!.Value, order.DeliveredAt));
        order.MoveTo(WorkOrder.Delivered, when.AddDays(1));
        // Later moves do not overwrite earlier stage times.
        Assert.Equal(when, order.PrintingAt);
        // Delivered is the last stage, so there is no next status.
        Assert.Null(order.NextStatus);
        // An unknown status name is ignored and leaves the order as it was.
        order.MoveTo("Perdida", when);
        Assert.Equal(WorkOrder.Delivered, order.Status);
        // Moving back to Printing clears the times of the later stages.
        order.MoveTo(WorkOrder.Printing, when);
        Assert.Null(order.FinishedAt);
        Assert.Null(order.DeliveredAt);

        await repo.UpdateAsync(order);
        // UpdateAsync keeps the Patient reference on the passed object, and GetAllAsync loads the
        // patient.
        Assert.Same(p, order.Patient);
        Assert.Equal(WorkOrder.Printing, (await repo.GetByIdAsync(order.Id))!.Status);
        Assert.Equal("Juan", Assert.Single(await repo.GetAllAsync()).Patient!.FirstName);
        Assert.Single(await repo.GetByPatientAsync(p.Id));
        await repo.DeleteAsync(order.Id);
        Assert.Empty(await repo.GetAllAsync());
    }

    [Fact]
    public async Task UsersAndTheirAccessLog()
    {
        var repo = new UserRepository();
        var user = new AppUser { UserName = "MGarcia", FullName = "María García" };
        await repo.AddAsync(user);
        await repo.AddAsync(new AppUser { UserName = "admin", FullName = "Administración", Role = AppUser.Admin });
        // This login time must survive UpdateAsync, which the lookup below checks.
        user.LastLoginAt = DateTime.Now;
        await repo.UpdateAsync(user);

        Assert.Equal(2, await repo.CountAsync());
        // Assert.Equal on sequences compares by position, so this also fixes the order that
        // GetAllAsync returns.
        Assert.Equal(new[] { "Administración", "María García" }, (await repo.GetAllAsync()).Select(u => u.FullName));
        // Lookup trims spaces and ignores case: the padded lower-case name finds the stored
        // mixed-case user.
        Assert.NotNull((await repo.GetByUserNameAsync("  mgarcia "))!.LastLoginAt);
        // An unknown user name gives null.
        Assert.Null(await repo.GetByUserNameAsync("otro"));

        var t = new DateTime(2026, 3, 2, 9, 0, 0);
        await repo.LogAsync(new AccessLogEntry { Time = t, UserName = "MGarcia", Action = "Abrir ficha" });
        await repo.LogAsync(new AccessLogEntry { Time = t.AddHours(2), UserName = "MGarcia", Action = "Exportar" });
        await repo.LogAsync(new AccessLogEntry { Time = t.AddDays(1), UserName = "admin", Action = "Entrar" });
        // Of the entries at t, t+2 h and t+1 day, the range t to t+1 day returns two, newest
        // first, so the upper bound is exclusive.
        var log = await repo.GetLogAsync(t, t.AddDays(1));
        Assert.Equal(new[] { "Exportar", "Abrir ficha" }, log.Select(e => e.Action));
        // max caps the result: three entries lie in the wider range, but only one comes back.
        Assert.Single(await repo.GetLogAsync(t, t.AddDays(2), max: 1));
    }

    [Fact]
    public async Task SettingsGetDefaultSetAndOverwrite()
    {
        var settings = new SettingsService();
        // A missing key returns the given default.
        Assert.Equal("por defecto", await settings.GetAsync("idioma", "por defecto"));
        Assert.Equal("", await settings.GetAsync("idioma"));
        await settings.SetAsync("idioma", "es");
        // Setting the same key twice overwrites the value instead of failing or keeping the first
        // one.
        await settings.SetAsync("idioma", "ca");
        Assert.Equal("ca", await settings.GetAsync("idioma", "por defecto"));
    }
}
