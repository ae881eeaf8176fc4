/*
 * Declares an enum with three states: Stranded, Pending and Settled.
 */
namespace AskaScout.Core;

public enum GroundCheck
{
    Stranded,
    Pending,
    Settled,
}
