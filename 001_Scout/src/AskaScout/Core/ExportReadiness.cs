/*
 * Gives the outcome of WorldExportPlan.Readiness: either ready, or what must happen first.
 */
namespace AskaScout.Core;

public enum ExportReadiness
{
    Ready,
    /// <summary>Islands are still generating.</summary>
    IslandsBuilding,
    /// <summary>The islands were not built when the map was opened.</summary>
    ReopenMap,
}
