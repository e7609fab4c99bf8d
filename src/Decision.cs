/*
 * Lists four choices; None, being first, is the enum's default zero value.
 */
namespace Vallalin {
    public enum Decision {
        None,
        Keep,
        Restore,
        RestoreExclude
    }
}
