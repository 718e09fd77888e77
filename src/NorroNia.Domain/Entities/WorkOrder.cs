/*
 * Models a patient's print job that moves through a fixed four-step status sequence and derives
 * its costs and margin from stored quantities and rates. MoveTo and NextStatus both rely on the
 * position of a status within Flow.
 */
namespace NorroNia.Domain.Entities;

public class WorkOrder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PatientId { get; set; }
    public Patient? Patient { get; set; }

    public string Title { get; set; } = "Plantillas";

    public string Status { get; set; } = Designed;
    public const string Designed = "Diseñada";
    public const string Printing = "Imprimiendo";
    public const string Finished = "Terminada";
    public const string Delivered = "Entregada";

    /// <summary>
    /// Array order defines the sequence; an index here drives NextStatus and which stage timestamps
    /// MoveTo keeps.
    /// </summary>
    public static readonly string[] Flow = { Designed, Printing, Finished, Delivered };

    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public DateTime? PrintingAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public DateTime? DeliveredAt { get; set; }

    public double Grams { get; set; }
    public double PrintHours { get; set; }
    public double FilamentPricePerKg { get; set; }
    public double MachineCostPerHour { get; set; }
    public double OtherCost { get; set; }
    public double Price { get; set; }

    /// <summary>
    /// Grams become kilograms first, e.g. 250 g at 20 per kg gives 5.
    /// </summary>
    public double MaterialCost => Grams / 1000.0 * FilamentPricePerKg;
    public double MachineCost => PrintHours * MachineCostPerHour;
    public double TotalCost => MaterialCost + MachineCost + OtherCost;
    public double Margin => Price - TotalCost;
    /// <summary>
    /// Returns 0 when Price is zero or negative, avoiding a division by zero.
    /// </summary>
    public double MarginPercent => Price > 0 ? Margin / Price * 100.0 : 0;

    public string Files { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;

    /// <summary>Cita de revisión asociada, si la hay.</summary>
    public Guid? ReviewAppointmentId { get; set; }

    public string? NextStatus
    {
        get
        {
            int i = Array.IndexOf(Flow, Status);
            // Null when Status is the last step or is not in Flow.
            return i >= 0 && i < Flow.Length - 1 ? Flow[i + 1] : null;
        }
    }

    public void MoveTo(string status, DateTime when)
    {
        int i = Array.IndexOf(Flow, status);
        if (i < 0) { return; }
        Status = status;
        // A stage timestamp keeps its earlier value once set and is cleared when moving back
        // before that stage; moving to Finished fills PrintingAt and FinishedAt if empty and
        // clears DeliveredAt.
        PrintingAt = i >= 1 ? PrintingAt ?? when : null;
        FinishedAt = i >= 2 ? FinishedAt ?? when : null;
        DeliveredAt = i >= 3 ? DeliveredAt ?? when : null;
    }
}
