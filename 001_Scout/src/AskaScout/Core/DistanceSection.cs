/*
 * Declares DistanceSection, an enum with three values: Landmarks, Animals and Threats.
 */
namespace AskaScout.Core;

public enum DistanceSection
{
    Landmarks,
    Animals,
    Threats,
}
