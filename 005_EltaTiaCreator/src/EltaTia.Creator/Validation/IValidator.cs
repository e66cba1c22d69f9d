/*
 * Defines the two severities a validation finding can carry: Error or Warning.
 */
namespace EltaTia.Creator.Validation
{
    public enum FindingSeverity { Error, Warning }

}
