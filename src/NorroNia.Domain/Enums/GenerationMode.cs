/*
 * Lists the named generation modes, numbered from Standard as zero.
 */
namespace NorroNia.Domain.Enums;

public enum GenerationMode
{
    Standard,
    FullSupport,
    Sport,
    Diabetic,
    Pediatric,
    ReplicaTemplate,
    ImportedTemplate,
    HybridTemplate,
    InsoleMolds
}
