/*
 * Two shared string constants: an identifier and a message prefix.
 */
namespace COISkylines;

internal static class ModConstants {
    public const string ModId = "CSL-Linked-Cities";
    public const string LogPrefix = "[COI Skylines - Linked Cities] ";
}
