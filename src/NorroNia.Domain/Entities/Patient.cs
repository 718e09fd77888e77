/*
 * Holds a patient's identity, contact details, body measurements, clinical text and reminder
 * consent, plus lists of their scans, insole projects and analyses. FullName, Initials and Age are
 * computed on every read from the name and birth-date fields, so they always match the current
 * values.
 */
using System;
using System.Collections.Generic;
using NorroNia.Domain.Enums;

namespace NorroNia.Domain.Entities;

public class Patient
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    /// <summary>
    /// The default birth date is today minus 30 years, taken when the object is built.
    /// </summary>
    public DateTime DateOfBirth { get; set; } = DateTime.Today.AddYears(-30);
    public Gender Gender { get; set; }
    public string Dni { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public double? WeightKg { get; set; }
    public double? HeightCm { get; set; }
    public FootAffected FootAffected { get; set; } = FootAffected.Both;
    public string Diagnosis { get; set; } = string.Empty;
    public string Pathology { get; set; } = string.Empty;
    public string ClinicalNotes { get; set; } = string.Empty;
    /// <summary>Acepta recibir recordatorios de cita por email.</summary>
    public bool AcceptsEmail { get; set; } = true;
    /// <summary>Acepta recordatorios por WhatsApp.</summary>
    public bool AcceptsWhatsApp { get; set; } = false;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Trim removes the separating space when either name part is empty.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();

    public string Initials
    {
        get
        {
            // Each part contributes its first character in upper case, or nothing if it is blank.
            // With FirstName "ana" and an empty LastName, the result is "A". With both blank, it
            // is "?".
            string a = string.IsNullOrWhiteSpace(FirstName) ? "" : FirstName[0].ToString().ToUpperInvariant();
            string b = string.IsNullOrWhiteSpace(LastName) ? "" : LastName[0].ToString().ToUpperInvariant();
            return (a + b).Length > 0 ? a + b : "?";
        }
    }

    public int Age
    {
        get
        {
            var hoy = DateTime.Today;
            int edad = hoy.Year - DateOfBirth.Year;
            // One year is subtracted if this year's birthday has not yet come. Someone born in
            // June, checked in March 24 calendar years later, gets 24 − 1 = 23.
            if (DateOfBirth.Date > hoy.AddYears(-edad)) edad--;
            return edad;
        }
    }

    public List<ScanRecord> Scans { get; set; } = new();
    public List<InsoleProjectRecord> InsoleProjects { get; set; } = new();
    public List<ClinicalAnalysis> Analyses { get; set; } = new();
}
